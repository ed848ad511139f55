/*
 * Holds whether temperature is controlled, the target in degrees Celsius and whether the sample or
 * the chamber is regulated, and converts these to and from an XML element in the ICMSchemaUtil.NS
 * namespace. GetInstance reads what GetElement writes, so the attribute names, taken from the
 * property names, must match on both sides.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 温度制御パラメータ
    /// </summary>
    [Serializable]
    public class TemperatureControlParameter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "TemperatureControlParameter";

        /// <summary> 温度制御をするかどうか </summary>
        public bool DoControl { get; set; }

        /// <summary> 目標温度[℃] </summary>
        public decimal TargetValue { get; set; }

        /// <summary> 試料とチャンバーのどちらの温度を制御するか(省略可、既定は Sample) </summary>
        public ETemperatureControlMode ControlMode { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(ControlMode のほかは必須)
        /// </summary>
        public static TemperatureControlParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // DoControl and TargetValue use the explicit XAttribute conversions, which throw when
            // the attribute is missing or cannot be parsed. ControlMode is parsed by member name,
            // case-sensitively, and falls back to Sample only when the attribute is absent;
            // unknown text still throws.
            return new TemperatureControlParameter
            {
                DoControl = (bool)element.Attribute(ns + nameof(DoControl)),
                TargetValue = (decimal)element.Attribute(ns + nameof(TargetValue)),
                ControlMode = element.Attribute(ns + nameof(ControlMode)) is XAttribute mode
                    ? (ETemperatureControlMode)Enum.Parse(typeof(ETemperatureControlMode), mode.Value) : ETemperatureControlMode.Sample,
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(DoControl), this.DoControl);
            element.SetAttributeValue(ns + nameof(TargetValue), this.TargetValue);
            // The enum is written as its member name, such as Chamber, which is what Enum.Parse in
            // GetInstance reads back.
            element.SetAttributeValue(ns + nameof(ControlMode), this.ControlMode);
            return element;
        }

        public object Clone()
        {
            // Every property is a value type, so the shallow copy shares no state with the
            // original.
            return this.MemberwiseClone();
        }

        /// <summary>37℃ で制御する設定</summary>
        public static TemperatureControlParameter GenDefault()
        {
            // ControlMode keeps its default, Sample, the first enum member.
            return new TemperatureControlParameter { DoControl = true, TargetValue = 37.0M };
        }
    }

    /// <summary> Which temperature the controller regulates: the sample's or the chamber's </summary>
    public enum ETemperatureControlMode
    {
        Sample,
        Chamber,
    }
}
