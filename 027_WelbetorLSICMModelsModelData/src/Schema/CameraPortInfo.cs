using System;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// カメラの接続先(カメラ番号と、カメラ・グラバのパラメータ)
    /// </summary>
    [Serializable]
    public class CameraPortInfo
    {
        /// <summary> カメラ番号(CameraSetting.Number で指す) </summary>
        public int Number { get; set; }

        /// <summary> カメラとグラバのパラメータ </summary>
        public CameraParameter CameraParameter { get; set; } = new CameraParameter();
    }
}
