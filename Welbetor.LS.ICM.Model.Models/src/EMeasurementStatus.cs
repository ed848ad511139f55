/*
 * Defines every state a measurement can be in, plus extension predicates that test a status
 * against fixed groups of those states. Each predicate is a plain equality test. The wider
 * predicates are built on IsIdleOrPaused or IsIdleOrPausedOrRecordingIdle, so changing a narrower
 * group changes every predicate layered on it.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 測定の状態
    /// </summary>
    public enum EMeasurementStatus
    {
        /// <summary>
        /// Initial is value 0, so it is the default of an unassigned field of this type;
        /// IsIdelOrInitial and IsIdleOrPausedOrInitial accept it.
        /// </summary>
        Initial,
        Idle,
        Paused,
        AnalyzingOnly,
        /// <summary>記録中(時点の撮像中、1 回だけの取込中)</summary>
        Recording,
        /// <summary>記録中で、次の時点を待っている</summary>
        RecordingIdle,
        /// <summary>記録の一時停止を要求し、実行中の時点が終わるのを待っている</summary>
        Pausing,
        /// <summary>記録の停止を要求し、実行中の時点が終わるのを待っている</summary>
        OnExitWaiting,
        /// <summary>記録が終わり、外部制御からの再測定を待っている</summary>
        OnRetryWaiting,
        /// <summary>取込や解析を止めている途中</summary>
        Stoping,
        /// <summary>取込済みの画像を解析中</summary>
        Analyzing,
        CellSearchPaused,
        /// <summary>ローダーが開いている</summary>
        LoaderOpen,
        /// <summary>試料トレイの交換中</summary>
        ChangeSampleTray,
        Error,
        Preview,
        StandBy,
        LockOut,
        PreCapture,
        Exposure,
        /// <summary>装置に接続していない(接続に失敗した、または取りやめた)</summary>
        NotConnect,
        /// <summary>装置を修復している(電源が切れたカメラを閉じ、戻ると割り当て直す)</summary>
        Repairing,
        /// <summary>チャネルを Z 範囲の設定を通さずに見せている</summary>
        PassThrowRange,
        /// <summary>ICR の準備ができて待機している</summary>
        ICRReadyIdle,
        /// <summary>水浸レンズへの給水中</summary>
        WaterSupply,
        /// <summary>ハンドリング装置が動いている</summary>
        Handling,
    }

    /// <summary>
    /// 測定の状態の組み合わせの判定
    /// </summary>
    public static class EMeasurementStatusExtensions
    {
        public static bool IsIdleOrPaused(this EMeasurementStatus status)
        {
            return status == EMeasurementStatus.Idle || status == EMeasurementStatus.Paused;
        }

        public static bool IsIdleOrPausedOrRecordingIdle(this EMeasurementStatus status)
        {
            // Adds RecordingIdle to Idle and Paused, so a recording that is waiting between time
            // points passes, while Recording and Pausing do not.
            return status.IsIdleOrPaused() || status == EMeasurementStatus.RecordingIdle;
        }

        /// <summary>待機中、一時停止中、または試料トレイの交換中</summary>
        public static bool IsIdleOrPausedOrSampling(this EMeasurementStatus status)
        {
            // Adds ChangeSampleTray to Idle and Paused but not RecordingIdle, so a recording that
            // is waiting for its next time point returns false here.
            return status.IsIdleOrPaused() || status == EMeasurementStatus.ChangeSampleTray;
        }

        public static bool IsIdle(this EMeasurementStatus status)
        {
            return status == EMeasurementStatus.Idle;
        }

        /// <summary>待機中または起動直後(まだ状態が決まっていない)</summary>
        public static bool IsIdelOrInitial(this EMeasurementStatus status)
        {
            // Compares directly instead of calling IsIdle; unlike IsIdleOrPausedOrInitial, Paused
            // returns false.
            return status == EMeasurementStatus.Idle || status == EMeasurementStatus.Initial;
        }

        public static bool IsIdleOrPausedOrInitial(this EMeasurementStatus status)
        {
            return status.IsIdleOrPaused() || status == EMeasurementStatus.Initial;
        }

        public static bool IsIdleOrPausedOrRecordingIdleOrSampling(this EMeasurementStatus status)
        {
            // Composes two groups: Idle, Paused, RecordingIdle or ChangeSampleTray return true;
            // Recording, Pausing, LoaderOpen and every other state return false.
            return status.IsIdleOrPausedOrRecordingIdle() || status == EMeasurementStatus.ChangeSampleTray;
        }
    }
}
