using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM の Z モーター(CV1000 と同じ ZM_* コマンド)
    /// </summary>
    public class DeviceICMZMotor : DeviceZMotor
    {
        public DeviceICMZMotor(RemoteDeviceSerial remote) : base(remote)
        {
        }
    }
}
