/*
 * Incubation gas setting: whether CO2 is controlled and to what percentage, whether gas flow is
 * controlled and at what rate, and an O2 target. The values are stored as attributes on one
 * element. GetElement writes all five attributes; GetInstance requires four of them and tolerates
 * a missing O2 target.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// CO2 濃度制御パラメータ
    /// </summary>
    [Serializable]
    public class Co2ControlParameter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Co2ControlParameter";

        /// <summary> CO2 濃度を制御するかどうか </summary>
        public bool DoCo2Control { get; set; }

        /// <summary> 目標 CO2 濃度[%] </summary>
        public decimal TargetCO2Value { get; set; }

        /// <summary> ガス流量を制御するかどうか </summary>
        public bool IsFlowControlEnabled { get; set; }

        /// <summary> ガス流量[ml/min] </summary>
        public decimal GasflowValue { get; set; }

        /// <summary> 目標 O2 濃度[%](0 は制御しない) </summary>
        public decimal TargetOValue { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(属性はすべて必須)
        /// </summary>
        public static Co2ControlParameter GetInstance(XElement element)
        {
            // Each of the four non-nullable casts throws when its attribute is missing;
            // TargetOValue alone falls back to 0, which by the property's definition means O2 is
            // not controlled.
            XNamespace ns = ICMSchemaUtil.NS;
            return new Co2ControlParameter
            {
                DoCo2Control = (bool)element.Attribute(ns + nameof(DoCo2Control)),
                TargetCO2Value = (decimal)element.Attribute(ns + nameof(TargetCO2Value)),
                IsFlowControlEnabled = (bool)element.Attribute(ns + nameof(IsFlowControlEnabled)),
                GasflowValue = (decimal)element.Attribute(ns + nameof(GasflowValue)),
                TargetOValue = (decimal?)element.Attribute(ns + nameof(TargetOValue)) ?? 0m,
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(DoCo2Control), this.DoCo2Control);
            // LINQ to XML formats decimal and bool with XmlConvert, and the casts in GetInstance
            // parse with it too, so values round-trip independent of the current culture.
            element.SetAttributeValue(ns + nameof(TargetCO2Value), this.TargetCO2Value);
            element.SetAttributeValue(ns + nameof(IsFlowControlEnabled), this.IsFlowControlEnabled);
            element.SetAttributeValue(ns + nameof(GasflowValue), this.GasflowValue);
            element.SetAttributeValue(ns + nameof(TargetOValue), this.TargetOValue);
            return element;
        }

        public object Clone()
        {
            // All fields are value types, so this shallow copy is fully independent of the
            // original.
            return this.MemberwiseClone();
        }

        /// <summary>CO2 5% で制御する設定</summary>
        public static Co2ControlParameter GenDefault()
        {
            // TargetOValue is left at 0, so the default setting does not control O2.
            return new Co2ControlParameter
            {
                DoCo2Control = true,
                TargetCO2Value = 5.0M,
                IsFlowControlEnabled = false,
                GasflowValue = 0M,
            };
        }
    }
}
