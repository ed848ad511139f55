namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems
{
    /// <summary>
    /// カメラ名
    /// </summary>
    public enum CameraName
    {
#pragma warning disable 1591
        Zyla_EN_BU,
        CV8000,
#pragma warning restore 1591
    }
}
