/*
 * Reads a laser's measured power as a float with one LS_POWER query on the caller's channel. The
 * class holds no state beyond the serial link.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM のレーザーパワーモニター(LS_POWER コマンド)
    /// </summary>
    public class DeviceICMLaserPowerMonitor : DeviceXXX, ILaserPowerMonitor
    {
        public DeviceICMLaserPowerMonitor(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public float GetPower(int ch)
        {
            return QueryFloat("LS_POWER", ch);
        }
    }
}
