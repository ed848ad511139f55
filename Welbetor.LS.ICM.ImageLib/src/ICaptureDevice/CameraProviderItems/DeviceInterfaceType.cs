namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems
{
    /// <summary>
    /// カメラとの接続方式
    /// </summary>
    public enum DeviceInterfaceType
    {
#pragma warning disable 1591
        CameraLink,
        CL3,
        Serial,
        DCAM,
        Andor,
        Zyla_5_5,
#pragma warning restore 1591
    }
}
