using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影フィールド(ウェル中心からの位置[μm]と Z のボトムオフセット)
    /// </summary>
    [Serializable]
    public class Field : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Field";

        /// <summary> X 位置[μm] </summary>
        public decimal X { get; set; }

        /// <summary> Y 位置[μm] </summary>
        public decimal Y { get; set; }

        /// <summary> Z のボトムオフセット(XML には保存しない) </summary>
        public ZPosition BottomOffset { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(X, Y 属性は必須)
        /// </summary>
        public static Field GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new Field
            {
                X = (decimal)element.Attribute(ns + "X"),
                Y = (decimal)element.Attribute(ns + "Y"),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "X", this.X);
            element.SetAttributeValue(ns + "Y", this.Y);
            return element;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
