/*
 * List of configured light sources, read from and written to a LightSourceList element whose
 * children are Laser or Lamp elements in the schema namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 装置に搭載された光源の一覧
    /// </summary>
    [Serializable]
    public class LightSourceList : List<ILightSource>
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "LightSourceList";

        /// <summary>
        /// 光源番号で光源を探す(無ければ null)。
        /// </summary>
        public ILightSource GetLightSource(int lightSourceIndex)
        {
            // When several sources share an index, the first in list order is returned.
            return this.FirstOrDefault(source => source.LightSourceIndex == lightSourceIndex);
        }

        /// <summary>
        /// xmlからインスタンスを生成する(光源は Laser 要素)
        /// </summary>
        public static LightSourceList GetInstance(XElement element)
        {
            var list = new LightSourceList();
            // Children with other names or outside the namespace are skipped, and document order
            // is kept. After the filter, the local name alone picks Lamp or Laser.
            list.AddRange(element.Elements().Where(e => e.Name == ICMSchemaUtil.NS + Laser.Element_Name || e.Name == ICMSchemaUtil.NS + Lamp.Element_Name)
                .Select(e => e.Name.LocalName == Lamp.Element_Name ? (ILightSource)Lamp.GetInstance(e) : Laser.GetInstance(e)));
            return list;
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            return new XElement(ICMSchemaUtil.NS + Element_Name, this.Select(source => source.GetElement()));
        }
    }
}
