/*
 * Pairs a minimum and a maximum of one type. It writes them as the Min and Max attributes of an
 * element whose name the caller picks, and reads them back through a parse helper for T, which
 * needs both attributes.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 最小値と最大値の組
    /// </summary>
    [Serializable]
    public class MinMax<T> : IValueObject
    {
        /// <summary> 最小値 </summary>
        private T min;

        /// <summary> 最大値 </summary>
        private T max;

        /// <summary> 最小値 </summary>
        public T Min
        {
            get { return this.min; }
            set { this.min = value; }
        }

        /// <summary> 最大値 </summary>
        public T Max
        {
            get { return this.max; }
            set { this.max = value; }
        }

        public override string ToString()
        {
            // For example, Min 1 and Max 5 give "Min:1, Max:5".
            return "Min:" + this.min + ", Max:" + this.max;
        }

        /// <summary>
        /// xmlからインスタンスを生成する(Min, Max 属性は必須)
        /// </summary>
        public static MinMax<T> GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // A missing Min or Max attribute makes .Value throw a NullReferenceException before
            // any parsing.
            return new MinMax<T>
            {
                Min = ICMSchemaUtil.FromStringUseParseMethod<T>(element.Attribute(ns + "Min").Value),
                Max = ICMSchemaUtil.FromStringUseParseMethod<T>(element.Attribute(ns + "Max").Value),
            };
        }

        /// <summary>
        /// 各プロパティを格納したXElementを取得する
        /// </summary>
        public XElement GetElement(string elementName)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + elementName);
            element.SetAttributeValue(ns + "Min", this.min.ToString());
            element.SetAttributeValue(ns + "Max", this.max.ToString());
            return element;
        }

        public object Clone()
        {
            // The shallow copy duplicates value-type bounds; when T is a reference type, both
            // copies share the same bound objects.
            return this.MemberwiseClone();
        }
    }
}
