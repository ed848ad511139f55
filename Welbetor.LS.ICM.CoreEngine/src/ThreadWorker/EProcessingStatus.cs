namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker
{
    /// <summary>
    /// 処理ステータス(概略＋タイムラップ関連)
    /// </summary>
    public enum EProcessingStatus
    {
        Idle,
        Busy,
        NextTimeWaiting,//次のジョブを待ってるステータス
        /// <summary>
        /// Set on a timer tick while a job still runs.
        /// </summary>
        OverTime,//次のシーケンスが始まるまでに、現在撮影中のシーケンスが完了しない
        Pause,//一時停止中
    }
}
