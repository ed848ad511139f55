using Welbetor.LS.ICM.Util;
namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// 対話型ダイアログで用いられるキーコマンドボタン。
    /// </summary>
    public enum EDialogButton
    {
        /// <summary>
        /// 閉じる コマンドボタン
        /// </summary>
        Close,

        /// <summary>
        /// OK コマンドボタン
        /// </summary>
        OK,

        /// <summary>
        /// キャンセル コマンドボタン
        /// </summary>
        Cancel,

        /// <summary>
        /// 中止 コマンドボタン
        /// </summary>
        Abort,

        /// <summary>
        /// 再試行 コマンドボタン
        /// </summary>
        Retry,

        /// <summary>
        /// 無視 コマンド ボタン
        /// </summary>
        Ignore,

        /// <summary>
        /// 承認 コマンドボタン
        /// </summary>
        Accept,

        /// <summary>
        /// 停止 コマンドボタン
        /// </summary>
        Stop,
    }
}
