/*
 * Holds how prediction AF picks its wells: a flag for automatic selection and an optional set of
 * chosen wells. It maps this to and from one XML element. The wells are an optional child element,
 * so a null value survives a round trip: GetElement leaves the child out, and GetInstance turns
 * its absence back into null.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 予測 AF(測定の前に決めたウェルで AF し、他のウェルの焦点を予測する)の点の選び方
    /// </summary>
    public enum LaserAFPredictionType
    {
        /// <summary>点を自動で選ぶ</summary>
        Auto,
        /// <summary>利用者が選んだウェルを使う</summary>
        Manual,
    }

    /// <summary>
    /// 予測 AF の設定(FocusSetting の一部)
    /// </summary>
    [Serializable]
    public class PredictionAFParameter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "PredictionAFParameter";

        /// <summary> AF するウェルを自動で選ぶか </summary>
        public bool IsAutoWellSelection { get; set; } = true;

        /// <summary> AF するウェル(有効なウェルで AF する。まだ選んでいなければ null) </summary>
        public Wells PredictionWells { get; set; }

        public static PredictionAFParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement wells = element.Element(ns + Wells.Element_Name);
            return new PredictionAFParameter
            {
                IsAutoWellSelection = (bool?)element.Attribute(ns + nameof(IsAutoWellSelection)) ?? true,
                PredictionWells = wells == null ? null : Wells.GetInstance(wells),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(IsAutoWellSelection), this.IsAutoWellSelection);
            if (this.PredictionWells != null)
            {
                element.Add(this.PredictionWells.GetElement());
            }
            return element;
        }

        public object Clone()
        {
            // The wells are cloned as well, so editing the copy's wells leaves the original alone.
            // Null wells stay null.
            return new PredictionAFParameter { IsAutoWellSelection = this.IsAutoWellSelection, PredictionWells = (Wells)this.PredictionWells?.Clone() };
        }
    }
}
