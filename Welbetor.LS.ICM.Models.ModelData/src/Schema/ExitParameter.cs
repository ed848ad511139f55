/*
 * Holds two switches that tell the end-of-run step whether to stop temperature control and CO2
 * control, and converts them to and from one XML element whose two attributes are both required.
 * Clone's member-wise copy is fully independent because the class holds only bool fields.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    public class ExitParameter : ICloneable
    {
        public const string Element_Name = "ExitParameter";

        private bool isStopTemperatureControl = false;
        /// <summary>
        /// true : 温度制御は終了処理で停止する（モニタリング中に断熱機構で露結しないようにOFFで停止する）。
        /// </summary>
        public bool IsStopTemperatureControl { get => isStopTemperatureControl; set => isStopTemperatureControl = value; }

        /// <summary>
        /// Starts false, while GenDefault sets it true, so an object made with new differs from the
        /// default in this one flag.
        /// </summary>
        private bool isStopCO2Control = false;

        /// <summary>
        /// true : CO2制御は終了処理で停止する（モニタリング中にCO2供給機構で露結しないようにOFFで停止する）。
        /// </summary>
        public bool IsStopCO2Control { get => isStopCO2Control; set => isStopCO2Control = value; }

        #region XML

        public static ExitParameter GetInstance(XElement element)
        {
            ExitParameter instance = new ExitParameter();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "IsStopTemperatureControl", IsStopTemperatureControl);
            element.SetAttributeValue(ns + "IsStopCO2Control", IsStopCO2Control);
            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // A missing attribute makes the bool cast throw, so both attributes must be present.
            IsStopTemperatureControl = (bool)element.Attribute(ns + "IsStopTemperatureControl");
            IsStopCO2Control = (bool)element.Attribute(ns + "IsStopCO2Control");
        }
        #endregion

        /// <summary>
        /// Temperature control stays on and CO2 control is stopped.
        /// </summary>
        public static ExitParameter GenDefault()
        {
            var value = new ExitParameter()
            {
                IsStopTemperatureControl = false,
                IsStopCO2Control = true, // CV8kから考慮事項なし。CO2は停止させることで条件を一致。CellVoyagerは本値無視でfalse
            };
            return value;
        }

        #region ICloneable メンバー
        public object Clone()
        {
            return MemberwiseClone() as ExitParameter;
        }

        #endregion
    }
}
