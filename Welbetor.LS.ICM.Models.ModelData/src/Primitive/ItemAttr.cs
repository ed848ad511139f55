/*
 * Holds the display attributes of a setting item as four optional strings and carries them to and
 * from one XML element, each string as an attribute in the same namespace. GetInstance and
 * GetElement mirror each other: a null property is left out on writing, and an absent attribute
 * reads back as null.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 設定項目の表示属性(表示名、名称、単位、説明)
    /// </summary>
    [Serializable]
    public class ItemAttr : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Attribute";

        /// <summary> 表示名 </summary>
        public string Caption { get; set; }

        /// <summary> 名称 </summary>
        public string Name { get; set; }

        /// <summary> 単位 </summary>
        public string Unit { get; set; }

        /// <summary> 説明 </summary>
        public string Description { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(属性はどれも省略可)
        /// </summary>
        public static ItemAttr GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // The string cast of a missing attribute gives null rather than throwing, so any
            // subset of the four attributes may be present.
            return new ItemAttr
            {
                Caption = (string)element.Attribute(ns + "Caption"),
                Name = (string)element.Attribute(ns + "Name"),
                Unit = (string)element.Attribute(ns + "Unit"),
                Description = (string)element.Attribute(ns + "Description"),
            };
        }

        /// <summary>
        /// XElementを取得する(null の項目は書かない)
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // SetAttributeValue removes the attribute when given null, so unset properties leave
            // no empty attributes behind.
            element.SetAttributeValue(ns + "Caption", this.Caption);
            element.SetAttributeValue(ns + "Name", this.Name);
            element.SetAttributeValue(ns + "Unit", this.Unit);
            element.SetAttributeValue(ns + "Description", this.Description);
            return element;
        }

        public object Clone()
        {
            // All members are strings, which are immutable, so the shallow copy does not tie the
            // clone to the original.
            return this.MemberwiseClone();
        }
    }
}
