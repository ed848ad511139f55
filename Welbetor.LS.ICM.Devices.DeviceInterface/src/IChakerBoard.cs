namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 環境検査用のチェッカーボード(CO2, O2, 温度センサー)へのインターフェース
    /// </summary>
    public interface IChakerBoard
    {
        /// <summary>CO2 濃度[%]を読む。</summary>
        float GetCO2();

        /// <summary>O2 濃度[%]を読む。</summary>
        float GetO2();

        /// <summary>温度[℃]を読む。</summary>
        float GetTemperature();
    }
}
