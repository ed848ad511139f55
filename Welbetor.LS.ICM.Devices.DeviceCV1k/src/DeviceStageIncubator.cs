/*
 * Reads CO2 concentration, DA output and pump state from the stage incubator, and writes MFC and
 * CO2 targets. All of these use channel 1 except DA reads, which use the given channel's enum
 * value.
 */
using System.Globalization;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// ステージインキュベータ(SI_* コマンド、DA 出力は SIDA_DATA)
    /// </summary>
    public class DeviceStageIncubator : DeviceXXX, IStageIncubator
    {
        public DeviceStageIncubator(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public float GetCurrentCo2()
        {
            return QueryFloat("SI_CURRCO2", 1);
        }

        /// <summary>
        /// 機器は DA の値を 16 進数で返す。
        /// </summary>
        public int GetDaData(EStageIncubatorDaCtrlChNum ch)
        {
            // A reply of "1F" parses to 31, while a "0x" prefix or non-hex text makes int.Parse
            // throw FormatException.
            return int.Parse(QueryString("SIDA_DATA", (int)ch), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public int GetPumpOn()
        {
            return QueryInt("SI_PUMPON", 1);
        }

        public void SetMFCTarget(int value)
        {
            Write("SI_MFCTRGT", 1, value);
        }

        public void SetCo2Target(float co2)
        {
            // Formatted with the invariant culture, so 5.5 is sent as "5.5" even where the local
            // decimal separator is a comma.
            Write("SI_CO2TRGT", 1, co2.ToString(CultureInfo.InvariantCulture));
        }
    }
}
