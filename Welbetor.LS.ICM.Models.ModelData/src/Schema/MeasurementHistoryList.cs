/*
 * Keeps a list of measurement history entries together with a maximum count, a structure version
 * and file metadata, and loads or saves them as one XML file. Load parses the file through
 * ICMSchemaUtil and GetInstance. Save stamps FileInformation and then writes the output of
 * GetElement. In the XML, the list-level values are root attributes, FileInformation is a child
 * element, and each entry is a MeasurementHistory child kept in list order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
	/// <summary>
	/// 計測履歴リスト情報.
	/// </summary>
	[Serializable]
	public class MeasurementHistoryList : List<MeasurementHistory>
	{
		private const string Struct_Version = "1.0";
		private const string Current_Version = "1.0";

		public const string Element_Name = "MeasurementHistoryList";

		/// <summary>
		/// 構造バージョン.
		/// </summary>
		private string structVersion;
		/// <summary>
		/// 最大件数.
		/// </summary>
		private int maxCount;
		/// <summary>
		/// ファイル基本情報.
		/// </summary>
		private FileInformation fileInformation;

		/// <summary>
		/// コンストラクタです。
		/// </summary>
		public MeasurementHistoryList()
		{
			// The structure version is set here so that even an empty instance writes a version;
			// reading from XML then overwrites it with the value in the file.
			this.StructVersion = Struct_Version;
		}

		#region プロパティ

		/// <summary>
		/// 構造バージョン。
		/// </summary>
		public string StructVersion
		{
			get { return this.structVersion; }
			set { this.structVersion = value; }
		}

		/// <summary>
		/// 最大件数。
		/// </summary>
		public int MaxCount
		{
			get { return this.maxCount; }
			set { this.maxCount = value; }
		}		

		/// <summary>
		/// ファイル基本情報。
		/// </summary>
		public FileInformation FileInformation
		{
			get { return this.fileInformation; }
			set { this.fileInformation = value; }
		}
		#endregion

		#region パブリック メソッド

		/// <summary>
		/// ファイルのパス名から読み込んで MeasurementHistoryList を返します。 
		/// </summary>
		/// <param name="path">ファイルのパス名。</param>
		/// <returns>MeasurementHistoryList。</returns>
		public static MeasurementHistoryList Load(string path)
		{
			return GetInstance(ICMSchemaUtil.Load(path));
		}

		/// <summary>
		/// ファイル名で保存します。
		/// </summary>
		/// <param name="path">保存するファイル名。</param>
		public void Save(string path)
		{
			// Creation time and user are stamped only when the file does not exist yet, so
			// re-saving keeps the original creation data while the update fields below change on
			// every save. FileInformation must be non-null here, which is not the case for an
			// instance made with new MeasurementHistoryList() rather than GenDefault or Load.
			if (!File.Exists(path))
			{
				this.FileInformation.CreateTime = DateTimeOffset.Now;
				this.FileInformation.CreateUser = Environment.UserName;
			}

			this.FileInformation.LastUpdateTime = DateTimeOffset.Now;
			this.FileInformation.LastUpdateUser = Environment.UserName;

			ICMSchemaUtil.Save(path, this.GetElement());
		}

		#endregion

		#region XML読み込みのためのメソッド

		/// <summary>
		/// インスタンスを取得します。
		/// </summary>
		/// <param name="element">対象となる XElement。</param>
		/// <returns>インスタンス。</returns>
		public static MeasurementHistoryList GetInstance(XElement element)
		{
			MeasurementHistoryList result = new MeasurementHistoryList();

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
			root.SetAttributeValue(ns + nameof(this.StructVersion), this.StructVersion);
			root.SetAttributeValue(ns + nameof(this.MaxCount), this.MaxCount);
			root.Add(this.FileInformation.GetElement("FileInformation"));

			// Entries are written in index order. Nothing in this class trims the list to
			// MaxCount, so every entry is saved.
			for (int i = 0; i < this.Count; i++)
			{
				root.Add(this[i].GetElement());
			}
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
			this.StructVersion = (string)element.Attribute(ns + nameof(this.StructVersion));
			// StructVersion may be absent and then reads as null, but MaxCount is required: the
			// int conversion throws on a missing attribute.
			this.MaxCount = (int)element.Attribute(ns + nameof(this.MaxCount));
			this.FileInformation = FileInformation.GetInstance(element.Element(ns + "FileInformation"));

			// List
			foreach (XElement e in element.Elements(ns + MeasurementHistory.Element_Name))
			{
				// Entries are appended in document order, so the loaded list matches the order in
				// which GetElement wrote them.
				this.Add(MeasurementHistory.GetInstance(e));
			}
		}

		#endregion

		#region UserSetting&デフォルト値を生成しインスタンスを生成

		/// <summary>
		/// インスタンスを生成し、インスタンスが持つ各プロパティにデフォルト値を設定して返します。
		/// </summary>
		/// <returns>インスタンス。</returns>
		public static MeasurementHistoryList GenDefault()
		{
			// Sets MaxCount to 10 and records a fixed creator string rather than the
			// operating-system user name that UserSetting uses.
			MeasurementHistoryList result = new MeasurementHistoryList()
			{
				StructVersion = Struct_Version,
				FileInformation = new FileInformation()
				{
					Name = MeasurementHistoryList.Element_Name,
					Version = Current_Version,
					CreateTime = DateTimeOffset.Now,
					CreateUser = "Welbetor"
				},
				MaxCount = 10
			};

			return result;
		}
		#endregion
	}
}
