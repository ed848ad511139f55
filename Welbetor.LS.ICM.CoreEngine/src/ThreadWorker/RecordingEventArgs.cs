using System;

namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker
{
    /// <summary>
    /// 次のジョブの開始を待ち始めたときの引数
    /// </summary>
    public class NextTimeWaitingEventArgs : EventArgs
    {
        /// <summary>
        /// 次のジョブの開始予定時刻
        /// </summary>
        public DateTime NextTimeLapStarting { get; set; }
    }

    /// <summary>
    /// ジョブが次の開始予定時刻までに終わらなかったときの引数
    /// </summary>
    public class OverTimeProcessingEventArgs : EventArgs
    {
        /// <summary>
        /// ジョブにかかった時間
        /// </summary>
        public TimeSpan ProcessingTime { get; set; }
    }

    /// <summary>
    /// ジョブが失敗したときの引数
    /// </summary>
    public class JobFailEventArgs : EventArgs
    {
        /// <summary>
        /// ジョブが送出した例外
        /// </summary>
        public Exception InternalException { get; set; }
    }

    /// <summary>
    /// 進捗の通知(ProgressChangedEventArgs.UserState)に付ける情報
    /// </summary>
    public class ProgressArg
    {
        /// <summary>ジョブ名</summary>
        public string JobName { get; set; }

        /// <summary>通知した時刻</summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>終わったジョブ(または手順)の数</summary>
        public int JobIndex { get; set; }

        /// <summary>ジョブ(または手順)の総数</summary>
        public int JobCount { get; set; }

        /// <summary>次のジョブの開始予定時刻</summary>
        public DateTime NextTimeLap { get; set; }
    }
}
