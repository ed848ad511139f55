using System.Collections.Generic;

namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ガスミキサー(CO2 濃度と流量の制御)へのインターフェース
    /// </summary>
    public interface IGasMixer : ISerialDevice
    {
        /// <summary>
        /// ファームウェアのバージョンを読む。
        /// </summary>
        string GetVersion();

        /// <summary>
        /// CO2 濃度[%]を読む(装置が返す値すべて)。
        /// </summary>
        List<float> GetCO2Conc(int ch);

        /// <summary>
        /// 濃度の自動制御の状態を読む。
        /// </summary>
        OnOff GetConcentrationAutoCtrlState();

        /// <summary>
        /// 濃度の自動制御をオン/オフする。
        /// </summary>
        void SetConcentrationAutoCtrlState(OnOff state);

        /// <summary>
        /// 目標 CO2 濃度[%]を設定する。
        /// </summary>
        void SetTargetConcentration(float concentration_percent);

        /// <summary>
        /// 目標流量を設定する。
        /// </summary>
        void SetTargetFlowRate(float flowRate);
    }
}
