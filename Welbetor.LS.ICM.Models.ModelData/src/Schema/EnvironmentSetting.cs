/*
 * Groups four optional control parameter blocks and moves them between memory and XML, where each
 * block appears only when its parameter is non-null. GetInstance looks up each child by the
 * element name its type declares, and leaves the property null when that child is missing.
 * GetElement writes only the non-null blocks. Clone copies each block through that block's own
 * Clone instead of sharing it.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 測定時の環境制御の設定。各パラメータは省略可(null なら制御項目なし)。
    /// </summary>
    [Serializable]
    public class EnvironmentSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "EnvironmentSetting";

        /// <summary> 温度制御パラメータ </summary>
        public TemperatureControlParameter TemperatureControlParameter { get; set; }

        /// <summary> CO2 濃度制御パラメータ </summary>
        public Co2ControlParameter Co2ControlParameter { get; set; }

        /// <summary> XY ステージの動かし方 </summary>
        public XYStageControlParameter XYStageControlParameter { get; set; }

        /// <summary> 湿度制御パラメータ </summary>
        public HumidityControlParameter HumidityControlParameter { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する
        /// </summary>
        public static EnvironmentSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Only direct children are searched, and Element() returns just the first child with
            // each name.
            XElement temperature = element.Element(ns + TemperatureControlParameter.Element_Name);
            XElement co2 = element.Element(ns + Co2ControlParameter.Element_Name);
            XElement stage = element.Element(ns + XYStageControlParameter.Element_Name);
            XElement humidity = element.Element(ns + HumidityControlParameter.Element_Name);
            return new EnvironmentSetting
            {
                TemperatureControlParameter = temperature == null ? null : TemperatureControlParameter.GetInstance(temperature),
                Co2ControlParameter = co2 == null ? null : Co2ControlParameter.GetInstance(co2),
                XYStageControlParameter = stage == null ? null : XYStageControlParameter.GetInstance(stage),
                HumidityControlParameter = humidity == null ? null : HumidityControlParameter.GetInstance(humidity),
            };
        }

        /// <summary>
        /// XElementを取得する(null のパラメータは書かない)
        /// </summary>
        public XElement GetElement()
        {
            // On writing, children appear in the order temperature, CO2, XY stage, humidity.
            // Reading finds children by name, so this order is not checked.
            XElement element = new XElement(ICMSchemaUtil.NS + Element_Name);
            if (this.TemperatureControlParameter != null)
            {
                element.Add(this.TemperatureControlParameter.GetElement());
            }

            if (this.Co2ControlParameter != null)
            {
                element.Add(this.Co2ControlParameter.GetElement());
            }

            if (this.XYStageControlParameter != null)
            {
                element.Add(this.XYStageControlParameter.GetElement());
            }

            if (this.HumidityControlParameter != null)
            {
                element.Add(this.HumidityControlParameter.GetElement());
            }

            return element;
        }

        public object Clone()
        {
            // Each non-null parameter is replaced by the result of its own Clone, so the copy does
            // not share parameter objects with this instance. Null parameters stay null.
            return new EnvironmentSetting
            {
                TemperatureControlParameter = (TemperatureControlParameter)this.TemperatureControlParameter?.Clone(),
                Co2ControlParameter = (Co2ControlParameter)this.Co2ControlParameter?.Clone(),
                XYStageControlParameter = (XYStageControlParameter)this.XYStageControlParameter?.Clone(),
                HumidityControlParameter = (HumidityControlParameter)this.HumidityControlParameter?.Clone(),
            };
        }
    }
}
