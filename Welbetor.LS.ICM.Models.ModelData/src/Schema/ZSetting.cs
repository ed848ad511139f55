/*
 * Describes a Z stack range in µm anchored at an absolute bottom position, together with the slice
 * count and step height, and converts it to and from XML. The derived properties give the top and
 * center either as absolute positions or relative to the bottom. They depend only on BottomAbs_um
 * and Range. Slices and StepHeight_um are stored independently of Range and do not enter any
 * derived value.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Z スタック設定
    /// </summary>
    [Serializable]
    public class ZSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ZSetting";

        /// <summary> Z のボトム絶対位置[μm] </summary>
        public decimal BottomAbs_um { get; set; }

        /// <summary> スライス数 </summary>
        public int Slices { get; set; } = 1;

        /// <summary> スライス間隔[μm] </summary>
        public decimal StepHeight_um { get; set; }

        /// <summary> Z スタックの範囲[μm] </summary>
        public decimal Range { get; set; }

        /// <summary> Z 範囲の上端(下端 + 範囲)[um] </summary>
        public decimal TopAbs_um
        {
            // Example: a bottom of 1000 and a range of 20 give a top of 1020.
            get { return this.BottomAbs_um + this.Range; }
        }

        /// <summary> Z スタックの中心の絶対位置[μm](ボトム + 範囲の半分) </summary>
        public decimal CenterAbs_um
        {
            // A bottom of 1000 and a range of 20 give a center of 1010. Decimal division keeps an
            // odd range exact, so a range of 5 gives 1002.5.
            get { return this.BottomAbs_um + (this.Range / 2M); }
        }

        /// <summary> Z スタックの下端の、ボトムからの位置[μm](0) </summary>
        public decimal BottomRel_um
        {
            get { return 0M; }
        }

        /// <summary> Z スタックの中心の、ボトムからの位置[μm](範囲の半分) </summary>
        public decimal CenterRel_um
        {
            get { return this.Range / 2M; }
        }

        /// <summary> Z スタックの上端の、ボトムからの位置[μm](範囲) </summary>
        public decimal TopRel_um
        {
            get { return this.Range; }
        }

        /// <summary>
        /// xmlからインスタンスを生成する(属性はすべて必須)
        /// </summary>
        public static ZSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Every attribute is required; a missing one makes its explicit cast throw.
            return new ZSetting
            {
                BottomAbs_um = (decimal)element.Attribute(ns + nameof(BottomAbs_um)),
                Slices = (int)element.Attribute(ns + nameof(Slices)),
                StepHeight_um = (decimal)element.Attribute(ns + nameof(StepHeight_um)),
                Range = (decimal)element.Attribute(ns + nameof(Range)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(BottomAbs_um), this.BottomAbs_um);
            element.SetAttributeValue(ns + nameof(Slices), this.Slices);
            element.SetAttributeValue(ns + nameof(StepHeight_um), this.StepHeight_um);
            element.SetAttributeValue(ns + nameof(Range), this.Range);
            return element;
        }

        public object Clone()
        {
            // The copy is independent of the original because every property is a value type.
            return this.MemberwiseClone();
        }
    }
}
