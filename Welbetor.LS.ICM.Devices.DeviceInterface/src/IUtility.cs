namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ユーティリティ(ROM・レンズ・光源などの補助機能)装置へのインターフェース
    /// </summary>
    public interface IUtility
    {
    }
}
