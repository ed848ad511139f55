/*
 * Finds the image rotation of a channel's camera in the equipment configuration the whole process
 * shares. That configuration must be set before GetCamPortImageRotation is called.
 */
using System.Linq;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// チャネルが使うカメラの接続先を引くための装置構成(AppModel が設定する、プロセス全体で一つ)
    /// </summary>
    public static class ChannelCamportInfoWrap
    {
        /// <summary>装置構成</summary>
        public static EquipmentConfiguration EquipmentConfiguration { get; set; }

        /// <summary>
        /// チャネルのカメラの接続先(カメラキーの接続先、無ければ先頭)の画像の回転・反転
        /// </summary>
        public static ImageRotation GetCamPortImageRotation(Channel ch)
        {
            var ports = EquipmentConfiguration.CameraPortInfos;
            // The port is matched by the channel's camera setting key, and the first port is used
            // when no key matches.
            CameraPortInformation port = ports.FirstOrDefault(p => p.CameraParameterKey == ch.CameraSetting.Key) ?? ports.FirstOrDefault();
            // With no ports at all, a default ImageRotation is returned.
            return port == null ? new ImageRotation() : port.CameraParameter.ImageRotation;
        }
    }
}
