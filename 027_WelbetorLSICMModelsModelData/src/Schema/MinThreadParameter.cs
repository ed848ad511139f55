using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// スレッドプールの最小スレッド数の設定
    /// </summary>
    [Serializable]
    public class MinThreadParameter
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "MinThreadParameter";

        /// <summary> ワーカースレッドの最小数 </summary>
        public int MinWorkerThreads { get; set; }

        /// <summary> 非同期 I/O スレッドの最小数 </summary>
        public int MinCompletionPortThreads { get; set; }

        /// <summary>
        /// インスタンスを取得します(属性はすべて必須)。
        /// </summary>
        public static MinThreadParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new MinThreadParameter
            {
                MinWorkerThreads = (int)element.Attribute(ns + nameof(MinWorkerThreads)),
                MinCompletionPortThreads = (int)element.Attribute(ns + nameof(MinCompletionPortThreads)),
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(MinWorkerThreads), this.MinWorkerThreads);
            element.SetAttributeValue(ns + nameof(MinCompletionPortThreads), this.MinCompletionPortThreads);
            return element;
        }

        /// <summary>
        /// デフォルト値を生成します。
        /// </summary>
        public static MinThreadParameter GenDefault()
        {
            return new MinThreadParameter { MinWorkerThreads = 32, MinCompletionPortThreads = 32 };
        }
    }
}
