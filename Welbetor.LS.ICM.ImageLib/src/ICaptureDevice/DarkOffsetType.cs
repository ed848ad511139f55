/*
 * Dark offset methods; FixedCapture, with value 0, is the default when none is set.
 */
namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 暗画像オフセットの取り方
    /// </summary>
    public enum DarkOffsetType
    {
#pragma warning disable 1591
        FixedCapture,
        CYCLED404,
#pragma warning restore 1591
    }
}
