/*
 * Holds the five settings for the self-diagnosis Z-position search: exposure, excitation power,
 * binning, range and slice count. They are stored as attributes of one XML element named after the
 * class. GetElement and SetValuesFromXElement both use nameof for the attribute names, so writer
 * and reader stay in step with the property names. All fields are value types, so Clone's shallow
 * copy is already independent.
 */
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 底面厚測定のZ位置を探索するパラメータ
    /// </summary>
    [System.Serializable]
    public class SelfDiagnosisZSearchParameter : System.ICloneable
    {
        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "SelfDiagnosisZSearchParameter";
        #endregion

        #region Fields
        private int exposure;
        private decimal power;
        private int binning;
        private decimal range;
        private int sliceCount;
        #endregion

        #region Properties
        /// <summary>
        /// 露光[ms]
        /// </summary>
        public int Exposure { get => exposure; set => exposure = value; }
        /// <summary>
        /// 励起光[%]
        /// </summary>
        public decimal Power { get => power; set => power = value; }
        /// <summary>
        /// ビニング
        /// </summary>
        public int Binning { get => binning; set => binning = value; }
        /// <summary>
        /// 検索レンジ[um]
        /// </summary>
        public decimal Range { get => range; set => range = value; }
        /// <summary>
        /// 検索スライス数
        /// </summary>
        public int SliceCount { get => sliceCount; set => sliceCount = value; }
        #endregion
        #region Methods
        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static SelfDiagnosisZSearchParameter GetInstance(XElement element)
        {
            var info = new SelfDiagnosisZSearchParameter();
            info.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return info;
        }

        /// <summary>
        /// XElement形式でインスタンスの値を取得します。
        /// </summary>
        /// <returns>XElementインスタンス</returns>
        public XElement GetElement()
		{
            var ns = ICMSchemaUtil.NS;
            var element = new XElement(ns + Element_Name);

			element.SetAttributeValue(ns + nameof(Exposure), Exposure);
			// Decimals are written through XmlConvert, so Power and Range keep their exact decimal
			// text regardless of culture, for example 10 and 300.
			element.SetAttributeValue(ns + nameof(Power), Power);
			element.SetAttributeValue(ns + nameof(Binning), Binning);
			element.SetAttributeValue(ns + nameof(Range), Range);
			element.SetAttributeValue(ns + nameof(SliceCount), SliceCount);
			return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
			// Every attribute is required. A missing one throws ArgumentNullException, and a value
			// such as 10.5 in an int attribute throws FormatException.
			Exposure = (int)element.Attribute(ns + nameof(Exposure));
			Power = (decimal)element.Attribute(ns + nameof(Power));
			Binning = (int)element.Attribute(ns + nameof(Binning));
			Range = (decimal)element.Attribute(ns + nameof(Range));
			SliceCount = (int)element.Attribute(ns + nameof(SliceCount));
		}

        /// <summary>
        /// デフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static SelfDiagnosisZSearchParameter GenDefault()
        {
            // Defaults: 50 ms exposure, 10 % power, binning 4, a 300 um range and 76 slices, in
            // the units given on the properties.
            return new SelfDiagnosisZSearchParameter
            {
				Exposure = 50,
				Power = 10,
				Binning = 4,
				Range = 300,
				SliceCount = 76
            };
        }

		/// <summary>
		/// インスタンスの複製を生成します。
		/// </summary>
		public object Clone()
		{
			// Returns object; SelfDiagnosisParameter casts the result back to this type.
			return MemberwiseClone();
		}
        #endregion
    }
}
