/*
 * Extends the DeviceCV1k beam combiner with laser type and laser output threshold commands. Each
 * member is a single BC_* query or write on the caller's channel, with nothing cached.
 * DeviceICMUtility forwards its laser members to these methods.
 */
using Welbetor.LS.ICM.Devices.DeviceCV1k;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM のビームコンバイナー(BC_* コマンド)。レーザーの種類と出力の閾値もここで読み書きする。
    /// </summary>
    public class DeviceICMBeamCombiner : DeviceBeamCombiner
    {
        public DeviceICMBeamCombiner(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public int GetLaserType(int ch)
        {
            return QueryInt("BC_LASERTYPE", ch);
        }

        public int GetLaserThreshH(int ch)
        {
            return QueryInt("BC_LASERTHRESHH", ch);
        }

        public int GetLaserThreshL(int ch)
        {
            return QueryInt("BC_LASERTHRESHL", ch);
        }

        public void SetLaserThreshH(int ch, int value)
        {
            Write("BC_LASERTHRESHH", ch, value);
        }

        public void SetLaserThreshL(int ch, int value)
        {
            Write("BC_LASERTHRESHL", ch, value);
        }
    }
}
