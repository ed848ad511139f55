/*
 * Holds three switches that decide how CV8k-style metadata output is arranged, and round-trips
 * them through one XML element whose three attributes are all required on read. An object made
 * with new starts with every switch false. GenDefault turns IsEnableEachArea and
 * IsEnableVariableTimelapse on, so code that wants the defaults must call GenDefault rather than
 * the constructor.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    public class CV8kMetadataOutputCondition
    {
        public const string Element_Name = "CVMetadataOutputCondition";

        #region Properties
        private bool isEnableDivideFolderMode = false;
        public bool IsEnableDivideFolderMode { get => isEnableDivideFolderMode; set => isEnableDivideFolderMode = value; }
        private bool isEnableEachArea;
        public bool IsEnableEachArea { get => isEnableEachArea; set => isEnableEachArea = value; }
        private bool isEnableVariableTimelapse;
        public bool IsEnableVariableTimelapse { get => isEnableVariableTimelapse; set => isEnableVariableTimelapse = value; }
        #endregion

        #region XML
        public static CV8kMetadataOutputCondition GetInstance(XElement element)
        {
            CV8kMetadataOutputCondition instance = new CV8kMetadataOutputCondition();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "IsEnableDivideFolderMode", IsEnableDivideFolderMode);
            element.SetAttributeValue(ns + "IsEnableEachArea", IsEnableEachArea);
            element.SetAttributeValue(ns + "IsEnableVariableTimelapse", IsEnableVariableTimelapse);
            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // Each bool cast throws when its attribute is missing, so an element lacking any of
            // the three fails to load rather than falling back to a default.
            IsEnableDivideFolderMode = (bool)element.Attribute(ns + "IsEnableDivideFolderMode");
            IsEnableEachArea = (bool)element.Attribute(ns + "IsEnableEachArea");
            IsEnableVariableTimelapse = (bool)element.Attribute(ns + "IsEnableVariableTimelapse");
        }
        #endregion

        public static CV8kMetadataOutputCondition GenDefault()
        {
            var value = new CV8kMetadataOutputCondition()
            {
                IsEnableDivideFolderMode = false,
                IsEnableEachArea = true,
                IsEnableVariableTimelapse = true,
            };
            return value;
        }
    }
}
