/*
 * Channel-level light source parameter stored as attributes of one XML element. Type and Caption
 * are optional when read. Target links to the configured source and is never written.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャンネルで使う光源のパラメータ(光源番号、名前、波長、出力、露光時間)
    /// </summary>
    [Serializable]
    public class LightSourceParameter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "LightSourceParameter";

        /// <summary> 光源番号 </summary>
        public int LightSourceIndex { get; set; }

        /// <summary> 光源名 </summary>
        public string Name { get; set; }

        /// <summary> 波長[nm] </summary>
        public int WaveLength { get; set; }

        /// <summary> 出力[%] </summary>
        public decimal Power { get; set; }

        /// <summary> 露光時間[ms] </summary>
        public decimal Exposure { get; set; }

        /// <summary> 光源区分 </summary>
        public LightSourceType Type { get; set; }

        /// <summary> 表示名 </summary>
        public string Caption { get; set; }

        /// <summary> 装置構成上の光源(XML には保存しない) </summary>
        public ILightSource Target { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(Type, Caption は省略可、他の属性は必須)
        /// </summary>
        public static LightSourceParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // A missing Type gives the enum's default value. A value that is not an enum name
            // makes Enum.Parse throw, and the match is case-sensitive.
            string type = (string)element.Attribute(ns + nameof(Type));
            // The string cast gives a null Caption when it is missing. The int and decimal casts
            // throw when LightSourceIndex, WaveLength, Power or Exposure is missing, and .Value
            // throws for a missing Name.
            return new LightSourceParameter
            {
                Type = type == null ? default(LightSourceType) : (LightSourceType)Enum.Parse(typeof(LightSourceType), type),
                Caption = (string)element.Attribute(ns + nameof(Caption)),
                LightSourceIndex = (int)element.Attribute(ns + nameof(LightSourceIndex)),
                Name = element.Attribute(ns + nameof(Name)).Value,
                WaveLength = (int)element.Attribute(ns + nameof(WaveLength)),
                Power = (decimal)element.Attribute(ns + nameof(Power)),
                Exposure = (decimal)element.Attribute(ns + nameof(Exposure)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(LightSourceIndex), this.LightSourceIndex);
            element.SetAttributeValue(ns + nameof(Name), this.Name);
            // The enum is written as its name, which is the form Enum.Parse in GetInstance reads
            // back.
            element.SetAttributeValue(ns + nameof(Type), this.Type);
            // SetAttributeValue with null writes no attribute, so a null Caption reads back as
            // null.
            element.SetAttributeValue(ns + nameof(Caption), this.Caption);
            element.SetAttributeValue(ns + nameof(WaveLength), this.WaveLength);
            element.SetAttributeValue(ns + nameof(Power), this.Power);
            element.SetAttributeValue(ns + nameof(Exposure), this.Exposure);
            return element;
        }

        public object Clone()
        {
            // This is a shallow copy: value members and strings are copied, while Target still
            // refers to the same light source object.
            return this.MemberwiseClone();
        }
    }
}
