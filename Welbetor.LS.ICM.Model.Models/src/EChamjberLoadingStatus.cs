/*
 * Loading state of an attachment. Unloaded is 0, so it is the default value.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// アタッチメント(チャンバー)の装填状態
    /// </summary>
    public enum EChamjberLoadingStatus
    {
        Unloaded,
        /// <summary>アタッチメントを読み込んだ</summary>
        Loaded,
    }
}
