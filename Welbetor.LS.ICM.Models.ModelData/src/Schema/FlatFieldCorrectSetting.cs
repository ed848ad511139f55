/*
 * Holds the flat-field correction switches used at acquisition time and the pixel interpolation
 * for geometric correction, stored as attributes of one XML element. GetElement always writes all
 * three attributes. GetInstance accepts any of them missing, giving false for the flags and
 * nearest neighbour for interpolation. A shallow Clone suffices because every member is a value
 * type.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮像時のフラットフィールド補正の設定
    /// </summary>
    [Serializable]
    public class FlatFieldCorrectSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "FlatFieldCorrectSetting";

        /// <summary> フラットフィールド補正を行うか </summary>
        public bool DoCorrection { get; set; }

        /// <summary> 幾何(色収差)補正も行うか </summary>
        public bool DoGeometricCorrection { get; set; }

        /// <summary> 幾何補正の画素補間 </summary>
        public PixelInterpolationType PixelInterpolation { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(無い属性は false)
        /// </summary>
        public static FlatFieldCorrectSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Enum.Parse is case-sensitive and throws on an unknown name, so a present but
            // unrecognised PixelInterpolation attribute fails the load instead of falling back.
            return new FlatFieldCorrectSetting
            {
                DoCorrection = (bool?)element.Attribute(ns + nameof(DoCorrection)) ?? false,
                DoGeometricCorrection = (bool?)element.Attribute(ns + nameof(DoGeometricCorrection)) ?? false,
                PixelInterpolation = element.Attribute(ns + nameof(PixelInterpolation)) is XAttribute interpolation
                    ? (PixelInterpolationType)Enum.Parse(typeof(PixelInterpolationType), interpolation.Value) : PixelInterpolationType.NearestNeighbor,
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(DoCorrection), this.DoCorrection);
            element.SetAttributeValue(ns + nameof(DoGeometricCorrection), this.DoGeometricCorrection);
            // The enum is written by its member name, which is the form GetInstance parses back.
            element.SetAttributeValue(ns + nameof(PixelInterpolation), this.PixelInterpolation);
            return element;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
