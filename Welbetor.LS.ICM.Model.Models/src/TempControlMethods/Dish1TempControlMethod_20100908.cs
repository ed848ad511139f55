/*
 * Turns a target dish temperature into control temperatures for four heaters and estimates
 * correction terms from measured temperatures. Each heater has a static table of ControlTempFunc
 * segments. A lookup picks the one segment whose half-open range contains the target and applies
 * its straight line, Multi × target + Add. The AddValueOf methods scale the gap between a measured
 * and a control temperature by a fixed factor per heater, chosen by immersion type for the lens.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Linq;

namespace Welbetor.LS.ICM.Model.Models.TempControlMethods
{
    public class Dish1TempControlMethod_20100908
    {
        public static float GetLensHeaterControlTemp(float targetTemp_degree)
        {
            // A target outside every segment (below 20.0, or 42.1 and above) makes SingleOrDefault
            // return null, so the call throws NullReferenceException; overlapping segments would
            // make SingleOrDefault throw. Example: 37.0 picks the last lens segment, giving 25/30
            // × 37 + 6.5666666 ≈ 37.40.
            return lensControlTempFuncs.SingleOrDefault(f => f.InRange(targetTemp_degree)).GetControlTemp(targetTemp_degree);
        }

        public static float GetUpperHeaterControlTemp(float targetTemp_degree)
        {
            return upperControlTempFuncs.SingleOrDefault(f => f.InRange(targetTemp_degree)).GetControlTemp(targetTemp_degree);
        }

        public static float GetLowerHeaterControlTemp(float targetTemp_degree)
        {
            return lowerControlTempFuncs.SingleOrDefault(f => f.InRange(targetTemp_degree)).GetControlTemp(targetTemp_degree);
        }

        public static float GetInHousingAirHeaterControlTemp(float targetTemp_degree)
        {
            return inHousingAirControlTempFuncs.SingleOrDefault(f => f.InRange(targetTemp_degree)).GetControlTemp(targetTemp_degree);
        }

        #region AddValueOf...
        private static float AddTargetTempEstimateValue(float controlTemp, float currentTemp, float varyTemp)
        {
            // Positive when the measured temperature is above the control temperature. Example
            // with the lower heater factor 0.9: control 37.0 and current 36.5 give (36.5 − 37.0) ×
            // 0.9 = −0.45.
            return (currentTemp - controlTemp) * varyTemp;
        }

        /// <summary>
        /// 1/10 ℃ 単位
        /// </summary>
        public static float AddValueOfLensHeater(ObjectiveLens lens, float ctrlTemp, float currentTemp)
        {
            // The table is rebuilt on every call, and an immersion type not listed throws
            // KeyNotFoundException. Dry lenses use 0.23 and all other listed types use 0.45.
            var varyTemp = new System.Collections.Generic.Dictionary<ImmersionType, float> {
                                { ImmersionType.Dry, 0.23f},
                                { ImmersionType.Silicone, 0.45f},
                                { ImmersionType.Glycerin, 0.45f},
                                { ImmersionType.Water, 0.45f},
                                { ImmersionType.Oil, 0.45f}
                             }[lens.Immersion];
            return AddTargetTempEstimateValue(ctrlTemp, currentTemp, varyTemp);
        }

        /// <summary>
        /// 1/10 ℃ 単位
        /// </summary>
        public static float AddValueOfUpperHeater(float ctrlTemp, float currentTemp)
        {
            return AddTargetTempEstimateValue(ctrlTemp, currentTemp, 0.17f);
        }

        /// <summary>
        /// 1/10 ℃ 単位
        /// </summary>
        public static float AddValueOfLowerHeater(float ctrlTemp, float currentTemp)
        {
            return AddTargetTempEstimateValue(ctrlTemp, currentTemp, 0.9f);
        }

        /// <summary>
        /// 1/10 ℃ 単位
        /// </summary>
        public static float AddValueOfHousingAirHeater(float controlTemp, float currentTemp)
        {
            return AddTargetTempEstimateValue(controlTemp, currentTemp, 0.16f);
        }
        #endregion
        #region TempControlFunc
        /// <summary>
        /// Adjacent segments meet at nearly the same value: at 37 the third line gives 0.95 × 37 +
        /// 2.25 = 37.40, matching the fourth.
        /// </summary>
        private static System.Collections.Generic.List<ControlTempFunc> lensControlTempFuncs
                = new System.Collections.Generic.List<ControlTempFunc>{
                    new ControlTempFunc(){RangeLow = 20.0f, RangeHigh = 30.0f, Multi = 0.99f, Add = 0.7f},
                    new ControlTempFunc(){RangeLow = 30.0f, RangeHigh = 35.0f, Multi = 1.02f, Add = -0.2f},
                    new ControlTempFunc(){RangeLow = 35.0f, RangeHigh = 37.0f, Multi = 0.95f, Add = 2.25f},
                    new ControlTempFunc(){RangeLow = 37.0f, RangeHigh = 42.1f, Multi = 25.0f/30.0f, Add = 6.5666666f},
                };

        private static System.Collections.Generic.List<ControlTempFunc> upperControlTempFuncs
                = new System.Collections.Generic.List<ControlTempFunc>{
                    new ControlTempFunc(){RangeLow = 20.0f, RangeHigh = 35.5f, Multi = 1.023441f, Add = -0.1832258f},
                    new ControlTempFunc(){RangeLow = 35.5f, RangeHigh = 42.1f, Multi = 17.0f/18.0f, Add = 2.6355555f},
                };

        /// <summary>
        /// At 25.0 the first line ends at 25.3, and the second starts at 1.0089474 × 25 + 0.0623684
        /// ≈ 25.29.
        /// </summary>
        private static System.Collections.Generic.List<ControlTempFunc> lowerControlTempFuncs
                = new System.Collections.Generic.List<ControlTempFunc>{
                    new ControlTempFunc(){RangeLow = 20.0f, RangeHigh = 25.0f, Multi = 1.0f, Add = 0.3f},
                    new ControlTempFunc(){RangeLow = 25.0f, RangeHigh = 35.5f, Multi = 1.0089474f, Add = 0.0623684f},
                    new ControlTempFunc(){RangeLow = 35.5f, RangeHigh = 37.0f, Multi = 1.12f, Add = -3.88f},
                    new ControlTempFunc(){RangeLow = 37.0f, RangeHigh = 42.1f, Multi = 1.13f, Add = -4.25f},
                };

        /// <summary>
        /// The second segment has Multi 0, so every target from 35.5 up to 42.1 maps to 33.0, the
        /// value the first line also reaches at 35.5.
        /// </summary>
        private static System.Collections.Generic.List<ControlTempFunc> inHousingAirControlTempFuncs
                = new System.Collections.Generic.List<ControlTempFunc>{
                    new ControlTempFunc(){RangeLow = 20.0f, RangeHigh = 35.5f, Multi = 0.9548387f, Add = -0.8967742f},
                    new ControlTempFunc(){RangeLow = 35.5f, RangeHigh = 42.1f, Multi = 0.0f, Add = 33.0f},
                };
        #endregion

    }

    public class ControlTempFunc
    {
        public float Multi { get; set; }
        public float Add { get; set; }
        public float RangeLow { get; set; }
        public float RangeHigh { get; set; }

        public bool InRange(float target)
        {
            // The low end is included and the high end excluded, so a boundary value such as 35.5
            // belongs only to the upper segment.
            return (target >= RangeLow && target < RangeHigh);
        }

        public float GetControlTemp(float target)
        {
            return (Multi * target) + Add;
        }
    }
}
