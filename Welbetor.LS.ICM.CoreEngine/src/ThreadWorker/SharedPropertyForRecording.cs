namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker
{
    /// <summary>
    /// 測定ワーカー(TimeLapseWorker, LiveRecordingWorker)が共有する処理状態
    /// </summary>
    public static class SharedPropertyForRecording
    {
        /// <summary>
        /// 処理状態
        /// </summary>
        public static EProcessingStatus ProcessingStatus { get; set; }

        /// <summary>
        /// 実行中のジョブ番号(1～)
        /// </summary>
        public static int CurrentJobNumber { get; set; }
    }
}
