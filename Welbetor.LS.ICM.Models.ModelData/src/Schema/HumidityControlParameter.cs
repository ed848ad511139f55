/*
 * Holds one flag, whether humidity is controlled, and reads and writes it as a single required
 * attribute of its XML element. The factory method just sets that flag from its argument.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 湿度制御パラメータ
    /// </summary>
    [Serializable]
    public class HumidityControlParameter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "HumidityControlParameter";

        /// <summary> 湿度制御(加湿器への給水)をするかどうか </summary>
        public bool DoControl { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(属性は必須)
        /// </summary>
        public static HumidityControlParameter GetInstance(XElement element)
        {
            // The explicit bool cast on XAttribute throws when the attribute is missing or not a
            // boolean, so there is no default value here.
            return new HumidityControlParameter { DoControl = (bool)element.Attribute(ICMSchemaUtil.NS + nameof(DoControl)) };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new XElement(ns + Element_Name, new XAttribute(ns + nameof(DoControl), this.DoControl));
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>SS2000 の設定(制御するかどうかを指定する)</summary>
        public static HumidityControlParameter GenDefaultSS2000(bool doControl)
        {
            return new HumidityControlParameter { DoControl = doControl };
        }
    }
}
