using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.C4742_80_12AG
{
    /// <summary>
    /// C4742-80-12AG(冷却 CCD、CameraLink)
    /// </summary>
    public class C4742_80_12AG : CameraLinkCamera
    {
        /// <summary>コンストラクタ</summary>
        public C4742_80_12AG(CameraParameter param)
            : base(param)
        {
        }
    }
}
