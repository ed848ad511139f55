namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// アラーム定義ファイルに記述された、1つのコードの表示情報。
    /// </summary>
    public class AlarmInfo
    {
        /// <summary>
        /// アラームのコード
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// タイトル
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// メッセージ(string.Format の書式)
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 対処(string.Format の書式)
        /// </summary>
        public string Action { get; set; }
    }
}
