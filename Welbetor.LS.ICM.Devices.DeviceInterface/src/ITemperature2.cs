using Welbetor.LS.ICM.Devices.DeviceInterface.ICM;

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
        void GetCurrentTemperature(int ch, out float current, out EThermoSensorStatus status);

        /// <summary>
        /// SSR が参照する温度センサーのチャンネル番号を読む。
        /// </summary>
        int GetSSRRefTemperatureChannel(int ch);

        /// <summary>
        /// SSR の制御状態(1 オン / 0 オフ)を読む。
        /// </summary>
        int GetSSRControlOn(int ch);

        /// <summary>
        /// SSR の目標温度を読む。
        /// </summary>
        float GetSSRTargetTemperature(int ch);

        /// <summary>SSR の PID の P を読む。</summary>
        float GetSSRParameterP(int ch);

        /// <summary>SSR の PID の I を読む。</summary>
        float GetSSRParameterI(int ch);

        /// <summary>SSR の PID の D を読む。</summary>
        float GetSSRParameterD(int ch);

        /// <summary>SSR の PID の P を設定する。</summary>
        void SetSSRParameterP(int ch, float param);

        /// <summary>SSR の PID の I を設定する。</summary>
        void SetSSRParameterI(int ch, float param);

        /// <summary>SSR の PID の D を設定する。</summary>
        void SetSSRParameterD(int ch, float param);

        /// <summary>SSR の温度換算係数 A を読む。</summary>
        float GetSSRTTCOEFA(int ch);

        /// <summary>SSR の温度換算係数 B を読む。</summary>
        float GetSSRTTCOEFB(int ch);

        /// <summary>SSR の温度換算係数 A を設定する。</summary>
        void SetSSRTTCOEFA(int ch, float coef);

        /// <summary>SSR の温度換算係数 B を設定する。</summary>
        void SetSSRTTCOEFB(int ch, float coef);

        /// <summary>
        /// 温度センサー ch の上限アラーム温度を読む。
        /// </summary>
        float GetAlarmTemperature(int ch);

        /// <summary>
        /// 温度センサー ch の上限アラーム温度を設定する。
        /// </summary>
        void SetAlarmTemperature(int ch, float temperature_degree);

        /// <summary>
        /// 温度センサー ch の下限アラーム温度を読む。
        /// </summary>
        float GetAlarmLowTemperature(int ch);

        /// <summary>
        /// 温度センサーのオフセット[℃]を読む。
        /// </summary>
        float GetOffsetTemp_degree();

        /// <summary>
        /// 温度センサーのオフセット[℃]を設定する。
        /// </summary>
        void SetOffsetTemp_degree(float offset_degree);

        /// <summary>
        /// 内部基準抵抗の値を読む。
        /// </summary>
        float GetINTSTDR();

        /// <summary>
        /// 校正用基準抵抗の値を設定する。
        /// </summary>
        void SetRPROOF(float resistance);

        /// <summary>
        /// ファンが異常なら true
        /// </summary>
        bool GetFanErrorStatus(ETCCoolingFanChNum ch);
    }
}
