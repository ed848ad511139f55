/*
 * Holds the emission filters that can be selected for one machine type and converts them to and
 * from an XML element. The element carries FileVersion and Target attributes and one child element
 * per filter. Load and Save pass through GetInstance and GetElement by way of XMLUtil. GenDefault
 * builds a current-version list from default filters. NothingFilter is one shared static entry
 * that stands for having no filter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 装置種別(Target)ごとに選択できる透過フィルタの一覧。SelectableLightSourceList と同じ形で保存する。
    /// </summary>
    public class SelectableEmissionFilterList
    {
        public const string Element_Name = "SelectableEmissionFilterList";
        public const string CurrentVersion = "1";

        /// <summary>
        /// 「なし」のフィルタ
        /// </summary>
        public static EmissionFilterBase NothingFilter { get; set; } = new EmissionFilterBase()
        {
            Name = "Nothing"
        };

        public string FileVersion { get; set; }
        public EMachineType Target { get; set; }
        public List<EmissionFilterBase> EmissionFilterList { get; set; } = new List<EmissionFilterBase>();

        /// <summary>
        /// フィルタの名前順でソートする(同じリストのインスタンスのまま並べ替える)
        /// </summary>
        public void SortList()
        {
            // ToList makes the sorted copy before Clear. A lazy OrderBy would be read after Clear
            // and give an empty result.
            var list = EmissionFilterList.OrderBy(item => item.Name).ToList();
            EmissionFilterList.Clear();
            EmissionFilterList.AddRange(list);
        }

        public static SelectableEmissionFilterList Load(string path)
        {
            return GetInstance(XMLUtil.Load(path));
        }

        public void Save(string path)
        {
            XMLUtil.SerializeXML(path, GetElement());
        }

        public static SelectableEmissionFilterList GetInstance(XElement element)
        {
            return new SelectableEmissionFilterList()
            {
                FileVersion = (string)element.Attribute("FileVersion"),
                Target = (EMachineType)System.Enum.Parse(typeof(EMachineType), element.Attribute("Target").Value),
                EmissionFilterList = element.Elements(EmissionFilterBase.Element_Name).Select(EmissionFilterBase.GetInstance).ToList(),
            };
        }

        public XElement GetElement()
        {
            var xElement = new XElement(Element_Name);
            xElement.SetAttributeValue("FileVersion", FileVersion);
            // The enum is written as its name, which Enum.Parse in GetInstance reads back.
            xElement.SetAttributeValue("Target", Target);
            xElement.Add(EmissionFilterList.Select(item => item.GetElement()));
            return xElement;
        }

        /// <summary>
        /// 既定のフィルタから作る(フィルタホイールの位置は持たない)
        /// </summary>
        public static SelectableEmissionFilterList GenDefault(EMachineType target, EmissionFilterList defaultItems)
        {
            return new SelectableEmissionFilterList()
            {
                FileVersion = CurrentVersion,
                Target = target,
                EmissionFilterList = defaultItems.Select(EmissionFilterBase.FromEmissionFilter).ToList(),
            };
        }
    }
}
