/*
 * Defines microplates with the SBS outline, plus the factory methods that build the shipped plate
 * definitions. Each GenDefault method passes maker, product number, well count, bottom thickness
 * and material to CreatePlate. CreatePlate fills in the shared outline, skirt height and glass
 * thickness, then picks a well grid by count. GenDefaultListR106 gathers five of these definitions
 * into a new list.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// マイクロプレート(SBS 規格外形のウェルプレート)。
    /// </summary>
    [Serializable]
    public class Microplate : SampleContainer, IWellHandling
    {
        /// <summary> 定義の版 </summary>
        private const string Version = "1.0";

        public override string ContainerTypeName { get { return "Microplate"; } }

        public override ESampleContainerType ContainerType { get { return ESampleContainerType.Microplate; } }

        /// <summary>
        /// SBS 規格のウェル配置(ウェル数 6, 24, 96, 384)でプレートの定義を作る。
        /// </summary>
        private static Microplate CreatePlate(string manufacturer, string productID, int wells, decimal bottomThickness_mm, MaterialType material)
        {
            // Create sets the maker and product number, marks the definition as shipped data, and
            // attaches file information named from the container type and product number with this
            // file's version.
            Microplate plate = Create<Microplate>(manufacturer, productID, Version);
            plate.Width_mm = 127.76m;
            plate.Height_mm = 85.48m;
            plate.Depth_mm = 14.2m;
            plate.BottomHeight_mm = 2.5m;
            // The bottom thickness serves as both the observed sample-side thickness and the cover
            // glass thickness, so the two start out equal.
            plate.SampleThickness_mm = plate.CoverGlassThickness_mm = bottomThickness_mm;
            plate.Material = material;
            // SetGrid takes rows, columns, one pitch for both axes, the left and top margins to
            // the first well centre, and one well size. Only 6, 24 and 384 wells have their own
            // layouts, so 96 or any other count falls to the 8 by 12 grid.
            switch (wells)
            {
                case 6: plate.SetGrid(2, 3, 39.12m, 24.76m, 23.16m, 34.8m, ShapeType.Round); break;
                case 24: plate.SetGrid(4, 6, 19.3m, 17.05m, 13.67m, 15.6m, ShapeType.Round); break;
                case 384: plate.SetGrid(16, 24, 4.5m, 12.13m, 8.99m, 3.3m, ShapeType.Rectangle); break;
                default: plate.SetGrid(8, 12, 9m, 14.38m, 11.24m, 6.4m, ShapeType.Round); break;
            }

            return plate;
        }

        /// <summary> 装置(R106)の既定プレート一覧 </summary>
        public static List<Microplate> GenDefaultListR106()
        {
            // Each call builds new definitions in a new list, so callers can change them without
            // affecting later calls.
            return new List<Microplate>
            {
                GenDefault_SensoPlate_655896(),
                GenDefault_SensoPlate_781896(),
                GenDefault_SensoPlate_662896(),
                GenDefault_6007430(),
                GenDefault_EZViewLB_MP6_5816_006(),
            };
        }

        public static Microplate GenDefault_00019299B_200_EB_ULB() { return CreatePlate("General", "00019299B-200-EB-ULB", 96, 0.2m, MaterialType.Plastic); }

        public static Microplate GenDefault_6007430() { return CreatePlate("PerkinElmer", "6007430", 96, 0.19m, MaterialType.Plastic); }

        public static Microplate GenDefault_EZViewLB_MP24_5826_024() { return CreatePlate("IWAKI", "5826-024", 24, 0.17m, MaterialType.Glass); }

        public static Microplate GenDefault_EZViewLB_MP384_5883_384() { return CreatePlate("IWAKI", "5883-384", 384, 0.17m, MaterialType.Glass); }

        public static Microplate GenDefault_EZViewLB_MP6_5816_006() { return CreatePlate("IWAKI", "5816-006", 6, 0.17m, MaterialType.Glass); }

        public static Microplate GenDefault_SensoPlate_655896() { return CreatePlate("Greiner", "655896", 96, 0.17m, MaterialType.Glass); }

        public static Microplate GenDefault_SensoPlate_662896() { return CreatePlate("Greiner", "662896", 24, 0.17m, MaterialType.Glass); }

        public static Microplate GenDefault_SensoPlate_781896() { return CreatePlate("Greiner", "781896", 384, 0.17m, MaterialType.Glass); }
    }
}
