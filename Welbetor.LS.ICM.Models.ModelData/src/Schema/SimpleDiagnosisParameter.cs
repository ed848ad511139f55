/*
 * Holds two flags for the simple diagnosis and reads and writes them as attributes of one element
 * in the ICMSchemaUtil namespace.
 */
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 簡易診断(レーザー出力の確認)のパラメータ
    /// </summary>
    public class SimpleDiagnosisParameter
    {
        /// <summary>XML要素名</summary>
        public const string Element_Name = "SimpleDiagnosisParameter";

        /// <summary>簡易診断のメニューを出すか</summary>
        public bool IsEnabled { get; set; }

        /// <summary>測定が終わるたびに簡易診断を実行するか</summary>
        public bool IsAutoExecution { get; set; }

        public static SimpleDiagnosisParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new SimpleDiagnosisParameter
            {
                IsEnabled = (bool?)element.Attribute(ns + nameof(IsEnabled)) ?? false,
                IsAutoExecution = (bool?)element.Attribute(ns + nameof(IsAutoExecution)) ?? false,
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Both attributes are always written, so reading the output back restores both flags
            // exactly.
            return new XElement(ns + Element_Name,
                new XAttribute(ns + nameof(IsEnabled), IsEnabled),
                new XAttribute(ns + nameof(IsAutoExecution), IsAutoExecution));
        }
    }
}
