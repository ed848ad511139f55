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
        /// <summary>Zyla 5.5 の接続(Andor SDK3 でつなぐので Andor の別名)</summary>
        Zyla_5_5 = Andor,
#pragma warning restore 1591
    }
}
