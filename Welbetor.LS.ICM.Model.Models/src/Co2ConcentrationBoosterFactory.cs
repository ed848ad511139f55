using System;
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
        /// The booster; withoutBoost is true for machines that have no boost (all but the ISI):
        /// that booster is not enabled, and the callers set the CO2 the usual way.
        /// </summary>
        public ICO2ConcentrationBooster CreateBooster(bool withoutBoost)
        {
            return new Co2ConcentrationBooster(!withoutBoost) { IStageIncubator = this.IStageIncubator, Parameter = this.Parameter };
        }

        /// <summary>
        /// Feeds the gas at the boost concentration until the incubator reads the target
        /// concentration (Completed), or until the boost time limit passes (Timeout); either way the
        /// target concentration is then set.
        /// </summary>
        private class Co2ConcentrationBooster : ICO2ConcentrationBooster
        {
            private float target_percent;
            private DateTime startTime;

            public Co2ConcentrationBooster(bool isEnabled)
            {
                this.IsEnabled = isEnabled;
            }

            public bool IsEnabled { get; }

            public bool IsSteady => !this.IsBoostRunning;

            public bool IsBoostRunning => this.Status == EStatusOfCo2Booster.Running;

            public EStatusOfCo2Booster Status { get; private set; } = EStatusOfCo2Booster.Init;

            public IStageIncubator IStageIncubator { get; set; }

            public Co2ConcentrationBoostParameter Parameter { get; set; }

            public void StartBoost(float concentration_percent, int gasflow_mlPerMin)
            {
                this.target_percent = concentration_percent;
                this.IStageIncubator.SetMFCTarget(gasflow_mlPerMin);
                this.IStageIncubator.SetCo2Target(this.Parameter.BoostConcentration_percent);
                this.startTime = DateTime.Now;
                this.Status = EStatusOfCo2Booster.Running;
            }

            public void StopBoost()
            {
                this.EndBoost(EStatusOfCo2Booster.Idle);
            }

            public EStatusOfCo2Booster UpdateStatus()
            {
                if (this.IsBoostRunning && this.IStageIncubator.GetCurrentCo2() >= this.target_percent)
                {
                    this.EndBoost(EStatusOfCo2Booster.Completed);
                }
                else if (this.IsBoostRunning && (DateTime.Now - this.startTime).TotalMinutes > this.Parameter.BoostTimeLimit_min)
                {
                    this.EndBoost(EStatusOfCo2Booster.Timeout);
                }
                return this.Status;
            }

            private void EndBoost(EStatusOfCo2Booster status)
            {
                if (this.IsBoostRunning)
                {
                    this.IStageIncubator.SetCo2Target(this.target_percent);
                }
                this.Status = status;
            }
        }
    }
}
