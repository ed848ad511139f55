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
        /// <summary>正常(NORMAL の別名: 温度検査が待つ名前)</summary>
        Ready = NORMAL,
        NotFound,
        Emergency,
        Fatal,
        MemNotMountedError,
        UnknownError,
    }
}
