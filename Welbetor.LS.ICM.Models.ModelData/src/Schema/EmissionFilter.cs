/*
 * Models one emission filter that is read from and written to namespaced XML attributes, with
 * copying, conversion to a channel setting and preset factories. GetInstance and GetElement cover
 * the same five properties. ToEmissionFilterSetting links a filter back into a per-channel
 * setting.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 蛍光フィルタ
    /// </summary>
    [Serializable]
    public class EmissionFilter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "EmissionFilter";

        /// <summary> フィルタ名 </summary>
        public string Name { get; set; }

        /// <summary> 中心波長[nm] </summary>
        public int WaveLength { get; set; }

        /// <summary> フィルタホイールの番号(ファイルに無ければ 1) </summary>
        public int FilterWheelIndex { get; set; } = 1;

        /// <summary> 特性チャートのファイル名(無ければ null) </summary>
        public string CharacteristicChartFileName { get; set; }

        /// <summary> フィルタホイール上の位置 </summary>
        public int FilterWheelPosition { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(属性はすべて必須)
        /// </summary>
        public static EmissionFilter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Name, WaveLength and FilterWheelPosition throw when their attribute is missing.
            // Calling .Value on a null attribute raises NullReferenceException, and the explicit
            // int cast of a null XAttribute throws. FilterWheelIndex falls back to 1, and
            // CharacteristicChartFileName falls back to null.
            return new EmissionFilter
            {
                Name = element.Attribute(ns + nameof(Name)).Value,
                WaveLength = (int)element.Attribute(ns + nameof(WaveLength)),
                FilterWheelPosition = (int)element.Attribute(ns + nameof(FilterWheelPosition)),
                FilterWheelIndex = (int?)element.Attribute(ns + nameof(FilterWheelIndex)) ?? 1,
                CharacteristicChartFileName = (string)element.Attribute(ns + nameof(CharacteristicChartFileName)),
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
            element.SetAttributeValue(ns + nameof(WaveLength), this.WaveLength);
            element.SetAttributeValue(ns + nameof(FilterWheelPosition), this.FilterWheelPosition);
            element.SetAttributeValue(ns + nameof(FilterWheelIndex), this.FilterWheelIndex);
            // SetAttributeValue with a null value writes no attribute. A null chart file name is
            // therefore not saved, and it reads back as null through the string cast.
            element.SetAttributeValue(ns + nameof(CharacteristicChartFileName), this.CharacteristicChartFileName);
            return element;
        }

        public object Clone()
        {
            // All properties are strings or ints, so changing a property on the copy leaves the
            // original unchanged.
            return this.MemberwiseClone();
        }

        /// <summary>
        /// このフィルタを使うチャンネル用の設定を生成する。
        /// </summary>
        public EmissionFilterSetting ToEmissionFilterSetting()
        {
            // Target holds this filter itself, not a copy. The setting's WaveLength and
            // FilterWheelIndex therefore follow any later changes made to this filter.
            return new EmissionFilterSetting { Name = this.Name, FilterWheelPosition = this.FilterWheelPosition, Target = this };
        }

        /// <summary>フィルタ無し(素通し)</summary>
        public static EmissionFilter GenDefault_Through()
        {
            // WaveLength 0 marks the pass-through position. EmissionFilterList.GetEmissionFilter
            // leaves it out.
            return new EmissionFilter { Name = "Through", WaveLength = 0, FilterWheelPosition = 0 };
        }

        /// <summary>BP525/50 フィルタ</summary>
        public static EmissionFilter GenDefault_BP525_50()
        {
            return new EmissionFilter { Name = "BP525/50", WaveLength = 525, FilterWheelPosition = 1 };
        }
    }
}
