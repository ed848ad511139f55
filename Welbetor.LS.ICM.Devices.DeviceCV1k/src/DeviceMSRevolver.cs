/*
 * Reads and sets the objective revolver position on channel 1, using one command name for both
 * directions. The public constructor uses MSREV_POS, and subclasses may pass another name.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// 対物レンズのレボルバー(MSREV_POS コマンド)
    /// </summary>
    public class DeviceMSRevolver : DeviceXXX, IMSRevolver
    {
        /// <summary>
        /// レンズ位置のコマンド名
        /// </summary>
        private readonly string posCommand;

        public DeviceMSRevolver(RemoteDeviceSerial remote) : this(remote, "MSREV_POS")
        {
        }

        protected DeviceMSRevolver(RemoteDeviceSerial remote, string posCommand) : base(remote)
        {
            this.posCommand = posCommand;
        }

        public int GetPos()
        {
            // The reply is returned as a raw integer and is not checked against any range.
            return QueryInt(posCommand, 1);
        }

        public void SetPos(int pos)
        {
            Write(posCommand, 1, pos);
        }
    }
}
