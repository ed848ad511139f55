/*
 * Holds per-well or per-area imaging settings and a pinhole disk setting. Each is read from and
 * written to a namespaced XML element with matching attribute names, so GetElement output is what
 * GetInstance expects. The area index and the disk fields are optional attributes, and their
 * absence means null. MeasurementSettingSubItem.Clone copies its channels and Z setting, while
 * PinholeDiskSetting.Clone is a memberwise copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ウェルまたはエリアごとに変える撮像設定(チャネルと Z 設定)。
    /// AreaIndex が null ならウェル全体、そうでなければウェルの中の AreaIndex 番目(0 始まり)のエリアに使う。
    /// </summary>
    [Serializable]
    public class MeasurementSettingSubItem : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "MeasurementSettingSubItem";

        /// <summary> ウェル番号 </summary>
        public int WellNumber { get; set; }

        /// <summary> ウェルの中のエリアの位置(ウェル全体なら null) </summary>
        public int? AreaIndex { get; set; }

        /// <summary> チャネル </summary>
        public List<Channel> Channels { get; set; } = new List<Channel>();

        /// <summary> Z 設定 </summary>
        public ZSetting ZSetting { get; set; } = new ZSetting();

        /// <summary>
        /// WellNumber is required, since the int cast throws when it is absent. A missing AreaIndex
        /// gives null, meaning the whole well. Channels keep their document order, and the ZSetting
        /// child is passed to ZSetting.GetInstance as found.
        /// </summary>
        public static MeasurementSettingSubItem GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new MeasurementSettingSubItem
            {
                WellNumber = (int)element.Attribute(ns + nameof(WellNumber)),
                AreaIndex = (int?)element.Attribute(ns + nameof(AreaIndex)),
                Channels = element.Elements(ns + Channel.Element_Name).Select(Channel.GetInstance).ToList(),
                ZSetting = ZSetting.GetInstance(element.Element(ns + ZSetting.Element_Name)),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(WellNumber), this.WellNumber);
            // A null AreaIndex adds no attribute, so a whole-well item reads back with AreaIndex
            // null.
            element.SetAttributeValue(ns + nameof(AreaIndex), this.AreaIndex);
            element.Add(this.Channels.Select(ch => ch.GetElement()));
            element.Add(this.ZSetting.GetElement());
            return element;
        }

        public object Clone()
        {
            var clone = (MeasurementSettingSubItem)this.MemberwiseClone();
            // Each channel and the Z setting are cloned, so the copy can be edited for another
            // well or area without changing the source.
            clone.Channels = this.Channels.Select(ch => (Channel)ch.Clone()).ToList();
            clone.ZSetting = (ZSetting)this.ZSetting.Clone();
            return clone;
        }
    }

    /// <summary>
    /// ピンホールディスクの設定
    /// </summary>
    [Serializable]
    public class PinholeDiskSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "PinholeDiskSetting";

        /// <summary> 回転数[rpm] </summary>
        public int Speed { get; set; }

        /// <summary> 使うピンホールディスク(ディスク切替ユニットが無ければ null) </summary>
        public PinholeDisk PinholeDisk { get; set; }

        public static PinholeDiskSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // DiskName decides whether a disk is set. When it is present, DiskPositionNumber is
            // required. When it is absent, the disk is null even if a position number is there.
            return new PinholeDiskSetting
            {
                Speed = (int)element.Attribute(ns + nameof(Speed)),
                PinholeDisk = element.Attribute(ns + "DiskName") == null ? null
                    : new PinholeDisk { Name = (string)element.Attribute(ns + "DiskName"), PositionNumber = (int)element.Attribute(ns + "DiskPositionNumber") },
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(Speed), this.Speed);
            // Name and position are written only together, matching the rule GetInstance reads
            // them by.
            if (this.PinholeDisk != null)
            {
                element.SetAttributeValue(ns + "DiskName", this.PinholeDisk.Name);
                element.SetAttributeValue(ns + "DiskPositionNumber", this.PinholeDisk.PositionNumber);
            }
            return element;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
