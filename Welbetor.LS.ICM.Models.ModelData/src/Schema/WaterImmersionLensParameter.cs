using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 水浸レンズの設定(ユーザー設定)
    /// </summary>
    [Serializable]
    public class WaterImmersionLensParameter
    {
        /// <summary> 水浸レンズを使うときも XY ステージの速さを優先するか </summary>
        public bool IsSpeedOnPriority { get; set; }
    }
}
