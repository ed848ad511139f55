/*
 * Wraps a single IsOutput switch for CV8k-style metadata and converts it to and from one XML
 * element. Reading requires the IsOutput attribute, and both the constructor and GenDefault leave
 * the switch false.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    public class CV8kMetadataParameter
    {
        public const string Element_Name = "CVMetadataParameter";

        #region Properties
        private bool isOutput;
        public bool IsOutput { get => isOutput; set => isOutput = value; }
        #endregion

        #region XML

        public static CV8kMetadataParameter GetInstance(XElement element)
        {
            CV8kMetadataParameter instance = new CV8kMetadataParameter();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "IsOutput", IsOutput);
            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // Throws when the IsOutput attribute is missing, because the explicit bool cast does
            // not accept a null attribute.
            IsOutput = (bool)element.Attribute(ns + "IsOutput");
        }
        #endregion

        public static CV8kMetadataParameter GenDefault()
        {
            var value = new CV8kMetadataParameter()
            {
                IsOutput = false,
            };
            return value;
        }
    }
}
