using Welbetor.LS.ICM.Devices.DeviceInterface.ICM;

namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ユーティリティボックスへのインターフェース
    /// </summary>
    public interface IUtilityBox
    {
        /// <summary>
        /// ファームウェアのバージョンを読む。
        /// </summary>
        string GetVersion();

        /// <summary>
        /// ボックス内の温度と状態を読む。
        /// </summary>
        void GetCurrentTemperature(out float temperature_degree, out EThermoSensorStatus status);

        /// <summary>
        /// ファンが異常なら true
        /// </summary>
        bool GetFanErrorStatus(EUBCoolingFanChNum ch);
    }
}
