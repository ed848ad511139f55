/*
 * Declares the CQV extended-device enums and interfaces the program calls, covering water
 * immersion lenses, sensors, heaters, the filter wheel, the disk refuge, water supply, valves and
 * fans. Several enums have no members and take their values only by casting numbers. Others have
 * implicit values counted from 0. ISystemUtility extends IAirBubbleSensor with sensor and error
 * reads, while IWaterSupply and ISolenoidValve add nothing to the interfaces they extend.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface.ICM;

namespace Welbetor.LS.ICM.Devices.DeviceInterface.CQV
{
    // The CQV's extended devices, with the members the program calls. No file of this program
    // drives them: DeviceICMManager creates their stand-ins (stubs/Devices), which answer as
    // devices that are not mounted.

    /// <summary>デジタルセンサー</summary>
    public enum DigitalSensor
    {
        WaterSupplyLeakSensor,
        WIL_LeakSensor,
    }

    /// <summary>温度センサー</summary>
    public enum ThermoSensorID
    {
        /// <summary>
        /// Values are implicit from 0 in this order, so inserting a member renumbers every later
        /// one and changes any stored or cast number.
        /// </summary>
        Objective,
        PM,
        CSU,
        CNT,
        Stage,
        Incubator,
        Camera,
        Laser,
        CO2Provider,
        IncubatorLid,
        AirHumidification,
        Humidifier,
        Ambient,
        AirPassage,
        AirSource,
        AirExhaust,
        AirSourceDuct,
        HousingMemory,
        HousingDown,
    }

    /// <summary>アナログヒーター</summary>
    public enum AnalogHeaterID
    {
        /// <summary>
        /// Names shared with ThermoSensorID have the same numbers only up to IncubatorLid (9). For
        /// example, Humidifier is 11 as a sensor but 10 as a heater, so map between the two enums
        /// by name, not by number.
        /// </summary>
        Objective,
        PM,
        CSU,
        CNT,
        Stage,
        Incubator,
        Camera,
        Laser,
        CO2Provider,
        IncubatorLid,
        Humidifier,
        Ambient,
        AirSource,
        AirExhaust,
        AirSourceDuct,
    }

    /// <summary>拡張フィルターホイールのチャンネル(番号をキャストして使う)</summary>
    public enum IFilterWheelCH
    {
    }

    /// <summary>CSU ディスク退避位置</summary>
    public enum CSUDiskRefugePosition
    {
        /// <summary>
        /// As the only member, Configuration is 0 and is also the default value.
        /// </summary>
        Configuration,
    }

    /// <summary>水浸レンズユニットの番号(ObjectiveLens.WaterImmersionLensIndex をキャストして使う)</summary>
    public enum WIL
    {
    }

    /// <summary>水浸レンズユニットのレンズの状態</summary>
    public enum WILState
    {
        /// <summary>
        /// Connected is 0, so a default WILState reads as Connected.
        /// </summary>
        Connected,
        /// <summary>レンズが水から離れている(引き離し待ち)</summary>
        Disconnected,
    }

    /// <summary>水浸レンズユニットへの動作指示</summary>
    public enum WILActionMode
    {
        /// <summary>レンズを上げる(水から離す)</summary>
        Up,
    }

    /// <summary>水浸レンズ装置</summary>
    public interface IWaterImmersionLens
    {
        /// <summary>
        /// GetSetupState returns a WILCondition, whose default value is Unknown.
        /// </summary>
        WILCondition GetSetupState();
        void SetSetupState(WILCondition state);
        void SetAutoSetupState(OnOff state);
        /// <summary>
        /// unit is a WIL, an enum with no members, so callers pass a cast lens index.
        /// </summary>
        WILState GetState(WIL unit);
        void SetActionMode(WIL unit, WILActionMode mode);
    }

    /// <summary>システムユーティリティ(センサーとエラー)</summary>
    public interface ISystemUtility : IAirBubbleSensor
    {
        OnOff GetDigitalSensorState(DigitalSensor sensor);
        int GetErrorID(int index);
    }

    /// <summary>温度センサー</summary>
    public interface ITemperatureControlSensor
    {
        /// <summary>
        /// The temperature is the return value and the status comes through the out parameter,
        /// which every implementation must assign before returning.
        /// </summary>
        float GetCurrentTemp(ThermoSensorID sensor, out EThermoSensorStatus status);
    }

    /// <summary>温調ヒーター</summary>
    public interface ITemperatureControlHeater
    {
        float GetActualTargetTemp(AnalogHeaterID heater);
    }

    /// <summary>温調ボード</summary>
    public interface ITemperatureControlBoard
    {
    }

    /// <summary>拡張フィルターホイール</summary>
    public interface IFilterWheelExtended
    {
        /// <summary>位置をキャッシュしてコマンドを省くか(撮影中)</summary>
        bool IsCachedFilterWheelPosition { get; set; }

        /// <summary>
        /// ch is an IFilterWheelCH, which has no members, so callers pass cast channel numbers.
        /// </summary>
        void SetPos(IFilterWheelCH ch, int position);
    }

    /// <summary>CSU ディスク退避</summary>
    public interface IDiskRefuge
    {
        void SetPosition(CSUDiskRefugePosition position);
    }

    /// <summary>給水装置</summary>
    public interface IWaterSupply : IWaterSupplier
    {
    }

    /// <summary>電磁弁</summary>
    public interface ISolenoidValve : IWaterLineValve
    {
    }

    /// <summary>冷却ファン</summary>
    public interface ICoolingFan
    {
        /// <summary>ファンが異常なら true</summary>
        bool GetFanErrorStatus(ETCCoolingFanChNum ch);
    }
}
