/*
 * Holds one on/off setting with an optional default and display attribute. It is read from and
 * written to schema-namespaced XML using the same attribute names. Clone deep-copies the
 * attribute.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// ON/OFF の設定項目(値、既定値と表示属性)
    /// </summary>
    [Serializable]
    public class BoolSettingItemBase : ICloneable
    {
        /// <summary> 表示属性 </summary>
        public ItemAttr Attribute { get; set; }

        /// <summary> 値 </summary>
        public bool Value { get; set; }

        /// <summary> 既定値(無ければ null) </summary>
        public bool? Default { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(Value は必須、Default は省略可)
        /// </summary>
        public static BoolSettingItemBase GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var item = new BoolSettingItemBase();
            // The explicit bool cast throws when the Value attribute is missing, while the bool?
            // cast below yields null, so only Default may be absent.
            item.Value = (bool)element.Attribute(ns + "Value");
            item.Default = (bool?)element.Attribute(ns + "Default");
            XElement attr = element.Element(ns + ItemAttr.Element_Name);
            if (attr != null)
            {
                item.Attribute = ItemAttr.GetInstance(attr);
            }

            return item;
        }

        /// <summary>
        /// 各プロパティを格納したXElementを取得する
        /// </summary>
        /// <param name="elementName">要素名</param>
        public XElement GetElement(string elementName)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + elementName);
            element.SetAttributeValue(ns + "Value", this.Value);
            // A null Default makes SetAttributeValue leave the attribute out, which GetInstance
            // reads back as null.
            element.SetAttributeValue(ns + "Default", this.Default);
            if (this.Attribute != null)
            {
                element.Add(this.Attribute.GetElement());
            }

            return element;
        }

        public object Clone()
        {
            var clone = (BoolSettingItemBase)this.MemberwiseClone();
            // Attribute is cloned so the copy's display settings change independently. Value and
            // Default are plain values, so the member-wise copy already separates them.
            clone.Attribute = this.Attribute == null ? null : (ItemAttr)this.Attribute.Clone();
            return clone;
        }
    }
}
