/*
 * A list of laser diagnosis entries that also carries an aperture type string, converted to and
 * from an XML element in the RSSSchemaUtil namespace. Each entry is written and read as a
 * LaserSimpleDiagnosis child element in list order. Clone copies entry by entry, so the copy can
 * be edited without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
  /// <summary>
  /// レーザーの簡易診断のリストです。
  /// </summary>
  [System.Serializable]
  public class LaserSimpleDiagnosisList : List<LaserSimpleDiagnosis>, ICloneable
  {
    /// <summary>要素名</summary>
    public const string Element_Name = "LaserSimpleDiagnosisList";

    /// <summary>普通のデフォルトコンストラクター</summary>
    public LaserSimpleDiagnosisList()
      : base()
    {
    }

    #region プロパティ
    /// <summary>ファイバーの口径の種類</summary>
    private string apertureType;

    /// <summary>ファイバーの口径の種類</summary>
    public string ApertureType
    {
      get { return this.apertureType; }
      set { this.apertureType = value; }
    }
    #endregion

    #region 入出力操作
    /// <summary>xmlの要素からインスタンスを生成します。</summary>
    /// <param name="element">元になる要素</param>
    /// <returns>生成したインスタンス</returns>
    public static LaserSimpleDiagnosisList GetInstance(XElement element)
    {
      LaserSimpleDiagnosisList instance = new LaserSimpleDiagnosisList();
      instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);
      return instance;
    }

    /// <summary>xmlの要素に変換します。</summary>
    /// <returns>変換された要素</returns>
    public XElement GetElement()
    {
      XNamespace ns = RSSSchemaUtil.NS;
      XElement result = new XElement(ns + Element_Name);

      result.SetAttributeValue(ns + "ApertureType", this.ApertureType);

      // Entries are appended in index order, and SetValuesFromXElement reads them back in document
      // order, so ordering survives a round trip.
      for (int i = 0; i < this.Count; ++i)
      {
        result.Add(this[i].GetElement());
      }

      return result;
    }

    /// <summary>xmlの要素から値を設定します。</summary>
    /// <param name="element">元になる要素</param>
    /// <param name="ns">要素の名前空間</param>
    private void SetValuesFromXElement(XElement element, XNamespace ns)
    {
      this.ApertureType = (string)element.Attribute(ns + "ApertureType");
      // Only children named LaserSimpleDiagnosis in the RSS namespace are read, and any others are
      // ignored. Items are appended, which adds to nothing because GetInstance passes a new empty
      // list.
      foreach (XElement childElement in element.Elements(ns + "LaserSimpleDiagnosis"))
      {
        this.Add(LaserSimpleDiagnosis.GetInstance(childElement));
      }
    }
    #endregion

    #region ICloneable メンバー

    /// <summary>
    /// このインスタンスのコピーである新しいオブジェクトを作成します。
    /// 要素は個別に複製されます。
    /// </summary>
    /// <returns>
    /// このインスタンスのコピー。
    /// </returns>
    public object Clone()
    {
      // Building a new list and cloning each entry keeps the copy's entries separate from the
      // original's.
      LaserSimpleDiagnosisList clone = new LaserSimpleDiagnosisList();
      clone.ApertureType = this.ApertureType;
      foreach (LaserSimpleDiagnosis item in this)
      {
        clone.Add(item.Clone() as LaserSimpleDiagnosis);
      }
      return clone;
    }

    #endregion
  }
}
