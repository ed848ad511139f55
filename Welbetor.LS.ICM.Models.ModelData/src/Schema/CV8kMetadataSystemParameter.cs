/*
 * Groups the output target, output condition and option settings of CV8k-style metadata into one
 * XML element. The target is stored as an attribute, and the other two are child elements built by
 * their own classes. Reading and writing delegate to CV8kMetadataOutputCondition and
 * CV8kMetadataOption, and GenDefault combines their GenDefault results with the Measurement
 * target.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    public class CV8kMetadataSystemParameter
    {
        public const string Element_Name = "CVMetadataSystemParameter";

        #region Properties
        private CVMetadataOutputTarget outputTarget;
        public CVMetadataOutputTarget OutputTarget { get => outputTarget; set => outputTarget = value; }
        private CV8kMetadataOutputCondition condition;
        public CV8kMetadataOutputCondition Condition { get => condition; set => condition = value; }
        private CV8kMetadataOption option;
        public CV8kMetadataOption Option { get => option; set => option = value; }
        #endregion

        #region XML

        public static CV8kMetadataSystemParameter GetInstance(XElement element)
        {
            CV8kMetadataSystemParameter instance = new CV8kMetadataSystemParameter();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // The enum is written by its member name, which is the text Enum.Parse expects when
            // reading it back.
            element.SetAttributeValue(ns + "OutputTarget", OutputTarget);

            // Condition and Option must be set before this call, because a null child fails here.
            // GenDefault and GetInstance both fill them.
            element.Add(Condition.GetElement());
            element.Add(Option.GetElement());

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // Enum.Parse is case-sensitive and throws on a name that is not a member, and a
            // missing OutputTarget attribute fails at .Value.
            OutputTarget = (CVMetadataOutputTarget)Enum.Parse(typeof(CVMetadataOutputTarget), element.Attribute(ns + "OutputTarget").Value);
            // When a child element is absent, null is passed on, and the child's
            // SetValuesFromXElement fails on its first attribute read.
            Condition = CV8kMetadataOutputCondition.GetInstance(element.Element(ns + CV8kMetadataOutputCondition.Element_Name));
            Option = CV8kMetadataOption.GetInstance(element.Element(ns + CV8kMetadataOption.Element_Name));
        }
        #endregion

        public static CV8kMetadataSystemParameter GenDefault()
        {
            var value = new CV8kMetadataSystemParameter()
            {
                OutputTarget = CVMetadataOutputTarget.Measurement,
                Condition = CV8kMetadataOutputCondition.GenDefault(),
                Option = CV8kMetadataOption.GenDefault(),
            };
            return value;
        }
    }
}
