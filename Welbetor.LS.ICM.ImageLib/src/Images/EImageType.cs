/*
 * Enumerates the four image kinds, numbered 0 to 3 in declaration order.
 */
namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像種別
    /// </summary>
    public enum EImageType
    {
#pragma warning disable 1591
        Gray16,
        Float,
        Binary,
        Label,
#pragma warning restore 1591
    }
}
