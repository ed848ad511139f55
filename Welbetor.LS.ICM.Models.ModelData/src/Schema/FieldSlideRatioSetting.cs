/*
 * Holds one objective-lens magnification band and the slide ratios that apply inside it, and
 * converts the band to and from one XML element in the ICMSchemaUtil.NS namespace. GetInstance
 * creates an empty instance and fills it through SetValuesFromXElement, which reads the two range
 * attributes and the SlideRatios child. GetElement writes the same shape back, with each ratio as
 * its own Value child. GetSlideRatios takes a list of bands and returns the single band whose
 * half-open range contains a lens's magnification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// FlatField補正時の写り込み低減時に使用する、写りこみ検出対象のビーズ割合を格納する。
    /// 対物レンズ倍率範囲から適当な割合を選び出すことが可能。
    /// </summary>
    [Serializable]
    public class FieldSlideRatioSetting
    {
        /// <summary>
        /// These names must match between GetElement and SetValuesFromXElement;
        /// SlideRatiosItem_Element_Name is used only when writing, because reading accepts child
        /// elements of any name.
        /// </summary>
        public const string Element_Name = "FieldSlideRatioSetting";
        public const string SlideRatios_Element_Name = "SlideRatios";
        public const string SlideRatiosItem_Element_Name = "Value";

        private int lensMagnificationRangeLow;
        private int lensMagnificationRangeHigh;
        /// <summary>
        /// Null on a new instance until set, and GetElementSlideRatios reads Count on it, so it
        /// must be assigned before GetElement is called.
        /// </summary>
        private List<decimal> slideRatios;

        /// <summary>
        /// 下限.含む
        /// </summary>
        public int LensMagnificationRangeLow
        {
            get { return lensMagnificationRangeLow; }
            set { lensMagnificationRangeLow = value; }
        }
        /// <summary>上限、含まず</summary>
        public int LensMagnificationRangeHigh
        {
            get { return lensMagnificationRangeHigh; }
            set { lensMagnificationRangeHigh = value; }
        }
        public List<decimal> SlideRatios
        {
            get { return slideRatios; }
            set { slideRatios = value; }
        }

        /// <summary>倍率範囲に対応する設定</summary>
        public static FieldSlideRatioSetting GetSlideRatios(ObjectiveLens lens, List<FieldSlideRatioSetting> fieldSlideRatioSettingList)
        {
            // A band matches when Low <= magnification < High, so with bands 0–10 and 10–40 a
            // magnification of 10 falls only in the second. SingleOrDefault returns null when no
            // band matches and throws InvalidOperationException when two bands overlap at that
            // value.
            decimal lensMag = lens.Magnification;

            // 倍率で検索
            return fieldSlideRatioSettingList
                .Where(item => item.LensMagnificationRangeLow <= lensMag && lensMag < item.LensMagnificationRangeHigh)
                .SingleOrDefault();
        }

        public static FieldSlideRatioSetting GetInstance(XElement element)
        {
            FieldSlideRatioSetting setting = new FieldSlideRatioSetting();
            setting.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return setting;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);

            element.SetAttributeValue(ns + "LensMagnificationRangeLow", LensMagnificationRangeLow);
            element.SetAttributeValue(ns + "LensMagnificationRangeHigh", LensMagnificationRangeHigh);
            element.Add(GetElementSlideRatios());
            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // The explicit int conversion of XAttribute throws ArgumentNullException when the
            // attribute is absent, so both range attributes are required.
            this.LensMagnificationRangeLow = (int)element.Attribute(ns + "LensMagnificationRangeLow");
            this.LensMagnificationRangeHigh = (int)element.Attribute(ns + "LensMagnificationRangeHigh");
            // The SlideRatios child is required: when it is absent, Element returns null and
            // GetInstanceSlideRatios calls Elements on that null.
            this.SlideRatios = GetInstanceSlideRatios(element.Element(ns + SlideRatios_Element_Name));
        }

        /// <summary>
        /// エレメント作成
        /// </summary>
        private XElement GetElementSlideRatios()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + SlideRatios_Element_Name);

            // Ratios are written in list order, and GetInstanceSlideRatios reads them back in the
            // same order.
            for (int i = 0; i < this.SlideRatios.Count; i++)
            {
                element.Add(new XElement(ns + SlideRatiosItem_Element_Name, SlideRatios[i]));
            }
            return element;
        }

        private static List<decimal> GetInstanceSlideRatios(XElement element)
        {
            var setting = new List<decimal>();
            // Every child is read whatever its name, and its text is parsed as a decimal. An empty
            // SlideRatios element yields an empty list.
            foreach (var e in element.Elements())
            {
                setting.Add((decimal)e);
            }
            return setting;
        }
    }
}
