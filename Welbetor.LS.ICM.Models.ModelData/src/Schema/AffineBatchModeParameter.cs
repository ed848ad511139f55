/*
 * Reads and writes the affine batch parameters as an XML element. The inherited flat-field batch
 * fields go through the base class methods, and this class adds only its own element name and two
 * attributes for switching the algorithm at high magnification.
 */
using System.Xml.Linq;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
  /// <summary>
  /// フォーカスマップ付きアフィン変換計算のパラメータです。
  /// 項目はフラットフィールド補正のバッチモードと同じで、要素名だけが異なります。
  /// </summary>
  [System.Serializable]
  public class AffineBatchModeParameter : FlatFieldBatchModeParameter
  {
    /// <summary>要素名</summary>
    public new const string Element_Name = "AffineBatchModeParameter";

    /// <summary>高倍率(HighMagnification 以上)のレンズでは HighMagnificationAlgorithm で計算するか</summary>
    public bool IsChangeAlgorithmAtHighMagnification { get; set; }

    /// <summary>高倍率のレンズのアルゴリズム名(AffineAlgorithm の名前)</summary>
    public string HighMagnificationAlgorithm { get; set; } = nameof(AffineAlgorithm.RemoveOutlier);

    /// <summary>xmlの要素からインスタンスを生成します。</summary>
    /// <param name="element">元になる要素</param>
    /// <returns>生成されたインスタンス</returns>
    public static new AffineBatchModeParameter GetInstance(XElement element)
    {
      AffineBatchModeParameter instance = new AffineBatchModeParameter();
      // The base class fills every inherited field from the same element.
      instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
      // Both are optional: files without them keep the defaults.
      instance.IsChangeAlgorithmAtHighMagnification = (bool?)element.Attribute(ICMSchemaUtil.NS + "IsChangeAlgorithmAtHighMagnification") ?? false;
      // A missing attribute keeps the initializer's default, RemoveOutlier.
      instance.HighMagnificationAlgorithm = (string)element.Attribute(ICMSchemaUtil.NS + "HighMagnificationAlgorithm") ?? instance.HighMagnificationAlgorithm;
      return instance;
    }

    /// <summary>xmlの要素に変換します。</summary>
    /// <returns>変換された要素</returns>
    public override XElement GetElement()
    {
      // The base class builds the element with all inherited values.
      XElement result = base.GetElement();
      // Renaming keeps every attribute and child, so only the element name differs from the
      // flat-field form.
      result.Name = ICMSchemaUtil.NS + Element_Name;
      result.SetAttributeValue(ICMSchemaUtil.NS + "IsChangeAlgorithmAtHighMagnification", this.IsChangeAlgorithmAtHighMagnification);
      result.SetAttributeValue(ICMSchemaUtil.NS + "HighMagnificationAlgorithm", this.HighMagnificationAlgorithm);
      return result;
    }

    /// <summary>テンプレートを生成します。</summary>
    /// <returns>生成したインスタンス</returns>
    public static new AffineBatchModeParameter GenDefault()
    {
      // The switch stays false and the algorithm stays RemoveOutlier, as the property initializers
      // set them.
      return new AffineBatchModeParameter()
      {
        LowMagnification = 4,
        HighMagnification = 60,
        IsAFDisabledAtLowMagnification = true,
        DoCalibrationLightSourcePower = false
      };
    }
  }
}
