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

        /// <summary> 画像データの情報 </summary>
        public ImageDataInfo ImageDataInfo { get; set; } = new ImageDataInfo();

        /// <summary> 測定した装置の情報 </summary>
        public MachineInfo MachineInfo { get; set; } = new MachineInfo();

        /// <summary> 測定の結果(開始・終了時刻と終わり方) </summary>
        public ResultInfo ResultInfo { get; set; } = new ResultInfo();

        /// <summary> マップの表示設定(古い結果には無い) </summary>
        public MapParameter MapParameter { get; set; }

        /// <summary> 保存した画像の種類 </summary>
        public SaveImageFileInfo ImageFileInfo { get; set; } = new SaveImageFileInfo();
    }
}
