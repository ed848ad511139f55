/*
 * Holds frame-rate limiting, garbage-collection options, and fast time-lapse load limits and wait
 * times, and converts them to and from one XML element in ICMSchemaUtil.NS. Scalar settings are
 * attributes of that element. The limit table is a LimitParameterList child holding one
 * SequentialAcquisitionLimitParameter element per row, and the wait times are a WaitParameter
 * child. The two helper classes take the namespace from their caller, so all three share one
 * namespace. Callers find the row for a given channel count and binning with GetLimitParameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Util;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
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

		/// <summary>
		/// 高速タイムラプスの負荷の上限の表(一度に撮るチャンネル数とビニングごと)。無ければ制限しない。
		/// </summary>
		public List<SequentialAcquisitionLimitParameter> LimitParameterList { get; set; } = new List<SequentialAcquisitionLimitParameter>();

		/// <summary>
		/// 高速タイムラプスの時点の間に待つ時間
		/// </summary>
		public SequentialAcquisitionWaitParameter WaitParameter { get; set; } = new SequentialAcquisitionWaitParameter();

		/// <summary>
		/// 一度に撮るチャンネル数とビニングの上限(無ければ null)
		/// </summary>
		public SequentialAcquisitionLimitParameter GetLimitParameter(int acquisitionCount, int binning)
		{
			// Returns the first row whose AcquisitionCount and Binning both match exactly, or null
			// if no row matches. With rows (2,1) and (2,2), GetLimitParameter(2,2) returns the
			// second row and (3,1) returns null. If two rows share a pair, the earlier one in the
			// list wins.
			return LimitParameterList.FirstOrDefault(limit => limit.AcquisitionCount == acquisitionCount && limit.Binning == binning);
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
			// The enum is written by its member name, which is what the Enum.Parse in
			// SetValuesFromXElement expects to read back.
			root.SetAttributeValue(ns + nameof(this.FastTimeGCMode), this.FastTimeGCMode);
			// The wrapper element is always written, even for an empty list, and reading an empty
			// wrapper yields an empty list. WaitParameter must be non-null, because the next line
			// dereferences it.
			root.Add(new XElement(ns + nameof(this.LimitParameterList), this.LimitParameterList.Select(limit => limit.GetElement(ns))));
			root.Add(this.WaitParameter.GetElement(ns));

			return root;
		}

		/// <summary>
		/// XElement から各プロパティを設定します。
		/// </summary>
		/// <param name="element">XML エレメント情報。</param>
		/// <param name="ns">XML 名前空間。</param>
		private void SetValuesFromXElement(XElement element, XNamespace ns)
		{
			// These three attributes are required; the bool and int conversions throw when one is
			// missing.
			this.IsShowingFPSSettingEnabled = (bool)element.Attribute(ns + nameof(this.IsShowingFPSSettingEnabled));
			this.IsFPSLimitterEnabled = (bool)element.Attribute(ns + nameof(this.IsFPSLimitterEnabled));
			this.FpsLimitterSetting = (int)element.Attribute(ns + nameof(this.FpsLimitterSetting));
			XAttribute fastTimeGCMode = element.Attribute(ns + nameof(this.FastTimeGCMode));
			if (fastTimeGCMode != null)
			{
				// Parses the attribute text as a FastTimeGCMode member name. If the attribute is
				// absent, the field keeps its initializer, FastTimeGCMode.Default.
				this.FastTimeGCMode = (FastTimeGCMode)Enum.Parse(typeof(FastTimeGCMode), (string)fastTimeGCMode);
			}
			XAttribute enableGCFromViewerAttr = element.Attribute(ns + nameof(this.IsEnableGCFromViewer));
			if (enableGCFromViewerAttr != null)
			{
				// If the attribute is absent, the flag stays at false.
				this.IsEnableGCFromViewer = (bool)enableGCFromViewerAttr;
			}
			// Both are optional: older files have no limit (empty list) and no wait.
			XElement limits = element.Element(ns + nameof(this.LimitParameterList));
			if (limits != null)
			{
				// Only child elements named SequentialAcquisitionLimitParameter become rows, in
				// document order. The resulting list replaces the empty one from the property
				// initializer.
				this.LimitParameterList = limits.Elements(ns + SequentialAcquisitionLimitParameter.Element_Name).Select(e => SequentialAcquisitionLimitParameter.GetInstance(e, ns)).ToList();
			}
			XElement wait = element.Element(ns + SequentialAcquisitionWaitParameter.Element_Name);
			if (wait != null)
			{
				// When the element is absent, WaitParameter stays the new instance from its
				// initializer, whose two decimals are 0.
				this.WaitParameter = SequentialAcquisitionWaitParameter.GetInstance(wait, ns);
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
			// Turns the limiter on with a frame-rate limit of 15. LimitParameterList and
			// WaitParameter come from their property initializers: an empty table and zero waits.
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

	/// <summary>
	/// 高速タイムラプスの負荷の上限の 1 行: この条件(一度に撮るチャンネル数、ビニング)で撮れる FPS と
	/// 総時間、スティッチの切り取りが負荷を下げる割合
	/// </summary>
	[Serializable]
	public class SequentialAcquisitionLimitParameter
	{
		/// <summary>
		/// Local name of a row element; the parent reads only children with this name inside
		/// LimitParameterList.
		/// </summary>
		public const string Element_Name = "SequentialAcquisitionLimitParameter";

		/// <summary>
		/// Together with Binning, this forms the key that GetLimitParameter matches on.
		/// </summary>
		public int AcquisitionCount { get; set; }
		public int Binning { get; set; }
		public decimal FPS { get; set; }
		/// <summary>総時間(秒)</summary>
		public decimal TotalPeriod { get; set; }
		public double TrimmingRatio { get; set; }

		/// <summary>
		/// All five attributes are required; each numeric conversion throws when its attribute is
		/// missing.
		/// </summary>
		public static SequentialAcquisitionLimitParameter GetInstance(XElement element, XNamespace ns)
		{
			return new SequentialAcquisitionLimitParameter
			{
				AcquisitionCount = (int)element.Attribute(ns + nameof(AcquisitionCount)),
				Binning = (int)element.Attribute(ns + nameof(Binning)),
				FPS = (decimal)element.Attribute(ns + nameof(FPS)),
				TotalPeriod = (decimal)element.Attribute(ns + nameof(TotalPeriod)),
				TrimmingRatio = (double)element.Attribute(ns + nameof(TrimmingRatio)),
			};
		}

		public XElement GetElement(XNamespace ns)
		{
			// Writes each value as an attribute. Decimal and double values are formatted by
			// XmlConvert independently of culture, so the casts in GetInstance read them back.
			return new XElement(ns + Element_Name,
				new XAttribute(ns + nameof(AcquisitionCount), AcquisitionCount),
				new XAttribute(ns + nameof(Binning), Binning),
				new XAttribute(ns + nameof(FPS), FPS),
				new XAttribute(ns + nameof(TotalPeriod), TotalPeriod),
				new XAttribute(ns + nameof(TrimmingRatio), TrimmingRatio));
		}
	}

	/// <summary>
	/// 高速タイムラプスの時点の間に待つ時間(秒): 1 時点にかかった時間が WaitTimeBelowThreshold 秒を
	/// 超えれば WaitTimeOrAboveThreshold 秒、そうでなければ WaitTimeBelowThreshold 秒待つ(0 なら待たない)
	/// </summary>
	[Serializable]
	public class SequentialAcquisitionWaitParameter
	{
		/// <summary>
		/// Local name of the wait element; the parent writes it as a direct child and looks it up
		/// by this name.
		/// </summary>
		public const string Element_Name = "WaitParameter";

		public decimal WaitTimeBelowThreshold { get; set; }
		public decimal WaitTimeOrAboveThreshold { get; set; }

		/// <summary>
		/// Once the element exists, both attributes are required; a missing one makes the decimal
		/// conversion throw.
		/// </summary>
		public static SequentialAcquisitionWaitParameter GetInstance(XElement element, XNamespace ns)
		{
			return new SequentialAcquisitionWaitParameter
			{
				WaitTimeBelowThreshold = (decimal)element.Attribute(ns + nameof(WaitTimeBelowThreshold)),
				WaitTimeOrAboveThreshold = (decimal)element.Attribute(ns + nameof(WaitTimeOrAboveThreshold)),
			};
		}

		public XElement GetElement(XNamespace ns)
		{
			return new XElement(ns + Element_Name,
				new XAttribute(ns + nameof(WaitTimeBelowThreshold), WaitTimeBelowThreshold),
				new XAttribute(ns + nameof(WaitTimeOrAboveThreshold), WaitTimeOrAboveThreshold));
		}
	}
}
