namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// レーザーパワーモニターへのインターフェース
    /// </summary>
    public interface ILaserPowerMonitor
    {
        /// <summary>
        /// 光源 ch の出力[mW]を読む。
        /// </summary>
        float GetPower(int ch);
    }
}
