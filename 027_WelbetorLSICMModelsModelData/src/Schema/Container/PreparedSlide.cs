using System;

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
            slide.LeftMargin_mm = slide.Width_mm / 2;
            slide.TopMargin_mm = slide.Height_mm / 2;
            slide.WellTopWidth_mm = slide.WellBottomWidth_mm = 50m;
            slide.WellTopHeight_mm = slide.WellBottomHeight_mm = 24m;
            slide.WellShape = ShapeType.Rectangle;
            slide.Material = MaterialType.Glass;
            return slide;
        }

        public static PreparedSlide GenDefault_GeneralSlide() { return CreateSlide<PreparedSlide>("General", "GeneralSlide"); }

        /// <summary> 4ウェルスライド(1行4列) </summary>
        public static PreparedSlide GenDefault_General4WellSlide()
        {
            PreparedSlide slide = CreateSlide<PreparedSlide>("General", "General4WellSlide");
            slide.SetGrid(1, 4, 12m, 20m, 13m, 9m, ShapeType.Rectangle);
            return slide;
        }
    }
}
