/*
 * Uses the DeviceCV1k bright-field light driver unchanged for the ICM, only passing the serial
 * link to the base.
 */
using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM の明視野光源(CV1000 と同じ BF_* コマンド)
    /// </summary>
    public class DeviceICMBrightField : DeviceBrightField
    {
        public DeviceICMBrightField(RemoteDeviceSerial remote) : base(remote)
        {
        }
    }
}
