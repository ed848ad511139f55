/*
 * Holds the list of light sources that can be selected for one machine type, and converts it to
 * and from an XML element or file. Load reads a file with XMLUtil and passes the root element to
 * GetInstance, which fills a new instance from its attributes and child element. Save writes the
 * element built by GetElement, so the attribute names and the LightSourceList child must stay in
 * step between GetElement and SetValuesFromXElement. GenDefault builds a fresh list stamped with
 * CurrentVersion.
 */
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Xml.Linq;
using System.Linq;

namespace Welbetor.LS.ICM.AdministrationTool
{
    public class SelectableLightSourceList
    {
        public const string Element_Name = "SelectableLightSourceList";
        public const string CurrentVersion = "1";
        public const string Suffix_File_Name = "SelectableLightSourceList.xml";

        /// <summary>   
        /// 「なし」の光源
        /// </summary>
        public static ILightSource NothingLightSource { get; set; } = new Laser()
        {
            Name = "Nothing"
        };

        public string FileVersion { get; set; }
        public EMachineType Target { get; set; }
        public LightSourceList LightSource { get; set; }

        /// <summary>
        /// 光源の名前順でソートする
        /// </summary>
        public void SortList()
        {
            // OrderBy is deferred, so ToList copies the sorted items first; without it the sort
            // would read LightSource only after Clear and the list would end up empty. Items with
            // equal names keep their relative order.
            var list = LightSource.OrderBy(item => item.Name).ToList();
            LightSource.Clear();
            LightSource.AddRange(list);
        }

        public static SelectableLightSourceList Load(string path)
        {
            return GetInstance(ICM.Util.XMLUtil.Load(path));
        }

        public void Save(string path)
        {
            XMLUtil.SerializeXML(path, GetElement());
        }

        public static SelectableLightSourceList GetInstance(XElement element)
        {
            var selectableFilterList = new SelectableLightSourceList();
            selectableFilterList.SetValuesFromXElement(element);
            return selectableFilterList;
        }

        public XElement GetElement()
        {
            var xElement = new XElement(Element_Name);
            xElement.SetAttributeValue("FileVersion", FileVersion);
            // The enum is written as its name, which SetValuesFromXElement turns back into the
            // value with Enum.Parse.
            xElement.SetAttributeValue("Target", Target);
            xElement.Add(LightSource.GetElement());
            // Binds the icm prefix to the namespace in which SetValuesFromXElement looks up the
            // LightSourceList child; the root element itself is in no namespace.
            xElement.SetAttributeValue(XNamespace.Xmlns + "icm", ICMSchemaUtil.NS.NamespaceName);
            return xElement;
        }

        private void SetValuesFromXElement(XElement element)
        {
            // The explicit string cast gives null when the attribute is absent, so a file without
            // FileVersion still loads.
            FileVersion = (string)element.Attribute("FileVersion");
            // A missing Target attribute throws NullReferenceException, and a name that is not a
            // member throws ArgumentException; Enum.Parse also accepts a numeric string.
            Target = (EMachineType)System.Enum.Parse(typeof(EMachineType), element.Attribute("Target").Value);
            LightSource = LightSourceList.GetInstance(element.Element(ICMSchemaUtil.NS + "LightSourceList"));
        }

        public static SelectableLightSourceList GenDefault(EMachineType target, LightSourceList defaultItems)
        {
            var selectableLightSourceList = new SelectableLightSourceList()
            {
                FileVersion = CurrentVersion,
                Target = target,
                LightSource = new LightSourceList()
            };
            // Items are added to a new LightSourceList rather than reusing defaultItems as the
            // stored list.
            foreach (var item in defaultItems)
            {
                selectableLightSourceList.LightSource.Add(item);
            }
            return selectableLightSourceList;
        }
    }
}
