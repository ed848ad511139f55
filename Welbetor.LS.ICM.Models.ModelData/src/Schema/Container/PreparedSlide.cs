/*
 * Defines slide-glass containers, including slides with wells, and the observable area under the
 * cover glass. CreateSlide fills in a standard 76 by 26 mm slide with one rectangular 50 by 24 mm
 * area centred on it. The four-well default then overwrites the grid through SetGrid. XOffset_mm
 * and YOffset_mm are derived from the stored area and are not written to XML.
 */
using System;
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// プレパラート(スライドガラス)。ウェル付きスライドはウェル配置を持つ。
    /// </summary>
    [Serializable]
    public class PreparedSlide : SampleContainer, IWellHandling
    {
        /// <summary> 定義の版 </summary>
        private const string Version = "1.0";

        public override string ContainerTypeName { get { return "Prepared Slide"; } }

        public override ESampleContainerType ContainerType { get { return ESampleContainerType.PreparedSlide; } }

        /// <summary> 細胞がスライドガラスの上側(カバーガラス側)にあるか下側にあるか </summary>
        public ECellPosition CellPosition { get; set; }

        /// <summary> スライドガラス厚[mm] </summary>
        public decimal SlideGlassThickness_mm { get; set; }

        /// <summary> カバーガラス(観察範囲)の左端[mm](スライドガラスの左端から) </summary>
        public decimal ObservableAreaRectX_mm { get; set; }

        /// <summary> カバーガラス(観察範囲)の上端[mm](スライドガラスの上端から) </summary>
        public decimal ObservableAreaRectY_mm { get; set; }

        /// <summary> カバーガラス(観察範囲)の幅[mm] </summary>
        public decimal ObservableAreaRectWidth_mm { get; set; }

        /// <summary> カバーガラス(観察範囲)の高さ[mm] </summary>
        public decimal ObservableAreaRectHeight_mm { get; set; }

        /// <summary> カバーガラス面の Z オフセット[mm] </summary>
        public decimal CoverGlassZOffset_mm { get; set; }

        /// <summary> 観察範囲の中心のスライドガラス中心からの X のずれ[mm] </summary>
        [XmlIgnore]
        public decimal XOffset_mm
        {
            // With the CreateSlide values this is 13 + 50 / 2 - 76 / 2 = 0, so a centred area
            // gives no X offset.
            get { return this.ObservableAreaRectX_mm + this.ObservableAreaRectWidth_mm / 2 - this.Width_mm / 2; }
        }

        /// <summary> 観察範囲の中心のスライドガラス中心からの Y のずれ[mm] </summary>
        [XmlIgnore]
        public decimal YOffset_mm
        {
            get { return this.ObservableAreaRectY_mm + this.ObservableAreaRectHeight_mm / 2 - this.Depth_mm / 2; }
        }

        /// <summary>
        /// ウェルを持たないプレパラートか(ウェル付きスライドは false)。
        /// </summary>
        public static bool IsPreparedSlide(PreparedSlide slide)
        {
            // A null slide gives false. The default one-by-one grid counts as a plain slide, while
            // the four-well slide has 4 wells and gives false.
            return slide != null && slide.WellCount <= 1;
        }

        /// <summary>
        /// スライドの定義を作る。
        /// </summary>
        protected static T CreateSlide<T>(string manufacturer, string productID) where T : PreparedSlide, new()
        {
            T slide = Create<T>(manufacturer, productID, Version);
            slide.Width_mm = 76m;
            slide.Height_mm = 26m;
            slide.Depth_mm = 1.0m;
            slide.SlideGlassThickness_mm = 1.0m;
            slide.SampleThickness_mm = slide.CoverGlassThickness_mm = 0.17m;
            // The single well centre sits at the middle of the slide: 38 mm from the left edge and
            // 13 mm from the top.
            slide.LeftMargin_mm = slide.Width_mm / 2;
            slide.TopMargin_mm = slide.Height_mm / 2;
            slide.WellTopWidth_mm = slide.WellBottomWidth_mm = 50m;
            slide.WellTopHeight_mm = slide.WellBottomHeight_mm = 24m;
            slide.WellShape = ShapeType.Rectangle;
            slide.ObservableAreaRectWidth_mm = slide.WellTopWidth_mm;
            slide.ObservableAreaRectHeight_mm = slide.WellTopHeight_mm;
            // This centres the area on the slide: X = (76 - 50) / 2 = 13 mm and Y = (26 - 24) / 2
            // = 1 mm.
            slide.ObservableAreaRectX_mm = (slide.Width_mm - slide.ObservableAreaRectWidth_mm) / 2;
            slide.ObservableAreaRectY_mm = (slide.Height_mm - slide.ObservableAreaRectHeight_mm) / 2;
            slide.Material = MaterialType.Glass;
            return slide;
        }

        public static PreparedSlide GenDefault_GeneralSlide() { return CreateSlide<PreparedSlide>("General", "GeneralSlide"); }

        /// <summary> 4ウェルスライド(1行4列) </summary>
        public static PreparedSlide GenDefault_General4WellSlide()
        {
            PreparedSlide slide = CreateSlide<PreparedSlide>("General", "General4WellSlide");
            // This is one row of four rectangular 9 mm wells at a 12 mm pitch, with the first
            // centre 20 mm from the left and 13 mm from the top. The observable area keeps the
            // whole-slide values set by CreateSlide.
            slide.SetGrid(1, 4, 12m, 20m, 13m, 9m, ShapeType.Rectangle);
            return slide;
        }
    }
}
