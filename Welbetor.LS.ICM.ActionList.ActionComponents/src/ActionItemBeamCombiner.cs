using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Starts or stops the excitation of one laser of the beam combiner (power 2 on, 0 off, as
    /// ActionItemExciterPower drives a legacy laser).
    /// </summary>
    public class ActionItemBeamCombiner : ActionItem
    {
        public IBeam DeviceBeam { get; set; }

        public bool IsStart { get; set; }

        public int LaserChannel { get; set; }

        public override ExecResult Exec(int index)
        {
            this.DeviceBeam.SetPower(this.LaserChannel, this.IsStart ? 2 : 0);
            return base.Exec();
        }
    }
}
