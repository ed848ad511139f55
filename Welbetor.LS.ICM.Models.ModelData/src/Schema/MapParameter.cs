/*
 * Holds map view sizing settings and round-trips them through one XML element of attributes in
 * ICMSchemaUtil.NS. The two sizes are required on read. MapMargin and UseOffsetToMapRestricted are
 * optional: an absent margin leaves it null, and an absent offset flag falls back to true.
 * GenDefault supplies the two sizes, and Clone gives an independent copy.
 */
using System;
using Welbetor.LS.ICM.Util;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
	[Serializable]
	public class MapParameter : ICloneable
	{
		public const string Element_Name = "MapParameter";

		/// <summary>
		/// Mapスペースが大きすぎる場合に、小さく表示する際のMapのサイズはXX・μm。
		/// </summary>
		private int mapViewUISize;

		/// <summary>
		/// MapのRestricterが小さすぎる時のMapのサイズ
		/// </summary>
		private int mapViewUIMinShowSize;

		/// <summary>
		/// MapのRestricterの最小値MapをもとにMapのマージンを計算する
		/// </summary>
		private Nullable<double> mapMargin;

		/// <summary>
		/// Starts true, so both an instance whose XML lacks this attribute and one made by
		/// GenDefault, which does not set it, use the offset.
		/// </summary>
		private bool useOffsetToMapRestricted = true;
		/// <summary>
		/// Mapスペースが大きすぎる場合に、小さく表示する際のMapのサイズはXX・μm。
		/// </summary>
		public int MapViewUISize
		{
			get { return this.mapViewUISize; }
			set { this.mapViewUISize = value; }
		}

		/// <summary>
		/// MapのRestricterが小さすぎる時のMapのサイズ。
		/// </summary>
		public int MapViewUIMinShowSize
		{
			get { return this.mapViewUIMinShowSize; }
			set { this.mapViewUIMinShowSize = value; }
		}

		/// <summary>
		/// MapのRestricterの最小値MapをもとにMapのマージンを計算する
		/// </summary>
		public Nullable<double> MapMargin
		{
			get { return this.mapMargin; }
			set { this.mapMargin = value; }
		}

		public bool UseOffsetToMapRestricted
		{
			get { return this.useOffsetToMapRestricted; }
			set { this.useOffsetToMapRestricted = value; }
		}

		/// <summary>
		/// インスタンスを取得します。
		/// </summary>
		/// <param name="element">対象となる XElement。</param>
		/// <returns>インスタンス。</returns>
		public static MapParameter GetInstance(XElement element)
		{
			MapParameter result = new MapParameter();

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

			root.SetAttributeValue(ns + nameof(this.MapViewUISize), this.MapViewUISize);
			root.SetAttributeValue(ns + nameof(this.MapViewUIMinShowSize), this.MapViewUIMinShowSize);
			// A null margin writes no attribute at all. SetValuesFromXElement reads that back as
			// null, so null survives a round trip.
			if (this.MapMargin.HasValue)
			{
				root.SetAttributeValue(ns + nameof(this.MapMargin), this.MapMargin.Value);
			}
			root.SetAttributeValue(ns + nameof(this.UseOffsetToMapRestricted), this.UseOffsetToMapRestricted);

			return root;
		}

		/// <summary>
		/// XElement から各プロパティを設定します。
		/// </summary>
		/// <param name="element">XML エレメント情報。</param>
		/// <param name="ns">XML 名前空間。</param>
		private void SetValuesFromXElement(XElement element, XNamespace ns)
		{
			this.MapViewUISize = (int)element.Attribute(ns + nameof(this.MapViewUISize));
			this.MapViewUIMinShowSize = (int)element.Attribute(ns + nameof(this.MapViewUIMinShowSize));

			XAttribute mapMarginElement = element.Attribute(ns + nameof(this.MapMargin));
			if (mapMarginElement != null)
			{
				this.MapMargin = (double)mapMarginElement;
			}

			XAttribute offsetAttr = element.Attribute(ns + nameof(this.UseOffsetToMapRestricted));
			// A missing attribute means true, matching the field initializer; a present attribute
			// must parse as an XML boolean ("true", "false", "1" or "0").
			this.UseOffsetToMapRestricted = offsetAttr != null ? (bool)offsetAttr : true;
		}

		/// <summary>
		/// インスタンスを生成し、インスタンスが持つ各プロパティにデフォルト値を設定して返します。
		/// </summary>
		/// <returns>インスタンス。</returns>
		public static MapParameter GenDefault()
		{
			// Only the two sizes are set (1600 and 400); MapMargin stays null and
			// UseOffsetToMapRestricted stays true.
			MapParameter result = new MapParameter()
			{
				MapViewUISize = 1600,
				MapViewUIMinShowSize = 400
			};

			return result;
		}

		public object Clone()
		{
			// A shallow copy is enough because every field is a value type or a nullable value
			// type, so the copy shares no state with the original.
			return this.MemberwiseClone();
		}
	}
}
