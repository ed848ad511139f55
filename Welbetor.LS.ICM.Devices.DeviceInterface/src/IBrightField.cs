namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 明視野光源へのインターフェース
    /// </summary>
    public interface IBrightField
    {
        /// <summary>
        /// 強度[%]を設定する。
        /// </summary>
        void SetIntensity(int intensity_percent);

        /// <summary>
        /// 光源をオン(1)/オフ(0)する。
        /// </summary>
        void SetPower(int power);
    }
}
