using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影結果のカメラに関する結果
    /// </summary>
    [Serializable]
    public class CameraApertureResults
    {
        /// <summary> 撮影時のスティッチ設定 </summary>
        public StitchParameter StitchParameter { get; set; } = new StitchParameter();
    }
}
