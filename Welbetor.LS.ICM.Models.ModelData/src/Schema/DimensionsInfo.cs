/*
 * Holds the index range of each recorded image dimension and converts it to and from namespaced
 * XML. DimensionsInfo reads each of its six children through DimensionRange.GetInstance, so any
 * absent child quietly becomes the range 1 to 1. Writing emits all six children, each with both
 * Min and Max attributes.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 記録した画像の次元ごとの番号の範囲(両端を含む)
    /// </summary>
    [Serializable]
    public class DimensionRange
    {
        /// <summary>
        /// A new range covers the single index 1. This matches what GetInstance produces for a
        /// missing element.
        /// </summary>
        public int Min { get; set; } = 1;

        public int Max { get; set; } = 1;

        /// <summary>xmlからインスタンスを生成する(要素が無いときは 1～1)</summary>
        public static DimensionRange GetInstance(XElement element)
        {
            // The element may be null, because DimensionsInfo passes the result of Element()
            // straight through. The null-conditional access makes a missing element or attribute
            // fall back to 1; for example, an element carrying only Max="5" gives the range 1 to
            // 5.
            return new DimensionRange
            {
                Min = (int?)element?.Attribute(ICMSchemaUtil.NS + nameof(Min)) ?? 1,
                Max = (int?)element?.Attribute(ICMSchemaUtil.NS + nameof(Max)) ?? 1,
            };
        }

        /// <summary>
        /// The caller supplies the element name, so the same range type can be written as W, T, F,
        /// Z, C or A.
        /// </summary>
        public XElement GetElement(string name)
        {
            return new XElement(ICMSchemaUtil.NS + name,
                new XAttribute(ICMSchemaUtil.NS + nameof(Min), this.Min),
                new XAttribute(ICMSchemaUtil.NS + nameof(Max), this.Max));
        }
    }

    /// <summary>
    /// 記録した画像の次元(ウェル W、時点 T、視野 F、Z、チャンネル C、エリア A)ごとの番号の範囲
    /// (ImagingResult.xml の ImageDataInfo/DimensionsInfo)
    /// </summary>
    [Serializable]
    public class DimensionsInfo
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "DimensionsInfo";

        public DimensionRange W { get; set; } = new DimensionRange();
        public DimensionRange T { get; set; } = new DimensionRange();
        public DimensionRange F { get; set; } = new DimensionRange();
        public DimensionRange Z { get; set; } = new DimensionRange();
        public DimensionRange C { get; set; } = new DimensionRange();
        public DimensionRange A { get; set; } = new DimensionRange();

        /// <summary>xmlからインスタンスを生成する</summary>
        public static DimensionsInfo GetInstance(XElement element)
        {
            // The outer element must not be null, since Element() is called on it directly. Only
            // its children may be missing.
            return new DimensionsInfo
            {
                W = DimensionRange.GetInstance(element.Element(ICMSchemaUtil.NS + nameof(W))),
                T = DimensionRange.GetInstance(element.Element(ICMSchemaUtil.NS + nameof(T))),
                F = DimensionRange.GetInstance(element.Element(ICMSchemaUtil.NS + nameof(F))),
                Z = DimensionRange.GetInstance(element.Element(ICMSchemaUtil.NS + nameof(Z))),
                C = DimensionRange.GetInstance(element.Element(ICMSchemaUtil.NS + nameof(C))),
                A = DimensionRange.GetInstance(element.Element(ICMSchemaUtil.NS + nameof(A))),
            };
        }

        /// <summary>XElementを取得する</summary>
        public XElement GetElement()
        {
            // Children are written in the fixed order W, T, F, Z, C, A. Reading looks each child
            // up by name, so this order is not required when reading.
            return new XElement(ICMSchemaUtil.NS + Element_Name,
                W.GetElement(nameof(W)), T.GetElement(nameof(T)), F.GetElement(nameof(F)),
                Z.GetElement(nameof(Z)), C.GetElement(nameof(C)), A.GetElement(nameof(A)));
        }
    }
}
