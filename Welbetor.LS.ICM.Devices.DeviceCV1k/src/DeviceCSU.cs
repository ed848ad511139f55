/*
 * Controls the confocal scanner's disk speed, run state and pinhole disk position with
 * single-value commands on channel 1. The public constructor fixes the disk position command name,
 * and only the protected one can replace it.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// 共焦点スキャナユニット(CSU_* コマンド、ピンホールディスクは CSUDISK_POS)
    /// </summary>
    public class DeviceCSU : DeviceXXX, ICSU
    {
        /// <summary>
        /// ピンホールディスクの位置のコマンド名
        /// </summary>
        private readonly string diskPosCommand;

        public DeviceCSU(RemoteDeviceSerial remote) : this(remote, "CSUDISK_POS")
        {
        }

        protected DeviceCSU(RemoteDeviceSerial remote, string diskPosCommand) : base(remote)
        {
            this.diskPosCommand = diskPosCommand;
        }

        public int GetMS()
        {
            return QueryInt("CSU_MS", 1);
        }

        public void SetMS(int speed_rpm)
        {
            Write("CSU_MS", 1, speed_rpm);
        }

        public void Run()
        {
            // Run and Stop share CSU_RUN, writing 1 and 0 respectively.
            Write("CSU_RUN", 1, 1);
        }

        public void Stop()
        {
            Write("CSU_RUN", 1, 0);
        }

        public void SetDiskPos(int pos)
        {
            Write(diskPosCommand, 1, pos);
        }
    }
}
