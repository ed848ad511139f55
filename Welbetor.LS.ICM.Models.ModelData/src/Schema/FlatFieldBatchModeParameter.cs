/*
 * Holds a low and a high magnification plus two flags, and converts them to and from one XML
 * element in the ICMSchemaUtil namespace. GetInstance builds a plain instance and fills it from
 * the element, and GetElement writes the same four attributes back. GenDefault returns the same
 * values as the field initializers: 4, 60, true and false.
 */
using System.Xml.Linq;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
  /// <summary>
  /// フォーカスマップ収集のためのパラメータです。
  /// </summary>
  [System.Serializable]
  public class FlatFieldBatchModeParameter
  {
    /// <summary>要素名</summary>
    public const string Element_Name = "FlatFieldBatchModeParameter";

    /// <summary>低倍</summary>
    private int lowMagnification = 4;

    /// <summary>低倍(対物倍率)</summary>
    public int LowMagnification
    {
      get { return this.lowMagnification; }
      set { this.lowMagnification = value; }
    }

    /// <summary>高倍</summary>
    private int highMagnification = 60;

    /// <summary>高倍(対物倍率)</summary>
    public int HighMagnification
    {
      get { return this.highMagnification; }
      set { this.highMagnification = value; }
    }

    /// <summary>ローマグ時にフォーカスマップを実行しないフラグ</summary>
    private bool isAFDisabledAtLowMagnification = true;

    /// <summary>ローマグ時にフォーカスマップを実行しないフラグ</summary>
    public bool IsAFDisabledAtLowMagnification
    {
      get { return this.isAFDisabledAtLowMagnification; }
      set { this.isAFDisabledAtLowMagnification = value; }
    }

    /// <summary>ベースエミッションの校正用光量調整を実施するかどうか</summary>
    private bool doCalibrationLightSourcePower = false;

    /// <summary>ベースエミッションの校正用光量調整を実施するかどうか</summary>
    public bool DoCalibrationLightSourcePower
    {
      get { return this.doCalibrationLightSourcePower; }
      set { this.doCalibrationLightSourcePower = value; }
    }

    #region 入出力チック

    /// <summary>xmlの要素からインスタンスを生成します。</summary>
    /// <param name="element">元になる要素</param>
    /// <returns>生成されたインスタンス</returns>
    public static FlatFieldBatchModeParameter GetInstance(XElement element)
    {
      // GetInstance always constructs this base type. The virtual GetElement and
      // SetValuesFromXElement let a derived type add its own attributes, but only when a derived
      // instance is the one being filled or written.
      FlatFieldBatchModeParameter instance = new FlatFieldBatchModeParameter();
      instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
      return instance;
    }

    /// <summary>xmlの要素に変換します。</summary>
    /// <returns>変換された要素</returns>
    public virtual XElement GetElement()
    {
      XNamespace ns = ICMSchemaUtil.NS;
      XElement result = new XElement(ns + Element_Name);

      // Attribute names must match the ones read by SetValuesFromXElement exactly; renaming one
      // side alone stops saved elements from being read.
      result.SetAttributeValue(ns + "LowMagnification", this.LowMagnification);
      result.SetAttributeValue(ns + "HighMagnification", this.HighMagnification);
      result.SetAttributeValue(ns + "IsAFDisabledAtLowMagnification", this.IsAFDisabledAtLowMagnification);
      result.SetAttributeValue(ns + "DoCalibrationLightSourcePower", this.DoCalibrationLightSourcePower);

      return result;
    }

    /// <summary>xmlの要素から値を設定します。</summary>
    /// <param name="element">元になる要素</param>
    /// <param name="ns">要素の名前空間</param>
    protected virtual void SetValuesFromXElement(XElement element, XNamespace ns)
    {
      // All four attributes are required: casting a missing XAttribute to int or bool throws
      // ArgumentNullException, so an incomplete element fails rather than falling back to
      // defaults.
      this.LowMagnification = (int)element.Attribute(ns + "LowMagnification");
      this.HighMagnification = (int)element.Attribute(ns + "HighMagnification");
      this.IsAFDisabledAtLowMagnification = (bool)element.Attribute(ns + "IsAFDisabledAtLowMagnification");
      this.DoCalibrationLightSourcePower = (bool)element.Attribute(ns + "DoCalibrationLightSourcePower");
    }
    #endregion

    #region テンプレートファイル操作

    /// <summary>テンプレートファイルを生成します。</summary>
    /// <returns>生成したインスタンス</returns>
    public static FlatFieldBatchModeParameter GenDefault()
    {
      // These are the same values as the field initializers, so GenDefault and a bare constructor
      // give equal settings.
      FlatFieldBatchModeParameter instance = new FlatFieldBatchModeParameter()
      {
        LowMagnification = 4,
        HighMagnification = 60,
        IsAFDisabledAtLowMagnification = true,
        DoCalibrationLightSourcePower = false
      };
      return instance;
    }
    #endregion
  }
}
