namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 自動制御などのオン/オフ。値がコマンドの値になる。
    /// </summary>
    public enum OnOff
    {
        Off = 0,
        On = 1,
        /// <summary>Off の別名</summary>
        OFF = Off,
        /// <summary>On の別名</summary>
        ON = On,
    }

    public static class OnOffExtensions
    {
        /// <summary>On なら true</summary>
        public static bool ToBool(this OnOff value)
        {
            return value == OnOff.On;
        }
    }
}
