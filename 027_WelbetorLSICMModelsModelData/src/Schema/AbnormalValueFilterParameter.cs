using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// フラットフィールド補正で異常値(ピーク)を除くフィルタの設定
    /// </summary>
    [Serializable]
    public class AbnormalValueFilterParameter
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AbnormalValueFilterParameter";

        /// <summary> 現在のレンズでピークカットフィルタを使うかどうか </summary>
        public bool IsCurrentLensPeakCutFilterEnabled { get; set; }

        /// <summary>
        /// インスタンスを取得します(属性は必須)。
        /// </summary>
        public static AbnormalValueFilterParameter GetInstance(XElement element)
        {
            return new AbnormalValueFilterParameter
            {
                IsCurrentLensPeakCutFilterEnabled = (bool)element.Attribute(ICMSchemaUtil.NS + nameof(IsCurrentLensPeakCutFilterEnabled)),
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(IsCurrentLensPeakCutFilterEnabled), this.IsCurrentLensPeakCutFilterEnabled);
            return element;
        }

        /// <summary>
        /// デフォルト値を生成します。
        /// </summary>
        public static AbnormalValueFilterParameter GenDefault()
        {
            return new AbnormalValueFilterParameter { IsCurrentLensPeakCutFilterEnabled = false };
        }
    }
}
