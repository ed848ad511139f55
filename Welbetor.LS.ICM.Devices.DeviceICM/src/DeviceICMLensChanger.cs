/*
 * Uses the DeviceCV1k revolver driver as the ICM lens changer, giving its base LC_POS as the
 * position command.
 */
using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM のレンズチェンジャー(LC_POS コマンド)
    /// </summary>
    public class DeviceICMLensChanger : DeviceMSRevolver
    {
        public DeviceICMLensChanger(RemoteDeviceSerial remote) : base(remote, "LC_POS")
        {
        }
    }
}
