using System.IO;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice
{
    /// <summary>
    /// カメラパラメータを作る
    /// </summary>
    public static class CameraParameterFactory
    {
        /// <summary>
        /// システムコンフィグレーションフォルダの DummyCamera.xml を設定ファイルにする、ダミーカメラのパラメータ
        /// </summary>
        public static CameraParameter CreateDummyCameraParameter()
        {
            return CreateDummyCameraParameter(FolderUtil.GetSystemConfiguration(true), CameraName.DummyCamera.ToString() + ".xml");
        }

        /// <summary>
        /// folder の fileName を設定ファイルにする、デバイスの無いグラバで取り込むダミーカメラのパラメータ
        /// </summary>
        public static CameraParameter CreateDummyCameraParameter(string folder, string fileName)
        {
            var param = new CameraParameter();
            param.Camera.Name = CameraName.DummyCamera;
            param.Camera.CamIniFile = Path.Combine(folder, fileName);
            param.Grabber.Name = GrabberName.Nodevice;
            return param;
        }
    }
}
