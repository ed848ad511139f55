using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM の XY ステージ(CV1000 と同じ ST_* コマンド)
    /// </summary>
    public class DeviceICMStage : DeviceStage
    {
        public DeviceICMStage(RemoteDeviceSerial remote) : base(remote)
        {
        }
    }
}
