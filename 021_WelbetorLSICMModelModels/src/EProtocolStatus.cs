namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// プロトコルの状態
    /// </summary>
    public enum EProtocolStatus
    {
        CQ,
        Draft,
        History,
        Unready,
        /// <summary>保存済みの測定結果を見ている(装置を使わない)</summary>
        HDD,
        /// <summary>今のプロトコル(まだ実行していない)</summary>
        Idle,
        /// <summary>実行している</summary>
        Progress,
        Valid,
        Unknown,
    }
}
