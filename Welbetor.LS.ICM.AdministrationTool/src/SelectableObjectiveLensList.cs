/*
 * Holds the objective lenses that can be selected for one machine type and converts them to and
 * from an XML element with FileVersion and Target attributes. The lens child elements live in the
 * ICM schema namespace. GetElement binds the icm prefix on the root element, and GetInstance looks
 * the children up in that namespace. GenDefault starts a current-version list from a copy of the
 * given lenses. NothingLens is a shared static entry named "Nothing".
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 装置種別(Target)ごとに選択できる対物レンズの一覧
    /// </summary>
    public class SelectableObjectiveLensList
    {
        public const string Element_Name = "SelectableObjectiveLensList";
        public const string CurrentVersion = "3.0";

        /// <summary>
        /// 「なし」の対物レンズ
        /// </summary>
        public static ObjectiveLens NothingLens { get; set; } = new ObjectiveLens()
        {
            ProductInformation = new ProductInformation { Name = "Nothing" }
        };

        public string FileVersion { get; set; }
        public EMachineType Target { get; set; }
        public List<ObjectiveLens> ObjectiveLensList { get; set; } = new List<ObjectiveLens>();

        public static SelectableObjectiveLensList Load(string path)
        {
            return GetInstance(XMLUtil.Load(path));
        }

        public void Save(string path)
        {
            XMLUtil.SerializeXML(path, GetElement());
        }

        public static SelectableObjectiveLensList GetInstance(XElement element)
        {
            return new SelectableObjectiveLensList()
            {
                FileVersion = (string)element.Attribute("FileVersion"),
                Target = (EMachineType)System.Enum.Parse(typeof(EMachineType), element.Attribute("Target").Value),
                ObjectiveLensList = element.Elements(ICMSchemaUtil.NS + ObjectiveLens.Element_Name).Select(ObjectiveLens.GetInstance).ToList(),
            };
        }

        public XElement GetElement()
        {
            var xElement = new XElement(Element_Name);
            xElement.SetAttributeValue("FileVersion", FileVersion);
            xElement.SetAttributeValue("Target", Target);
            xElement.Add(ObjectiveLensList.Select(item => item.GetElement()));
            // Binds the icm prefix to the schema namespace on the root element, so the lens
            // children are written with that prefix.
            xElement.SetAttributeValue(XNamespace.Xmlns + "icm", ICMSchemaUtil.NS.NamespaceName);
            return xElement;
        }

        public static SelectableObjectiveLensList GenDefault(EMachineType target, List<ObjectiveLens> defaultItems)
        {
            return new SelectableObjectiveLensList()
            {
                FileVersion = CurrentVersion,
                Target = target,
                ObjectiveLensList = new List<ObjectiveLens>(defaultItems),
            };
        }
    }
}
