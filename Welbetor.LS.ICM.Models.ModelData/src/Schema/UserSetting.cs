/*
 * Gathers all per-user settings into one object that is stored as a single XML file. Load reads
 * the file through ICMSchemaUtil and GetInstance, which fills each section from its child element
 * and substitutes section defaults for several sections that may be missing. Save stamps
 * FileInformation and writes the output of GetElement, which contains one child per section.
 * GenDefault builds a complete setting from each section's own GenDefault. Every section property
 * must be non-null before GetElement runs, because each one is dereferenced there.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
	/// <summary>
	/// ユーザー設定情報。
	/// </summary>
	[Serializable]
	public class UserSetting
	{
		#region "メンバ変数"

		/// <summary>
		/// 構造バージョン。
		/// </summary>
		private string structVersion;

		/// <summary>
		/// XMLファイル基本情報。
		/// </summary>
		private FileInformation fileInformation;

		/// <summary>
		/// ユーザー情報。
		/// </summary>
		private UserInfo userInfo;

		/// <summary>
		/// ユーザー定義フォルダ情報。
		/// </summary>
		private UserFolderInfo userFolderInfo;

		/// <summary>
		/// ユーザー撮影パラメータ
		/// </summary>
		private UserAcquisitionParameter acquisitionParameter;

		/// <summary>
		/// 圧縮設定
		/// </summary>
		private ImageCompressParameter imageCompressParameter;

		/// <summary>
		/// ビューワー設定
		/// </summary>
		private ImageViewerParameter imageViewerParameter;

		/// <summary>
		/// その他ユーザーパラメータ
		/// </summary>
		private OtherUserParameters otherUserParameters;

		/// <summary>
		/// CV8kパラメータ
		/// </summary>
		private CV8kMetadataParameter cv8kMetadataParameter;

		/// <summary>
		/// デバッグパラメータ
		/// </summary>
		private DebugParameter debugParameter;

		/// <summary>
		/// Viewer exit settings, read from the ExitParameter element, or created with
		/// ExitParameter.GenDefault when that element is absent.
		/// </summary>
		private ExitParameter exitParameter;

		#endregion

		#region public プロパティ

		/// <summary>
		/// 構造バージョン。
		/// </summary>
		public string StructVersion
		{
			get { return this.structVersion; }
			set { this.structVersion = value; }
		}

		/// <summary>
		/// XMLファイル基本情報。
		/// </summary>
		public FileInformation FileInformation
		{
			get { return this.fileInformation; }
			set { this.fileInformation = value; }
		}

		/// <summary>
		/// ユーザー情報。
		/// </summary>
		public UserInfo UserInfo
		{
			get { return this.userInfo; }
			set { this.userInfo = value; }
		}

		/// <summary>
		/// ユーザー定義フォルダ情報。
		/// </summary>
		public UserFolderInfo UserFolderInfo
		{
			get { return this.userFolderInfo; }
			set { this.userFolderInfo = value; }
		}

		/// <summary>
		/// ユーザー撮影パラメータ
		/// </summary>
		public UserAcquisitionParameter AcquisitionParameter
		{
			get { return this.acquisitionParameter; }
			set { this.acquisitionParameter = value; }
		}

		/// <summary>
		/// 圧縮設定
		/// </summary>
		public ImageCompressParameter ImageCompressParameter
		{
			get { return this.imageCompressParameter; }
			set { this.imageCompressParameter = value; }
		}

		/// <summary>
		/// CV8kメタデータ情報
		/// </summary>
		public CV8kMetadataParameter CV8kMetadataParameter
		{
			get { return this.cv8kMetadataParameter; }
			set {  this.cv8kMetadataParameter = value; }
		}

		/// <summary>
		/// ビューワー設定
		/// </summary>
		public ImageViewerParameter ImageViewerParameter
		{
			get { return this.imageViewerParameter; }
			set { this.imageViewerParameter = value; }
		}

		/// <summary>
		/// その他ユーザーパラメーター設定
		/// </summary>
		public OtherUserParameters OtherUserParameters
		{
			get { return this.otherUserParameters; }
			set { this.otherUserParameters = value; }
		}

		/// <summary>
		/// デバッグパラメータ
		/// </summary>
		public DebugParameter DebugParameter
		{
			get { return this.debugParameter; }
			set { this.debugParameter = value; }
		}

		/// <summary>
		/// ExitViewerパラメータ。
		/// </summary>
		public ExitParameter ExitParameter
		{
			get { return this.exitParameter; }
			set { this.exitParameter = value; }
		}

		/// <summary>
		/// ターゲットサーチの設定(ファイルに無ければ既定値)
		/// </summary>
		public TargetSearchParameter TargetSearchParameter { get; set; } = new TargetSearchParameter();

		/// <summary>
		/// 水浸レンズの設定(ファイルに無ければ既定値)
		/// </summary>
		public WaterImmersionLensParameter WaterImmersionLensParameter { get; set; } = new WaterImmersionLensParameter();
		#endregion

		#region 名前空間

		/// <summary>
		/// 名称
		/// </summary>
		public const string Element_Name = "UserSetting";
		
		/// <summary>
		/// ファイル名
		/// </summary>
		public const string File_Name = "UserSetting.xml";

		#endregion

		#region バージョン

		/// <summary>
		/// 構造バージョン。
		/// </summary>
		private const string Struct_Version = "2.0";

		/// <summary>
		/// ファイルバージョン。
		/// </summary>
		private const string Current_Version = "1.0";

		#endregion

		public UserSetting()
		{
			// Set so that a fresh instance carries the structure version. A loaded file's
			// StructVersion attribute replaces it, and the value becomes null if that attribute is
			// absent.
			this.StructVersion = Struct_Version;
		}

		#region 書込み、読込み

		/// <summary>
		/// ファイルのパス名から読み込んで UserSetting を返します。 
		/// </summary>
		/// <param name="path">ファイルのパス名。</param>
		/// <returns>ユーザー設定。</returns>
		public static UserSetting Load(string path)
		{
			return GetInstance(ICMSchemaUtil.Load(path));
		}

		/// <summary>
		/// ファイル名で保存します。
		/// </summary>
		/// <param name="path">保存するファイル名。</param>
		public void Save(string path)
		{
			// Creation data is stamped only for a new file, so saving over an existing file keeps
			// its creation time and user. FileInformation must be non-null, which holds after Load
			// or GenDefault but not after the bare constructor.
			if (!File.Exists(path))
			{
				this.FileInformation.CreateTime = DateTimeOffset.Now;
				this.FileInformation.CreateUser = Environment.UserName;
			}

			this.FileInformation.LastUpdateTime = DateTimeOffset.Now;
			this.FileInformation.LastUpdateUser = Environment.UserName;

			// The element is built after the stamps above are set, so the written file includes
			// them.
			ICMSchemaUtil.Save(path, this.GetElement());

		}
		#endregion

		#region XML読み込みのためのメソッド

		/// <summary>
		/// インスタンスを取得します。
		/// </summary>
		/// <param name="element">対象となる XElement。</param>
		/// <returns>インスタンス。</returns>
		public static UserSetting GetInstance(XElement element)
		{
			// The constructor sets the default StructVersion first; SetValuesFromXElement then
			// replaces every value it reads.
			UserSetting result = new UserSetting();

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

			// StructVersion ("2.0" by default) describes the layout of this document, while
			// FileInformation.Version holds the separate file version ("1.0").
			root.SetAttributeValue(ns + nameof(this.StructVersion), this.StructVersion);
			// Written under the fixed name FileInformation, the same name SetValuesFromXElement
			// reads.
			root.Add(this.FileInformation.GetElement("FileInformation"));

			// 1.0
			root.Add(this.UserInfo.GetElement());
			root.Add(this.UserFolderInfo.GetElement());
			root.Add(this.AcquisitionParameter.GetElement());
			root.Add(this.ImageCompressParameter.GetElement());
			
			root.Add(this.CV8kMetadataParameter.GetElement());
			root.Add(this.ImageViewerParameter.GetElement());
			root.Add(this.ExitParameter.GetElement());
			root.Add(this.OtherUserParameters.GetElement());
			root.Add(this.DebugParameter.GetElement());
			root.Add(this.TargetSearchParameter.GetElement());
			// Serialized through SchemaObjectIO under an element named after the property;
			// SetValuesFromXElement looks for the same name and uses the same type.
			root.Add(SchemaObjectIO.ToElement(this.WaterImmersionLensParameter, nameof(WaterImmersionLensParameter), typeof(WaterImmersionLensParameter)));

			return root;
		}

		/// <summary>
		/// XElement から各プロパティを設定します。
		/// </summary>
		/// <param name="element">XML エレメント情報。</param>
		/// <param name="ns">XML 名前空間。</param>
		private void SetValuesFromXElement(XElement element, XNamespace ns)
		{
			this.StructVersion = (string)element.Attribute(ns + nameof(this.StructVersion));
			// FileInformation, UserInfo, UserFolderInfo, OtherUserParameters, DebugParameter and
			// TargetSearchParameter are read without a presence check. For OtherUserParameters and
			// DebugParameter, a missing element makes loading fail, because their readers
			// dereference the element.
			this.FileInformation = FileInformation.GetInstance(element.Element(ns + "FileInformation"));

			this.UserInfo = UserInfo.GetInstance(element.Element(ns + "UserInfo"));
			this.UserFolderInfo = UserFolderInfo.GetInstance(element.Element(ns + "UserFolderInfo"));
			this.OtherUserParameters = OtherUserParameters.GetInstance(element.Element(ns + "OtherUserParameters"));
			this.DebugParameter = DebugParameter.GetInstance(element.Element(ns + "DebugParameter"));
			this.TargetSearchParameter = TargetSearchParameter.GetInstance(element.Element(ns + TargetSearchParameter.Element_Name));
			XElement waterImmersionLens = element.Element(ns + nameof(WaterImmersionLensParameter));
			// A file without this element gets a new WaterImmersionLensParameter rather than an
			// error.
			this.WaterImmersionLensParameter = waterImmersionLens == null ? new WaterImmersionLensParameter()
				: (WaterImmersionLensParameter)SchemaObjectIO.FromElement(waterImmersionLens, typeof(WaterImmersionLensParameter));

			// From here on, the sections are optional: each missing element is replaced by that
			// section's GenDefault, so a file that lacks a section still loads.
			XElement jpegProcessingParameterElement = element.Element(ns + "ImageCompressParameter");
			if (jpegProcessingParameterElement != null)
			{
				this.ImageCompressParameter = ImageCompressParameter.GetInstance(jpegProcessingParameterElement);
			}
			else
			{
				// The fallback passes false to ImageCompressParameter.GenDefault, the same
				// argument that GenDefault below uses.
				this.ImageCompressParameter = ImageCompressParameter.GenDefault(false);
			}


			// The lookup name is CVMetadataParameter. The element written by
			// CV8kMetadataParameter.GetElement must carry this name for a saved value to be read
			// back instead of being replaced by defaults.
			XElement cv8kMetadataParameterElement = element.Element(ns + "CVMetadataParameter");
			if (cv8kMetadataParameterElement != null)
			{
				this.CV8kMetadataParameter = CV8kMetadataParameter.GetInstance(cv8kMetadataParameterElement);
			}
			else
			{
				this.CV8kMetadataParameter = CV8kMetadataParameter.GenDefault();
			}

			XElement imageViewerParameterElement = element.Element(ns + "ImageViewerParameter");
			if (imageViewerParameterElement != null)
			{
				this.ImageViewerParameter = ImageViewerParameter.GetInstance(imageViewerParameterElement);
			}
			else
			{
				// The fallback passes false, whereas GenDefault below passes true to
				// ImageViewerParameter.GenDefault.
				this.ImageViewerParameter = ImageViewerParameter.GenDefault(false);
			}

			// 1.0
			XElement userAcquisitionParameter = element.Element(ns + "UserAcquisitionParameter");
			if (userAcquisitionParameter != null)
			{
				// Read as optional even though GetElement always writes this section.
				this.AcquisitionParameter = UserAcquisitionParameter.GetInstance(userAcquisitionParameter);
			}
			else
			{
				this.AcquisitionParameter = UserAcquisitionParameter.GenDefault();
			}

			XElement exitViewerParameterElement = element.Element(ns + "ExitParameter");
			if (exitViewerParameterElement != null)
			{
				// Assigns the backing field directly. The property setter does nothing more, so
				// this is the same as setting ExitParameter.
				this.exitParameter = ExitParameter.GetInstance(exitViewerParameterElement);
			}
			else
			{
				this.exitParameter = ExitParameter.GenDefault();
			}

		}
		#endregion

		#region UserSetting&デフォルト値を生成しインスタンスを生成

		/// <summary>
		/// インスタンスを生成し、インスタンスが持つ各プロパティにデフォルト値を設定して返します。
		/// </summary>
		/// <returns>インスタンス。</returns>
		public static UserSetting GenDefault()
		{
			// Builds every section from its own GenDefault and stamps the creator as the current
			// operating-system user. TargetSearchParameter and WaterImmersionLensParameter are not
			// listed, so they come from their property initializers.
			UserSetting result = new UserSetting()
			{
				StructVersion = Struct_Version,

				FileInformation = new FileInformation()
				{
					Name = UserSetting.Element_Name,
					Version = Current_Version,
					CreateTime = DateTimeOffset.Now,
					CreateUser = Environment.UserName
				},

				UserInfo = UserInfo.GenDefault(),
				UserFolderInfo = UserFolderInfo.GenDefault(),
				AcquisitionParameter = UserAcquisitionParameter.GenDefault(),
				ImageCompressParameter = ImageCompressParameter.GenDefault(false),
				CV8kMetadataParameter = CV8kMetadataParameter.GenDefault(),
				ImageViewerParameter = ImageViewerParameter.GenDefault(true),
				OtherUserParameters = OtherUserParameters.GenDefault(),
				DebugParameter = DebugParameter.GenDefault(),
				ExitParameter = ExitParameter.GenDefault(),
			};

			return result;
		}

#endregion
	}
}
