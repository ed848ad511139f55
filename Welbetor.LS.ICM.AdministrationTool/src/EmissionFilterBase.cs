/*
 * Holds an emission filter's name, wavelength and chart file name without any wheel placement. It
 * converts from EmissionFilter, and back to it with a wheel index and position supplied by the
 * caller. It also round-trips through an XML element that has the attributes Name and WaveLength
 * and an optional CharacteristicChartFileName. Equality and hashing use only Name, so two filters
 * with the same name but different wavelengths count as equal.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// DBのEmissionFilter型と互換性を保つEmissionFilter型。
    /// DBの型と違うところは、DBに存在しない以下の値が存在しないこと
    ///  ・EquipmentId
    ///  ・FilterWheelType   エミOption
    ///  ・FilterWheelPosition  
    ///  ・CaribrationPoint
    /// </summary>
    public class EmissionFilterBase : IEquatable<EmissionFilterBase>, ICloneable
    {
        /// <summary>
        /// GetElement uses this as the element name; GetInstance reads attributes without checking
        /// it.
        /// </summary>
        public const string Element_Name = "EmissionFilterBase";

        /// <summary>
        /// フィルタ名
        /// </summary>
        public string Name { get => name; set => name = value; }
        private string name;

        /// <summary>
        /// 波長
        /// </summary>
        public int WaveLength { get => waveLength; set => waveLength = value; }
        private int waveLength;

        /// <summary>
        /// 特性チャートファイル名
        /// </summary>
        public string CharacteristicChartFileName { get => characteristicChartFileName; set => characteristicChartFileName = value; }
        private string characteristicChartFileName;

        /// <summary>
        /// EmissionFilter型からEmissionFilterBase型のインスタンスを作成する
        /// </summary>
        /// <param name="filter">コピー元のフィルタ</param>
        /// <returns>EmissionFilterBase型のインスタンス</returns>
        public static EmissionFilterBase FromEmissionFilter(EmissionFilter filter)
        {
            // Only the three shared values are copied; the source's wheel index and position are
            // dropped.
            return new EmissionFilterBase() 
            {
                Name = filter.Name,
                WaveLength = filter.WaveLength,
                CharacteristicChartFileName = filter.CharacteristicChartFileName
            };
        }

        /// <summary>
        /// EmissionFilter型に変換する
        /// </summary>
        /// <returns></returns>
        public EmissionFilter ToEmissionFilter(int index, int position)
        {
            return new EmissionFilter()
            {
                FilterWheelIndex = index,
                FilterWheelPosition = position,
                Name = this.Name,
                WaveLength = this.WaveLength,
                CharacteristicChartFileName = this.CharacteristicChartFileName
            };
        }

        /// <summary>
        /// XElementから当インスタンスを作成する
        /// </summary>
        /// <param name="element">元となるElement</param>
        /// <returns>当インスタンス</returns>
        public static EmissionFilterBase GetInstance(XElement element)
        {
            EmissionFilterBase ret = new EmissionFilterBase();

            ret.SetValuesFromXElement(element);

            return ret;
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        /// <returns>自身のXElement</returns>
        public XElement GetElement()
        {
            XElement element = new XElement(Element_Name);
            element.SetAttributeValue("Name", Name);
            element.SetAttributeValue("WaveLength", WaveLength);
            // A null file name leaves the attribute out, and SetValuesFromXElement reads a missing
            // attribute back as null, so null survives the round trip.
            if(CharacteristicChartFileName != null)
            {
                element.SetAttributeValue("CharacteristicChartFileName", CharacteristicChartFileName);
            }
            return element;
        }

        private void SetValuesFromXElement(XElement element)
        {
            // The string cast on a missing attribute yields null rather than throwing.
            Name = (string)element.Attribute("Name");
            // The explicit int cast throws ArgumentNullException when the attribute is missing and
            // FormatException when its text is not an integer.
            WaveLength = (int)element.Attribute("WaveLength");
            XAttribute characteristicChart = element.Attribute("CharacteristicChartFileName");
            CharacteristicChartFileName = characteristicChart != null ? (string)characteristicChart : null;
        }

        public override int GetHashCode()
        {
            // A null Name makes this throw, and therefore Equals and any hashed collection holding
            // the filter throw as well.
            return Name.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return (obj is EmissionFilterBase) && this.Equals(obj as EmissionFilterBase);
        }

        public bool Equals(EmissionFilterBase other)
        {
            // The hash comparison is a cheap early rejection; the string comparison decides
            // whether two filters are equal.
            return other != null && GetHashCode() == other.GetHashCode() && Name == other.Name;
        }

        public object Clone()
        {
            // The copy is shallow, but every field is an int or an immutable string, so changing
            // the clone does not affect the original.
            return this.MemberwiseClone();
        }
    }
}
