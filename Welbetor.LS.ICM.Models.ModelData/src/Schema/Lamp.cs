/*
 * Transmitted-light lamp source. It reads and writes its XML element, which holds the index, name
 * and shutter-management flag as attributes and Power as a child element. It converts itself to a
 * LightSourceParameter for channel use and compares equal to another lamp by name.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ランプ光源(透過照明)
    /// </summary>
    [Serializable]
    public class Lamp : ILightSource
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Lamp";

        /// <summary> 光源番号 </summary>
        public int LightSourceIndex { get; set; }

        /// <summary> 光源名 </summary>
        public string Name { get; set; }

        /// <summary> 光量設定 </summary>
        public NumericSettingItemBase<decimal> Power { get; set; } = new NumericSettingItemBase<decimal>();

        /// <summary> シャッター設定 </summary>
        public Shutter Shutter { get; set; } = new Shutter();

        /// <summary>
        /// xmlからインスタンスを生成する(LightSourceIndex, Name, Power は必須)
        /// </summary>
        public static Lamp GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // A missing LightSourceIndex attribute makes the int cast throw, and a missing Name
            // makes .Value throw on null. A missing DoShutterManagement gives false. Shutter is
            // rebuilt holding only that flag.
            return new Lamp
            {
                LightSourceIndex = (int)element.Attribute(ns + nameof(LightSourceIndex)),
                Name = element.Attribute(ns + nameof(Name)).Value,
                Power = NumericSettingItemBase<decimal>.GetInstance(element.Element(ns + nameof(Power))),
                Shutter = new Shutter { DoShutterManagement = (bool?)element.Attribute(ns + nameof(Schema.Shutter.DoShutterManagement)) ?? false },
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
            // The shutter flag is written on the Lamp element itself, not as a Shutter child,
            // matching where GetInstance reads it.
            element.SetAttributeValue(ns + nameof(Schema.Shutter.DoShutterManagement), this.Shutter.DoShutterManagement);
            element.Add(this.Power.GetElement(nameof(Power)));
            return element;
        }

        /// <summary>
        /// 光源パラメータに変換します(光量は現在の設定値、露光時間は未設定)。
        /// </summary>
        public LightSourceParameter ToLightSourceParameter()
        {
            // WaveLength and Exposure stay 0. Target points back to this lamp so users of the
            // parameter can reach the configured source.
            return new LightSourceParameter
            {
                LightSourceIndex = this.LightSourceIndex,
                Name = this.Name,
                Type = LightSourceType.Lamp,
                Caption = this.Name,
                Power = this.Power.Value,
                Target = this,
            };
        }

        /// <summary>
        /// 種類と名前が同じなら同じ光源とみなす(どの光源番号に置いたかは問わない。管理ツールが
        /// 装置構成の光源を選択可能な光源の一覧から探す)。
        /// </summary>
        public bool Equals(ILightSource other)
        {
            // LightSourceIndex is ignored. A lamp never equals a laser of the same name, and a
            // null argument gives false.
            return other is Lamp && this.Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ILightSource);
        }

        public override int GetHashCode()
        {
            // The hash uses only Name, consistent with Equals.
            return this.Name == null ? 0 : this.Name.GetHashCode();
        }

        public object Clone()
        {
            // MemberwiseClone alone would leave Power and Shutter shared with the original, so
            // each is replaced with its own Clone result.
            var clone = (Lamp)this.MemberwiseClone();
            clone.Power = (NumericSettingItemBase<decimal>)this.Power.Clone();
            clone.Shutter = (Shutter)this.Shutter.Clone();
            return clone;
        }
    }
}
