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
    public class ImagingProtocol : ICloneable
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

        /// <summary>
        /// 撮影するウェル全体のフィールド数(共通設定を使うときは共通設定のフィールド数 x ウェル数)。
        /// </summary>
        public static int GetTotalField(ImagingProtocol protocol)
        {
            Wells wells = protocol.Wells;
            return wells.GetTargetWells().Sum(well => wells.GetSettingWell(well).Areas.Sum(area => area.Fields.Count));
        }

        /// <summary>
        /// xmlからインスタンスを生成する(ZSetting は必須、他は省略可)
        /// </summary>
        public static ImagingProtocol GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement channels = element.Element(ns + ChannelList.Element_Name);
            XElement wells = element.Element(ns + Wells.Element_Name);
            XElement lenses = element.Element(ns + ObjectiveList_Element_Name);
            XElement timelapse = element.Element(ns + TimelapsSetting.Element_Name);
            XElement focus = element.Element(ns + FocusSetting.Element_Name);
            XElement imageFile = element.Element(ns + SaveImageFileInfo.Element_Name);
            XElement flatField = element.Element(ns + FlatFieldCorrectSetting.Element_Name);
            return new ImagingProtocol
            {
                TimelapsSetting = timelapse == null ? new TimelapsSetting() : TimelapsSetting.GetInstance(timelapse),
                FocusSetting = focus == null ? new FocusSetting() : FocusSetting.GetInstance(focus),
                ImageFileInfo = imageFile == null ? new SaveImageFileInfo() : SaveImageFileInfo.GetInstance(imageFile),
                FlatFieldCorrectSetting = flatField == null ? new FlatFieldCorrectSetting() : FlatFieldCorrectSetting.GetInstance(flatField),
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
            return new XElement(
                ns + Element_Name,
                this.ChannelList.GetElement(),
                this.ZSetting.GetElement(),
                this.Wells.GetElement(),
                new XElement(ns + ObjectiveList_Element_Name, this.ObjectiveList.Select(lens => lens.GetElement())),
                this.TimelapsSetting.GetElement(),
                this.FocusSetting.GetElement(),
                this.ImageFileInfo.GetElement(),
                this.FlatFieldCorrectSetting.GetElement());
        }

        public object Clone()
        {
            var clone = (ImagingProtocol)this.MemberwiseClone();
            clone.ChannelList = (ChannelList)this.ChannelList.Clone();
            clone.ZSetting = (ZSetting)this.ZSetting.Clone();
            clone.Wells = (Wells)this.Wells.Clone();
            clone.ObjectiveList = this.ObjectiveList.Select(lens => (ObjectiveLens)lens.Clone()).ToList();
            clone.TimelapsSetting = (TimelapsSetting)this.TimelapsSetting.Clone();
            clone.FocusSetting = (FocusSetting)this.FocusSetting.Clone();
            clone.ImageFileInfo = (SaveImageFileInfo)this.ImageFileInfo.Clone();
            clone.FlatFieldCorrectSetting = (FlatFieldCorrectSetting)this.FlatFieldCorrectSetting.Clone();
            return clone;
        }
    }
}
