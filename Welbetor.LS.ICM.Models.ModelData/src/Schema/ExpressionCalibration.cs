/*
 * Holds a calibration as a flag and two expression strings, one for the control input and one for
 * the estimate. It converts them to and from an XML element whose name the caller chooses, so the
 * same type serializes under different names such as CO2GasMixerCalibration and
 * PeltierControllerCalibration.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
  /// <summary>
  /// 式を使用した校正情報
  /// </summary>
  [System.Serializable]
  public class ExpressionCalibration
  {
    public static readonly string DefaultExpression = "(x) => x";

    /// <summary>
    /// 式を使用するか否か
    /// </summary>
    public Boolean UseExpression { get; set; }

    /// <summary>
    /// ベンディングの命令入力の式
    /// </summary>
    public string ControlExpression {get;set;} = DefaultExpression;

    /// <summary>
    /// ベンディングの推定値の式
    /// </summary>
    public string EstimateExpression { get; set; } = DefaultExpression;

    /// <summary>
    /// xml要素からインスタンスを生成する
    /// </summary>
    /// <param name="element"></param>
    /// <returns></returns>
    public static ExpressionCalibration GetInstance(XElement element)
    {
      ExpressionCalibration instance = new ExpressionCalibration();
      instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
      return instance;
    }

    /// <summary>
    /// xmlの要素に変換する
    /// </summary>
    /// <returns></returns>
    public XElement GetElement(String elementName)
    {
      XNamespace ns = ICMSchemaUtil.NS;
      XElement result = new XElement(ns + elementName);
      result.SetAttributeValue(ns + "UseExpression", this.UseExpression);
      result.SetAttributeValue(ns + "ControlExpression", this.ControlExpression);
      result.SetAttributeValue(ns + "EstimateExpression", this.EstimateExpression);
      return result;
    }

    /// <summary>
    /// xmlの要素から値を設定します。
    /// </summary>
    /// <param name="element">元になる要素</param>
    /// <param name="ns">要素の名前空間</param>
    private void SetValuesFromXElement(XElement element, XNamespace ns)
    {
      // UseExpression is required, and a missing attribute throws. The expression casts yield null
      // for missing attributes, replacing the identity default "(x) => x". GetElement omits null
      // attributes, so a null expression stays null across a round trip.
      this.UseExpression = (Boolean)element.Attribute(ns + "UseExpression");
      this.ControlExpression = (String)element.Attribute(ns + "ControlExpression");
      this.EstimateExpression = (String)element.Attribute(ns + "EstimateExpression");
    }
  }
}
