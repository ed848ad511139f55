using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.ImagEM
{
    /// <summary>
    /// ImagEM(EM-CCD、CameraLink)
    /// </summary>
    public class ImagEM : CameraLinkCamera
    {
        /// <summary>コンストラクタ</summary>
        public ImagEM(CameraParameter param)
            : base(param)
        {
        }
    }
}
