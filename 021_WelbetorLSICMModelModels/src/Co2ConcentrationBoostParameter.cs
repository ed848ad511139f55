using System;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// CO2濃度ブースト(一時的な濃度上昇)の設定
    /// </summary>
    [Serializable]
    public class Co2ConcentrationBoostParameter
    {
    }
}
