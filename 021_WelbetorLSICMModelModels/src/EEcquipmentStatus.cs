namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 装置の接続状態
    /// </summary>
    public enum EEcquipmentStatus
    {
        DisConnected,
        Connected,
    }
}
