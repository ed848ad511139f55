/*
 * Edits the list-based per-well measurement settings of ImagingProtocol. Two getters report
 * whether the current well or area has its own setting by checking WellSubItemDic or
 * AreaSubItemDic. CreateSubItem builds an unattached item from the protocol's current channels and
 * Z setting. The add, delete and clear methods change SubItemList and SubItemKeyMode.
 */
using System.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影プロトコルの、ウェルに割り当てる設定の一覧(SubItemKeyMode が SubItemList の時)を編集する部分。
    /// </summary>
    public partial class ImagingProtocol
    {
        /// <summary> 今のウェル(それに分けた設定がある時だけ。無ければ null) </summary>
        public Well GetSubItemSpecializedWell()
        {
            var well = this.CurrentWell;
            // WellSubItemDic builds a new dictionary from SubItemList on every read, so each call
            // to this getter scans the whole list again.
            return well != null && this.WellSubItemDic.ContainsKey(well) ? well : null;
        }

        /// <summary> 今のエリア(それに分けた設定がある時だけ。無ければ null) </summary>
        public Area GetSubItemSpecializedArea()
        {
            var area = this.CurrentArea;
            return area != null && this.AreaSubItemDic.ContainsKey(area) ? area : null;
        }

        /// <summary> 今のチャネルと Z 設定を写した、新しい設定(一覧には加えない) </summary>
        public MeasurementSettingSubItem CreateSubItem()
        {
            return new MeasurementSettingSubItem
            {
                Channels = this.ChannelList.Select(ch => (Channel)ch.Clone()).ToList(),
                ZSetting = (ZSetting)this.ZSetting.Clone(),
            };
        }

        /// <summary> 設定を一覧に加える(ウェルに一覧の設定を割り当てる分け方にする) </summary>
        public void AddSubItemToList(MeasurementSettingSubItem subItem)
        {
            // Adding switches any previous mode, such as Well or Area, to SubItemList, but it
            // leaves the items already in the list as they are.
            this.SubItemKeyMode = ESubItemKeyMode.SubItemList;
            this.SubItemList.Add(subItem);
        }

        /// <summary> 設定を一覧から除く </summary>
        public void DeleteSubItemFromList(MeasurementSettingSubItem subItem)
        {
            // Unlike ClearSubItem, this leaves SubItemKeyMode unchanged even when the list becomes
            // empty.
            this.SubItemList.Remove(subItem);
        }

        /// <summary> 設定の一覧を空にし、分けない撮影に戻す </summary>
        public void ClearSubItem()
        {
            this.SubItemList.Clear();
            this.SubItemKeyMode = ESubItemKeyMode.DontSplit;
        }
    }
}
