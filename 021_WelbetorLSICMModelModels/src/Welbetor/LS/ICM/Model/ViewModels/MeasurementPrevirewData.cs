namespace Welbetor.LS.ICM.Model.ViewModels
{
    /// <summary>
    /// 撮像中の画像(プレビュー表示、MIP/SUM、マップ)をまとめて持つ。
    /// </summary>
    public class MeasurementPrevirewData
    {
        /// <summary>設定を変えるたびにプレビューを撮り直すか</summary>
        public bool AutoPreviewMode { get; set; }
    }
}
