using System;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// CO2濃度ブースト(一時的な濃度上昇)の設定
    /// </summary>
    [Serializable]
    public class Co2ConcentrationBoostParameter
    {
        /// <summary>ブースト中に流す CO2 濃度[%]</summary>
        public float BoostConcentration_percent { get; set; } = 32;

        /// <summary>ブースト濃度で制御を続けられる時間[分](超えると Timeout)</summary>
        public double BoostTimeLimit_min { get; set; } = 6;
    }
}
