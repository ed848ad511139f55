/*
 * Owns its serial link. The base starts with a null remote, so Connect must run before any GM_*
 * query or write, and IsOpen reports false until then. Most calls send one command on channel 1.
 * The exceptions are GetCO2Conc, which uses the caller's channel, and SetTargetConcentration,
 * which makes two reads and then one write.
 */
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Devices.DeviceICM
{
    /// <summary>
    /// ICM のガスミキサー(GM_* コマンド)。パラメータのシリアルポートへ自分で接続する
    /// (ダミーのときはエミュレータ ICM_MiscEmulator へ)。
    /// 目標濃度は装置の校正係数 A, B(GM_FIXEDNUMA/B)で A×濃度＋B に直して送る。
    /// </summary>
    public class DeviceICMGasMixer : DeviceXXX, IGasMixer
    {
        private readonly GasMixerParameter parameter;

        public DeviceICMGasMixer(GasMixerParameter parameter, bool isDummy) : base(null)
        {
            this.parameter = parameter;
            IsDummy = isDummy;
        }

        public bool IsDummy { get; }

        public bool IsOpen => Remote != null && Remote.IsOpened;

        /// <summary>
        /// 開き直すときは前のポートを閉じてから開く。開けなければ例外を送出する。
        /// </summary>
        public void Connect(string portName = null)
        {
            // Example: when not in dummy mode and portName is null, the configured port is used.
            // In dummy mode any portName is ignored.
            var port = IsDummy ? TestSiteEmulatedSerialPort.ICM_MiscDeviceName
                : portName ?? parameter.SerialCommunication.SerialPort;
            Remote?.Close();
            Remote = new RemoteDeviceSerial(port, parameter.SerialCommunication.BaudRate);
        }

        public void Disconnect()
        {
            // Remote is kept after closing, so GetDevice still returns the closed link and IsOpen
            // then follows its IsOpened.
            Remote?.Close();
        }

        public object GetDevice()
        {
            return Remote;
        }

        public string GetVersion()
        {
            return QueryString("GM_VER", 1);
        }

        public List<float> GetCO2Conc(int ch)
        {
            return Values(Query("GM_CO2", ch)).Select(ParseFloat).ToList();
        }

        public OnOff GetConcentrationAutoCtrlState()
        {
            return (OnOff)QueryInt("GM_AUTOCTRL", 1);
        }

        public void SetConcentrationAutoCtrlState(OnOff state)
        {
            Write("GM_AUTOCTRL", 1, (int)state);
        }

        /// <summary>
        /// "GM_CO2,1,校正値,目標濃度" を送る。
        /// </summary>
        public void SetTargetConcentration(float concentration_percent)
        {
            float a = QueryFloat("GM_FIXEDNUMA", 1);
            float b = QueryFloat("GM_FIXEDNUMB", 1);
            // The coefficients are read again on every call. Example: with A 1.5 and B 0.2, a 5
            // percent target sends 7.7 and then 5.
            Write("GM_CO2", 1, a * concentration_percent + b, concentration_percent);
        }

        public void SetTargetFlowRate(float flowRate)
        {
            Write("GM_FLOW", 1, flowRate);
        }
    }
}
