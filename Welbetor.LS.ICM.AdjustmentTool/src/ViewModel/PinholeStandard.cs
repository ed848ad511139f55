using System.Windows.Threading;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>ピンホールのランク判定基準</summary>
    public enum PinholeStandard
    {
        /// <summary>Ver0：R2かR8との比のみの境界で判定</summary>
        Ver0,
        /// <summary>Ver1：標準仕様。R2対全1の比。R8対全2の比の境界で判定</summary>
        Ver1,
    }
}
