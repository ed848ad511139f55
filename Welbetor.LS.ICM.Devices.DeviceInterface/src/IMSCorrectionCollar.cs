namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 対物レンズの補正環モーターへのインターフェース
    /// </summary>
    public interface IMSCorrectionCollar
    {
    }
}
