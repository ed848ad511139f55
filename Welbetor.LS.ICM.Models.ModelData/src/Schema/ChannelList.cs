/*
 * Keeps an ordered list of channels plus two list-wide switches, reads and writes them as XML, and
 * copies them. Channels are written as child elements in list order and read back in document
 * order, so the order survives a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャンネル一覧
    /// </summary>
    [Serializable]
    public class ChannelList : List<Channel>, ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ChannelList";

        /// <summary> レーザー出力の増強を使うかどうか </summary>
        public bool DoLaserEnhancement { get; set; }

        /// <summary> シャッターをチャネルごとに開け閉めするか </summary>
        public bool DoShutterManagement { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(DoLaserEnhancement は省略可)
        /// </summary>
        public static ChannelList GetInstance(XElement element)
        {
            // Both switches fall back to false when their attribute is missing.
            var list = new ChannelList
            {
                DoLaserEnhancement = (bool?)element.Attribute(ICMSchemaUtil.NS + nameof(DoLaserEnhancement)) ?? false,
                DoShutterManagement = (bool?)element.Attribute(ICMSchemaUtil.NS + nameof(DoShutterManagement)) ?? false,
            };
            // Only direct children named Channel in the schema namespace are taken; any other
            // child is ignored.
            list.AddRange(element.Elements(ICMSchemaUtil.NS + Channel.Element_Name).Select(Channel.GetInstance));
            return list;
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            // Both switch attributes are always written, so reading this output never depends on
            // the defaults.
            return new XElement(
                ICMSchemaUtil.NS + Element_Name,
                new XAttribute(ICMSchemaUtil.NS + nameof(DoLaserEnhancement), this.DoLaserEnhancement),
                new XAttribute(ICMSchemaUtil.NS + nameof(DoShutterManagement), this.DoShutterManagement),
                this.Select(ch => ch.GetElement()));
        }

        /// <summary>
        /// 各チャンネルも複製する
        /// </summary>
        public object Clone()
        {
            var clone = new ChannelList { DoLaserEnhancement = this.DoLaserEnhancement, DoShutterManagement = this.DoShutterManagement };
            // Each channel goes through Channel.Clone, so the copy holds different Channel objects
            // from the original.
            clone.AddRange(this.Select(ch => (Channel)ch.Clone()));
            return clone;
        }
    }
}
