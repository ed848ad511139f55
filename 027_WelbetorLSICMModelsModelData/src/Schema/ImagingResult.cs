using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影結果(チャンネルごとの画像情報とカメラの結果)
    /// </summary>
    [Serializable]
    public class ImagingResult
    {
        /// <summary> チャンネルごとの画像情報 </summary>
        public List<ChannelInfo> ChannelInfoList { get; set; } = new List<ChannelInfo>();

        /// <summary> カメラの結果 </summary>
        public CameraApertureResults CameraApertureResults { get; set; } = new CameraApertureResults();
    }
}
