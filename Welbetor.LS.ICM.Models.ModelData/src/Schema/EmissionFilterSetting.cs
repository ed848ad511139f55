/*
 * Describes the filter a channel uses. XML stores only the name and the wheel position. The
 * wavelength and wheel index come from the Target filter, which is assigned in memory, for example
 * by EmissionFilter.ToEmissionFilterSetting, and is never read back from XML.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャンネルで使う蛍光フィルタの設定
    /// </summary>
    [Serializable]
    public class EmissionFilterSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "EmissionFilterSetting";

        /// <summary> フィルタ名 </summary>
        public string Name { get; set; }

        /// <summary> フィルタホイール上の位置(不明なら null) </summary>
        public int? FilterWheelPosition { get; set; }

        /// <summary> 装置構成上のフィルタ(XML には保存しない) </summary>
        public EmissionFilter Target { get; set; }

        /// <summary> 蛍光フィルタの波長[nm](フィルタが無ければ 0) </summary>
        public int WaveLength
        {
            // Target is read on every call, so a setting read from XML reports 0 until its Target
            // is assigned.
            get { return this.Target?.WaveLength ?? 0; }
        }

        /// <summary> 蛍光フィルタのあるフィルタホイール(フィルタが無ければ 1) </summary>
        public int FilterWheelIndex
        {
            get { return this.Target?.FilterWheelIndex ?? 1; }
        }

        /// <summary>
        /// xmlからインスタンスを生成する(Name は必須)
        /// </summary>
        public static EmissionFilterSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new EmissionFilterSetting
            {
                Name = element.Attribute(ns + nameof(Name)).Value,
                FilterWheelPosition = (int?)element.Attribute(ns + nameof(FilterWheelPosition)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(Name), this.Name);
            // A null position is dropped by SetAttributeValue, so it reads back as null through
            // the nullable int cast.
            element.SetAttributeValue(ns + nameof(FilterWheelPosition), this.FilterWheelPosition);
            return element;
        }

        public object Clone()
        {
            // The copy shares the same Target object as the original.
            return this.MemberwiseClone();
        }
    }
}
