/*
 * Holds the measurement points used when testing a sample container and converts them to and from
 * an element of Field children in the ICMSchemaUtil namespace. Reading and writing both keep the
 * order of the points.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 試料容器のテスト時の測定点(試料容器中心からの位置[μm])
    /// </summary>
    [Serializable]
    public class SampleContainerTestPointList : List<Field>
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "SampleContainerTestPointList";

        /// <summary>
        /// インスタンスを取得します。
        /// </summary>
        public static SampleContainerTestPointList GetInstance(XElement element)
        {
            var list = new SampleContainerTestPointList();
            // Only Field elements in this namespace are read; any other child is skipped, and an
            // element with no Field children gives an empty list.
            foreach (XElement e in element.Elements(ICMSchemaUtil.NS + Field.Element_Name))
            {
                list.Add(Field.GetInstance(e));
            }

            return list;
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XElement element = new XElement(ICMSchemaUtil.NS + Element_Name);
            foreach (Field point in this)
            {
                element.Add(point.GetElement());
            }

            return element;
        }

        /// <summary>
        /// 試料容器の中心 1 点を測定点とするリストを生成します。
        /// </summary>
        public static SampleContainerTestPointList GenDefault()
        {
            // A single point at offset (0, 0), which is the container centre.
            return new SampleContainerTestPointList { new Field { X = 0M, Y = 0M } };
        }
    }
}
