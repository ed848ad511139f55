using System;
using Welbetor.LS.ICM.Util;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
	/// <summary>
	/// Settings for sequential acquisition (FPS limit and GC triggers for fast time-lapse).
	/// </summary>
	[Serializable]
	public class SequentialAcquisitionParameter
	{
		public const string Element_Name = "SequentialAcquisitionParameter";

		/// <summary>
		/// FPSの設定のコントロールを表示するかどうか
		/// </summary>
		private bool isShowingFPSSettingEnabled;

		/// <summary>
		/// FPSを制限するかどうか
		/// true：制限する
		///		 FPSがSequentialAcquisitionParameter.FPSLimitterSettingを超過しないように制限する
		/// false：制限しない
		/// </summary>
		private bool isFPSLimitterEnabled;

		/// <summary>
		/// FPSが制限されるときの最大値
		/// ユーザーが設定する 
		/// </summary>
		private int fpsLimitterSetting;

		/// <summary>
		/// Viewerからタイムラプスのガベージコレクションを発動させるトリガーを有効にするかどうか
		/// true：トリガーを有効にする
		/// false：トリガーを無効にする
		/// </summary>
		private bool isEnableGCFromViewer;

		/// <summary>
		/// 高速タイムラプスのガベージコレクションモード
		/// </summary>
		private FastTimeGCMode fastTimeGCMode = FastTimeGCMode.Default;

		/// <summary>
		/// 高速タイムラプスのガベージコレクションモード。
		/// </summary>
		public FastTimeGCMode FastTimeGCMode
		{
			get { return this.fastTimeGCMode; }
			set { this.fastTimeGCMode = value; }
		}

		#region プロパティ

		/// <summary>
		/// FPSの設定のコントロールを表示するかどうか。
		/// </summary>
		public bool IsShowingFPSSettingEnabled
		{
			get { return this.isShowingFPSSettingEnabled; }
			set { this.isShowingFPSSettingEnabled = value; }
		}

		/// <summary>
		/// FPSを制限するかどうか。
		/// </summary>
		public bool IsFPSLimitterEnabled
		{
			get { return this.isFPSLimitterEnabled; }
			set { this.isFPSLimitterEnabled = value; }
		}

		/// <summary>
		/// FPSが制限されるときの最大値。
		/// </summary>
		public int FpsLimitterSetting
		{
			get { return this.fpsLimitterSetting; }
			set { this.fpsLimitterSetting = value; }
		}

		/// <summary>
		/// Viewerからタイムラプスのガベージコレクションを発動させるトリガーを有効にするかどうか。
		/// </summary>
		public bool IsEnableGCFromViewer
		{
			get { return this.isEnableGCFromViewer; }
			set { this.isEnableGCFromViewer = value; }
		}
		#endregion

		#region XML読み込みのためのメソッド

		/// <summary>
		/// インスタンスを取得します。
		/// </summary>
		/// <param name="element">対象となる XElement。</param>
		/// <returns>インスタンス。</returns>
		public static SequentialAcquisitionParameter GetInstance(XElement element)
		{
			SequentialAcquisitionParameter result = new SequentialAcquisitionParameter();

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

			root.SetAttributeValue(ns + nameof(this.IsShowingFPSSettingEnabled), this.IsShowingFPSSettingEnabled);
			root.SetAttributeValue(ns + nameof(this.IsFPSLimitterEnabled), this.IsFPSLimitterEnabled);
			root.SetAttributeValue(ns + nameof(this.FpsLimitterSetting), this.FpsLimitterSetting);
			root.SetAttributeValue(ns + nameof(this.IsEnableGCFromViewer), this.IsEnableGCFromViewer);
			root.SetAttributeValue(ns + nameof(this.FastTimeGCMode), this.FastTimeGCMode);

			return root;
		}

		/// <summary>
		/// XElement から各プロパティを設定します。
		/// </summary>
		/// <param name="element">XML エレメント情報。</param>
		/// <param name="ns">XML 名前空間。</param>
		private void SetValuesFromXElement(XElement element, XNamespace ns)
		{
			// The first three attributes are required. FastTimeGCMode and IsEnableGCFromViewer are
			// optional, so older files keep the field defaults (Default and false).
			this.IsShowingFPSSettingEnabled = (bool)element.Attribute(ns + nameof(this.IsShowingFPSSettingEnabled));
			this.IsFPSLimitterEnabled = (bool)element.Attribute(ns + nameof(this.IsFPSLimitterEnabled));
			this.FpsLimitterSetting = (int)element.Attribute(ns + nameof(this.FpsLimitterSetting));
			XAttribute fastTimeGCMode = element.Attribute(ns + nameof(this.FastTimeGCMode));
			if (fastTimeGCMode != null)
			{
				// The value is written through the enum's ToString, so Enum.Parse reads back the
				// name; an unknown name throws.
				this.FastTimeGCMode = (FastTimeGCMode)Enum.Parse(typeof(FastTimeGCMode), (string)fastTimeGCMode);
			}
			XAttribute enableGCFromViewerAttr = element.Attribute(ns + nameof(this.IsEnableGCFromViewer));
			if (enableGCFromViewerAttr != null)
			{
				this.IsEnableGCFromViewer = (bool)enableGCFromViewerAttr;
			}
		}

		#endregion

		#region デフォルト値を生成しインスタンスを生成

		/// <summary>
		/// インスタンスを生成し、インスタンスが持つ各プロパティにデフォルト値を設定して返します。
		/// </summary>
		/// <returns>インスタンス。</returns>
		public static SequentialAcquisitionParameter GenDefault()
		{
			// By default FPS is capped at 15 and the setting control is hidden.
			SequentialAcquisitionParameter result = new SequentialAcquisitionParameter()
			{
				IsFPSLimitterEnabled = true,
				FpsLimitterSetting = 15,
				IsShowingFPSSettingEnabled = false,
				IsEnableGCFromViewer = false,
				FastTimeGCMode = FastTimeGCMode.Default
			};

			return result;
		}
		#endregion
	}
}
