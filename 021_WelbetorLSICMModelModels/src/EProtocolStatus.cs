namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// プロトコルの状態
    /// </summary>
    public enum EProtocolStatus
    {
        CQ,
    }
}
