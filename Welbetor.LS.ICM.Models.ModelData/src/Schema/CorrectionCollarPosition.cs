using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 対物レンズの補正環の位置
    /// </summary>
    [Serializable]
    public class CorrectionCollarPosition
    {
    }

    /// <summary>
    /// 対物レンズの補正環の位置一覧と、補正環を回すモーターのチャンネル
    /// </summary>
    [Serializable]
    public class CorrectionCollarPositionList
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "CorrectionCollarPositionList";

        /// <summary> 補正環モーターのチャンネル番号 </summary>
        public int MotorChannelNumber { get; set; }

        /// <summary> 補正環の位置 </summary>
        public List<CorrectionCollarPosition> Positions { get; set; } = new List<CorrectionCollarPosition>();
    }
}
