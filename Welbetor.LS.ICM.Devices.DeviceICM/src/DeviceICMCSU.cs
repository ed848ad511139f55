/*
 * Uses the DeviceCV1k confocal scanner driver, giving its base CD_POS as the pinhole disk position
 * command.
 */
using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM の共焦点スキャナユニット(ピンホールディスクは CD_POS)
    /// </summary>
    public class DeviceICMCSU : DeviceCSU
    {
        public DeviceICMCSU(RemoteDeviceSerial remote) : base(remote, "CD_POS")
        {
        }
    }
}
