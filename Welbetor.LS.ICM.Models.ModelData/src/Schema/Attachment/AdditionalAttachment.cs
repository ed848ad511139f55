/*
 * Holds an additional attachment definition: the container types it accepts, how wells are
 * counted, and a list of holders, each with a centre, an access window, guide walls and container
 * sites. It is loaded through the inherited generic Load and cloned by an XML round trip. Static
 * factories build the built-in layouts through one Create helper. JigID_Dic has twelve entries,
 * one for each pair of the three jig IDs and the four JigModeType values; for example,
 * (RightSlideJig, Center_Slide) gives CenterSlideJig, while NotJig keeps the ID that was read.
 * Tuple keys compare by value, so a freshly built Tuple finds its entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 基本アタッチメントに重ねて使う追加アタッチメント(Add_*.xml)。容器を並べるホルダーを持つ。
    /// </summary>
    [Serializable]
    public class AdditionalAttachment : DefinitionFileBase
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AdditionalAttachment";

        /// <summary> ディッシュ3枚用の ID </summary>
        public const string ID_3Dish = "3Dish";

        /// <summary> スライド4枚用の ID </summary>
        public const string ID_4Slide = "4Slide";

        /// <summary> 60mm ディッシュ用の ID </summary>
        public const string ID_Dish60mm = "Dish60mm";

        /// <summary> カバーガラスチャンバー用の ID </summary>
        public const string ID_CoverGlassChamber = "CoverGlassChamber";

        /// <summary> ステージ中心に置くスライド治具の ID </summary>
        public const string ID_Center_Slide_Jig = "CenterSlideJig";

        /// <summary> 左側のディッシュ治具の ID </summary>
        public const string ID_Left_Dish_Jig = "LeftDishJig";

        /// <summary> 右側のスライド治具の ID </summary>
        public const string ID_Right_Slide_Jig = "RightSlideJig";

        /// <summary> 清掃用アタッチメントの ID </summary>
        public const string ID_Cleaning = "Cleaning";

        /// <summary> 左側のディッシュ治具(CQV 用)の ID </summary>
        public const string ID_Left_Dish_Jig_CQV = "LeftDishJigCQV";

        /// <summary> ステージ中心に置くスライド治具(CQV 用)の ID </summary>
        public const string ID_Center_Slide_Jig_CQV = "CenterSlideJigCQV";

        /// <summary>
        /// String == is an ordinal, case-sensitive comparison, so a differently cased ID does not
        /// match and a null id yields false; the three predicates below work the same way.
        /// </summary>
        public static bool Is3DishID(string id) => id == ID_3Dish;

        public static bool IsCenterSlideJigID(string id) => id == ID_Center_Slide_Jig;

        public static bool IsLeftDishJigID(string id) => id == ID_Left_Dish_Jig;

        public static bool IsRightSlideJigID(string id) => id == ID_Right_Slide_Jig;

        /// <summary> 治具の ID(装置がどれを読んでも、治具の使い方で ID が決まる) </summary>
        public static bool IsJigID(string id) => IsCenterSlideJigID(id) || IsLeftDishJigID(id) || IsRightSlideJigID(id);

        /// <summary>
        /// 読んだ治具の ID と治具の使い方から、使う追加アタッチメントの ID を引く。
        /// 治具として扱わない(NotJig)ときは読んだ ID のまま。
        /// </summary>
        public static readonly Dictionary<Tuple<string, JigModeType>, string> JigID_Dic =
            new[] { ID_Center_Slide_Jig, ID_Left_Dish_Jig, ID_Right_Slide_Jig }
            .SelectMany(jig => new[]
            {
                Tuple.Create(Tuple.Create(jig, JigModeType.Left_Dish), ID_Left_Dish_Jig),
                Tuple.Create(Tuple.Create(jig, JigModeType.Center_Slide), ID_Center_Slide_Jig),
                Tuple.Create(Tuple.Create(jig, JigModeType.Right_Slide), ID_Right_Slide_Jig),
                Tuple.Create(Tuple.Create(jig, JigModeType.NotJig), jig),
            })
            .ToDictionary(pair => pair.Item1, pair => pair.Item2);

        /// <summary> 定義の版 </summary>
        private const string Version = "1.0";

        /// <summary> 定義に無い ID を指すときの追加アタッチメント </summary>
        public static readonly AdditionalAttachment UnknownAddtionalAttachment = new AdditionalAttachment
        {
            ID = "Unknown",
            FileInformation = CreateFileInformation("Add_Unknown", Version),
            ProductInformation = new ProductInformation { Name = "Unknown", Description = "Unknown additional attachment" },
        };

        /// <summary> 識別子 </summary>
        public string ID { get; set; }

        /// <summary> 製品情報 </summary>
        public ProductInformation ProductInformation { get; set; } = new ProductInformation();

        /// <summary> ウェル数の数え方 </summary>
        public EWellCountMethod WellCountMethod { get; set; }

        /// <summary> 載せられる容器の種類 </summary>
        public List<HolderItemType> UsableContainerTypeList { get; set; } = new List<HolderItemType>();

        /// <summary> ホルダー </summary>
        public List<HolderInfo> HolderInfoList { get; set; } = new List<HolderInfo>();

        /// <summary> 取付治具上面から撮影面までの深さ[mm] </summary>
        public decimal TechingPlaneOffset { get; set; }

        /// <summary> アタッチメント底面から試料保持面までの厚さ[mm] </summary>
        public decimal HolderBottomThickness { get; set; }

        /// <summary>
        /// Together with RootType below, this makes the inherited loading code use Element_Name and
        /// AdditionalAttachment, so the two must stay matched.
        /// </summary>
        protected override string RootElementName { get { return Element_Name; } }

        protected override Type RootType { get { return typeof(AdditionalAttachment); } }

        /// <summary>
        /// ファイルから読み込み、読込パスを記録する。
        /// </summary>
        public static AdditionalAttachment Load(string path)
        {
            // The one-argument overload always records the read path; call the overload below with
            // false to load without setting ReadPath.
            return Load(path, true);
        }

        /// <summary>
        /// ファイルから読み込む。
        /// </summary>
        /// <param name="path">パス</param>
        /// <param name="setReadPath">読込パス(ReadPath)を記録するか</param>
        public static AdditionalAttachment Load(string path, bool setReadPath)
        {
            // Delegates to the inherited generic Load with this class as the type argument, so the
            // result is already typed as AdditionalAttachment.
            return Load<AdditionalAttachment>(path, setReadPath);
        }

        public override string ToString()
        {
            // Gives null when ProductInformation has been set to null, and otherwise whatever Name
            // holds, which may also be null.
            return this.ProductInformation?.Name;
        }

        /// <summary>
        /// 複製(保存する項目をすべて写す。Attachment.Clone と同じ)
        /// </summary>
        public object Clone()
        {
            // Copies by writing this object to an XML element and reading a new object back, so
            // the copy shares no lists or holders with the original.
            return SchemaObjectIO.FromElement(SchemaObjectIO.ToElement(this, Element_Name, typeof(AdditionalAttachment)), typeof(AdditionalAttachment));
        }

        /// <summary>
        /// 容器の置き場所を X 方向に並べた既定定義を作る(窓 110 x 75 mm)。
        /// </summary>
        private static AdditionalAttachment Create(string id, string name, HolderItemType usable, EWellCountMethod method, params decimal[] siteOriginX)
        {
            // Builds one holder for each value in siteOriginX. The holder's centre X is the site X
            // minus 12.5 mm and its Y is 0, and its single container site sits at (x, 13). Every
            // holder gets a 110 x 75 mm window, 5 mm guide walls, and the same 10 mm and 1.0 mm
            // depth values. Passing no X values yields an attachment with no holders.
            return new AdditionalAttachment
            {
                ID = id,
                FileInformation = CreateFileInformation("Add_" + id, Version),
                ProductInformation = new ProductInformation { Name = name, Description = name },
                WellCountMethod = method,
                UsableContainerTypeList = new List<HolderItemType> { usable },
                HolderInfoList = siteOriginX.Select(x => new HolderInfo
                {
                    Center = new Coord { X = x - 12.5m, Y = 0m },
                    LensAccessWindowSize = new Coord { X = 110m, Y = 75m },
                    GuideWall = new GuideWallAll { Left = 5m, Right = 5m, Top = 5m, Bottom = 5m },
                    ContainerSites = new List<ContainerSite> { new ContainerSite { Origine = new Coord { X = x, Y = 13m } } },
                }).ToList(),
                TechingPlaneOffset = 10m,
                HolderBottomThickness = 1.0m,
            };
        }

        /// <summary>
        /// With -30, 10 and 50, this gives three holders centred at X -42.5, -2.5 and 37.5, each
        /// with one dish site at Y 13.
        /// </summary>
        public static AdditionalAttachment GenDefault_3Dish() { return Create(ID_3Dish, "3 Dishes Holder", HolderItemType.Dish, EWellCountMethod.HolderCount, -30m, 10m, 50m); }

        /// <summary> スライド4枚を1つのホルダーに並べる </summary>
        public static AdditionalAttachment GenDefault_4Slide()
        {
            // Create with a single X of 0 gives one holder centred at (-12.5, 0); its one site is
            // replaced on the next line.
            AdditionalAttachment item = Create(ID_4Slide, "4 Slides Holder", HolderItemType.PreparedSlide, EWellCountMethod.ContainerWellCount, 0m);
            // Four slide sites 28 mm apart, at X -39, -11, 17 and 45 and all at Y 38, replace the
            // single site that Create made.
            item.HolderInfoList[0].ContainerSites = new[] { -39m, -11m, 17m, 45m }.Select(x => new ContainerSite { Origine = new Coord { X = x, Y = 38m } }).ToList();
            return item;
        }

        /// <summary>
        /// One holder centred at X 25.5, with its site at (38, 13).
        /// </summary>
        public static AdditionalAttachment GenDefault_CoverGlassChamber() { return Create(ID_CoverGlassChamber, "Cover Glass Chamber Holder", HolderItemType.CoverGlassChamber, EWellCountMethod.ContainerWellCount, 38m); }

        /// <summary>
        /// One holder centred at X 17.5, with its site at (30, 13), counted as a single well.
        /// </summary>
        public static AdditionalAttachment GenDefault_Dish60mm() { return Create(ID_Dish60mm, "60mm Dish Holder", HolderItemType.Dish60mm, EWellCountMethod.Single, 30m); }

        /// <summary>
        /// Same geometry as the leftmost holder of the 3-dish layout: centre X -42.5 and site X
        /// -30.
        /// </summary>
        public static AdditionalAttachment GenDefault_Left_Dish_Jig() { return Create(ID_Left_Dish_Jig, "Left Dish Jig", HolderItemType.Dish, EWellCountMethod.Single, -30m); }

        /// <summary> 治具はスライド1枚を置き場所なしで載せる(ウェルはホルダーの中心に1つ) </summary>
        public static AdditionalAttachment GenDefault_Center_Slide_Jig() { return WithoutSites(Create(ID_Center_Slide_Jig, "Center Slide Jig", HolderItemType.PreparedSlide, EWellCountMethod.Single, 38m)); }

        /// <summary>
        /// After WithoutSites, the holder keeps its centre at X 47.5 but has no container sites.
        /// </summary>
        public static AdditionalAttachment GenDefault_Right_Slide_Jig() { return WithoutSites(Create(ID_Right_Slide_Jig, "Right Slide Jig", HolderItemType.PreparedSlide, EWellCountMethod.Single, 60m)); }

        /// <summary>
        /// Changes and returns the same instance, which lets the jig factories wrap Create in one
        /// expression.
        /// </summary>
        private static AdditionalAttachment WithoutSites(AdditionalAttachment item)
        {
            // Empties each holder's site list in place; the holders, windows and guide walls stay
            // as Create made them.
            item.HolderInfoList.ForEach(holder => holder.ContainerSites.Clear());
            return item;
        }
    }
}
