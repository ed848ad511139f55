using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャンネルのカメラ設定
    /// </summary>
    [Serializable]
    public class CameraSetting
    {
        /// <summary> 接続しているカメラの情報 </summary>
        public CameraConnectionInfo CameraConnectionInfo { get; set; } = new CameraConnectionInfo();
    }
}
