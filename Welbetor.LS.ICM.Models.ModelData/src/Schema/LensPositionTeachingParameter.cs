/*
 * Holds the Z values used while teaching lens positions and round-trips them as attributes on one
 * namespaced XML element.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ステージ中心調整(レンズ位置のティーチング)で使う Z の値[mm](ZPositions の一部)
    /// </summary>
    [Serializable]
    public class LensPositionTeachingParameter
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "LensPositionTeachingParameter";

        /// <summary> ティーチング中の各レンズの観察原点の絶対位置[mm] </summary>
        public decimal TeachingZOrigin { get; set; }

        /// <summary> ティーチング中に動かせる Z の範囲[mm] </summary>
        public decimal TeachingZRange { get; set; }

        /// <summary> ステージ底面(観察面)の Z 位置[mm](省略時 0) </summary>
        public decimal StageBottomZPosition { get; set; }

        public static LensPositionTeachingParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // TeachingZOrigin and TeachingZRange are required, because the decimal cast throws on
            // a missing attribute. StageBottomZPosition is optional and defaults to 0.
            return new LensPositionTeachingParameter
            {
                TeachingZOrigin = (decimal)element.Attribute(ns + nameof(TeachingZOrigin)),
                TeachingZRange = (decimal)element.Attribute(ns + nameof(TeachingZRange)),
                StageBottomZPosition = (decimal?)element.Attribute(ns + nameof(StageBottomZPosition)) ?? 0M,
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(TeachingZOrigin), this.TeachingZOrigin);
            element.SetAttributeValue(ns + nameof(TeachingZRange), this.TeachingZRange);
            // StageBottomZPosition is always written, even when 0, so reading it back gives the
            // same value.
            element.SetAttributeValue(ns + nameof(StageBottomZPosition), this.StageBottomZPosition);
            return element;
        }

        /// <summary>
        /// 既定値(装置で設定する前の出発値)
        /// </summary>
        public static LensPositionTeachingParameter GenDefault()
        {
            // StageBottomZPosition is left at 0 here.
            return new LensPositionTeachingParameter { TeachingZOrigin = 1.0M, TeachingZRange = 3.0M };
        }
    }
}
