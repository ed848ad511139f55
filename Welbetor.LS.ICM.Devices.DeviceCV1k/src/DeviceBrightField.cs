/*
 * Sends bright-field light intensity and power as BF_ commands, always on channel 1, passing the
 * caller's value through unchanged with no range check.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// 明視野光源(BF_* コマンド)
    /// </summary>
    public class DeviceBrightField : DeviceXXX, IBrightField
    {
        public DeviceBrightField(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public void SetIntensity(int intensity_percent)
        {
            Write("BF_INTENSITY", 1, intensity_percent);
        }

        public void SetPower(int power)
        {
            Write("BF_POWER", 1, power);
        }
    }
}
