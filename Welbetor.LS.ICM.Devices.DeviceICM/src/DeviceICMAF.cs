/*
 * Uses the DeviceCV1k autofocus driver unchanged for the ICM, passing channel 1 to its
 * constructor.
 */
using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM のオートフォーカスユニット(AF_* コマンド、チャンネル 1)
    /// </summary>
    public class DeviceICMAF : DeviceAF
    {
        public DeviceICMAF(RemoteDeviceSerial remote) : base(remote, 1)
        {
        }
    }
}
