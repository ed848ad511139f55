namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 温度制御ボード(DA 出力による PID 制御と温度センサー)へのインターフェース
    /// </summary>
    public interface ITemperature
    {
        /// <summary>
        /// 温度センサー ch の現在温度[℃]を読む。
        /// </summary>
        float GetCurrentTemperature(int ch);

        /// <summary>
        /// 温度センサー ch の現在温度[℃]と状態を読む。
        /// </summary>
        void GetCurrentTemperature(int ch, ref float temperature_degree, ref EThermoSensorStatus status);

        /// <summary>
        /// 温度センサー ch の下限アラーム温度[℃]を読む。
        /// </summary>
        float GetAlarmLowTemperature(int ch);

        /// <summary>
        /// DA 制御 ch が参照する温度センサーのチャンネル番号を設定する。
        /// </summary>
        void SetDARefTemperatureChannel(int ch, int refCh);

        /// <summary>
        /// 温度制御を始める。
        /// </summary>
        void StartTemperatureControl();

        /// <summary>
        /// 温度制御を止める。
        /// </summary>
        void StopTemperatureControl();
    }
}
