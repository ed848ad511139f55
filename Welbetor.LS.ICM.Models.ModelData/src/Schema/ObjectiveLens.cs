/*
 * Describes an objective lens and its outline, and converts both to and from namespaced XML
 * elements. GetInstance fills optional attributes with defaults, and GetElement writes every
 * stored attribute plus the product information, the optional correction collar list and the
 * outline points. Positions and offsets from the device or from AF are kept only in memory and are
 * never read or written, so a loaded lens has them at 0. BitValue turns revolver position n into
 * one bit, for example position 3 gives 4. The two presets come from one GenDefault template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 対物レンズ
    /// </summary>
    [Serializable]
    public class ObjectiveLens : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ObjectiveLens";

        /// <summary> 製品情報 </summary>
        public ProductInformation ProductInformation { get; set; } = new ProductInformation();

        /// <summary> レンズの識別子(倍率校正を引くキー) </summary>
        public string ID { get; set; }

        /// <summary> 倍率 </summary>
        public decimal Magnification { get; set; }

        /// <summary> 液浸の種類 </summary>
        public ImmersionType Immersion { get; set; }

        /// <summary> 長作動距離レンズかどうか </summary>
        public bool IsLongLens { get; set; }

        /// <summary> 用途 </summary>
        public PurposeType Purpose { get; set; }

        /// <summary> 補正環モーターが付いているかどうか </summary>
        public bool IsCorrectionCollarMounted { get; set; }

        /// <summary> 補正環の位置一覧(補正環が無ければ null) </summary>
        public CorrectionCollarPositionList CorrectionCollarPositionList { get; set; }

        /// <summary> 開口数 </summary>
        public decimal NA { get; set; }

        /// <summary> 視野数 </summary>
        public decimal FN { get; set; }

        /// <summary> 焦点距離[mm] </summary>
        public decimal FocalLength { get; set; }

        /// <summary> レンズ全高(取付面から先端まで)[mm] </summary>
        public decimal LensHeight { get; set; }

        /// <summary> 設計上のカバーガラス厚[mm] </summary>
        public decimal TargetCoverGlassThickness { get; set; }

        /// <summary> レンズ外形(先端からの高さと直径の組、高さ順) </summary>
        public List<ObjectiveLensShapeInfo> ObjectiveLensShapeInfoList { get; set; } = new List<ObjectiveLensShapeInfo>();

        /// <summary> レンズの観察原点の絶対位置[mm](装置から読み出す値で、保存しない) </summary>
        public decimal ObserveOrignAbs_mm { get; set; }

        /// <summary> AF で求めた観察原点の絶対位置[mm](保存しない) </summary>
        public decimal AFObserveOrignAbs_mm { get; set; }

        /// <summary> 水平方向 X の接眼補正値[μm](装置から読み出す値で、保存しない) </summary>
        public decimal OffsetX_um { get; set; }

        /// <summary> 水平方向 Y の接眼補正値[μm](装置から読み出す値で、保存しない) </summary>
        public decimal OffsetY_um { get; set; }

        /// <summary> レボルバーの位置番号(1 起点、未設定なら null) </summary>
        public int? RevolverPosition { get; set; }

        /// <summary> レンズの組の中のこのレンズのビット(レボルバ位置 n なら 1 &lt;&lt; (n - 1)、位置が無ければ 0) </summary>
        public int BitValue => this.RevolverPosition > 0 ? 1 << (this.RevolverPosition.Value - 1) : 0;

        /// <summary> 作動距離[mm] </summary>
        public decimal WorkingDistance { get; set; }

        /// <summary> 水浸レンズなら、給水する水浸レンズユニットの番号(省略可、無ければ null) </summary>
        public int? WaterImmersionLensIndex { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(IsLongLens, Purpose, 補正環, RevolverPosition, WorkingDistance は省略可、他は必須)
        /// </summary>
        public static ObjectiveLens GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Purpose is read first, so a missing attribute falls back to default(PurposeType)
            // instead of reaching Enum.Parse.
            string purpose = (string)element.Attribute(ns + nameof(Purpose));
            // Magnification and Immersion are required: the decimal cast throws for a missing
            // Magnification, and reading Value fails for a missing Immersion. Enum.Parse takes the
            // names GetElement writes and throws on other text. The other numbers fall back to 0,
            // and the two flags fall back to false.
            return new ObjectiveLens
            {
                IsLongLens = (bool?)element.Attribute(ns + nameof(IsLongLens)) ?? false,
                NA = (decimal?)element.Attribute(ns + nameof(NA)) ?? 0M,
                FN = (decimal?)element.Attribute(ns + nameof(FN)) ?? 0M,
                FocalLength = (decimal?)element.Attribute(ns + nameof(FocalLength)) ?? 0M,
                LensHeight = (decimal?)element.Attribute(ns + nameof(LensHeight)) ?? 0M,
                TargetCoverGlassThickness = (decimal?)element.Attribute(ns + nameof(TargetCoverGlassThickness)) ?? 0M,
                ObjectiveLensShapeInfoList = element.Elements(ns + ObjectiveLensShapeInfo.Element_Name).Select(ObjectiveLensShapeInfo.GetInstance).ToList(),
                IsCorrectionCollarMounted = (bool?)element.Attribute(ns + nameof(IsCorrectionCollarMounted)) ?? false,
                CorrectionCollarPositionList = element.Element(ns + CorrectionCollarPositionList.Element_Name) is XElement collar
                    ? (CorrectionCollarPositionList)SchemaObjectIO.FromElement(collar, typeof(CorrectionCollarPositionList)) : null,
                Purpose = purpose == null ? default(PurposeType) : (PurposeType)Enum.Parse(typeof(PurposeType), purpose),
                ProductInformation = ProductInformation.GetInstance(element.Element(ns + ProductInformation.Element_Name)),
                Magnification = (decimal)element.Attribute(ns + "Magnification"),
                Immersion = (ImmersionType)Enum.Parse(typeof(ImmersionType), element.Attribute(ns + "Immersion").Value),
                ID = (string)element.Attribute(ns + nameof(ID)),
                RevolverPosition = (int?)element.Attribute(ns + nameof(RevolverPosition)),
                WorkingDistance = (decimal?)element.Attribute(ns + nameof(WorkingDistance)) ?? 0M,
                WaterImmersionLensIndex = (int?)element.Attribute(ns + nameof(WaterImmersionLensIndex)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "Magnification", this.Magnification);
            // Enums are written by name through ToString, which is the form GetInstance passes to
            // Enum.Parse.
            element.SetAttributeValue(ns + "Immersion", this.Immersion);
            element.SetAttributeValue(ns + nameof(NA), this.NA);
            element.SetAttributeValue(ns + nameof(FN), this.FN);
            element.SetAttributeValue(ns + nameof(FocalLength), this.FocalLength);
            element.SetAttributeValue(ns + nameof(LensHeight), this.LensHeight);
            element.SetAttributeValue(ns + nameof(TargetCoverGlassThickness), this.TargetCoverGlassThickness);
            element.SetAttributeValue(ns + nameof(IsLongLens), this.IsLongLens);
            element.SetAttributeValue(ns + nameof(Purpose), this.Purpose);
            element.SetAttributeValue(ns + nameof(IsCorrectionCollarMounted), this.IsCorrectionCollarMounted);
            element.SetAttributeValue(ns + nameof(ID), this.ID);
            // SetAttributeValue adds nothing for null, so an unset RevolverPosition or
            // WaterImmersionLensIndex is left out and reads back as null.
            element.SetAttributeValue(ns + nameof(RevolverPosition), this.RevolverPosition);
            element.SetAttributeValue(ns + nameof(WorkingDistance), this.WorkingDistance);
            element.SetAttributeValue(ns + nameof(WaterImmersionLensIndex), this.WaterImmersionLensIndex);
            element.Add(this.ProductInformation.GetElement());
            if (this.CorrectionCollarPositionList != null)
            {
                // SchemaObjectIO gets the same element name and type that GetInstance passes to
                // FromElement when reading the list back.
                element.Add(SchemaObjectIO.ToElement(this.CorrectionCollarPositionList, CorrectionCollarPositionList.Element_Name, typeof(CorrectionCollarPositionList)));
            }
            element.Add(this.ObjectiveLensShapeInfoList.Select(item => item.GetElement()));
            return element;
        }

        /// <summary>
        /// 表示用のレンズ情報(製品名、倍率、液浸、NA、作動距離)
        /// </summary>
        public string GetLensInfoString()
        {
            // For example, NA 0.4 and WD 3.1 on a 10x dry lens named UPLSAPO10X2 give "UPLSAPO10X2
            // 10x Dry NA0.40 WD3.10mm". The format 0.## drops trailing zeros, so 12.50 prints as
            // 12.5. A null ProductInformation prints an empty name, leaving a leading space.
            return string.Format("{0} {1:0.##}x {2} NA{3:0.00} WD{4:0.00}mm", this.ProductInformation?.Name, this.Magnification, this.Immersion, this.NA, this.WorkingDistance);
        }

        public object Clone()
        {
            // The copy gets its own ProductInformation and outline points, so editing them does
            // not touch the source. The in-memory positions and offsets are copied as values.
            var clone = (ObjectiveLens)this.MemberwiseClone();
            clone.ProductInformation = (ProductInformation)this.ProductInformation.Clone();
            clone.ObjectiveLensShapeInfoList = this.ObjectiveLensShapeInfoList.Select(item => item.Clone()).ToList();
            return clone;
        }

        /// <summary>10倍 ドライ(UPLSAPO10X2)</summary>
        public static ObjectiveLens GenDefault_UPLSAPO10X2()
        {
            return GenDefault("UPLSAPO10X2", 10M, ImmersionType.Dry);
        }

        /// <summary>10倍 ドライ(UPLXAPO10X)</summary>
        public static ObjectiveLens GenDefault_UPLXAPO10X()
        {
            return GenDefault("UPLXAPO10X", 10M, ImmersionType.Dry);
        }

        private static ObjectiveLens GenDefault(string name, decimal magnification, ImmersionType immersion)
        {
            // Template for both presets: the outline widens from 8 mm at 5 mm height to 26 mm at
            // the 45 mm full height. ID equals the product name, and the lens sits at revolver
            // position 1, so BitValue is 1. NA, FN, focal length and working distance stay at 0.
            return new ObjectiveLens
            {
                ProductInformation = new ProductInformation { Name = name },
                LensHeight = 45M,
                ObjectiveLensShapeInfoList = new List<ObjectiveLensShapeInfo>
                {
                    new ObjectiveLensShapeInfo { Height = 5M, Diameter = 8M },
                    new ObjectiveLensShapeInfo { Height = 15M, Diameter = 20M },
                    new ObjectiveLensShapeInfo { Height = 45M, Diameter = 26M },
                },
                ID = name,
                Magnification = magnification,
                Immersion = immersion,
                RevolverPosition = 1,
            };
        }
    }

    /// <summary>
    /// 対物レンズ外形の1点(先端からの高さ[mm]とその高さでの直径[mm])
    /// </summary>
    [Serializable]
    public class ObjectiveLensShapeInfo
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ObjectiveLensShapeInfo";

        public decimal Height { get; set; }

        public decimal Diameter { get; set; }

        /// <summary>
        /// Both attributes are required; a missing one makes the decimal cast throw.
        /// </summary>
        public static ObjectiveLensShapeInfo GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new ObjectiveLensShapeInfo
            {
                Height = (decimal)element.Attribute(ns + nameof(Height)),
                Diameter = (decimal)element.Attribute(ns + nameof(Diameter)),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new XElement(ns + Element_Name, new XAttribute(ns + nameof(Height), this.Height), new XAttribute(ns + nameof(Diameter), this.Diameter));
        }

        public ObjectiveLensShapeInfo Clone()
        {
            // Both fields are decimal values, so the memberwise copy shares nothing with the
            // source.
            return (ObjectiveLensShapeInfo)this.MemberwiseClone();
        }
    }
}
