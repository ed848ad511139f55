/*
 * Holds one OME output flag, maps it to a single attribute of an XML element, and has GenDefault
 * leave the flag off.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// OME 設定
    /// </summary>
    [Serializable]
    public class OMEOptions
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "OMEOptions";

        /// <summary> 各画像の ImageDescription タグ(270)に OME-XML を書くかどうか </summary>
        public bool WritesOMEXMLToEachImageTag270 { get; set; }

        /// <summary>
        /// インスタンスを取得します(属性は必須)。
        /// </summary>
        public static OMEOptions GetInstance(XElement element)
        {
            // The attribute is required: the bool cast throws when it is absent, and its text must
            // parse as an XML boolean.
            return new OMEOptions
            {
                WritesOMEXMLToEachImageTag270 = (bool)element.Attribute(ICMSchemaUtil.NS + nameof(WritesOMEXMLToEachImageTag270)),
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(WritesOMEXMLToEachImageTag270), this.WritesOMEXMLToEachImageTag270);
            return element;
        }

        /// <summary>
        /// デフォルト値を生成します。
        /// </summary>
        public static OMEOptions GenDefault()
        {
            return new OMEOptions { WritesOMEXMLToEachImageTag270 = false };
        }
    }
}
