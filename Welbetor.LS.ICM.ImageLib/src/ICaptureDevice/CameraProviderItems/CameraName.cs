/*
 * Camera models held in CameraParameter.CameraItem.Name and compared by CameraParameterComparer.
 */
namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems
{
    /// <summary>
    /// カメラ名
    /// </summary>
    public enum CameraName
    {
#pragma warning disable 1591
        /// <summary>
        /// First member with value 0, so a CameraItem holds it until a name is set.
        /// </summary>
        Undefined,
        Zyla_EN_BU,
        CV8000,
        DummyCamera,
        DummyCameraDcam1344,
        ImagEModel1,
        ImagEModel2,
        C4742_80,
        C9100_13,
        Zyla4p2,
        Zyla_5_5,
        Zyla5_5_CL,
        Neo5_5_CL,
        ORCA_Flash_40,
        ORCA_Flash4V2,
        ORCA_Fusion,
        ALLIED2X,
        Grasshopper,
        OPAL,
        CameraLink,
        Silent,
        ExternalCaptureSoftware,
        WrapUears,
#pragma warning restore 1591
    }
}
