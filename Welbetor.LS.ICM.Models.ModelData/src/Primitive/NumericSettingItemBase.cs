/*
 * Holds a numeric setting: its current value, optional default and bounds, and optional display
 * attributes, read from and written to one XML element. The values are attributes of that element
 * and the display attributes are its child element. Text is parsed through Convert.ChangeType with
 * the invariant culture, so the decimal point in the file is '.' whatever the machine's culture.
 * Clamp keeps Value within whichever bounds are set.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 数値の設定項目(値、既定値、最小値、最大値と表示属性)
    /// </summary>
    [Serializable]
    public class NumericSettingItemBase<T> : ICloneable
        where T : struct
    {
        /// <summary> 表示属性 </summary>
        public ItemAttr Attribute { get; set; }

        /// <summary> 値 </summary>
        public T Value { get; set; }

        /// <summary> 既定値(無ければ null) </summary>
        public T? Default { get; set; }

        /// <summary> 最小値(無ければ null) </summary>
        public T? Minimum { get; set; }

        /// <summary> 最大値(無ければ null) </summary>
        public T? Maximum { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(Value は必須、その他は省略可)
        /// </summary>
        public static NumericSettingItemBase<T> GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var item = new NumericSettingItemBase<T>();
            // Value is required: a missing attribute throws a NullReferenceException, and text
            // that is not a number of type T throws from Convert.ChangeType.
            item.Value = Parse(element.Attribute(ns + "Value").Value);
            // Optional attributes that are absent become null rather than zero, which is how Clamp
            // knows that a bound is missing.
            item.Default = ParseOrDefault(element.Attribute(ns + "Default"));
            item.Minimum = ParseOrDefault(element.Attribute(ns + "Minimum"));
            item.Maximum = ParseOrDefault(element.Attribute(ns + "Maximum"));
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
            // A null nullable boxes to a null reference, and SetAttributeValue then leaves the
            // attribute out, so an absent bound round-trips as absent.
            element.SetAttributeValue(ns + "Default", this.Default);
            element.SetAttributeValue(ns + "Minimum", this.Minimum);
            element.SetAttributeValue(ns + "Maximum", this.Maximum);
            if (this.Attribute != null)
            {
                element.Add(this.Attribute.GetElement());
            }

            return element;
        }

        /// <summary>
        /// 値を最小値と最大値の範囲に収める(無い方の端では収めない)。
        /// </summary>
        public void Clamp()
        {
            var comparer = System.Collections.Generic.Comparer<T>.Default;
            // The minimum is checked first, so with Minimum 0 and Maximum 10, a value of -3
            // becomes 0, 12 becomes 10, and 5 is kept.
            if (this.Minimum.HasValue && comparer.Compare(this.Value, this.Minimum.Value) < 0)
            {
                this.Value = this.Minimum.Value;
            }
            else if (this.Maximum.HasValue && comparer.Compare(this.Value, this.Maximum.Value) > 0)
            {
                this.Value = this.Maximum.Value;
            }
        }

        public object Clone()
        {
            var clone = (NumericSettingItemBase<T>)this.MemberwiseClone();
            // Attribute is the only reference member, so it is cloned to keep edits to the copy's
            // captions from reaching the original.
            clone.Attribute = this.Attribute == null ? null : (ItemAttr)this.Attribute.Clone();
            return clone;
        }

        private static T Parse(string text)
        {
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        private static T? ParseOrDefault(XAttribute attribute)
        {
            return attribute == null ? (T?)null : Parse(attribute.Value);
        }
    }
}
