namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter
{
    /// <summary>
    /// カメラのゲインタイプ
    /// </summary>
    public enum ECameraGainType
    {
    }
}
