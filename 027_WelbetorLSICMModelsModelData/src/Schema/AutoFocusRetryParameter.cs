using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// オートフォーカス失敗時のリトライ設定[mm]
    /// </summary>
    [Serializable]
    public class AutoFocusRetryParameter
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AutoFocusRetryParameter";

        /// <summary> リトライ時にフィールドを動かす距離[mm] </summary>
        public decimal RetryDistance { get; set; }

        /// <summary> ウェル端から外側に許す距離[mm] </summary>
        public decimal OverDistance { get; set; }

        /// <summary> ウェル外に出たときに内側へ戻す距離[mm] </summary>
        public decimal MoveInnerDistance { get; set; }

        /// <summary>
        /// インスタンスを取得します(属性はすべて必須)。
        /// </summary>
        public static AutoFocusRetryParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new AutoFocusRetryParameter
            {
                RetryDistance = (decimal)element.Attribute(ns + nameof(RetryDistance)),
                OverDistance = (decimal)element.Attribute(ns + nameof(OverDistance)),
                MoveInnerDistance = (decimal)element.Attribute(ns + nameof(MoveInnerDistance)),
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(RetryDistance), this.RetryDistance);
            element.SetAttributeValue(ns + nameof(OverDistance), this.OverDistance);
            element.SetAttributeValue(ns + nameof(MoveInnerDistance), this.MoveInnerDistance);
            return element;
        }

        /// <summary>
        /// デフォルト値を生成します。
        /// </summary>
        public static AutoFocusRetryParameter GenDefault()
        {
            return new AutoFocusRetryParameter
            {
                RetryDistance = 0.1M,
                OverDistance = 0.1M,
                MoveInnerDistance = 0.1M,
            };
        }
    }
}
