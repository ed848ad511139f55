/*
 * Defines cover-glass-bottomed chambers as a sample container with a grid of wells. CreateChamber
 * gives every definition a 76 × 26 mm footprint, 0.17 mm glass bottom and a centred grid; the
 * named factories vary only maker, product ID, rows, columns and pitch. The CV1000 factories
 * return the same definitions as their plain counterparts, and the slide chamber changes gasket
 * type and sample thickness after creation.
 */
using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// カバーガラスチャンバー(カバーガラス底のウェル付きチャンバー)。
    /// </summary>
    [Serializable]
    public class CoverGlassChamber : SampleContainer, IWellHandling
    {
        /// <summary> 定義の版 </summary>
        private const string Version = "1.0";

        public override string ContainerTypeName { get { return "Cover Glass Chamber"; } }

        public override ESampleContainerType ContainerType { get { return ESampleContainerType.CoverGlassChamber; } }

        /// <summary> ガスケットの形状 </summary>
        public EGasketType GasketType { get; set; }

        /// <summary>
        /// チャンバーの定義を作る(外形はスライドガラス大)。
        /// </summary>
        protected static T CreateChamber<T>(string manufacturer, string productID, int rows, int columns, decimal pitch_mm) where T : CoverGlassChamber, new()
        {
            T chamber = Create<T>(manufacturer, productID, Version);
            chamber.Width_mm = 76m;
            chamber.Height_mm = 26m;
            chamber.Depth_mm = 10m;
            chamber.SampleThickness_mm = chamber.CoverGlassThickness_mm = 0.17m;
            chamber.Material = MaterialType.Glass;
            // Centres the grid: n positions span (n−1) × pitch, and the remaining width is split
            // evenly; e.g. 4 columns at 10.5 mm give (76 − 31.5) / 2 = 22.25 mm, and 2 rows give
            // (26 − 10.5) / 2 = 7.75 mm.
            decimal left = (chamber.Width_mm - (columns - 1) * pitch_mm) / 2;
            decimal top = (chamber.Height_mm - (rows - 1) * pitch_mm) / 2;
            // Wells are 1 mm smaller than the pitch, e.g. 9.5 mm at a 10.5 mm pitch and 20 mm at
            // 21 mm.
            chamber.SetGrid(rows, columns, pitch_mm, left, top, pitch_mm - 1m, ShapeType.Rectangle);
            return chamber;
        }

        public static CoverGlassChamber GenDefault_5232_008() { return CreateChamber<CoverGlassChamber>("IWAKI", "5232-008", 2, 4, 10.5m); }

        public static CoverGlassChamber GenDefault_Lab_TekI_155409() { return CreateChamber<CoverGlassChamber>("Lab-Tek I", "155409", 1, 2, 21m); }

        public static CoverGlassChamber GenDefault_Lab_TekI_155411() { return CreateChamber<CoverGlassChamber>("Lab-Tek I", "155411", 2, 4, 10.5m); }

        public static CoverGlassChamber GenDefault_SCC_018() { return CreateChamber<CoverGlassChamber>("Matsunami", "SCC-018", 2, 4, 10.5m); }

        /// <summary>
        /// Same definition as GenDefault_5232_008, including the product ID; the same holds for the
        /// other CV1000 Lab-Tek factories.
        /// </summary>
        public static CoverGlassChamber GenDefault_5232_008_CV1000() { return GenDefault_5232_008(); }

        public static CoverGlassChamber GenDefault_Lab_TekI_155409_CV1000() { return GenDefault_Lab_TekI_155409(); }

        public static CoverGlassChamber GenDefault_Lab_TekI_155411_CV1000() { return GenDefault_Lab_TekI_155411(); }

        /// <summary> スライドガラス底のチャンバー(CV1000) </summary>
        public static CoverGlassChamber GenDefault_GeneralSlideChamber_CV1000()
        {
            CoverGlassChamber chamber = CreateChamber<CoverGlassChamber>("General", "GeneralSlideChamber", 2, 4, 10.5m);
            chamber.GasketType = EGasketType.SlideGlassType;
            // The sample thickness becomes 1.0 mm while CoverGlassThickness_mm keeps the 0.17 mm
            // set by CreateChamber.
            chamber.SampleThickness_mm = 1.0m;
            return chamber;
        }
    }
}
