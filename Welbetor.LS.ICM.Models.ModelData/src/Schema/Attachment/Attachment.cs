/*
 * Holds a base attachment definition: its type, incubation mode, well counting, accepted
 * containers, holder layout, depth values, optional gaskets, and the limits that cell picking
 * applies around wells and in Z. It is loaded through the inherited generic Load and cloned by an
 * XML round trip. Every default factory starts from Create, which always makes one microplate
 * holder, and GenDefault_1Dish then changes that result. CollectionAttachment derives from this
 * class and hides Load and Element_Name with its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ステージに載せるアタッチメント(基本アタッチメント、Base_*.xml)。ID は種別の番号。
    /// </summary>
    [Serializable]
    public class Attachment : DefinitionFileBase
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "Attachment";

        /// <summary> 定義の版 </summary>
        private const string Version = "1.0";

        /// <summary> 識別子(種別の番号) </summary>
        public string ID { get; set; }

        /// <summary> 種別 </summary>
        public EAttachmentType AttachmentType { get; set; }

        /// <summary> 製品情報 </summary>
        public ProductInformation ProductInformation { get; set; } = new ProductInformation();

        /// <summary> インキュベーション構成 </summary>
        public EIncubationMode IncubationMode { get; set; }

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

        /// <summary> カバーガラスチャンバー用ガスケット(無ければ null) </summary>
        public CoverGlassChamberGasket[] CoverGlassChamberGasket { get; set; }

        /// <summary> 細胞採取で、ウェルの縁から離す距離[mm] </summary>
        public decimal RestrictionDistanceWell { get; set; }

        /// <summary> 細胞採取で、採取範囲の判定に使う撮影範囲の倍率 </summary>
        public decimal RestrictionImageAreaScale { get; set; } = 1M;

        /// <summary> 細胞採取で設定できる Z の下限[μm] </summary>
        public decimal RestrictionMinimumZBottom { get; set; }

        /// <summary> 細胞採取で設定できる Z の上限[μm] </summary>
        public decimal RestrictionMaximumZTop { get; set; }

        /// <summary>
        /// CollectionAttachment overrides this again, so a derived type reads and writes under its
        /// own root element name and type.
        /// </summary>
        protected override string RootElementName { get { return Element_Name; } }

        protected override Type RootType { get { return typeof(Attachment); } }

        /// <summary>
        /// ファイルから読み込み、読込パスを記録する。
        /// </summary>
        public static Attachment Load(string path)
        {
            // Always records the read path; unlike AdditionalAttachment, this class has no
            // overload that skips it.
            return Load<Attachment>(path, true);
        }

        public override string ToString()
        {
            // Gives null when ProductInformation is null, and otherwise its Name.
            return this.ProductInformation?.Name;
        }

        /// <summary>
        /// 種別の既定定義を作る(ホルダー1つ、窓 110 x 75 mm)。
        /// </summary>
        private static Attachment Create(EAttachmentType type, string name, EIncubationMode mode)
        {
            // ID is the enum's numeric value as text, while the file name is "Base_" followed by
            // the enum member's name, so Dish1 gives "Base_Dish1" and ID holds its integer. Every
            // factory shares the 110 x 75 mm window, the 8.88 mm side and 5.24 mm top and bottom
            // guide walls, and the 10 mm and 1.0 mm depths.
            return new Attachment
            {
                ID = ((int)type).ToString(),
                AttachmentType = type,
                FileInformation = CreateFileInformation("Base_" + type, Version),
                ProductInformation = new ProductInformation { Name = name, Description = name },
                IncubationMode = mode,
                // A microplate's wells are the attachment's wells (one plate site on the holder).
                WellCountMethod = EWellCountMethod.ContainerWellCount,
                UsableContainerTypeList = new List<HolderItemType> { HolderItemType.Microplate },
                HolderInfoList = new List<HolderInfo>
                {
                    new HolderInfo
                    {
                        // A single site built with ContainerSite's defaults; no origin is set
                        // here.
                        ContainerSites = new List<ContainerSite> { new ContainerSite() },
                        LensAccessWindowSize = new Primitive.Coord { X = 110m, Y = 75m },
                        GuideWall = new GuideWallAll { Left = 8.88m, Right = 8.88m, Top = 5.24m, Bottom = 5.24m },
                    },
                },
                TechingPlaneOffset = 10m,
                HolderBottomThickness = 1.0m,
            };
        }

        /// <summary>
        /// ディッシュ1個用のアタッチメント(円形のホルダー)
        /// </summary>
        public static Attachment GenDefault_1Dish()
        {
            // Starts from the microplate defaults and overrides only the well counting, the
            // containers and the holder shape, so the window, guide walls and depths stay those of
            // Create.
            var attachment = Create(EAttachmentType.Dish1, "1 Dish Holder", EIncubationMode.NoCO2Control);
            attachment.WellCountMethod = EWellCountMethod.Single;
            // Replaces the list rather than editing it, so the Microplate entry from Create is
            // gone.
            attachment.UsableContainerTypeList = new List<HolderItemType> { HolderItemType.Dish };
            // Index 0 is valid because Create always builds exactly one holder.
            attachment.HolderInfoList[0].Shape = ShapeEnum.Circle;
            return attachment;
        }

        /// <summary>
        /// 複製(保存する項目をすべて写す)
        /// </summary>
        public object Clone()
        {
            // The XML round trip gives a copy that shares no lists, holders or gasket arrays with
            // this instance.
            return SchemaObjectIO.FromElement(SchemaObjectIO.ToElement(this, Element_Name, typeof(Attachment)), typeof(Attachment));
        }

        public static Attachment GenDefault_ICMAttachment()
        {
            // Standard type with NoCO2Control, keeping every value from Create unchanged.
            return Create(EAttachmentType.ICMAttachment, "Standard Attachment", EIncubationMode.NoCO2Control);
        }

        public static Attachment GenDefault_ICMAttachmentEnviroment()
        {
            // Same as the standard attachment apart from its type, its name and the
            // HighTemperature mode.
            return Create(EAttachmentType.ICMAttachmentEnviroment, "Environment Control Attachment", EIncubationMode.HighTemperature);
        }
    }
}
