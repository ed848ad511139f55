namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// プロトコルの状態
    /// </summary>
    public enum EProtocolStatus
    {
        /// <summary>今のプロトコル(まだ実行していない)。初期値</summary>
        Idle,
        Draft,
        Unready,
        /// <summary>保存済みの測定結果を見ている(装置を使わない)</summary>
        HDD,
        /// <summary>実行している</summary>
        Progress,
        Valid,
        Unknown,
        /// <summary>保存済みの測定結果を見ている(HDD の別名: 解析するウェルの選択が読む名前)</summary>
        History = HDD,
    }
}
