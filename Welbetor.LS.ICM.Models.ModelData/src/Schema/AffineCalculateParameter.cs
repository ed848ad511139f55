/*
 * Holds the settings for an affine-transform calculation and moves them to and from one XML
 * element in the ICMSchemaUtil namespace. GetInstance starts from GenDefault and then lets
 * SetValuesFromXElement overwrite whatever the element carries. Optional attributes that are
 * absent therefore keep their defaults, while the slide-ratio bands, the same-method pairs and the
 * batch-mode child are replaced by what is read. GetElement writes the scalar settings as
 * attributes and the three kinds of child object as nested elements, and SetValuesFromXElement
 * reads the same names back. GenDefault also seeds seven magnification bands, each with its own
 * list of slide ratios.
 */
using System.Collections.Generic;
using System.Xml.Linq;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
  /// <summary>
  /// アフィン変換のためのパラメータです。
  /// </summary>
  [System.Serializable]
  public class AffineCalculateParameter
  {
    /// <summary>要素名</summary>
    public const string Element_Name = "AffineCalculateParameter";
    /// <summary>検体の直径</summary>
    private decimal sampleDiameter = new decimal(162, 0, 0, false, 1);

    /// <summary>検体の直径</summary>
    public decimal SampleDiameter
    {
      get { return this.sampleDiameter; }
      set { this.sampleDiameter = value; }
    }

    /// <summary>スライド比率の範囲</summary>
    private int scaleOfSlideRatio = 100;

    /// <summary>
    /// スライド比率の範囲
    /// 対物レンズの倍率の％
    /// </summary>
    public int ScaleOfSlideRatio
    {
      get { return this.scaleOfSlideRatio; }
      set { this.scaleOfSlideRatio = value; }
    }

    /// <summary>
    /// スライド比率のリスト
    /// </summary>
    private List<FieldSlideRatioSetting> fieldSlideRatioSettingList;

    /// <summary>
    /// スライド比率のリスト
    /// 各倍率毎にスライドする時の比率のリスト
    /// </summary>
    public List<FieldSlideRatioSetting> FieldSlideRatioSettingList
    {
      get { return this.fieldSlideRatioSettingList; }
      set { this.fieldSlideRatioSettingList = value; }
    }

    /// <summary>
    /// 手動で領域を選択するかどうかのフラグ
    /// </summary>
    private bool useManualArea = false;

    /// <summary>
    /// 手動で領域を選択するかどうかのフラグ
    /// </summary>
    public bool UseManualArea
    {
      get { return this.useManualArea; }
      set { this.useManualArea = value; }
    }

    /// <summary>基準のエミッション名</summary>
    private string baseEmissionName = EmissionFilter.GenDefault_BP525_50().Name;

    /// <summary>基準にする観察方法の決め方(AutoSelect: 自動で選ぶ、Manual: BaseEmissionName の蛍光フィルタ)</summary>
    public MethodType BaseMethodType { get; set; } = MethodType.AutoSelect;

    /// <summary>基準のエミッション名</summary>
    public string BaseEmissionName
    {
      // The default name comes from the filter built by EmissionFilter.GenDefault_BP525_50, and
      // GenDefault assigns that same name again.
      get { return this.baseEmissionName; }
      set { this.baseEmissionName = value; }
    }

    /// <summary>自動でリングの太さを設定するかどうかのフラグ</summary>
    private bool autoMorphologyPixel = true;

    /// <summary>自動でリングの太さを設定するかどうかのフラグ</summary>
    public bool AutoMorphologyPixel
    {
      get { return this.autoMorphologyPixel; }
      set { this.autoMorphologyPixel = value; }
    }

    /// <summary>リングの太さ</summary>
    private int morphologyPixel = 3;

    /// <summary>リングの太さ</summary>
    public int MorphologyPixel
    {
      get { return this.morphologyPixel; }
      set { this.morphologyPixel = value; }
    }

    /// <summary>何ピクセル内のラベル同士をペアリングさせるかを設定</summary>
    private int pairDistancePixel = 10;

    /// <summary>何ピクセル内のラベル同士をペアリングさせるかを設定</summary>
    public int PairDistancePixel
    {
      get { return this.pairDistancePixel; }
      set { this.pairDistancePixel = value; }
    }

    /// <summary>採用する照射エリアのSigma</summary>
    private decimal selectAreaSigma = new decimal(5);

    /// <summary>採用する照射エリアのSigma</summary>
    public decimal SelectAreaSigma
    {
      get { return this.selectAreaSigma; }
      set { this.selectAreaSigma = value; }
    }

    /// <summary>アフィン変換計算のアルゴリズム</summary>
    private string algorithm = "Ver2";

    /// <summary>アフィン変換計算のアルゴリズム</summary>
    public string Algorithm
    {
      get { return this.algorithm; }
      set { this.algorithm = value; }
    }

    /// <summary>マスク領域抽出で使われる閾値加工アルゴリズムの種類</summary>
    private string thresholdMode = "Ogma";

    /// <summary>マスク領域抽出で使われる閾値加工アルゴリズムの種類</summary>
    public string ThresholdMode
    {
      get { return this.thresholdMode; }
      set { this.thresholdMode = value; }
    }

    /// <summary>ラベルが外側に存在するマスク領域を除外する割合の下限値</summary>
    private double pairAreaMinRatio = 0.5;

    /// <summary>ラベルが外側に存在するマスク領域を除外する割合の下限値</summary>
    public double PairAreaMinRatio
    {
      get { return this.pairAreaMinRatio; }
      set { this.pairAreaMinRatio = value; }
    }

    /// <summary>ラベルが外側に存在するマスク領域を除外する割合の上限値</summary>
    private double pairAreaMaxRatio = 1.5;

    /// <summary>ラベルが外側に存在するマスク領域を除外する割合の上限値</summary>
    public double PairAreaMaxRatio
    {
      get { return this.pairAreaMaxRatio; }
      set { this.pairAreaMaxRatio = value; }
    }

    /// <summary>低倍率で Zサーチを行うか? </summary>
    private bool doZSearchAtLowMgnification= true;

    /// <summary> 低倍率で Zサーチを行うか? </summary>
    public bool DoZSearchAtLowMgnification
    {
      get { return this.doZSearchAtLowMgnification;}
      set { this.doZSearchAtLowMgnification = value; }
    }
     
    /// <summary>ビーズ画像をシェーディング補正して撮るか(ファイルに無ければ補正する)</summary>
    public bool IsRequiredCorrection { get; set; } = true;

    /// <summary>
    /// 同じアフィンパラメータを使う観察法の組(計算した観察法のパラメータを、組の観察法にも書く。ファイルに無ければ空)
    /// </summary>
    public List<AffineParameterSameMethod> AffineParameterSameMethodList { get; set; } = new List<AffineParameterSameMethod>();

    /// <summary>フォーカスマップ付きアフィン変換計算のパラメータ</summary>
    private AffineBatchModeParameter affineBatchModeParameter;

    /// <summary>フォーカスマップ付きアフィン変換計算のパラメータ</summary>
    public AffineBatchModeParameter AffineBatchModeParameter
    {
      get { return this.affineBatchModeParameter; }
      set { this.affineBatchModeParameter = value; }
    }

    #region 入出力系

    /// <summary>xmlの要素からインスタンスを生成します。</summary>
    /// <param name="element">元になる要素</param>
    /// <returns>生成されたインスタンス</returns>
    public static AffineCalculateParameter GetInstance(XElement element)
    {
      // Optional attributes that are absent keep the values already in the GenDefault instance,
      // such as Algorithm "Ver2" and ratios 0.5 and 1.5. The seeded slide-ratio bands do not
      // survive, because SetValuesFromXElement replaces that list with only the bands found in the
      // element.
      AffineCalculateParameter instance = GenDefault();
      instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
      return instance;
    }

    /// <summary>xmlの要素に変換します。</summary>
    /// <returns>変換された要素</returns>
    public XElement GetElement()
    {
      // Every scalar setting becomes an attribute. SetAttributeValue formats decimals, doubles and
      // booleans with XmlConvert, so values such as 16.2 or true read back through the explicit
      // XAttribute casts regardless of culture.
      XNamespace ns = ICMSchemaUtil.NS;
      XElement result = new XElement(ns + Element_Name);

      result.SetAttributeValue(ns + "SampleDiameter", this.SampleDiameter);
      result.SetAttributeValue(ns + "ScaleOfSlideRatio", this.ScaleOfSlideRatio);
      result.SetAttributeValue(ns + "UseManualArea", this.UseManualArea);
      result.SetAttributeValue(ns + "BaseEmissionName", this.BaseEmissionName);
      // The enum is written by its member name, which is the form Enum.Parse expects when the
      // element is read back.
      result.SetAttributeValue(ns + "BaseMethodType", this.BaseMethodType);
      result.SetAttributeValue(ns + "AutoMorphologyPixel", this.AutoMorphologyPixel);
      result.SetAttributeValue(ns + "MorphologyPixel", this.MorphologyPixel);
      result.SetAttributeValue(ns + "PairDistancePixel", this.PairDistancePixel);
      result.SetAttributeValue(ns + "SelectAreaSigma", this.SelectAreaSigma);
      result.SetAttributeValue(ns + "Algorithm", this.Algorithm);
      result.SetAttributeValue(ns + "ThresholdMode", this.ThresholdMode);
      result.SetAttributeValue(ns + "PairAreaMinRatio", this.PairAreaMinRatio);
      result.SetAttributeValue(ns + "PairAreaMaxRatio", this.pairAreaMaxRatio);
      result.SetAttributeValue(ns + "DoZSearchAtLowMgnification", this.DoZSearchAtLowMgnification);
      result.SetAttributeValue(ns + "IsRequiredCorrection", this.IsRequiredCorrection);
      // Children are appended in a fixed order: same-method pairs, then slide-ratio bands in list
      // order, then the batch-mode element. Reading picks each kind out by name, so band order is
      // kept but the order between kinds is not relied on.
      foreach (var sameMethod in this.AffineParameterSameMethodList)
      {
        result.Add(sameMethod.GetElement());
      }

      // FieldSlideRatioSettingList and AffineBatchModeParameter are dereferenced without checks,
      // so both must be non-null. A bare constructor leaves both null, while GenDefault and
      // GetInstance fill them.
      for (int i = 0; i < this.FieldSlideRatioSettingList.Count; ++i)
      {
        result.Add(this.FieldSlideRatioSettingList[i].GetElement());
      }
      result.Add(this.AffineBatchModeParameter.GetElement());

      return result;
    }

    /// <summary>xmlの要素から値を設定します。</summary>
    /// <param name="element">元になる要素</param>
    /// <param name="ns">要素の名前空間</param>
    private void SetValuesFromXElement(XElement element, XNamespace ns)
    {
      // These attributes are required: an explicit cast of a missing XAttribute to decimal, int or
      // bool throws ArgumentNullException. The string cast for BaseEmissionName instead yields
      // null, replacing the default filter name.
      this.SampleDiameter = (decimal)element.Attribute(ns + "SampleDiameter");
      this.ScaleOfSlideRatio = (int)element.Attribute(ns + "ScaleOfSlideRatio");
      this.UseManualArea = (bool)element.Attribute(ns + "UseManualArea");
      this.BaseEmissionName = (string)element.Attribute(ns + "BaseEmissionName");
      // BaseMethodType is optional. When present, its text must match a MethodType member name,
      // because Enum.Parse here is case-sensitive and throws ArgumentException for an unknown
      // name.
      if (element.Attribute(ns + "BaseMethodType") is XAttribute baseMethodType)
      {
        this.BaseMethodType = (MethodType)System.Enum.Parse(typeof(MethodType), baseMethodType.Value);
      }
      this.AutoMorphologyPixel = (bool)element.Attribute(ns + "AutoMorphologyPixel");
      this.MorphologyPixel = (int)element.Attribute(ns + "MorphologyPixel");
      this.PairDistancePixel = (int)element.Attribute(ns + "PairDistancePixel");
      this.SelectAreaSigma = (decimal)element.Attribute(ns + "SelectAreaSigma");
      // Each of these five attributes is optional; when one is absent, the value already in the
      // instance stays, for example Algorithm stays "Ver2" and PairAreaMaxRatio stays 1.5.
      if (element.Attribute(ns + "Algorithm") != null)
      {
        this.Algorithm = element.Attribute(ns + "Algorithm").Value;
      }
      if (element.Attribute(ns + "ThresholdMode") != null)
      {
        this.ThresholdMode = element.Attribute(ns + "ThresholdMode").Value;
      }
      if (element.Attribute(ns + "PairAreaMinRatio") != null)
      {
        this.PairAreaMinRatio = (double)element.Attribute(ns + "PairAreaMinRatio");
      }
      if (element.Attribute(ns + "PairAreaMaxRatio") != null)
      {
        this.PairAreaMaxRatio = (double)element.Attribute(ns + "PairAreaMaxRatio");
      }
      if (element.Attribute(ns + "DoZSearchAtLowMgnification") != null)
      {
        this.DoZSearchAtLowMgnification = (bool)element.Attribute(ns + "DoZSearchAtLowMgnification");
      }
      // A nullable cast returns null for a missing attribute, so absence falls back to true, the
      // same value as the property initializer.
      this.IsRequiredCorrection = (bool?)element.Attribute(ns + "IsRequiredCorrection") ?? true;
      // A fresh list replaces the existing one, so pairs are never merged with earlier contents.
      // With no matching children the list ends up empty rather than null.
      this.AffineParameterSameMethodList = new List<AffineParameterSameMethod>();
      foreach (XElement sameMethod in element.Elements(ns + AffineParameterSameMethod.Element_Name))
      {
        this.AffineParameterSameMethodList.Add(AffineParameterSameMethod.GetInstance(sameMethod));
      }

      // Bands are collected into a new list and only then assigned, which replaces GenDefault's
      // seven bands entirely. An element with no FieldSlideRatioSetting children therefore gives
      // an empty band list, not the defaults.
      List<FieldSlideRatioSetting> tmpFieldSlideRatioSettingList = new List<FieldSlideRatioSetting>();
      foreach (XElement childElement in element.Elements(ns + "FieldSlideRatioSetting"))
      {
        tmpFieldSlideRatioSettingList.Add(FieldSlideRatioSetting.GetInstance(childElement));
      }
      this.FieldSlideRatioSettingList = tmpFieldSlideRatioSettingList;


      // A missing batch-mode child falls back to AffineBatchModeParameter.GenDefault, which keeps
      // GetElement's non-null requirement met.
      XElement affineBatchModeElement = element.Element(ns + "AffineBatchModeParameter");
      this.AffineBatchModeParameter = affineBatchModeElement != null ? AffineBatchModeParameter.GetInstance(affineBatchModeElement)
                                                                     : AffineBatchModeParameter.GenDefault();
    }
    #endregion

    #region テンプレート操作

    /// <summary>テンプレートファイルを生成します・</summary>
    /// <returns>生成したインスタンス</returns>
    public static AffineCalculateParameter GenDefault()
    {
      // The initializer repeats the field defaults: SampleDiameter is 16.2, since decimal(162, 0,
      // 0, false, 1) is 162 scaled by one decimal place, and SelectAreaSigma is 5. It also adds
      // the two objects a bare constructor leaves null. Members not listed keep their field
      // initializers.
      AffineCalculateParameter instance = new AffineCalculateParameter()
      {
        SampleDiameter = new decimal(162, 0, 0, false, 1),
        AutoMorphologyPixel = true,
        BaseEmissionName = EmissionFilter.GenDefault_BP525_50().Name,
        MorphologyPixel = 3,
        PairDistancePixel = 10,
        ScaleOfSlideRatio = 100,
        SelectAreaSigma = new decimal(5),
        UseManualArea = false,
        DoZSearchAtLowMgnification = true,
        AffineBatchModeParameter = AffineBatchModeParameter.GenDefault(),
        FieldSlideRatioSettingList = new List<FieldSlideRatioSetting>()
      };

      // The seven bands run 0 to 4, 4 to 10, 10 to 20, 20 to 40, 40 to 60, 60 to 100 and 100 to
      // 200, each upper bound equal to the next lower bound. This first band has an empty ratio
      // list.
      instance.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting()
      {
        LensMagnificationRangeLow = 0,
        LensMagnificationRangeHigh = 4,
        SlideRatios = new List<decimal>()
        {
        }
      });


      // With the negative flag and scale 3, decimal(125, 0, 0, true, 3) is -0.125, so this band
      // holds -0.125 and 0.125 with no zero entry.
      instance.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting()
      {
        LensMagnificationRangeLow = 4,
        LensMagnificationRangeHigh = 10,
        SlideRatios = new List<decimal>()
        {
          new decimal(125, 0, 0, true, 3),
          new decimal(125, 0, 0, false, 3)
        }
      });

      // The ratios here are -0.3, 0 and 0.3. The next band holds -0.5, -0.25, 0.25 and 0.5, and
      // the 40 to 60 band holds the same four plus 0.
      instance.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting()
      {
        LensMagnificationRangeLow = 10,
        LensMagnificationRangeHigh = 20,
        SlideRatios = new List<decimal>()
        {
          new decimal(3, 0, 0, true, 1),
          new decimal(0),
          new decimal(3, 0, 0, false, 1)
        },
      });

      instance.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting()
      {
        LensMagnificationRangeLow = 20,
        LensMagnificationRangeHigh = 40,
        SlideRatios = new List<decimal>()
        {
          new decimal(5, 0, 0, true, 1),
          new decimal(25, 0, 0, true, 2),
          new decimal(25, 0, 0, false, 2),
          new decimal(5, 0, 0, false, 1)
        },
      });

      instance.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting()
      {
        LensMagnificationRangeLow = 40,
        LensMagnificationRangeHigh = 60,
        SlideRatios = new List<decimal>()
        {
          new decimal(5, 0, 0, true, 1),
          new decimal(25, 0, 0, true, 2),
          new decimal(0),
          new decimal(25, 0, 0, false, 2),
          new decimal(5, 0, 0, false, 1)
        },
      });

      // Seven ratios from -0.6 to 0.6 in steps of 0.2, symmetric around 0.
      instance.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting()
      {
        LensMagnificationRangeLow = 60,
        LensMagnificationRangeHigh = 100,
        SlideRatios = new List<decimal>()
        {
          new decimal(6, 0, 0, true, 1),
          new decimal(4, 0, 0, true, 1),
          new decimal(2, 0, 0, true, 1),
          new decimal(0),
          new decimal(2, 0, 0, false, 1),
          new decimal(4, 0, 0, false, 1),
          new decimal(6, 0, 0, false, 1)
        },
      });

      // The widest band holds eight ratios: -0.75, -0.5, -0.25, -0.1, 0.1, 0.25, 0.5 and 0.75.
      // Like the 4 to 10 and 20 to 40 bands, it has no zero entry.
      instance.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting()
      {
        LensMagnificationRangeLow = 100,
        LensMagnificationRangeHigh = 200,
        SlideRatios = new List<decimal>()
        {
          new decimal(75, 0, 0, true, 2),
          new decimal(5, 0, 0, true, 1),
          new decimal(25, 0, 0, true, 2),
          new decimal(1, 0, 0, true, 1),
          new decimal(1, 0, 0, false, 1),
          new decimal(25, 0, 0, false, 2),
          new decimal(5, 0, 0, false, 1),
          new decimal(75, 0, 0, false, 2)
        },
      });

      return instance;
    }
    #endregion
  }
}
