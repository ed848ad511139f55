using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャンネルで使う光源のパラメータ(光源番号、名前、出力)
    /// </summary>
    [Serializable]
    public class LightSourceParameter : ICloneable
    {
        /// <summary> 光源番号 </summary>
        public int LightSourceIndex { get; set; }

        /// <summary> 光源名 </summary>
        public string Name { get; set; }

        /// <summary> 出力 </summary>
        public decimal Power { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
