/*
 * Imaging sensor kinds; CMOS58, with value 0, is the type's default.
 */
namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 撮像素子の種類
    /// </summary>
    public enum EImagingDevice
    {
#pragma warning disable 1591
        CMOS58,
        CVSPEED,
#pragma warning restore 1591
    }
}
