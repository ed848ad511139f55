/*
 * Records one measurement: when it ran, its measurement and analysis folders, and its protocol
 * file name. These are stored as attributes of one XML element in ICMSchemaUtil.NS.
 * MeasurementHistoryList creates these objects from its child elements with GetInstance and writes
 * them back with GetElement. MeasurementTime is the only value that must be present when reading;
 * the three strings may be absent and then stay null.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
	/// <summary>
	/// 計測履歴情報.
	/// </summary>
	[Serializable]
	public class MeasurementHistory
	{
		public const string Element_Name = "MeasurementHistory";

		/// <summary>
		/// 計測時刻.
		/// </summary>
		private DateTimeOffset measurementTime;
		/// <summary>
		/// 計測フォルダ名.
		/// </summary>
		private string measurementFolder;
		/// <summary>
		/// 解析フォルダ名.
		/// </summary>
		private string analysisFolder;
		/// <summary>
		/// プロトコル名.
		/// </summary>
		private string protocolFileName;

		/// <summary>
		/// 計測時刻。
		/// </summary>
		public DateTimeOffset MeasurementTime
		{
			get { return this.measurementTime; }
			set { this.measurementTime = value; }
		}

		/// <summary>
		/// 計測フォルダ名。
		/// </summary>
		public string MeasurementFolder
		{
			get { return this.measurementFolder; }
			set { this.measurementFolder = value; }
		}

		/// <summary>
		/// 解析フォルダ名。
		/// </summary>
		public string AnalysisFolder
		{
			get { return this.analysisFolder; }
			set { this.analysisFolder = value; }
		}

		/// <summary>
		/// プロトコル名。
		/// </summary>
		public string ProtocolFileName
		{
			get { return this.protocolFileName; }
			set { this.protocolFileName = value; }
		}
		
		/// <summary>
		/// インスタンスを取得します。
		/// </summary>
		/// <param name="element">対象となる XElement。</param>
		/// <returns>インスタンス。</returns>
		public static MeasurementHistory GetInstance(XElement element)
		{
			MeasurementHistory result = new MeasurementHistory();

			result.SetValuesFromXElement(element, ICMSchemaUtil.NS);

			return result;
		}

		/// <summary>
		/// XElement を取得します。
		/// </summary>
		/// <returns>対象となる XElement。</returns>
		public XElement GetElement()
		{
			XNamespace ns = ICMSchemaUtil.NS;

			XElement root = new XElement(ns + Element_Name);

			// 1.0
			root.SetAttributeValue(ns + nameof(this.MeasurementTime), this.MeasurementTime);
			// SetAttributeValue with a null value adds no attribute, so a null folder or protocol
			// name is simply left out and reads back as null.
			root.SetAttributeValue(ns + nameof(this.MeasurementFolder), this.MeasurementFolder);
			if (this.AnalysisFolder != null)
			{
				root.SetAttributeValue(ns + nameof(this.AnalysisFolder), this.AnalysisFolder);
			}
			root.SetAttributeValue(ns + nameof(this.ProtocolFileName), this.ProtocolFileName);

			return root;
		}

		/// <summary>
		/// XElement から各プロパティを設定します。
		/// </summary>
		/// <param name="element">XML エレメント情報。</param>
		/// <param name="ns">XML 名前空間。</param>
		private void SetValuesFromXElement(XElement element, XNamespace ns)
		{
			// 1.0
			this.MeasurementTime = (DateTimeOffset)element.Attribute(ns + nameof(this.MeasurementTime));
			// The explicit string conversion yields null for a missing attribute instead of
			// throwing, unlike the DateTimeOffset conversion above it, which throws.
			this.MeasurementFolder = (string)element.Attribute(ns + nameof(this.MeasurementFolder));
			XAttribute analysisFolderAttr = element.Attribute(ns + nameof(this.AnalysisFolder));
			if (analysisFolderAttr != null)
			{
				this.AnalysisFolder = (string)analysisFolderAttr;
			}
			this.ProtocolFileName = (string)element.Attribute(ns + nameof(this.ProtocolFileName));
		}

		/// <summary>
		/// インスタンスを生成し、インスタンスが持つ各プロパティにデフォルト値を設定して返します。
		/// </summary>
		/// <returns>インスタンス。</returns>
		public static MeasurementHistory GenDefault()
		{
			// All members keep their defaults: MeasurementTime is default(DateTimeOffset) and
			// every string is null, so GetElement on this result writes only the time attribute.
			MeasurementHistory result = new MeasurementHistory();

			return result;
		}
	}
}
