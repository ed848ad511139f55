/*
 * Holds five output settings for CV8k-style metadata and converts them to and from one XML element
 * in the ICMSchemaUtil.NS namespace. GetInstance starts from a fresh object, whose field
 * initializers already match GenDefault, and SetValuesFromXElement then overwrites those values.
 * GetElement writes every value back as an attribute. Two flags are required on read. The other
 * three attributes are optional and fall back to the initial values, so an element that lacks them
 * still loads.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    public class CV8kMetadataOption
    {
        public const string Element_Name = "CVMetadataOption";

        public const string Default_WPI_Name_Suffix = "_Projection";
        public const char Default_MLF_Directory_Separator = '/';

        #region Properties
        private bool isValidateXML = false;
        public bool IsValidateXML { get => isValidateXML; set => isValidateXML = value; }
        private bool isAlwaysOutputTileIndex = false;
        public bool IsAlwaysOutputTileIndex { get => isAlwaysOutputTileIndex; set => isAlwaysOutputTileIndex = value; }

        private bool isRenameProjectionInMetadata = true;
        public bool IsRenameProjectionInMetadata { get => isRenameProjectionInMetadata; set => isRenameProjectionInMetadata = value; }

        /// <summary>
        /// Starts at the same text as Default_WPI_Name_Suffix, and a read keeps that value when the
        /// WPINameSuffixWithDuplicate attribute is absent.
        /// </summary>
        private string wpiNameSuffixWithDuplicate = "_Projection";
        public string WPINameSuffixWithDuplicate { get => wpiNameSuffixWithDuplicate; set => wpiNameSuffixWithDuplicate = value; }

        // MLFのDirectorySeparator
        private char mflDirectorySeparator = '/';
        public char MLFDirectorySeparator { get => mflDirectorySeparator; set => mflDirectorySeparator = value; }

        #endregion

        #region XML

        public static CV8kMetadataOption GetInstance(XElement element)
        {
            CV8kMetadataOption instance = new CV8kMetadataOption();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "IsValidateXML", IsValidateXML);
            element.SetAttributeValue(ns + "IsAlwaysOutputTileIndex", IsAlwaysOutputTileIndex);
            element.SetAttributeValue(ns + "IsRenameProjectionInMetadata", IsRenameProjectionInMetadata);
            element.SetAttributeValue(ns + "WPINameSuffixWithDuplicate", WPINameSuffixWithDuplicate);
            // The char is written as its one-character text, so '/' becomes "/".
            // SetValuesFromXElement reads it back by taking the first character.
            element.SetAttributeValue(ns + "MLFDirectorySeparator", MLFDirectorySeparator);
            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // An explicit bool cast of a missing XAttribute throws, so these two attributes are
            // mandatory, unlike the three read below.
            IsValidateXML = (bool)element.Attribute(ns + "IsValidateXML");
            IsAlwaysOutputTileIndex = (bool)element.Attribute(ns + "IsAlwaysOutputTileIndex");

            var subelem = element.Attribute(ns + "IsRenameProjectionInMetadata");
            if (subelem != null)
                IsRenameProjectionInMetadata = (bool)subelem;

            subelem = element.Attribute(ns + "WPINameSuffixWithDuplicate");
            if (subelem != null)
            {
                WPINameSuffixWithDuplicate = subelem.Value;
            }

            subelem = element.Attribute(ns + "MLFDirectorySeparator");
            if (subelem != null)
            {
                // An empty attribute value keeps the current separator, which is '/' on a fresh
                // instance. Longer text keeps only its first character, e.g. "ab" gives 'a'.
                MLFDirectorySeparator = subelem.Value.Length > 0 ? subelem.Value[0] : MLFDirectorySeparator;
            }
        }
        #endregion

        /// <summary>
        /// Sets the same values as the field initializers, so GenDefault and new produce equal
        /// objects.
        /// </summary>
        public static CV8kMetadataOption GenDefault()
        {
            var value = new CV8kMetadataOption()
            {
                IsValidateXML = false,
                IsAlwaysOutputTileIndex = false,
                IsRenameProjectionInMetadata = true, // CV8000と同様にProjection付与
                WPINameSuffixWithDuplicate = Default_WPI_Name_Suffix,
                MLFDirectorySeparator = Default_MLF_Directory_Separator,
            };
            return value;
        }
    }
}
