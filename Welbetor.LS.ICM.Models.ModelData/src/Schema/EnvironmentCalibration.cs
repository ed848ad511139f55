/*
 * Stores environment calibration values, a CO2 gas mixer expression and an optional Peltier
 * controller expression, together with file metadata. It loads and saves them as an XML file in
 * the calibration folder. Load parses the file through ICMSchemaUtil and hands the root element to
 * GetInstance, while Save stamps FileInformation and writes GetElement's output. GenDefault builds
 * a CO2 calibration whose two expression strings are formed from the default slope and intercept.
 */
using System;
using System.Xml.Linq;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
  /// <summary>
  /// 環境の校正値です。
  /// </summary>
  [System.Serializable]
  public class EnvironmentCalibration
  {
    public const string Element_Name = "EnvironmentCalibration";
    public const string File_Name = "EnvironmentCalibration.xml";
    private const string Struct_Version = "1.0";
    private const string Current_Version = "1.0";

    //以下のデフォルト値は、実機上で校正値を取得してもよいので適当な値を持っておく
    private const double Default_CO2Slope = 0.4;
    /// <summary>
    /// Slope 0.4 and intercept 1.2 are substituted into the two templates by GenDefault only;
    /// GetInstance takes the expressions stored in the file.
    /// </summary>
    private const double Default_CO2Intercept = 1.2;

    /// <summary>
    /// 構造のバージョン
    /// </summary>
    private string structVersion = null;

    /// <summary>
    /// 構造のバージョン
    /// </summary>
    public string StructVersion
    {
      get { return this.structVersion; }
      set { this.structVersion = value; }
    }

    /// <summary>
    /// ファイル情報
    /// </summary>
    public FileInformation FileInformation { get; set; } = new FileInformation();

    /// <summary>
    /// CO2ガスミキサーの校正
    /// </summary>
    public ExpressionCalibration CO2GasMixerCalibration { get; set; } = new ExpressionCalibration();

    /// <summary>
    /// ぺルチェコントローラーの校正
    /// </summary>
    public ExpressionCalibration PeltierControllerCalibration { get; set; } = null;

    /// <summary>
    /// Placeholder {0} takes the slope and {1} the intercept, and the control form inverts the
    /// estimate form. With the defaults, concentration 5 gives (5 - 1.2) / 0.4 = 9.5, and the
    /// estimate of 9.5 is 9.5 * 0.4 + 1.2 = 5.
    /// </summary>
    public static readonly string Template_CO2ControlExpression = "(concentration) => (concentration - ({1})) / ({0})";
    public static readonly string Template_CO2EstimateExpression = "(concentration) => concentration * ({0}) + ({1})";

    /// <summary>
    /// 普通のデフォルトコンストラクター
    /// </summary>
    public EnvironmentCalibration()
    {
      this.StructVersion = Struct_Version;
    }

    /// <summary>
    /// ファイルのパス
    /// </summary>
    /// <returns></returns>
    public static String GetFilePath()
    {
      // The file name is fixed; only the folder comes from FolderUtil.
      return System.IO.Path.Combine(FolderUtil.GetCalibrationFolder(), File_Name);
    }

    /// <summary>
    /// ファイルからインスタンスの読み込みを行います。
    /// </summary>
    /// <param name="path">パス</param>
    /// <returns>生成したインスタンス</returns>
    public static EnvironmentCalibration Load(string path)
    {
      return GetInstance(ICMSchemaUtil.Load(path));
    }

    /// <summary>
    /// ファイルにインスタンスの保存を行います。
    /// </summary>
    /// <param name="path">パス</param>
    public void Save(string path)
    {
      // Creation time and user are stamped only when no file exists yet at the path. The
      // last-update pair is stamped on every save, before the element is built, so the new values
      // are written.
      if (!System.IO.File.Exists(path))
      {
        FileInformation.CreateTime = DateTimeOffset.Now;
        FileInformation.CreateUser = Environment.UserName;
      }
      FileInformation.LastUpdateTime = DateTimeOffset.Now;
      FileInformation.LastUpdateUser = Environment.UserName;
      ICMSchemaUtil.Save(path, this.GetElement());
    }

    /// <summary>xmlの要素からインスタンスを生成します。</summary>
    /// <param name="element">要素</param>
    /// <returns>生成したインスタンス</returns>
    public static EnvironmentCalibration GetInstance(XElement element)
    {
      EnvironmentCalibration instance = new EnvironmentCalibration();
      instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
      return instance;
    }

    /// <summary>xmlの要素に変換します。</summary>
    /// <returns>変換された要素</returns>
    public XElement GetElement()
    {
      XNamespace ns = ICMSchemaUtil.NS;
      XElement result = new XElement(ns + Element_Name);

      result.SetAttributeValue(ns + "StructVersion", this.StructVersion);
      result.Add(this.FileInformation.GetElement("FileInformation"));
      result.Add(this.CO2GasMixerCalibration.GetElement("CO2GasMixerCalibration"));
      // The Peltier element is written only when set, and SetValuesFromXElement leaves the
      // property null when the element is absent, so null round-trips as an absent element.
      if (this.PeltierControllerCalibration != null)
        result.Add(PeltierControllerCalibration.GetElement("PeltierControllerCalibration"));
      return result;
    }

    /// <summary>xmlの要素から値を設定します。</summary>
    /// <param name="element">元になる要素</param>
    /// <param name="ns">要素の名前空間</param>
    private void SetValuesFromXElement(XElement element, XNamespace ns)
    {
      // StructVersion comes from the file and becomes null if the attribute is absent, overriding
      // the value set by the constructor.
      this.StructVersion = (string)element.Attribute(ns + "StructVersion");
      this.FileInformation = FileInformation.GetInstance(element.Element(ns + "FileInformation"));
      this.CO2GasMixerCalibration = ExpressionCalibration.GetInstance(element.Element(ns + "CO2GasMixerCalibration"));
      var pelterElement = element.Element(ns + "PeltierControllerCalibration");
      if (pelterElement !=null)
      this.PeltierControllerCalibration = ExpressionCalibration.GetInstance(pelterElement);
    }

    /// <summary>
    /// テンプレートを生成します。
    /// </summary>
    /// <returns></returns>
    public static EnvironmentCalibration GenDefault()
    {
      return new EnvironmentCalibration()
      {
        StructVersion = Struct_Version,
        FileInformation = new FileInformation()
        {
          Name = Element_Name,
          Version = Current_Version,
          CreateTime = DateTimeOffset.Now,
          CreateUser = "Welbetor"
        },
        CO2GasMixerCalibration = new ExpressionCalibration()
        {
          UseExpression = true,
          ControlExpression = string.Format(Template_CO2ControlExpression, Default_CO2Slope, Default_CO2Intercept),
          EstimateExpression = string.Format(Template_CO2EstimateExpression, Default_CO2Slope, Default_CO2Intercept)
        },
        PeltierControllerCalibration = null
      };
    }
  }
}
