/*
 * Sets the top stage heater position by writing TSH_POS on channel 1. There is no query for it, so
 * the position cannot be read back here.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM のトップステージヒーター(TSH_POS コマンド)
    /// </summary>
    public class DeviceICMTopStageHeater : DeviceXXX, ITopStageHeater
    {
        public DeviceICMTopStageHeater(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public void SetPos(int pos)
        {
            Write("TSH_POS", 1, pos);
        }
    }
}
