namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 温度センサーの状態。NotFound, Emergency, Fatal は温調の停止として扱われる。
    /// </summary>
    public enum EThermoSensorStatus
    {
        /// <summary>未取得</summary>
        NULL,
        NORMAL,
        Ready,
        NotFound,
        Emergency,
        Fatal,
        MemNotMountedError,
        UnknownError,
    }
}
