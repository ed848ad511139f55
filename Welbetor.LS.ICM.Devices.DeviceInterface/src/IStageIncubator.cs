namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ステージインキュベータ(CO2 濃度制御)装置へのインターフェース
    /// </summary>
    public interface IStageIncubator
    {
    }
}
