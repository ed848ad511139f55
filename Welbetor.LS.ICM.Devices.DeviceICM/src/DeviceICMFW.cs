using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM の蛍光フィルタホイール(CV1000 と同じ FW_* コマンド)
    /// </summary>
    public class DeviceICMFW : DeviceFW
    {
        public DeviceICMFW(RemoteDeviceSerial remote) : base(remote)
        {
        }
    }
}
