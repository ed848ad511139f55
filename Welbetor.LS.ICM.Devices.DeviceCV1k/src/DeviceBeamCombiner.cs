/*
 * Drives the beam combiner's light sources with BC_ commands, where the first argument after the
 * command is the light source number. Check parses the device's name:value status reply into the
 * caller's flags.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// ビームコンバイナー(BC_* コマンド)。ch は光源番号。
    /// </summary>
    public class DeviceBeamCombiner : DeviceXXX, IBeam
    {
        public DeviceBeamCombiner(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public void SetSH(int ch, int open)
        {
            Write("BC_SH", ch, open);
        }

        public void SetPower(int ch, int power)
        {
            Write("BC_POWER", ch, power);
        }

        public void SetIntensity(int ch, float intensity_percent)
        {
            Write("BC_INTENSITY", ch, intensity_percent);
        }

        public float GetIntensity(int ch)
        {
            return QueryFloat("BC_INTENSITY", ch);
        }

        public void SetPos(int ch, float intensity_percent)
        {
            Write("BCND_MOVE", ch, intensity_percent);
        }

        /// <summary>
        /// 機器は "ALARM:0,STABLE:1" のように項目名と値を返す。返らない項目は変えない。
        /// </summary>
        public void Check(int ch, ref bool isAlarm, ref bool isStable)
        {
            // Each value must split into exactly two parts on ':' or it is skipped, and unknown
            // names leave both flags alone.
            foreach (var value in Values(Query("BC_CHECK", ch)))
            {
                var item = value.Split(':');
                if (item.Length != 2)
                {
                    continue;
                }
                switch (item[0].Trim())
                {
                    case "ALARM":
                        // Any value other than "0" counts as an alarm, while STABLE needs exactly
                        // "1", so "ALARM:2,STABLE:2" gives isAlarm true and isStable false.
                        isAlarm = item[1].Trim() != "0";
                        break;
                    case "STABLE":
                        isStable = item[1].Trim() == "1";
                        break;
                }
            }
        }

        public void SetLaserEnhancement(int on)
        {
            // This is always sent to channel 1, unlike the per-source methods.
            Write("BC_ENHANCE", 1, on);
        }
    }
}
