namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 装置の接続状態
    /// </summary>
    public enum EEcquipmentStatus
    {
        DisConnected,
        Connected,
        /// <summary>接続中(接続が終わるのを待っている)</summary>
        Connecting,
    }
}
