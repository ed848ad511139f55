/*
 * Board or driver names held in GrabberItem.DeviceInterfaceName; YUHB, the first, is what an unset
 * item holds.
 */
namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems
{
    /// <summary>
    /// 接続先(ボード・ドライバ)名
    /// </summary>
    public enum DeviceInterfaceName
    {
#pragma warning disable 1591
        YUHB,
        LA_IPM5400_SCM,
        HAMAMATSU,
        BITRAN,
        SDK,
        ORCA_Flash_40,
        C9100_13,
        Zyla_5_5,
#pragma warning restore 1591
    }
}
