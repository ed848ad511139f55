using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影チャンネル
    /// </summary>
    [Serializable]
    public class Channel
    {
        /// <summary> カメラ設定 </summary>
        public CameraSetting CameraSetting { get; set; } = new CameraSetting();
    }
}
