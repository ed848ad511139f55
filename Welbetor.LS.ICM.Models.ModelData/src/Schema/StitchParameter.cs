/*
 * Holds tiling and stitching settings, reports whether stitching and saving the stitched image are
 * currently allowed, and round-trips four settings through one XML element of attributes in
 * ICMSchemaUtil.NS. The flat-field correction mode lives in a static field. It is therefore shared
 * by every instance, is never written to or read from XML, and is left out of equality and
 * hashing. While that mode is Calibration, CanStitchImage and CanSaveTrimedImage are false
 * regardless of the stored flags.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Util;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
	[Serializable]
	public class StitchParameter : ICloneable, IEquatable<StitchParameter>
	{
		public StitchParameter()
		{
		}

		public const string Element_Name = "StitchParameter";

		#region メンバ変数

		/// <summary>
		/// Stitchするか？
		/// </summary>
		private bool isStitchEnabled;

		/// <summary>
		/// Stitch画像を保存するか？
		/// </summary>
		private bool isWritingStitchedImageEnabled;

		/// <summary>
		/// 横方向のStep Count
		/// </summary>
		private decimal naX;

		/// <summary>
		/// 縦方向のStep Count
		/// </summary>
		private decimal naY;
		/// <summary>
		/// Static: assigning FlatFieldCorrectionMode on any instance changes it for every instance
		/// at once.
		/// </summary>
		private static EFlatFieldCorrection flatFieldCorrectionMode;
		#endregion

		#region プロパティ

		/// <summary>
		/// Stitchするか？
		/// </summary>
		public bool IsStitchEnabled
		{
			get { return this.isStitchEnabled; }
			set { this.isStitchEnabled = value; }
		}

		/// <summary>
		/// Stitch画像を保存するか？
		/// </summary>
		public bool IsWritingStitchedImageEnabled
		{
			get { return this.isWritingStitchedImageEnabled; }
			set { this.isWritingStitchedImageEnabled = value; }
		}

		/// <summary>
		/// 横方向のStep Count
		/// </summary>
		public decimal NaX
		{
			get { return this.naX; }
			set { this.naX = value; }
		}

		/// <summary>
		/// 縦方向のStep Count
		/// </summary>
		public decimal NaY
		{
			get { return this.naY; }
			set { this.naY = value; }
		}

		public EFlatFieldCorrection FlatFieldCorrectionMode
		{
			get { return flatFieldCorrectionMode; }
			set { flatFieldCorrectionMode = value; }
		}

		/// <summary>
		/// 校正(フラットフィールド、アフィン)の実行中か: 校正の間だけ補正のモードが Calibration になる
		/// </summary>
		public bool IsRunCalibration
		{
			get { return this.FlatFieldCorrectionMode == EFlatFieldCorrection.Calibration; }
		}

		public bool CanStitchImage
		{
			get
			{
				// For example, with IsStitchEnabled true, the result is true in every mode except
				// Calibration, where it becomes false.
				return this.IsStitchEnabled
					&& !(this.FlatFieldCorrectionMode == EFlatFieldCorrection.Calibration);
			}
		}

		public bool CanSaveTrimedImage
		{
			get
			{
				// Requires both flags to be true and a mode other than Calibration. GenDefault
				// sets IsWritingStitchedImageEnabled to false, so a default instance never allows
				// saving.
				return this.IsStitchEnabled
					&& this.IsWritingStitchedImageEnabled
					&& !(this.FlatFieldCorrectionMode == EFlatFieldCorrection.Calibration);
			}
		}

		#endregion
		/// <summary>
		/// インスタンスを取得します。
		/// </summary>
		/// <param name="element">対象となる XElement。</param>
		/// <returns>インスタンス。</returns>
		public static StitchParameter GetInstance(XElement element)
		{
			StitchParameter result = new StitchParameter();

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

			root.SetAttributeValue(ns + nameof(this.IsStitchEnabled), this.IsStitchEnabled);
			root.SetAttributeValue(ns + nameof(this.IsWritingStitchedImageEnabled), this.IsWritingStitchedImageEnabled);
			root.SetAttributeValue(ns + nameof(this.NaX), this.NaX);
			root.SetAttributeValue(ns + nameof(this.NaY), this.NaY);

			return root;
		}

		/// <summary>
		/// XElement から各プロパティを設定します。
		/// </summary>
		/// <param name="element">XML エレメント情報。</param>
		/// <param name="ns">XML 名前空間。</param>
		private void SetValuesFromXElement(XElement element, XNamespace ns)
		{
			this.IsStitchEnabled = (bool)element.Attribute(ns + nameof(this.IsStitchEnabled));
			this.IsWritingStitchedImageEnabled = (bool)element.Attribute(ns + nameof(this.IsWritingStitchedImageEnabled));
			// All four attributes are required; the decimal and bool conversions throw when one is
			// missing.
			this.NaX = (decimal)element.Attribute(ns + nameof(this.NaX));
			this.NaY = (decimal)element.Attribute(ns + nameof(this.NaY));
		}

		/// <summary>
		/// インスタンスを生成し、インスタンスが持つ各プロパティにデフォルト値を設定して返します。
		/// </summary>
		/// <returns>インスタンス。</returns>
		public static StitchParameter GenDefault()
		{
			// Both step counts default to 99, with stitching on and stitched-image writing off.
			StitchParameter result = new StitchParameter()
			{
				NaX = 99,
				NaY = 99,
				IsStitchEnabled = true,
				IsWritingStitchedImageEnabled = false,
			};

			return result;
		}

		public object Clone()
		{
			// A shallow copy is complete because the instance fields are value types. The static
			// correction mode is not per instance, so the clone sees the same value as the
			// original.
			return this.MemberwiseClone();
		}

		public override int GetHashCode()
		{
			// XORs the hashes of the four fields that Equals compares, so equal instances always
			// hash alike. Different instances can collide: with NaX equal to NaY, their two hashes
			// cancel to 0.
			return this.IsStitchEnabled.GetHashCode()
					^ this.NaX.GetHashCode()
					^ this.NaY.GetHashCode()
					^ this.IsWritingStitchedImageEnabled.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// An argument that is not a StitchParameter becomes null through as, and the typed
			// Equals then returns false.
			return this.Equals(obj as StitchParameter);
		}

		public bool Equals(StitchParameter other)
		{
			return other != null
					&& this.IsStitchEnabled == other.IsStitchEnabled
					&& this.NaX == other.NaX
					&& this.NaY == other.NaY
					&& this.IsWritingStitchedImageEnabled == other.IsWritingStitchedImageEnabled;
		}
	}
}
