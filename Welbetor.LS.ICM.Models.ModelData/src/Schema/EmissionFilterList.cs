/*
 * A list of emission filters that is written as a container element of EmissionFilter children. It
 * offers lookups by name and by whether a filter has a wavelength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 装置に搭載された蛍光フィルタの一覧
    /// </summary>
    [Serializable]
    public class EmissionFilterList : List<EmissionFilter>
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "EmissionFilterList";

        /// <summary>
        /// 名前でフィルタを探す(無ければ null)。
        /// </summary>
        public EmissionFilter GetFilter(string name)
        {
            // The string comparison is ordinal and case-sensitive. If names are duplicated, the
            // first filter in list order is returned.
            return this.FirstOrDefault(filter => filter.Name == name);
        }

        /// <summary>
        /// 蛍光を通すフィルタ(波長のあるもの。素通しの位置を除く)
        /// </summary>
        public IEnumerable<EmissionFilter> GetEmissionFilter()
        {
            // The query is deferred: it runs when enumerated, so it sees the list as it is at that
            // moment, not when this method was called.
            return this.Where(filter => filter.WaveLength > 0);
        }

        /// <summary>
        /// xmlからインスタンスを生成する
        /// </summary>
        public static EmissionFilterList GetInstance(XElement element)
        {
            var list = new EmissionFilterList();
            // Only direct children with the EmissionFilter name in the schema namespace are read;
            // any other children are ignored.
            list.AddRange(element.Elements(ICMSchemaUtil.NS + EmissionFilter.Element_Name).Select(EmissionFilter.GetInstance));
            return list;
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            // EquipmentConfiguration renames this element to EmissionFilters after calling this
            // method.
            return new XElement(ICMSchemaUtil.NS + Element_Name, this.Select(filter => filter.GetElement()));
        }
    }
}
