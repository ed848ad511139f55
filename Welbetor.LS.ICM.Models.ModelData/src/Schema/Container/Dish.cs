/*
 * Defines round single-well dishes as a sample container. CreateDish turns outer diameter, window
 * diameter and bottom thickness into the generic container size, margin and well fields, and each
 * named factory supplies its own maker, product ID and values. Product IDs starting with the JIG
 * prefix mark the fixture definitions, which UpdateJIGDish detects. GeneralDishesBottomOffset_mm
 * is static and shared by every dish, while BottomOffset_mm belongs to each definition.
 */
using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ディッシュ(1ウェル)。製品番号が <see cref="JigProductID"/> で始まるものは治具として扱う。
    /// </summary>
    [Serializable]
    public class Dish : SampleContainer
    {
        /// <summary> 治具の製品番号の接頭辞 </summary>
        public const string JigProductID = "JIG";

        /// <summary> 定義の版 </summary>
        private const string Version = "1.0";

        /// <summary>
        /// 一般ディッシュの底面の観察原点補正量[mm](システム設定の ZPositions から設定される)。
        /// </summary>
        public static decimal GeneralDishesBottomOffset_mm { get; set; }

        public override string ContainerTypeName { get { return "Dish"; } }

        public override ESampleContainerType ContainerType { get { return ESampleContainerType.Dish; } }

        /// <summary> 観察できる円(底面のガラス窓)の直径[mm] </summary>
        public decimal ObservableCircleDiameter_mm { get; set; }

        /// <summary> ディッシュの外径[mm](丸型なので幅と高さ) </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal OuterDiameter_mm
        {
            // Width and height are kept equal: the setter writes both and the getter returns the
            // width. XmlIgnore keeps this property out of the XML, since the width and height
            // already carry the value.
            get { return this.Width_mm; }
            set { this.Width_mm = this.Height_mm = value; }
        }

        /// <summary> このディッシュの底面の観察原点補正量[mm] </summary>
        public decimal BottomOffset_mm { get; set; }

        /// <summary> ディッシュを載せるリングアダプターの型番(無ければ null) </summary>
        public string RingType { get; set; }

        /// <summary>
        /// 治具の定義かどうか。治具は装置に固定のため、既定定義ファイルを常に最新の値で書き直す。
        /// </summary>
        public bool UpdateJIGDish()
        {
            // A null ProductID is not a fixture; "JIG" and "JIG-CV1000" both match.
            return this.ProductID != null && this.ProductID.StartsWith(JigProductID);
        }

        /// <summary>
        /// 丸型ディッシュの定義を作る。
        /// </summary>
        protected static T CreateDish<T>(string manufacturer, string productID, decimal diameter_mm, decimal windowDiameter_mm, decimal bottomThickness_mm, MaterialType material)
            where T : Dish, new()
        {
            T dish = Create<T>(manufacturer, productID, Version);
            dish.Width_mm = dish.Height_mm = diameter_mm;
            dish.Depth_mm = 10m;
            // Margins of half the diameter put the single well at the dish centre, e.g. 17.5 mm
            // for a 35 mm dish.
            dish.LeftMargin_mm = dish.TopMargin_mm = diameter_mm / 2;
            // The window diameter sets both the top and the bottom size of the well, so the well
            // has equal top and bottom sizes, e.g. 14 mm for P35G-0-14-C.
            dish.WellTopWidth_mm = dish.WellTopHeight_mm = dish.WellBottomWidth_mm = dish.WellBottomHeight_mm = windowDiameter_mm;
            dish.ObservableCircleDiameter_mm = windowDiameter_mm;
            dish.WellShape = ShapeType.Round;
            // The bottom thickness serves as both sample and cover glass thickness, including
            // plastic dishes, e.g. 1.0 mm for 351008.
            dish.SampleThickness_mm = dish.CoverGlassThickness_mm = bottomThickness_mm;
            dish.Material = material;
            return dish;
        }

        /// <summary>
        /// Arguments are maker, product ID, outer diameter, window diameter and bottom thickness in
        /// mm, then material.
        /// </summary>
        public static Dish GenDefault_81158() { return CreateDish<Dish>("ibidi", "81158", 35m, 21m, 0.17m, MaterialType.Glass); }

        public static Dish GenDefault_P35G_0_14_C() { return CreateDish<Dish>("MatTek", "P35G-0-14-C", 35m, 14m, 0.10m, MaterialType.Glass); }

        public static Dish GenDefault_P35G_0_10_C() { return CreateDish<Dish>("MatTek", "P35G-0-10-C", 35m, 10m, 0.10m, MaterialType.Glass); }

        public static Dish GenDefault_351008() { return CreateDish<Dish>("Falcon", "351008", 35m, 30m, 1.0m, MaterialType.Plastic); }

        public static Dish GenDefault_3911_035() { return CreateDish<Dish>("IWAKI", "3911-035", 35m, 12m, 0.17m, MaterialType.Glass); }

        public static Dish GenDefault_627860() { return CreateDish<Dish>("Greiner", "627860", 35m, 22m, 0.17m, MaterialType.Glass); }

        public static Dish GenDefault_D110300() { return CreateDish<Dish>("Matsunami", "D110300", 35m, 27m, 0.17m, MaterialType.Glass); }

        /// <summary> 観察原点調整用の治具 </summary>
        public static Dish GenDefault_JIG() { return CreateDish<Dish>("Welbetor", JigProductID, 35m, 20m, 0.17m, MaterialType.Glass); }

        /// <summary> 観察原点調整用の治具(CV1000) </summary>
        public static Dish GenDefault_JIG_CV1000() { return CreateDish<Dish>("Welbetor", JigProductID + "-CV1000", 35m, 20m, 0.17m, MaterialType.Glass); }
    }
}
