/*
 * Adds unsaved editing state to ImagingProtocol: the selected area and a lazily made single-field
 * area. The per-well and per-area settings are exposed as dictionaries that are rebuilt from
 * SubItemList on every read and written back into SubItemList on every set. An item whose
 * AreaIndex is null belongs to the well with its WellNumber. An item with an AreaIndex belongs to
 * the area at that zero-based position in that well's Areas. Z slice lookups use a matching item's
 * ZSetting and fall back to the protocol-wide ZSetting. Image output and view settings are built
 * from ChannelList.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影プロトコルの、画面で編集中のエリアと、ウェル・エリアごとの設定を辞書として扱う部分。
    /// 辞書は SubItemList(ウェル番号とエリア位置で引く)から作り、変更は SubItemList に書く。
    /// </summary>
    public partial class ImagingProtocol
    {
        /// <summary> 選んでいるエリア(保存しない) </summary>
        [NonSerialized]
        private Area currentArea;

        /// <summary> 一視野撮像のエリア(保存しない) </summary>
        [NonSerialized]
        private Area oneArea;

        /// <summary> 今のエリア(選んでいるエリア、無ければ今のウェルの最初のエリア)(保存しない) </summary>
        public Area CurrentArea
        {
            // With no selected area, this falls back to the current well's first area. It gives
            // null when there is no current well or the well has no areas. Setting null brings
            // back this fallback.
            get { return this.currentArea ?? this.CurrentWell?.Areas.FirstOrDefault(); }
            set { this.currentArea = value; }
        }

        /// <summary> 一視野撮像に使うエリア(フィールド一つ)(保存しない) </summary>
        public Area OneArea
        {
            // The area is created once, with one default Field, and then kept, so repeated reads
            // return the same instance until it is set again.
            get { return this.oneArea ?? (this.oneArea = new Area { Fields = new List<Field> { new Field() } }); }
            set { this.oneArea = value; }
        }

        /// <summary>
        /// 出力する(保存する)画像の種類の複製。文字列にすると種類の名前が並ぶ(Z スタックの進み具合に見せる)。
        /// </summary>
        public SaveImageFileInfo GetImageFileInfoForOutput()
        {
            return (SaveImageFileInfo)this.ImageFileInfo.Clone();
        }

        /// <summary>
        /// 画像解析の出力画像の設定(測定フォルダの OutputImageInfo.xml)
        /// </summary>
        public OutputImageInfo GetOutputImageInfo()
        {
            // The version is fixed at "1.0". The creation time is the local time of the call and
            // the user is the OS user name.
            var fileInformation = new FileInformation { Name = nameof(OutputImageInfo), Version = "1.0", CreateTime = DateTimeOffset.Now, CreateUser = Environment.UserName };
            return new OutputImageInfo { FileInformation = fileInformation, ImageFileInfo = this.GetImageFileInfoForOutput() };
        }

        /// <summary>
        /// チャネルごとの画像表示設定(Ch はチャネル番号)
        /// </summary>
        public ImageViewSetting GetImageViewSetting()
        {
            var viewSetting = new ImageViewSetting();
            // Starts from an empty setting, so the result holds only this protocol's channels.
            this.ToImageViewSetting(ref viewSetting);
            return viewSetting;
        }

        /// <summary>
        /// 画像表示設定のうち、このプロトコルのチャネルの設定を置き換える(他のチャネルの設定は残す)
        /// </summary>
        public void ToImageViewSetting(ref ImageViewSetting viewSetting)
        {
            foreach (Channel ch in this.ChannelList)
            {
                var setting = (ViewSetting)ch.ViewSetting.Clone();
                setting.Ch = ch.Number;
                // Removing earlier entries for the channel number keeps one entry per channel.
                // Example: the list holds Ch 1 and 3 and the protocol has channels 3 and 2. The
                // old 3 is removed, then new 3 and 2 are appended.
                viewSetting.ChannelViewSettingList.RemoveAll(v => v.Ch == ch.Number);
                viewSetting.ChannelViewSettingList.Add(setting);
            }
            // Adds append to the end, so the list is sorted again by channel number. In the
            // example this gives 1, 2, 3.
            viewSetting.ChannelViewSettingList.Sort((a, b) => a.Ch.CompareTo(b.Ch));
        }

        /// <summary>
        /// 撮像するウェルの位置とフィールド番号(ともに 1 始まり)の Z スライス数(分けた設定があればその値)
        /// </summary>
        public int GetZStackSlicesWellFieldIndex(int wellIndex, int fieldIndex)
        {
            // Uses the ZSetting of the item returned for this well and field when there is one,
            // and otherwise the protocol-wide ZSetting.
            return (this.GetSubItemWellFieldIndex(wellIndex, fieldIndex)?.ZSetting ?? this.ZSetting).Slices;
        }

        /// <summary>
        /// 撮像するウェルの位置とエリア番号(ともに 1 始まり)の Z スライス数(分けた設定があればその値)
        /// </summary>
        public int GetZStackSlicesWellAreaIndex(int wellIndex, int areaIndex)
        {
            Well well = this.GetWellFromWellIndex(wellIndex);
            MeasurementSettingSubItem subItem = null;
            // Only the Well and Area modes are looked up here. In any other mode the protocol-wide
            // ZSetting decides the slice count.
            if (this.SubItemKeyMode == ESubItemKeyMode.Well)
            {
                subItem = this.GetSubItemByWell(well);
            }
            else if (this.SubItemKeyMode == ESubItemKeyMode.Area)
            {
                // areaIndex is one-based while Areas is zero-based, hence the minus 1. For an
                // out-of-range index, ElementAtOrDefault returns null instead of throwing.
                subItem = this.GetSubItemByArea(well.Areas.ElementAtOrDefault(areaIndex - 1));
            }
            return (subItem?.ZSetting ?? this.ZSetting).Slices;
        }

        /// <summary>
        /// 全体の設定とウェル・エリアごとの設定のうち最も多い Z スライス数
        /// </summary>
        public int GetZStackSlicesFromAllSubItem()
        {
            // Appending the protocol-wide count keeps Max from throwing on an empty list. Example:
            // items with 5 and 12 slices and a global 8 give 12.
            return this.SubItemList.Select(subItem => subItem.ZSetting.Slices).Append(this.ZSetting.Slices).Max();
        }

        /// <summary> ウェル・エリアごとの設定(SubItemList と同じもの) </summary>
        public List<MeasurementSettingSubItem> MeasurementSettingSubItems
        {
            get { return this.SubItemList; }
            // A null assignment becomes an empty list, so SubItemList is not left null by this
            // setter.
            set { this.SubItemList = value ?? new List<MeasurementSettingSubItem>(); }
        }

        /// <summary>
        /// ウェルごとに分けた設定。設定すると、ウェルごとの設定をその内容で置き換える。
        /// </summary>
        public Dictionary<Well, MeasurementSettingSubItem> WellSubItemDic
        {
            get
            {
                // A new dictionary is built on each read, so changing it does not change
                // SubItemList. To apply changes, assign the dictionary back through the setter.
                var dic = new Dictionary<Well, MeasurementSettingSubItem>();
                foreach (Well well in this.Wells)
                {
                    MeasurementSettingSubItem subItem = this.GetSubItemByWell(well);
                    if (subItem != null)
                    {
                        dic[well] = subItem;
                    }
                }
                return dic;
            }
            set
            {
                // Removes every well-level item (AreaIndex null) and keeps area items, then adds
                // each pair again. Assigning null or an empty dictionary just clears the
                // well-level items.
                this.SubItemList.RemoveAll(s => s.AreaIndex == null);
                foreach (var pair in value ?? new Dictionary<Well, MeasurementSettingSubItem>())
                {
                    this.AddWellSubItem(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// エリアごとに分けた設定。設定すると、エリアごとの設定をその内容で置き換える。
        /// </summary>
        public Dictionary<Area, MeasurementSettingSubItem> AreaSubItemDic
        {
            get
            {
                var dic = new Dictionary<Area, MeasurementSettingSubItem>();
                foreach (Well well in this.Wells)
                {
                    foreach (Area area in well.Areas)
                    {
                        MeasurementSettingSubItem subItem = this.GetSubItemByArea(area);
                        if (subItem != null)
                        {
                            dic[area] = subItem;
                        }
                    }
                }
                return dic;
            }
            set
            {
                // Removes every area-level item and keeps well items, then adds each pair again
                // through AddAreaSubItem. Pairs whose area is in no well are dropped.
                this.SubItemList.RemoveAll(s => s.AreaIndex != null);
                foreach (var pair in value ?? new Dictionary<Area, MeasurementSettingSubItem>())
                {
                    this.AddAreaSubItem(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// ウェルに設定を割り当てる(そのウェルの前の設定は外す)。
        /// 別のウェルやエリアが使っている設定は複製して割り当てる。
        /// </summary>
        public void AddWellSubItem(Well well, MeasurementSettingSubItem subItem)
        {
            this.RemoveWellSubItem(well);
            // An instance already in the list is cloned, so one object never carries two keys.
            // When a dictionary from the getter is assigned back, the setter has already removed
            // its items, so Contains fails and the same instance is reused.
            MeasurementSettingSubItem item = this.SubItemList.Contains(subItem) ? (MeasurementSettingSubItem)subItem.Clone() : subItem;
            // The key is stored in the item itself. WellNumber plus a null AreaIndex is what marks
            // it as a well-level setting.
            item.WellNumber = well.Number;
            item.AreaIndex = null;
            this.SubItemList.Add(item);
        }

        /// <summary> ウェルの設定を外す </summary>
        public void RemoveWellSubItem(Well well)
        {
            this.SubItemList.RemoveAll(s => s.WellNumber == well.Number && s.AreaIndex == null);
        }

        /// <summary>
        /// エリアに設定を割り当てる(そのエリアの前の設定は外す)。エリアがどのウェルにも無ければ何もしない。
        /// 別のウェルやエリアが使っている設定は複製して割り当てる。
        /// </summary>
        public void AddAreaSubItem(Area area, MeasurementSettingSubItem subItem)
        {
            // Finds the owning well by Contains across all wells, and the first match wins.
            Well well = this.Wells.FirstOrDefault(w => w.Areas.Contains(area));
            if (well == null)
            {
                return;
            }
            this.RemoveAreaSubItem(area);
            MeasurementSettingSubItem item = this.SubItemList.Contains(subItem) ? (MeasurementSettingSubItem)subItem.Clone() : subItem;
            item.WellNumber = well.Number;
            // The key is the area's zero-based position in its well, so it follows the position
            // and not the Area object. Example: the second area of well 3 is stored as WellNumber
            // 3, AreaIndex 1.
            item.AreaIndex = well.Areas.IndexOf(area);
            this.SubItemList.Add(item);
        }

        /// <summary> エリアの設定を外す </summary>
        public void RemoveAreaSubItem(Area area)
        {
            Well well = this.Wells.FirstOrDefault(w => w.Areas.Contains(area));
            if (well == null)
            {
                return;
            }
            int index = well.Areas.IndexOf(area);
            // Matches by well number and position only, so any item stored at that position is
            // removed.
            this.SubItemList.RemoveAll(s => s.WellNumber == well.Number && s.AreaIndex == index);
        }
    }
}
