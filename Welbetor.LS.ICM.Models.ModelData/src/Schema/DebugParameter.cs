/*
 * Holds three on/off debug switches and converts them to and from one XML element in
 * ICMSchemaUtil.NS, with one boolean attribute per switch. GetInstance builds an instance from
 * such an element through SetValuesFromXElement. GetElement writes the reverse. GenDefault gives
 * the all-false starting values.
 */
using System;
using Welbetor.LS.ICM.Util;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
	[Serializable]
	public class DebugParameter
	{
		/// <summary>
		/// Local name of the element that GetElement creates; a parent that reads this object has
		/// to look it up by the same name in ICMSchemaUtil.NS.
		/// </summary>
		public const string Element_Name = "DebugParameter";

		/// <summary>
		/// デバッグメニュー表示
		/// </summary>
		private bool hasDebugMenuShow;
		/// <summary>
		/// シミュレーター利用
		/// </summary>
		private bool useDummyCamera;
		/// <summary>
		/// ダミーのシリアルデバイス利用
		/// </summary>
		private bool useDummySerialDevices;

		/// <summary>
		/// デバッグメニュー表示。
		/// </summary>
		public bool HasDebugMenuShow
		{
			get { return this.hasDebugMenuShow; }
			set { this.hasDebugMenuShow = value; }
		}

		/// <summary>
		/// シミュレーター利用。
		/// </summary>
		public bool UseDummyCamera
		{
			get { return this.useDummyCamera; }
			set { this.useDummyCamera = value; }
		}

		/// <summary>
		/// ダミーのシリアルデバイス利用。
		/// </summary>
		public bool UseDummySerialDevices
		{
			get { return this.useDummySerialDevices; }
			set { this.useDummySerialDevices = value; }
		}

		#region XML読み込みのためのメソッド

		/// <summary>
		/// インスタンスを取得します。
		/// </summary>
		/// <param name="element">対象となる XElement。</param>
		/// <returns>インスタンス。</returns>
		public static DebugParameter GetInstance(XElement element)
		{
			DebugParameter result = new DebugParameter();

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

			// Each attribute is named after its property through nameof, so renaming a property
			// also renames the XML attribute, and files written with the old name would no longer
			// match.
			root.SetAttributeValue(ns + nameof(this.HasDebugMenuShow), this.HasDebugMenuShow);
			root.SetAttributeValue(ns + nameof(this.UseDummyCamera), this.UseDummyCamera);
			root.SetAttributeValue(ns + nameof(this.UseDummySerialDevices), this.UseDummySerialDevices);

			return root;
		}

		/// <summary>
		/// XElement から各プロパティを設定します。
		/// </summary>
		/// <param name="element">XML エレメント情報。</param>
		/// <param name="ns">XML 名前空間。</param>
		private void SetValuesFromXElement(XElement element, XNamespace ns)
		{
			// All three attributes are required: the explicit bool conversion of XAttribute throws
			// when the attribute is missing, so GetInstance fails on an element that lacks any of
			// them.
			this.HasDebugMenuShow = (bool)element.Attribute(ns + nameof(this.HasDebugMenuShow));
			this.UseDummyCamera = (bool)element.Attribute(ns + nameof(this.UseDummyCamera));
			this.UseDummySerialDevices = (bool)element.Attribute(ns + nameof(this.UseDummySerialDevices));
		}
		#endregion
		#region デフォルト値を生成しインスタンスを生成

		/// <summary>
		/// インスタンスを生成し、インスタンスが持つ各プロパティにデフォルト値を設定して返します。
		/// </summary>
		/// <returns>インスタンス。</returns>
		public static DebugParameter GenDefault()
		{
			// Every flag is false, which is the same as a new instance's field defaults, so this
			// result equals new DebugParameter().
			DebugParameter result = new DebugParameter()
			{
				HasDebugMenuShow = false,
				UseDummyCamera = false,
				UseDummySerialDevices = false,
			};

			return result;
		}
		#endregion
	}
}
