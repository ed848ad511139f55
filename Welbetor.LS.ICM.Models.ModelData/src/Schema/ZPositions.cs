/*
 * System Z settings in mm, stored as one XML element with five decimal attributes and two child
 * elements: lens teaching values and per-lens recommended Z steps. GetInstance falls back to
 * defaults when either child element or the ZeroPositionUnderMarginFromObsOrg attribute is
 * missing. The other four attributes are required. GetElement always writes every attribute and
 * both children, so an element it produces loads again with no defaults applied. GenDefault
 * supplies the same default margin as the loader.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Z 位置に関するシステム設定[mm]
    /// </summary>
    [Serializable]
    public class ZPositions
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ZPositions";

        /// <summary> ZeroPositionUnderMarginFromObsOrg の既定値[mm](AF ユニットの無い装置の下限と同じ) </summary>
        private const decimal Default_ZeroPositionUnderMarginFromObsOrg = 0.5M;

        /// <summary> 観察原点に対するディッシュ底面の補正オフセット[mm] </summary>
        public decimal ObsOrgCorrentedDishBottomOffset { get; set; }

        /// <summary> AF 開始位置のオフセット[mm] </summary>
        public decimal AfStartOffset { get; set; }

        /// <summary> AF 開始位置のオフセットの最大値[mm] </summary>
        public decimal MaxAfStartOffset { get; set; }

        /// <summary> WD から差し引く AF 終了位置のオフセット[mm] </summary>
        public decimal AfEndMinusOffsetFromWD { get; set; }

        /// <summary> 観察原点から Z 原点(下限)までの余裕[mm] </summary>
        public decimal ZeroPositionUnderMarginFromObsOrg { get; set; }

        /// <summary> ステージ中心調整で使う Z の値 </summary>
        public LensPositionTeachingParameter LensPositionTeachingParameter { get; set; } = LensPositionTeachingParameter.GenDefault();

        /// <summary> 対物レンズごとの Z スタックの推奨刻み幅 </summary>
        public ZProperStepDic ZProperStepDic { get; set; } = new ZProperStepDic();

        /// <summary>
        /// インスタンスを取得します(属性はすべて必須)。
        /// </summary>
        public static ZPositions GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Element returns null when the child is absent. The null checks below turn that into
            // GenDefault or an empty dictionary, so an element without these children still loads.
            XElement teaching = element.Element(ns + LensPositionTeachingParameter.Element_Name);
            XElement properStep = element.Element(ns + ZProperStepDic.Element_Name);
            return new ZPositions
            {
                LensPositionTeachingParameter = teaching == null ? LensPositionTeachingParameter.GenDefault() : LensPositionTeachingParameter.GetInstance(teaching),
                ZProperStepDic = properStep == null ? new ZProperStepDic() : ZProperStepDic.GetInstance(properStep),
                ObsOrgCorrentedDishBottomOffset = (decimal)element.Attribute(ns + nameof(ObsOrgCorrentedDishBottomOffset)),
                AfStartOffset = (decimal)element.Attribute(ns + nameof(AfStartOffset)),
                MaxAfStartOffset = (decimal)element.Attribute(ns + nameof(MaxAfStartOffset)),
                AfEndMinusOffsetFromWD = (decimal)element.Attribute(ns + nameof(AfEndMinusOffsetFromWD)),
                ZeroPositionUnderMarginFromObsOrg = (decimal?)element.Attribute(ns + nameof(ZeroPositionUnderMarginFromObsOrg)) ?? Default_ZeroPositionUnderMarginFromObsOrg,
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(ObsOrgCorrentedDishBottomOffset), this.ObsOrgCorrentedDishBottomOffset);
            element.SetAttributeValue(ns + nameof(AfStartOffset), this.AfStartOffset);
            element.SetAttributeValue(ns + nameof(MaxAfStartOffset), this.MaxAfStartOffset);
            element.SetAttributeValue(ns + nameof(AfEndMinusOffsetFromWD), this.AfEndMinusOffsetFromWD);
            element.SetAttributeValue(ns + nameof(ZeroPositionUnderMarginFromObsOrg), this.ZeroPositionUnderMarginFromObsOrg);
            // Both child properties must be non-null at this point. GetInstance finds the children
            // by name, so their position after the attributes does not affect reading.
            element.Add(this.LensPositionTeachingParameter.GetElement());
            element.Add(this.ZProperStepDic.GetElement());
            return element;
        }

        /// <summary>
        /// デフォルト値を生成します。
        /// </summary>
        public static ZPositions GenDefault()
        {
            // The two child properties keep their initializers: the teaching default and an empty
            // step dictionary.
            return new ZPositions
            {
                ObsOrgCorrentedDishBottomOffset = 0.0M,
                AfStartOffset = 0.5M,
                MaxAfStartOffset = 1.0M,
                AfEndMinusOffsetFromWD = 0.1M,
                ZeroPositionUnderMarginFromObsOrg = Default_ZeroPositionUnderMarginFromObsOrg,
            };
        }
    }
}
