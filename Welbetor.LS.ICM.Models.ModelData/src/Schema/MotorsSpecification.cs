using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// モーターの仕様(1 パルスあたりの移動量)
    /// </summary>
    [Serializable]
    public class MotorsSpecification
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "MotorsSpecification";

        /// <summary> XY ステージの分解能[um/pulse] </summary>
        public decimal XYStageResolution { get; set; }

        /// <summary> Z モーターの分解能[um/pulse] </summary>
        public decimal ZMotorResolution { get; set; }

        /// <summary> 補正環モーターの分解能[degree/pulse](補正環モーターが無ければ null) </summary>
        public decimal? MSCorrectionCollarResolution { get; set; }

        /// <summary> Z モーターの移動限界[um] </summary>
        public decimal ZMotorLimit { get; set; }

        /// <summary> ND フィルタモーターの分解能(ND フィルタモーターが無ければ null) </summary>
        public decimal? NDFilterMotorResolution { get; set; }

        /// <summary>
        /// XY ステージと Z モーターが 0.1um/pulse、補正環モーター無しの仕様を生成します。
        /// </summary>
        public static MotorsSpecification GenDefault()
        {
            return new MotorsSpecification { XYStageResolution = 0.1m, ZMotorResolution = 0.1m };
        }
    }
}
