using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Sets the stage incubator's CO2 gas flow (mass flow controller target) and concentration.
    /// </summary>
    public class ActionItemCO2 : ActionItem
    {
        public IStageIncubator DeviceStageIncubator { get; set; }

        public int GasFlow { get; set; }

        public float Concentration { get; set; }

        public override ExecResult Exec(int index)
        {
            this.DeviceStageIncubator.SetMFCTarget(this.GasFlow);
            this.DeviceStageIncubator.SetCo2Target(this.Concentration);
            return base.Exec();
        }
    }
}
