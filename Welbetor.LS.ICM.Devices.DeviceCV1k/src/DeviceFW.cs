/*
 * Moves the fluorescence filter wheel by writing the requested position to FW_POS on channel 1,
 * with no range check here.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// 蛍光フィルタホイール(FW_* コマンド)
    /// </summary>
    public class DeviceFW : DeviceXXX, IFilterWheel
    {
        public DeviceFW(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public void SetPos(int pos)
        {
            Write("FW_POS", 1, pos);
        }
    }
}
