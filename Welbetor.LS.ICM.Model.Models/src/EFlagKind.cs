/*
 * Four measurement flag kinds, numbered 0 to 3 in declaration order.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 計測フラグの種類(色)
    /// </summary>
    public enum EFlagKind
    {
        R,
        G,
        B,
        Y,
    }
}
