/*
 * Declares no members of its own; it only passes the serial connection to DeviceXXX and takes on
 * IMSCorrectionCollar.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// 対物レンズの補正環モーター(MSCC_* コマンド)
    /// </summary>
    public class DeviceMSCorrectionCollar : DeviceXXX, IMSCorrectionCollar
    {
        public DeviceMSCorrectionCollar(RemoteDeviceSerial remote) : base(remote)
        {
        }
    }
}
