/*
 * Holds miscellaneous user settings and round-trips five of them through one XML element whose
 * values are child elements in ICMSchemaUtil.NS. The maintenance and offline-viewer flags come in
 * pairs. The private FromFile properties hold the value read from the file, and setting one also
 * copies the value into its public runtime flag. Other code can change a runtime flag without
 * altering what is saved. The fast time-lapse and license-driven flags are never written or read
 * here, so they keep their defaults after loading.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Util;
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
	/// <summary>
	/// ユーザーパラメーター（計測条件以外、その他）
	/// </summary>
	[Serializable]
	public class OtherUserParameters
	{
		public const string Element_Name = "OtherUserParameters";

		/// <summary>
		/// 撮影フォルダ作成定義
		/// </summary>
		private EFolderDividingMethod folderDividingMethod;

		/// <summary>
		/// メンテナンスモードで開くフラグ(ファイル)
		/// </summary>
		private bool asMaintenanceModeFromFile;

		/// <summary>
		/// オフラインビューワモードで開くフラグ(ファイル)
		/// </summary>
		private bool isOffLineViewerModeFromFile;

		/// <summary>
		/// ゼロ距離移動設定
		/// </summary>
		private ZProperStepMode zProperStepMode;

		/// <summary>
		/// シミュレーター/撮影時に保存フォルダ設定ウィンドウを表示する
		/// </summary>
		private bool isShownSaveSettingWindowAtRec;

		/// <summary>
		/// メンテナンスモードで開くフラグ(ファイル以外)
		/// </summary>
		private bool asMaintenanceMode;

		/// <summary>
		/// オフラインビューワモードで開くフラグ(ファイル以外)
		/// </summary>
		private bool isOffLineViewerMode;

		/// <summary>
		/// 高速Timelapseを使用するフラグ
		/// </summary>
		private bool isUsingFastTimeLapseEnabled;
		
		/// <summary>
		/// Flag for the faster time-lapse variant. Like the other fast time-lapse flag, it is not
		/// stored in XML and starts false.
		/// </summary>
		private bool isUsingFast100TimeLapseEnabled;

		#region プロパティ

		/// <summary>
		/// 撮影フォルダ作成定義。
		/// </summary>
		public EFolderDividingMethod FolderDividingMethod
		{
			get { return this.folderDividingMethod; }
			set { this.folderDividingMethod = value; }
		}

		/// <summary>
		/// メンテナンスモードで開くフラグ(ファイル)
		/// </summary>
		private bool AsMaintenanceModeFromFile
		{
			get { return this.asMaintenanceModeFromFile; }
			// Setting the file value also overwrites AsMaintenanceMode, so loading or GenDefault
			// brings the runtime flag in line with the file. A later change to AsMaintenanceMode
			// alone leaves this field, and so the saved value, unchanged.
			set
			{
				this.asMaintenanceModeFromFile = value;
				this.AsMaintenanceMode = value;
			}
		}

		/// <summary>
		/// オフラインビューワモードで開くフラグ(ファイル)
		/// </summary>
		private bool IsOffLineViewerModeFromFile
		{
			get { return this.isOffLineViewerModeFromFile; }
			// Uses the same pairing as AsMaintenanceModeFromFile: the file value is copied into
			// IsOffLineViewerMode.
			set
			{
				this.isOffLineViewerModeFromFile = value;
				this.IsOffLineViewerMode = value;
			}
		}

		/// <summary>
		/// ゼロ距離移動設定。
		/// </summary>
		public ZProperStepMode ZProperStepMode
		{
			get { return this.zProperStepMode; }
			set { this.zProperStepMode = value; }
		}

		/// <summary>
		/// シミュレーター/撮影時に保存フォルダ設定ウィンドウを表示する。
		/// </summary>
		public bool IsShownSaveSettingWindowAtRec
		{
			get { return this.isShownSaveSettingWindowAtRec; }
			set { this.isShownSaveSettingWindowAtRec = value; }
		}

		/// <summary>
		/// メンテナンスモードで開くフラグ(ファイル以外)
		/// </summary>
		[XmlIgnore()]
		public bool AsMaintenanceMode
		{
			get { return this.asMaintenanceMode; }
			set { this.asMaintenanceMode = value; }
		}

		/// <summary>
		/// オフラインビューワモードで開くフラグ(ファイル以外)
		/// </summary>
		[XmlIgnore()]
		public bool IsOffLineViewerMode
		{
			get { return this.isOffLineViewerMode; }
			set { this.isOffLineViewerMode = value; }
		}

		/// <summary>
		/// 高速Timelapseを使用するフラグ
		/// </summary>
		[XmlIgnore()]
		public bool IsUsingFastTimeLapseEnabled
		{
			get { return this.isUsingFastTimeLapseEnabled; }
			set { this.isUsingFastTimeLapseEnabled = value; }
		}

		[XmlIgnore()]
		public bool IsUsingFast100TimeLapseEnabled
		{
			get { return this.isUsingFast100TimeLapseEnabled; }
			set { this.isUsingFast100TimeLapseEnabled = value; }
		}

		/// <summary>
		/// 明視野(CE)を使用するフラグ(ライセンスの認証結果で決まり、保存しない)
		/// </summary>
		[XmlIgnore()]
		public bool IsUsingCEBrightFieldEnabled { get; set; }

		/// <summary>
		/// 撮像範囲サーチ(ターゲットサーチ)を使用するフラグ(ライセンスの認証結果で決まり、保存しない)
		/// </summary>
		[XmlIgnore()]
		public bool IsUsingImagingRangeSearchEnabled { get; set; }
		#endregion

		#region XML読み込みのためのメソッド

		/// <summary>
		/// インスタンスを取得します。
		/// </summary>
		/// <param name="element">対象となる XElement。</param>
		/// <returns>インスタンス。</returns>
		public static OtherUserParameters GetInstance(XElement element)
		{
			OtherUserParameters result = new OtherUserParameters();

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
			root.Add(new XElement(ns + nameof(this.FolderDividingMethod), this.FolderDividingMethod));
			// The element is named after the runtime property but holds the file value, so a
			// runtime change to AsMaintenanceMode is not saved; the same applies to the offline
			// viewer line below.
			root.Add(new XElement(ns + nameof(this.AsMaintenanceMode), this.AsMaintenanceModeFromFile));
			root.Add(new XElement(ns + nameof(this.IsOffLineViewerMode), this.IsOffLineViewerModeFromFile));
			root.Add(new XElement(ns + nameof(this.ZProperStepMode), this.ZProperStepMode));
			root.Add(new XElement(ns + nameof(this.IsShownSaveSettingWindowAtRec), this.IsShownSaveSettingWindowAtRec));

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
			this.FolderDividingMethod = (EFolderDividingMethod)Enum.Parse(typeof(EFolderDividingMethod), element.Element(ns + "FolderDividingMethod").Value);
			// FolderDividingMethod, AsMaintenanceMode and IsOffLineViewerMode are required. If
			// FolderDividingMethod is missing, reading .Value fails on null, and the bool
			// conversions throw on a missing element. Enum.Parse expects the member name that
			// GetElement wrote, for example "None".
			this.AsMaintenanceModeFromFile = (bool)element.Element(ns + nameof(this.AsMaintenanceMode));
			this.IsOffLineViewerModeFromFile = (bool)element.Element(ns + nameof(this.IsOffLineViewerMode));

			XElement zProperStepModeElement = element.Element(ns + nameof(this.ZProperStepMode));
			// ZProperStepMode is optional; when it is absent, the property keeps
			// default(ZProperStepMode), which GenDefault also leaves unset.
			if (zProperStepModeElement != null)
			{
				this.ZProperStepMode = (ZProperStepMode)Enum.Parse(typeof(ZProperStepMode), zProperStepModeElement.Value);
			}

			XElement isShownSaveSettingWindowElement = element.Element(ns + nameof(this.IsShownSaveSettingWindowAtRec));
			// An absent element leaves the flag false, the same value GenDefault sets.
			if (isShownSaveSettingWindowElement != null)
			{
				this.IsShownSaveSettingWindowAtRec = (bool)isShownSaveSettingWindowElement;
			}

		}

		#endregion

		#region デフォルト値を生成しインスタンスを生成

		/// <summary>
		/// インスタンスを生成し、インスタンスが持つ各プロパティにデフォルト値を設定して返します。
		/// </summary>
		/// <returns>インスタンス。</returns>
		public static OtherUserParameters GenDefault()
		{
			// Uses the private FromFile setters, so the runtime flags AsMaintenanceMode and
			// IsOffLineViewerMode are also initialised to false.
			OtherUserParameters result = new OtherUserParameters()
			{
				FolderDividingMethod = EFolderDividingMethod.None,
				AsMaintenanceModeFromFile = false,
				IsOffLineViewerModeFromFile = false,
				IsShownSaveSettingWindowAtRec = false,
			};

			return result;
		}
		#endregion
	}
}
