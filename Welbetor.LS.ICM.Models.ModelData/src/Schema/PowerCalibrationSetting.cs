/*
 * Describes the target and allowed range of laser output for calibration, how many monitor
 * readings are averaged and how the power is stepped for linearity, and converts these to and from
 * XML attributes. The per-wavelength factories all call one private builder. It scales only the
 * three power values by a ratio and leaves the monitor settings fixed. Clone is a memberwise copy,
 * and every member is a value type, so the copy is independent.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// レーザー出力の校正設定(目標値と許容範囲[mW]、モニタの測り方)
    /// </summary>
    [Serializable]
    public class PowerCalibrationSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "PowerCalibrationSetting";

        /// <summary> 目標出力[mW] </summary>
        public decimal TargetValue { get; set; }

        /// <summary> 許容最小出力[mW] </summary>
        public decimal Min { get; set; }

        /// <summary> 許容最大出力[mW] </summary>
        public decimal Max { get; set; }

        /// <summary> モニタ値の平均回数 </summary>
        public int MonitorAverageCount { get; set; }

        /// <summary> 直線性を測るときの出力の刻み[%] </summary>
        public int MonitorPowerStep { get; set; }

        /// <summary> 直線性の許容誤差[%] </summary>
        public decimal LinearityPermissionLevel { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(属性はすべて必須)
        /// </summary>
        public static PowerCalibrationSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Each attribute is cast to a non-nullable type. A missing attribute throws
            // ArgumentNullException, and text that is not a valid XML number throws
            // FormatException.
            return new PowerCalibrationSetting
            {
                TargetValue = (decimal)element.Attribute(ns + nameof(TargetValue)),
                Min = (decimal)element.Attribute(ns + nameof(Min)),
                Max = (decimal)element.Attribute(ns + nameof(Max)),
                MonitorAverageCount = (int)element.Attribute(ns + nameof(MonitorAverageCount)),
                MonitorPowerStep = (int)element.Attribute(ns + nameof(MonitorPowerStep)),
                LinearityPermissionLevel = (decimal)element.Attribute(ns + nameof(LinearityPermissionLevel)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Attributes are written under the same namespaced names that GetInstance reads, so a
            // saved element reads back into the same values.
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(TargetValue), this.TargetValue);
            element.SetAttributeValue(ns + nameof(Min), this.Min);
            element.SetAttributeValue(ns + nameof(Max), this.Max);
            element.SetAttributeValue(ns + nameof(MonitorAverageCount), this.MonitorAverageCount);
            element.SetAttributeValue(ns + nameof(MonitorPowerStep), this.MonitorPowerStep);
            element.SetAttributeValue(ns + nameof(LinearityPermissionLevel), this.LinearityPermissionLevel);
            return element;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>405nm 用(出力値に ratio を掛ける)</summary>
        public static PowerCalibrationSetting GenDefault_405nm(decimal ratio)
        {
            // 405nm and 640nm share 3/2/4 mW. For example, ratio 0.5 gives target 1.5, min 1.0 and
            // max 2.0 mW.
            return GenDefault(3.0M, 2.0M, 4.0M, ratio);
        }

        /// <summary>488nm 用(出力値に ratio を掛ける)</summary>
        public static PowerCalibrationSetting GenDefault_488nm(decimal ratio)
        {
            // 488nm and 561nm share 4/3/5 mW. For example, ratio 2 gives target 8, min 6 and max
            // 10 mW.
            return GenDefault(4.0M, 3.0M, 5.0M, ratio);
        }

        /// <summary>561nm 用(出力値に ratio を掛ける)</summary>
        public static PowerCalibrationSetting GenDefault_561nm(decimal ratio)
        {
            return GenDefault(4.0M, 3.0M, 5.0M, ratio);
        }

        /// <summary>640nm 用(出力値に ratio を掛ける)</summary>
        public static PowerCalibrationSetting GenDefault_640nm(decimal ratio)
        {
            return GenDefault(3.0M, 2.0M, 4.0M, ratio);
        }

        /// <summary>
        /// The ratio multiplies target, min and max alike, so min ≤ target ≤ max still holds for
        /// any positive ratio. A ratio of 0 makes all three 0, and a negative ratio reverses their
        /// order. Averaging 10 readings, a 10% step and a 5% linearity tolerance do not depend on
        /// the ratio.
        /// </summary>
        private static PowerCalibrationSetting GenDefault(decimal target, decimal min, decimal max, decimal ratio)
        {
            return new PowerCalibrationSetting
            {
                TargetValue = target * ratio,
                Min = min * ratio,
                Max = max * ratio,
                MonitorAverageCount = 10,
                MonitorPowerStep = 10,
                LinearityPermissionLevel = 5M,
            };
        }
    }
}
