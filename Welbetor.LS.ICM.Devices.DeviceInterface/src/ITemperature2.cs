namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 温度制御ボード(SSR による PID 制御と温度センサー)へのインターフェース
    /// </summary>
    public interface ITemperature2
    {
        /// <summary>
        /// SSR の制御をオン(1)/オフ(0)する。
        /// </summary>
        void SetSSRControlOn(int ch, int controlOn);

        /// <summary>
        /// SSR の目標温度を設定する。
        /// </summary>
        void SetSSRTargetTemperature(int ch, float targetTemperature_degree);

        /// <summary>
        /// 温度センサーの現在温度と状態を読む。
        /// </summary>
        void GetCurrentTemperature(int ch, ref float temperature_degree, ref EThermoSensorStatus status);

        /// <summary>
        /// SSR が参照する温度センサーのチャンネル番号を読む。
        /// </summary>
        int GetSSRRefTemperatureChannel(int ch);
    }
}
