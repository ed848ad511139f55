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
        Idle,
        Progress,
        Valid,
        NotExecuted,
        Unknown,
        /// <summary>測定を始めていない(プロトコルを編集できる)</summary>
        NONE,
        /// <summary>画像を撮っている</summary>
        TAKING,
        /// <summary>測定している</summary>
        Measuring,
    }
}
