namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// アラームの種別
    /// </summary>
    public enum EAlarmKind
    {
        /// <summary>
        /// アラーム
        /// </summary>
        Alarm,

        /// <summary>
        /// 注意報
        /// </summary>
        Caution,

        /// <summary>
        /// 警報
        /// </summary>
        Error,

        /// <summary>
        /// メンテナンス情報
        /// </summary>
        MaintenanceInfo,

        /// <summary>
        /// 続けるか止めるかを問うアラーム(ダイアログの種類の無い表示では Alarm と同じ)
        /// </summary>
        ContinueOrQuit,
    }
}
