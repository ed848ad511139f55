/*
 * Collects what one imaging run needs: channels, Z stack, wells, objectives, timelapse, focus,
 * saved image types, flat-field, pinhole disk, imaging order, optional acquisition grouping and
 * per-well or per-area override items. It converts all of this to and from XML and makes copies
 * through Clone. SubItemKeyMode controls the override lookup: the GetSubItem methods map a 1-based
 * index among enabled wells to a Well or Area, then to the matching MeasurementSettingSubItem, or
 * return null when not split. The selected well is kept out of serialization and XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影プロトコル
    /// </summary>
    [Serializable]
    public partial class ImagingProtocol : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ImagingProtocol";

        /// <summary> 対物レンズ一覧の要素名 </summary>
        public const string ObjectiveList_Element_Name = "ObjectiveList";

        /// <summary> チャンネル一覧 </summary>
        public ChannelList ChannelList { get; set; } = new ChannelList();

        /// <summary> Z スタック設定 </summary>
        public ZSetting ZSetting { get; set; } = new ZSetting();

        /// <summary> 撮影するウェル </summary>
        public Wells Wells { get; set; } = new Wells();

        /// <summary> 使う対物レンズ(チャンネルはこの一覧のインデックスで指す) </summary>
        public List<ObjectiveLens> ObjectiveList { get; set; } = new List<ObjectiveLens>();

        /// <summary> タイムラプス設定 </summary>
        public TimelapsSetting TimelapsSetting { get; set; } = new TimelapsSetting();

        /// <summary> フォーカス設定 </summary>
        public FocusSetting FocusSetting { get; set; } = new FocusSetting();

        /// <summary> 保存する画像の種類 </summary>
        public SaveImageFileInfo ImageFileInfo { get; set; } = new SaveImageFileInfo();

        /// <summary> フラットフィールド補正の設定 </summary>
        public FlatFieldCorrectSetting FlatFieldCorrectSetting { get; set; } = new FlatFieldCorrectSetting();

        /// <summary> ピンホールディスクの設定 </summary>
        public PinholeDiskSetting PinholeDiskSetting { get; set; } = new PinholeDiskSetting();

        /// <summary> 撮像の優先順(Z スタックかチャネルか) </summary>
        public ImagingOption ImagingOption { get; set; } = ImagingOption.GenDefault();

        /// <summary> チャネルの取得設定(同時取得の組、無ければ null) </summary>
        public AcquisitionSetting AcquisitionSetting { get; set; }

        /// <summary> ウェル・エリアごとの設定の分け方 </summary>
        public ESubItemKeyMode SubItemKeyMode { get; set; }

        /// <summary> ウェル・エリアごとの設定 </summary>
        public List<MeasurementSettingSubItem> SubItemList { get; set; } = new List<MeasurementSettingSubItem>();

        /// <summary> 選んでいるウェル(保存しない) </summary>
        [NonSerialized]
        private Well selectedWell;

        /// <summary> 選んでいるウェル(保存しない) </summary>
        public Well SelectedWell
        {
            get { return this.selectedWell; }
            set { this.selectedWell = value; }
        }

        /// <summary> 今のウェル(選んでいるウェル、無ければ撮像する最初のウェル) </summary>
        public Well CurrentWell
        {
            // The fallback is recomputed on each read and is null when no well is targeted;
            // assigning just sets SelectedWell.
            get { return this.SelectedWell ?? this.Wells.GetTargetWells().FirstOrDefault(); }
            set { this.SelectedWell = value; }
        }

        /// <summary>
        /// 撮像するウェルを、ステージが行を折り返して進む順に並べたもの(奇数行は番号の小さい順、
        /// 偶数行は大きい順)
        /// </summary>
        public List<Well> ZigZagWells
        {
            get
            {
                // Rows ascend. Within a row, odd rows sort by ascending Number and other rows by
                // descending Number through the negated key; e.g. row 1 gives wells 1, 2, 3 and
                // row 2 gives 6, 5, 4.
                return this.EnabledWells.OrderBy(w => w.Row)
                    .ThenBy(w => w.Row % 2 == 1 ? w.Number : -w.Number).ToList();
            }
        }

        /// <summary> 撮像するウェル(除外せず有効なもの) </summary>
        public List<Well> EnabledWells
        {
            // A new list is built on each access; its order is what the 1-based well indices below
            // refer to.
            get { return this.Wells.GetTargetWells().ToList(); }
        }

        /// <summary>
        /// 全ウェルが無視するウェル(撮影できるウェルが無い)か
        /// </summary>
        public bool IsAllWellIgnored => this.Wells.All(well => well.IsIgnore);

        /// <summary> 撮像するチャネル </summary>
        public List<Channel> EnabledChannels
        {
            // Keeps ChannelList order, which IsLastChannel depends on.
            get { return this.ChannelList.Where(ch => ch.IsEnabled).ToList(); }
        }

        /// <summary>
        /// 撮像するウェルの中の位置(1 始まり)のウェル
        /// </summary>
        public Well GetWellFromWellIndex(int wellIndex)
        {
            // wellIndex is 1-based: 1 maps to element 0, while 0 or a value past the count throws
            // ArgumentOutOfRangeException.
            return this.EnabledWells[wellIndex - 1];
        }

        /// <summary>
        /// ウェルごとに分けた設定(ウェルごとに分けない時や無い時は null)
        /// </summary>
        public MeasurementSettingSubItem GetSubItemByWell(Well well)
        {
            // A well-level item is one whose AreaIndex is null; if several share the well number,
            // the first one wins.
            return well == null ? null : this.SubItemList.FirstOrDefault(s => s.WellNumber == well.Number && s.AreaIndex == null);
        }

        /// <summary>
        /// エリアごとに分けた設定(無ければ null)
        /// </summary>
        public MeasurementSettingSubItem GetSubItemByArea(Area area)
        {
            // Searches every well, not only targeted ones, for the area using IndexOf's equality,
            // then matches the item by well number and the area's position in that well; an area
            // found in no well gives null.
            foreach (Well well in this.Wells)
            {
                int index = well.Areas.IndexOf(area);
                if (index >= 0)
                {
                    // Returns from the first well that holds the area, even when no item matches
                    // there.
                    return this.SubItemList.FirstOrDefault(s => s.WellNumber == well.Number && s.AreaIndex == index);
                }
            }
            return null;
        }

        /// <summary>
        /// 撮像するウェルの位置とフィールド番号(ともに 1 始まり)に使う設定(分けていなければ null)
        /// </summary>
        public MeasurementSettingSubItem GetSubItemWellFieldIndex(int wellIndex, int fieldIndex)
        {
            // The well is resolved first, so an out-of-range wellIndex throws even when settings
            // are not split.
            Well well = this.GetWellFromWellIndex(wellIndex);
            switch (this.SubItemKeyMode)
            {
                case ESubItemKeyMode.Well:
                    return this.GetSubItemByWell(well);
                case ESubItemKeyMode.Area:
                    return this.GetSubItemByArea(well.GetAreaFromFieldIndexOnWell(fieldIndex));
                default:
                    return null;
            }
        }

        /// <summary>
        /// 今のウェル(エリアごとならその最初のエリア)に使う設定(分けていなければ null)
        /// </summary>
        public MeasurementSettingSubItem GetCurrentSubItem()
        {
            // Keyed on CurrentWell instead of an index. In area mode only its first area is used,
            // and a null well gives null through the null-conditional.
            Well well = this.CurrentWell;
            switch (this.SubItemKeyMode)
            {
                case ESubItemKeyMode.Well:
                    return this.GetSubItemByWell(well);
                case ESubItemKeyMode.Area:
                    return this.GetSubItemByArea(well?.Areas.FirstOrDefault());
                default:
                    return null;
            }
        }

        /// <summary>
        /// channel が、ウェル・フィールド(通し番号)で撮る有効なチャネルの最後か
        /// </summary>
        public bool IsLastChannel(int wellIndex, int fieldIndex, Channel channel)
        {
            MeasurementSettingSubItem subItem = GetSubItemWellFieldIndex(wellIndex, fieldIndex);
            // An override item's own channels replace the protocol's when present. Only enabled
            // ones count and they are compared by Number; e.g. enabled channels 1, 3 and 4 make 4
            // the last.
            List<Channel> channels = subItem != null ? subItem.Channels.Where(c => c.IsEnabled).ToList() : EnabledChannels;
            // An empty channel list means no channel counts as last.
            return channels.Count > 0 && channels.Last().Number == channel.Number;
        }

        /// <summary>
        /// 撮影するウェル全体のフィールド数(共通設定を使うときは共通設定のフィールド数 x ウェル数)。
        /// </summary>
        public static int GetTotalField(ImagingProtocol protocol)
        {
            Wells wells = protocol.Wells;
            // Fields are counted on the well that GetSettingWell returns for each targeted well;
            // if that is one shared well whose areas hold 3 and 4 fields, 10 targeted wells give
            // 10 × 7 = 70.
            return wells.GetTargetWells().Sum(well => wells.GetSettingWell(well).Areas.Sum(area => area.Fields.Count));
        }

        /// <summary>
        /// xmlからインスタンスを生成する(ZSetting は必須、他は省略可)
        /// </summary>
        public static ImagingProtocol GetInstance(XElement element)
        {
            // Every child except ZSetting falls back to a new or GenDefault instance when missing.
            // A missing AcquisitionSetting stays null, and a missing SubItemKeyMode becomes
            // DontSplit.
            XNamespace ns = ICMSchemaUtil.NS;
            XElement channels = element.Element(ns + ChannelList.Element_Name);
            XElement wells = element.Element(ns + Wells.Element_Name);
            XElement lenses = element.Element(ns + ObjectiveList_Element_Name);
            XElement timelapse = element.Element(ns + TimelapsSetting.Element_Name);
            XElement focus = element.Element(ns + FocusSetting.Element_Name);
            XElement imageFile = element.Element(ns + SaveImageFileInfo.Element_Name);
            XElement flatField = element.Element(ns + FlatFieldCorrectSetting.Element_Name);
            XElement pinhole = element.Element(ns + PinholeDiskSetting.Element_Name);
            XElement imagingOption = element.Element(ns + ImagingOption.Element_Name);
            XElement acquisition = element.Element(ns + AcquisitionSetting.Element_Name);
            // The mode is parsed by name, so a value not in ESubItemKeyMode throws.
            string subItemKeyMode = (string)element.Attribute(ns + nameof(SubItemKeyMode));
            return new ImagingProtocol
            {
                TimelapsSetting = timelapse == null ? new TimelapsSetting() : TimelapsSetting.GetInstance(timelapse),
                FocusSetting = focus == null ? new FocusSetting() : FocusSetting.GetInstance(focus),
                ImageFileInfo = imageFile == null ? new SaveImageFileInfo() : SaveImageFileInfo.GetInstance(imageFile),
                FlatFieldCorrectSetting = flatField == null ? new FlatFieldCorrectSetting() : FlatFieldCorrectSetting.GetInstance(flatField),
                PinholeDiskSetting = pinhole == null ? new PinholeDiskSetting() : PinholeDiskSetting.GetInstance(pinhole),
                ImagingOption = imagingOption == null ? ImagingOption.GenDefault() : ImagingOption.GetInstance(imagingOption),
                AcquisitionSetting = acquisition == null ? null : AcquisitionSetting.GetInstance(acquisition),
                SubItemKeyMode = subItemKeyMode == null ? ESubItemKeyMode.DontSplit : (ESubItemKeyMode)Enum.Parse(typeof(ESubItemKeyMode), subItemKeyMode),
                SubItemList = element.Elements(ns + MeasurementSettingSubItem.Element_Name).Select(MeasurementSettingSubItem.GetInstance).ToList(),
                ChannelList = channels == null ? new ChannelList() : ChannelList.GetInstance(channels),
                ZSetting = ZSetting.GetInstance(element.Element(ns + ZSetting.Element_Name)),
                Wells = wells == null ? new Wells() : Wells.GetInstance(wells),
                ObjectiveList = lenses == null ? new List<ObjectiveLens>() : lenses.Elements(ns + ObjectiveLens.Element_Name).Select(ObjectiveLens.GetInstance).ToList(),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // XElement ignores null content, so a null AcquisitionSetting writes no element, and
            // GetInstance reads that back as null.
            return new XElement(
                ns + Element_Name,
                this.ChannelList.GetElement(),
                this.ZSetting.GetElement(),
                this.Wells.GetElement(),
                this.GetElementObjectiveList(),
                this.TimelapsSetting.GetElement(),
                this.FocusSetting.GetElement(),
                this.ImageFileInfo.GetElement(),
                this.FlatFieldCorrectSetting.GetElement(),
                this.PinholeDiskSetting.GetElement(),
                this.ImagingOption.GetElement(),
                this.AcquisitionSetting?.GetElement(),
                new XAttribute(ns + nameof(SubItemKeyMode), this.SubItemKeyMode),
                this.SubItemList.Select(s => s.GetElement()));
        }

        /// <summary> 構造のバージョン(測定プロトコルのもの) </summary>
        public string StructVersion => MeasurementProtocol.Struct_Version;

        /// <summary>
        /// 対物レンズ一覧の要素
        /// </summary>
        public XElement GetElementObjectiveList()
        {
            // An empty list still writes the element, which GetInstance reads back as an empty
            // list.
            return new XElement(ICMSchemaUtil.NS + ObjectiveList_Element_Name, this.ObjectiveList.Select(lens => lens.GetElement()));
        }

        public object Clone()
        {
            // MemberwiseClone carries over SubItemKeyMode and the selected well reference. Each
            // settings object is then replaced by its Clone result, and new lists are built for
            // objectives and sub items.
            var clone = (ImagingProtocol)this.MemberwiseClone();
            clone.ChannelList = (ChannelList)this.ChannelList.Clone();
            clone.ZSetting = (ZSetting)this.ZSetting.Clone();
            clone.Wells = (Wells)this.Wells.Clone();
            clone.ObjectiveList = this.ObjectiveList.Select(lens => (ObjectiveLens)lens.Clone()).ToList();
            clone.TimelapsSetting = (TimelapsSetting)this.TimelapsSetting.Clone();
            clone.FocusSetting = (FocusSetting)this.FocusSetting.Clone();
            clone.ImageFileInfo = (SaveImageFileInfo)this.ImageFileInfo.Clone();
            clone.FlatFieldCorrectSetting = (FlatFieldCorrectSetting)this.FlatFieldCorrectSetting.Clone();
            clone.PinholeDiskSetting = (PinholeDiskSetting)this.PinholeDiskSetting.Clone();
            clone.ImagingOption = (ImagingOption)this.ImagingOption.Clone();
            // The null-conditional keeps a missing acquisition setting null in the copy.
            clone.AcquisitionSetting = (AcquisitionSetting)this.AcquisitionSetting?.Clone();
            clone.SubItemList = this.SubItemList.Select(s => (MeasurementSettingSubItem)s.Clone()).ToList();
            return clone;
        }
    }
}
