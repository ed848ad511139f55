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

        /// <summary>
        /// xmlからインスタンスを生成する
        /// </summary>
        public static ChannelList GetInstance(XElement element)
        {
            var list = new ChannelList();
            list.AddRange(element.Elements(ICMSchemaUtil.NS + Channel.Element_Name).Select(Channel.GetInstance));
            return list;
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            return new XElement(ICMSchemaUtil.NS + Element_Name, this.Select(ch => ch.GetElement()));
        }

        /// <summary>
        /// 各チャンネルも複製する
        /// </summary>
        public object Clone()
        {
            var clone = new ChannelList();
            clone.AddRange(this.Select(ch => (Channel)ch.Clone()));
            return clone;
        }
    }
}
