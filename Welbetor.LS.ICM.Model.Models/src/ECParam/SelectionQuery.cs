/*
 * Candidates that the selectors filter, group by channel and rank by priority.
 */
namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    /// <summary>
    /// 温調デバイス (種別と ch) ごとに選ぶ温度計算式の候補
    /// </summary>
    public class TemperatureFormulaSelectionQuery
    {
        public EPIDControlDeviceType DeviceType { get; set; }
        /// <summary>
        /// The channel the formula applies to. The selector keeps at most one formula per Ch.
        /// </summary>
        public int Ch { get; set; }
        public TemperatureFormula Formula { get; set; }
    }

    /// <summary>
    /// 試料温度推定の候補
    /// </summary>
    public class SampleTemperatureEstimatorSelectionQuery
    {
        public SampleTemperatureEstimator Estimator { get; set; }
    }
}
