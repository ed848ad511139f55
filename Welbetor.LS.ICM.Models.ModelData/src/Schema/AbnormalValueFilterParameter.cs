/*
 * Holds the peak-cut filter settings of flat-field correction and maps them to one XML element,
 * with each property as an attribute. The filter applies only to lenses whose magnification is in
 * the list. The file names, threshold and sigma level fall back to constants when unset.
 * GetInstance accepts any missing attribute and substitutes the same defaults that the property
 * initializers use, so a bare element reads the same as GenDefault.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// フラットフィールド補正で異常値(ピーク)を除くフィルタの設定。フィルタを使うレンズでは、1 回目の
    /// 解析の出力(マスク画像と補正画像)で明るすぎる画素を隠してから 2 回目の解析をする。
    /// </summary>
    [Serializable]
    public class AbnormalValueFilterParameter
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AbnormalValueFilterParameter";

        /// <summary> ピークカットフィルタを使うレンズの倍率(空ならどのレンズでも使わない) </summary>
        public List<decimal> PeakCutFilterLensMagnifications { get; set; } = new List<decimal>();

        /// <summary> 1 回目の解析が出力する、マスクにする画像のファイル名 </summary>
        public string MaskFileName { get; set; } = DefaultMaskFileName;

        /// <summary> 1 回目の解析が出力する補正画像のファイル名 </summary>
        public string CorrectionFileName { get; set; } = DefaultCorrectionFileName;

        /// <summary> マスク画像でこの値以下の画素は隠さない </summary>
        public int IgnoreThreshold { get; set; }

        /// <summary> 平均から標準偏差の何倍を超える画素を異常とするか </summary>
        public decimal SigmaLevel { get; set; } = DefaultSigmaLevel;

        /// <summary>
        /// These defaults serve both the property initializers and GetInstance, so a new instance
        /// and one read from an element without attributes come out alike.
        /// </summary>
        private const string DefaultMaskFileName = "Mask.tif";
        private const string DefaultCorrectionFileName = "Correction.tif";
        private const decimal DefaultSigmaLevel = 3M;

        /// <summary>
        /// 倍率 magnification のレンズでピークカットフィルタを使うかどうか
        /// </summary>
        public bool IsCurrentLensPeakCutFilterEnabled(decimal magnification)
        {
            // Decimal equality compares values, so 10 and 10.0 both match an entry of 10.
            return this.PeakCutFilterLensMagnifications.Contains(magnification);
        }

        /// <summary>
        /// インスタンスを取得します(属性はすべて省略可)。
        /// </summary>
        public static AbnormalValueFilterParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // The attribute is a comma-separated list parsed with the invariant culture, so
            // "10,20.5" gives 10 and 20.5. An absent or empty attribute gives an empty list, and
            // an empty item, as in "10,,20", throws FormatException.
            string magnifications = (string)element.Attribute(ns + nameof(PeakCutFilterLensMagnifications));
            return new AbnormalValueFilterParameter
            {
                PeakCutFilterLensMagnifications = string.IsNullOrEmpty(magnifications) ? new List<decimal>()
                    : magnifications.Split(',').Select(item => decimal.Parse(item, CultureInfo.InvariantCulture)).ToList(),
                MaskFileName = (string)element.Attribute(ns + nameof(MaskFileName)) ?? DefaultMaskFileName,
                CorrectionFileName = (string)element.Attribute(ns + nameof(CorrectionFileName)) ?? DefaultCorrectionFileName,
                IgnoreThreshold = (int?)element.Attribute(ns + nameof(IgnoreThreshold)) ?? 0,
                SigmaLevel = (decimal?)element.Attribute(ns + nameof(SigmaLevel)) ?? DefaultSigmaLevel,
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // An empty list is written as an empty string, which keeps the attribute and reads
            // back as an empty list. A null file name instead drops its attribute and reads back
            // as the default name.
            element.SetAttributeValue(ns + nameof(PeakCutFilterLensMagnifications), string.Join(",", this.PeakCutFilterLensMagnifications.Select(item => item.ToString(CultureInfo.InvariantCulture))));
            element.SetAttributeValue(ns + nameof(MaskFileName), this.MaskFileName);
            element.SetAttributeValue(ns + nameof(CorrectionFileName), this.CorrectionFileName);
            element.SetAttributeValue(ns + nameof(IgnoreThreshold), this.IgnoreThreshold);
            element.SetAttributeValue(ns + nameof(SigmaLevel), this.SigmaLevel);
            return element;
        }

        /// <summary>
        /// デフォルト値を生成します(どのレンズでもフィルタを使わない)。
        /// </summary>
        public static AbnormalValueFilterParameter GenDefault()
        {
            // The new instance has an empty magnification list, threshold 0 and sigma level 3.
            return new AbnormalValueFilterParameter();
        }
    }
}
