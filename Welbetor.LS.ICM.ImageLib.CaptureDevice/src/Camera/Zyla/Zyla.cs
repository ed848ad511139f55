using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.Zyla
{
    /// <summary>
    /// Zyla(sCMOS、Andor SDK3 で取り込む)
    /// </summary>
    public class Zyla : GrabberCamera
    {
        /// <summary>コンストラクタ</summary>
        public Zyla(CameraParameter param)
            : base(param)
        {
        }
    }
}
