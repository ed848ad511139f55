using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 接続しているカメラの情報
    /// </summary>
    [Serializable]
    public class CameraConnectionInfo
    {
        /// <summary> カメラの製品名 </summary>
        public string ProductName { get; set; }
    }
}
