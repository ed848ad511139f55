/*
 * Layers a serial link over the grabber camera. Open first opens the grabber through the base
 * class, then opens the serial port built from the parameter at BaudRate. Close undoes both in
 * reverse order. If the port fails to open, the grabber is closed again and the exception is
 * rethrown, so the camera is left closed rather than half open.
 */
using Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera.Item;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera
{
    /// <summary>
    /// CameraLink ボードで取り込み、ボードのシリアルポートを開いて使うカメラ
    /// 露光はボードのシャッタートリガ(周期・幅)で決める
    /// </summary>
    public abstract class CameraLinkCamera : GrabberCamera
    {
        private CameraLinkCommunication communication;

        /// <summary>コンストラクタ</summary>
        protected CameraLinkCamera(CameraParameter param)
            : base(param)
        {
        }

        /// <summary>シリアルポートの通信速度</summary>
        protected virtual int BaudRate => 9600;

        /// <summary>カメラ制御用のシリアルポート</summary>
        protected CameraLinkCommunication Communication => this.communication;

        /// <summary>グラバを開いてから、パラメータのシリアルポートを開く</summary>
        public override void Open()
        {
            // When the grabber already exists, Open returns without creating a second serial
            // connection.
            if (!this.IsClosed)
            {
                return;
            }
            base.Open();
            // BaudRate is read here, so a model that overrides it gets its own speed instead of
            // 9600.
            this.communication = new CameraLinkCommunication(this.Parameter, this.BaudRate, "\r", "None", 8, "One", 1000, 1000);
            try
            {
                this.communication.Open();
            }
            catch
            {
                this.communication = null;
                base.Close();
                throw;
            }
        }

        /// <summary>シリアルポートとグラバを閉じる</summary>
        public override void Close()
        {
            this.communication?.Close();
            this.communication = null;
            base.Close();
        }
    }
}
