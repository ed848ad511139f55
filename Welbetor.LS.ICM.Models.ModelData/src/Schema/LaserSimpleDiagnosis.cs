/*
 * Describes one laser's simple-diagnosis entry: an index, a name and caption, a target output for
 * two modes, and a low and a high threshold. It converts to and from one XML element in the
 * RSSSchemaUtil namespace, which differs from the ICMSchemaUtil namespace used by the affine and
 * environment settings. Clone copies it for use by LaserSimpleDiagnosisList.Clone.
 */
using System;
using System.Xml.Linq;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
  /// <summary>
  /// レーザーの簡易診断です。
  /// </summary>
  [System.Serializable]
  public class LaserSimpleDiagnosis : ICloneable
  {
    /// <summary>要素名</summary>
    public const string Element_Name = "LaserSimpleDiagnosis";

    /// <summary>普通のデフォルトコンストラクター</summary>
    public LaserSimpleDiagnosis()
    {
    }

    #region プロパティ
    /// <summary>番号</summary>
    private int number;

    /// <summary>番号</summary>
    public int Number
    {
      get { return this.number; }
      set { this.number = value; }
    }


    /// <summary>名称</summary>
    private string name;

    /// <summary>名称</summary>
    public string Name
    {
      get { return this.name; }
      set { this.name = value; }
    }

    /// <summary>表示名称</summary>
    private string caption;

    /// <summary>表示名称</summary>
    public string Caption
    {
      get { return this.caption; }
      set { this.caption = value; }
    }


    /// <summary>エンハンスドモード時の目標値(mw)</summary>
    private double enhancedPower;

    /// <summary>エンハンスドモード時の目標値(mw)</summary>
    public double EnhancedPower
    {
      get { return this.enhancedPower; }
      set { this.enhancedPower = value; }
    }

    /// <summary>エンハンスドでないモード時の目標値(mw)</summary>
    private double power;

    /// <summary>エンハンスドでないモード時の目標値(mw)</summary>
    public double Power
    {
      get { return this.power; }
      set { this.power = value; }
    }

    /// <summary>STD最小値(mW)</summary>
    private double thresholdLow;

    /// <summary>STD最小値(mW)</summary>
    public double ThresholdLow
    {
      get { return this.thresholdLow; }
      set { this.thresholdLow = value; }
    }

    /// <summary>STD最大値(mW)</summary>
    private double thresholdHigh;

    /// <summary>STD最大値(mW)</summary>
    public double ThresholdHigh
    {
      get { return this.thresholdHigh; }
      set { this.thresholdHigh = value; }
    }
    #endregion

    #region 入出力操作

    /// <summary>xmlの要素からインスタンスを生成します。</summary>
    /// <param name="element">xml要素</param>
    /// <returns>生成されたインスタンス。</returns>
    public static LaserSimpleDiagnosis GetInstance(XElement element)
    {
      LaserSimpleDiagnosis instance = new LaserSimpleDiagnosis();
      // Reading uses RSSSchemaUtil.NS to match GetElement. Attribute names are namespace-qualified
      // as well, so attributes without that namespace would not be found.
      instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);
      return instance;
    }

    /// <summary>xmlの要素に変換します。</summary>
    /// <returns>変換された要素</returns>
    public XElement GetElement()
    {
      XNamespace ns = RSSSchemaUtil.NS;
      XElement result = new XElement(ns + Element_Name);

      result.SetAttributeValue(ns + "Number", this.Number);
      // A null Name or Caption is omitted, because SetAttributeValue removes the attribute for a
      // null value; it reads back as null.
      result.SetAttributeValue(ns + "Name", this.Name);
      result.SetAttributeValue(ns + "Caption", this.Caption);
      result.SetAttributeValue(ns + "EnhancedPower", this.EnhancedPower);
      result.SetAttributeValue(ns + "Power", this.Power);
      result.SetAttributeValue(ns + "ThresholdLow", this.ThresholdLow);
      result.SetAttributeValue(ns + "ThresholdHigh", this.ThresholdHigh);

      return result;
    }

    /// <summary>xmlの要素から値を設定します。</summary>
    /// <param name="element">元になる要素</param>
    /// <param name="ns">要素の名前空間</param>
    private void SetValuesFromXElement(XElement element, XNamespace ns)
    {
      // Number and the four power values are required: an explicit cast of a missing attribute to
      // int or double throws ArgumentNullException. Name and Caption are optional and become null.
      this.Number = (int)element.Attribute(ns + "Number");
      this.Name = (string)element.Attribute(ns + "Name");
      this.Caption = (string)element.Attribute(ns + "Caption");
      this.EnhancedPower = (double)element.Attribute(ns + "EnhancedPower");
      this.Power = (double)element.Attribute(ns + "Power");
      this.ThresholdLow = (double)element.Attribute(ns + "ThresholdLow");
      this.ThresholdHigh = (double)element.Attribute(ns + "ThresholdHigh");
    }
    #endregion

    #region ICloneable メンバー

    /// <summary>
    /// このインスタンスのコピーである新しいオブジェクトを作成します。
    /// メンバーに参照型が含まれる場合、このメソッドは浅いコピーを生成します。
    /// </summary>
    /// <returns>
    /// このインスタンスのコピー。
    /// </returns>
    public object Clone()
    {
      // MemberwiseClone gives an independent copy here, because every field is an int, a double or
      // an immutable string, so the copy shares nothing mutable.
      return this.MemberwiseClone() as LaserSimpleDiagnosis;
    }

    #endregion
  }
}
