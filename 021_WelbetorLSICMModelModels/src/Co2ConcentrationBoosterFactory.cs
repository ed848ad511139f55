using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Makes the CO2 concentration booster of the stage incubator.
    /// </summary>
    public class Co2ConcentrationBoosterFactory
    {
        public IStageIncubator IStageIncubator { get; set; }

        public Co2ConcentrationBoostParameter Parameter { get; set; }

        /// <summary>
        /// The booster; withoutBoost is true for machines that have no boost (all but the ISI).
        /// The stage incubator's CO2_BOOST output can be read (IStageIncubator.GetDaData) but no
        /// command of this program drives it, so no machine boosts here: the booster is off on
        /// either path and the CO2 is set the usual way.
        /// </summary>
        public ICO2ConcentrationBooster CreateBooster(bool withoutBoost)
        {
            return new Co2ConcentrationBooster { IStageIncubator = this.IStageIncubator, Parameter = this.Parameter };
        }

        /// <summary>
        /// A booster that is off: it never boosts, so it is always steady and idle.
        /// </summary>
        private class Co2ConcentrationBooster : ICO2ConcentrationBooster
        {
            public bool IsEnabled => false;

            public bool IsSteady => true;

            public bool IsBoostRunning => false;

            public EStatusOfCo2Booster Status => EStatusOfCo2Booster.Idle;

            public IStageIncubator IStageIncubator { get; set; }

            public Co2ConcentrationBoostParameter Parameter { get; set; }

            public void StartBoost(float concentration_percent, int gasflow_mlPerMin)
            {
            }

            public void StopBoost()
            {
            }

            public EStatusOfCo2Booster UpdateStatus()
            {
                return this.Status;
            }
        }
    }
}
