/*
 * Records one simple-diagnosis run: start and optional end times, machine and version strings, and
 * a LaserSimpleDiagnosisList, stored as an XML file through RSSSchemaUtil. Load reads the file and
 * passes the root element to GetInstance, which fills a new instance from the attributes and the
 * list child. Save stamps the structure version and writes GetElement's output. Clone makes a copy
 * with its own list and entries, while ReferClone copies the fields but keeps the same list
 * object.
 */
using System;
using System.Xml.Linq;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
  /// <summary>
  /// レーザーの簡易診断結果です。
  /// </summary>
  [Serializable]
  public class SimpleDiagnosisResult :  ICloneable
  {
    /// <summary>要素名</summary>
    public const string Element_Name = "SimpleDiagnosisResult";

    /// <summary>ファイル名</summary>
    public const string File_Name = "SimpleDiagnosisResult.xml";

    /// <summary>構造バージョン 1.0</summary>
    public const string Struct_Version = "1.0";

    /// <summary>構造バージョン 1.0 (ソフトウエア1.7.0用)</summary>
    public const string Struct_Version1 = "1.0";

    /// <summary>現在の構造バージョン</summary>
    public const string Current_Version = "1.0";

    /// <summary>普通のデフォルトコンストラクター</summary>
    public SimpleDiagnosisResult()
		{
      // The constructor sets Struct_Version, but GetInstance then overwrites it with the file's
      // attribute, which is null if absent.
      this.structVersion = Struct_Version;
		}

    #region プロパティ
    /// <summary>構造のバージョン</summary>
    private string structVersion;

    /// <summary>構造のバージョン</summary>
    public string StructVersion
    {
      get { return this.structVersion; }
      set { this.structVersion = value; }
    }

    /// <summary>作成時の時刻</summary>
    private DateTimeOffset createTime;

    /// <summary>作成時の時刻</summary>
    public DateTimeOffset CreateTime
    {
      get { return this.createTime; }
      set { this.createTime = value; }
    }

    /// <summary>終了時の時刻</summary>
    private DateTimeOffset? endTime;

    /// <summary>終了時の時刻</summary>
    public DateTimeOffset? EndTime
    {
      get { return this.endTime; }
      set { this.endTime = value; }
    }

    /// <summary>装置の種類</summary>
    private string machineType;

    /// <summary>装置の種類</summary>
    public string MachineType
    {
      get { return this.machineType; }
      set { this.machineType = value; }
    }

    /// <summary>装置のシリアル番号</summary>
    private string serialNumber;

    /// <summary>装置のシリアル番号</summary>
    public string SerialNumber
    {
      get { return this.serialNumber; }
      set { this.serialNumber = value; }
    }

    /// <summary>変更した時点のソフトウェアのバージョン</summary>
    private string softwareVersion;

    /// <summary>変更した時点のソフトウェアのバージョン</summary>
    public string SoftwareVersion
    {
      get { return this.softwareVersion; }
      set { this.softwareVersion = value; }
    }

    /// <summary>変更した時点のファームウエアのバージョン</summary>
    private string firmwareVersion;

    /// <summary>変更した時点のファームウエアのバージョン</summary>
    public string FirmwareVersion
    {
      get { return this.firmwareVersion; }
      set { this.firmwareVersion = value; }
    }

    /// <summary>変更した時点のウインドウのバージョン</summary>
    private string windowsVersion;

    /// <summary>変更した時点のウインドウのバージョン</summary>
    public string WindowsVersion
    {
      get { return this.windowsVersion; }
      set { this.windowsVersion = value; }
    }

    /// <summary>レーザーの簡易診断のリスト</summary>
    private LaserSimpleDiagnosisList laserSimpleDiagnosisList;

    /// <summary>レーザーの簡易診断のリスト</summary>
    public LaserSimpleDiagnosisList LaserSimpleDiagnosisList
    {
      get { return this.laserSimpleDiagnosisList; }
      set { this.laserSimpleDiagnosisList = value; }
    }
    #endregion

    #region 入出力操作

    /// <summary>
    /// ファイルからインスタンスの読み込みを行います。
    /// </summary>
    /// <param name="path">パス</param>
    /// <returns>生成したインスタンス</returns>
    public static SimpleDiagnosisResult Load(string path)
    {
      return GetInstance(RSSSchemaUtil.Load(path));
    }

    /// <summary>
    /// ファイルにインスタンスの保存を行います。
    /// </summary>
    /// <param name="path">パス</param>
    public void Save(string path)
    {
      // Save resets StructVersion to Struct_Version before writing, so a saved file always carries
      // "1.0" whatever version was loaded. The type name is passed to RSSSchemaUtil.Save as its
      // third argument.
      this.StructVersion = Struct_Version;
      RSSSchemaUtil.Save(path, this.GetElement(), typeof(SimpleDiagnosisResult).Name);
    }

    /// <summary>xmlの要素からインスタンスを生成します。</summary>
    /// <param name="element">要素</param>
    /// <returns>生成したインスタンス</returns>
    public static SimpleDiagnosisResult GetInstance(XElement element)
    {
      SimpleDiagnosisResult instance = new SimpleDiagnosisResult();
      instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);
      return instance;
    }

    /// <summary>xmlの要素に変換します。</summary>
    /// <returns>変換された要素</returns>
    public XElement GetElement()
    {
      XNamespace ns = RSSSchemaUtil.NS;
      XElement result = new XElement(ns + Element_Name);

      result.SetAttributeValue(ns + "StructVersion", this.StructVersion);
      // CreateTime is always written. SetAttributeValue formats the DateTimeOffset with
      // XmlConvert, keeping the offset, and the explicit DateTimeOffset cast reads it back.
      result.SetAttributeValue(ns + "CreateTime", this.CreateTime);
      // EndTime is written only when it has a value, and SetValuesFromXElement sets it only when
      // the attribute exists, so a null EndTime round-trips as null.
      if (this.EndTime.HasValue)
      {
        result.SetAttributeValue(ns + "EndTime", this.EndTime);
      }
      result.SetAttributeValue(ns + "MachineType", this.MachineType);
      result.SetAttributeValue(ns + "SerialNumber", this.SerialNumber);
      result.SetAttributeValue(ns + "SoftwareVersion", this.SoftwareVersion);
      result.SetAttributeValue(ns + "FirmwareVersion", this.FirmwareVersion);
      result.SetAttributeValue(ns + "WindowsVersion", this.WindowsVersion);

      // LaserSimpleDiagnosisList is dereferenced without a check; a bare constructor leaves it
      // null, so it must be set before the element is built.
      result.Add(this.LaserSimpleDiagnosisList.GetElement());

      return result;
    }

    /// <summary>xmlの要素から値を設定します。</summary>
    /// <param name="element">元になる要素</param>
    /// <param name="ns">要素の名前空間</param>
    private void SetValuesFromXElement(XElement element, XNamespace ns)
    {
      this.StructVersion = (string)element.Attribute(ns + "StructVersion");
      // CreateTime is required: casting a missing attribute to DateTimeOffset throws
      // ArgumentNullException.
      this.CreateTime = (DateTimeOffset)element.Attribute(ns + "CreateTime");

      XAttribute endTimeAttr = element.Attribute(ns + "EndTime");
      if (endTimeAttr != null)
      {
        this.EndTime = (DateTimeOffset)endTimeAttr;
      }

      this.MachineType = (string)element.Attribute(ns + "MachineType");
      this.SerialNumber = (string)element.Attribute(ns + "SerialNumber");
      this.SoftwareVersion = (string)element.Attribute(ns + "SoftwareVersion");
      this.FirmwareVersion = (string)element.Attribute(ns + "FirmwareVersion");
      this.WindowsVersion = (string)element.Attribute(ns + "WindowsVersion");

      // The list child is required. If it is missing, Element returns null, and
      // LaserSimpleDiagnosisList.GetInstance dereferences that null inside its
      // SetValuesFromXElement, throwing NullReferenceException.
      this.LaserSimpleDiagnosisList = LaserSimpleDiagnosisList.GetInstance(element.Element(ns + "LaserSimpleDiagnosisList"));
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
      // MemberwiseClone copies the strings and time values, then the list is replaced with its own
      // Clone, which also clones each entry. Edits to the copy therefore do not reach this
      // instance. The list must be non-null here.
      SimpleDiagnosisResult clone = this.MemberwiseClone() as SimpleDiagnosisResult;
      clone.LaserSimpleDiagnosisList = this.LaserSimpleDiagnosisList.Clone() as LaserSimpleDiagnosisList;
      return clone;
    }
    #endregion

    #region 自分自身の参照のコピー
    /// <summary>
    /// このインスタンスと同じ参照の新しいオブジェクトを作成します。
    /// </summary>
    /// <returns>
    /// このインスタンスの参照。
    /// </returns>
    public object ReferClone()
    {
      // Unlike Clone, this copy shares this instance's LaserSimpleDiagnosisList, so adding,
      // removing or editing entries through either object is seen by both. Only the scalar fields
      // are independent.
      return this.MemberwiseClone() as SimpleDiagnosisResult;
    }
    #endregion
  }
}
