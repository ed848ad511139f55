/*
 * No member sets a value, so None is 0 and is the default.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// AF結果の失敗状態。None は失敗なし。
    /// </summary>
    public enum EAFFailStatus
    {
        None,
        AFSucceedAndAutoFocusDataFail,
        AFSucceedAndAoutFocusDataFail2,
        BothFail3,
    }
}
