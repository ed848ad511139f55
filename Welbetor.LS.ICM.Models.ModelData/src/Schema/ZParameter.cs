/*
 * Holds how one channel picks the slices of its Z stack (mode, slice count, offset) and converts
 * that to and from an XML element in the ICMSchemaUtil namespace. GetInstance reads back the same
 * three attributes that GetElement writes, so a round trip keeps every value.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャネルの Z スタックの撮り方
    /// </summary>
    [Serializable]
    public class ZParameter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ZParameter";

        /// <summary> 撮るスライスの選び方 </summary>
        public EChannelZStackMode ZStackMode { get; set; }

        /// <summary> 選び方に使うスライス数(N 枚おき、中央 N 枚) </summary>
        public int ZSliceNumber { get; set; } = 1;

        /// <summary> Z のずれ[um] </summary>
        public decimal ZOffset { get; set; }

        public static ZParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // All three attributes are required. A missing ZSliceNumber or ZOffset makes its
            // explicit cast throw, and a missing or unknown ZStackMode name makes Enum.Parse
            // throw, because this overload compares names case-sensitively.
            return new ZParameter
            {
                ZStackMode = (EChannelZStackMode)Enum.Parse(typeof(EChannelZStackMode), (string)element.Attribute(ns + nameof(ZStackMode))),
                ZSliceNumber = (int)element.Attribute(ns + nameof(ZSliceNumber)),
                ZOffset = (decimal)element.Attribute(ns + nameof(ZOffset)),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // The enum is written through its string form, which is the member name that
            // Enum.Parse reads back.
            element.SetAttributeValue(ns + nameof(ZStackMode), this.ZStackMode);
            element.SetAttributeValue(ns + nameof(ZSliceNumber), this.ZSliceNumber);
            element.SetAttributeValue(ns + nameof(ZOffset), this.ZOffset);
            return element;
        }

        public object Clone()
        {
            // A shallow copy is enough here because all three properties are value types.
            return this.MemberwiseClone();
        }
    }
}
