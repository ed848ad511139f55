using System;
using System.Diagnostics;
using System.Threading;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Sets the pinhole disk speed [rpm]; with IsWaitSpeedChange it waits (at most
    /// WaitTimeout_ms) until the disk reports that speed. The model keeps the speed.
    /// </summary>
    public class ActionItemCSUMS : ActionItem
    {
        private const int WaitTimeout_ms = 30000;

        public PinholeDiskModel PinholeDiskModel { get; set; }

        public ICSU DeviceCSU { get; set; }

        public bool IsWaitSpeedChange { get; set; }

        public int DiskSpeed { get; set; }

        public override ExecResult Exec(int index)
        {
            this.DeviceCSU.SetMS(this.DiskSpeed);
            if (this.IsWaitSpeedChange)
            {
                var watch = Stopwatch.StartNew();
                while (this.DeviceCSU.GetMS() != this.DiskSpeed)
                {
                    if (watch.ElapsedMilliseconds > WaitTimeout_ms)
                    {
                        throw new TimeoutException("The pinhole disk did not reach " + this.DiskSpeed + " rpm.");
                    }
                    Thread.Sleep(100);
                }
            }
            this.PinholeDiskModel.Speed_rpm = this.DiskSpeed;
            return base.Exec();
        }
    }
}
