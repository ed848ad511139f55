using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Switches the transmitted (bright field) lamp on or off.
    /// </summary>
    public class ActionItemBrightField : ActionItem
    {
        public IBrightField DeviceBF { get; set; }

        public bool IsStart { get; set; }

        public override ExecResult Exec(int index)
        {
            this.DeviceBF.SetPower(this.IsStart ? 1 : 0);
            return base.Exec();
        }
    }
}
