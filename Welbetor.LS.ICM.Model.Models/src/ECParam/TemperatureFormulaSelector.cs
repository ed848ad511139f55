/*
 * Picks, for each channel, one temperature formula and one sample temperature estimator from their
 * candidate lists. The conditions are plain settable properties. SsrFormula and SsrEstimator run
 * their query again on each get, so the next get follows any change to a condition. A candidate is
 * dropped when GetPriority returns null for the current conditions. Among the rest, the lowest
 * priority value wins for each channel. A channel with no remaining candidate is left out of the
 * result.
 */
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    /// <summary>
    /// 温度テーブルの計算式の候補から、設定温度と条件に合う計算式をチャンネル毎に一つ選ぶ。
    /// </summary>
    public class TemperatureFormulaSelector
    {
        /// <summary> 計算式の候補 </summary>
        public List<TemperatureFormulaSelectionQuery> OriginalQuerys { get; set; } = new List<TemperatureFormulaSelectionQuery>();

        /// <summary> 設定温度[℃] </summary>
        public decimal SettingTemperature_degree { get; set; }

        /// <summary> 液浸モード </summary>
        public ImmersionType LensImmersion { get; set; } = ImmersionType.Dry;

        /// <summary> 水加熱の有無 </summary>
        public bool IsWaterSupplyEnabled { get; set; }

        /// <summary> ガス流量[ml/min] </summary>
        public decimal Gasflow_mlPerMin { get; set; }

        /// <summary>
        /// SSR の計算式。設定温度が範囲 [下限, 上限) にあり条件に合うもののうち、チャンネル毎に最も優先度の高いもの。
        /// </summary>
        public List<TemperatureFormulaSelectionQuery> SsrFormula
        {
            // Only SSR candidates are chosen here. A new list is built on every get.
            get { return this.Select(EPIDControlDeviceType.SSR); }
        }

        private List<TemperatureFormulaSelectionQuery> Select(EPIDControlDeviceType deviceType)
        {
            // The range includes its low end and excludes its high end. A formula with low 20 and
            // high 30 takes a setting of 20 but not 30, so neighbouring ranges do not overlap. In
            // the ordering step, channel 1 candidates with priorities 2 and 1 give the priority 1
            // formula. On a tie, OrderBy keeps list order, so the earlier candidate wins.
            return this.OriginalQuerys
                .Where(q => q.DeviceType == deviceType)
                .Where(q => q.Formula.TemperatureRangeLow_degree <= this.SettingTemperature_degree && this.SettingTemperature_degree < q.Formula.TemperatureRangeHigh_degree)
                .Select(q => new { Query = q, Priority = q.Formula.GetPriority(this.LensImmersion, this.IsWaterSupplyEnabled, this.Gasflow_mlPerMin) })
                .Where(a => a.Priority != null)
                .GroupBy(a => a.Query.Ch)
                .Select(g => g.OrderBy(a => a.Priority).First().Query)
                .ToList();
        }
    }

    /// <summary>
    /// 試料温度推定の候補から、液浸モードに合う推定をチャンネル毎に一つ選ぶ。
    /// </summary>
    public class SampleTemperatureEstimatorSelector
    {
        /// <summary> 推定の候補 </summary>
        public List<SampleTemperatureEstimatorSelectionQuery> OriginalQueries { get; set; } = new List<SampleTemperatureEstimatorSelectionQuery>();

        /// <summary> 液浸モード </summary>
        public ImmersionType LensImmersion { get; set; }

        /// <summary>
        /// SSR の推定。液浸モードに合うもののうち、チャンネル毎に最も優先度の高いもの。
        /// </summary>
        public List<SampleTemperatureEstimatorSelectionQuery> SsrEstimator
        {
            get
            {
                // Unlike the formulas, estimators have no temperature range. Only the immersion
                // mode decides whether a candidate's priority is null. Candidates are grouped by
                // the estimator's own Ch.
                return this.OriginalQueries
                    .Where(q => q.Estimator.DeviceType == EPIDControlDeviceType.SSR)
                    .Select(q => new { Query = q, Priority = q.Estimator.GetPriority(this.LensImmersion) })
                    .Where(a => a.Priority != null)
                    .GroupBy(a => a.Query.Estimator.Ch)
                    .Select(g => g.OrderBy(a => a.Priority).First().Query)
                    .ToList();
            }
        }
    }
}
