namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// ログとその出力ファイルに使う日時の書式。
    /// </summary>
    public static class CV1000DateFormat
    {
        /// <summary>
        /// 日時(ログのレコード)
        /// </summary>
        public const string DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffzzz";

        /// <summary>
        /// 日付(システムログのファイル名)
        /// </summary>
        public const string DateFormat = "yyyyMMdd";

        /// <summary>
        /// 日時(出力ファイル名)
        /// </summary>
        public const string FileNameFormat = "yyyyMMdd_HHmmss";
    }
}
