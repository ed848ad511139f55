/*
 * Holds the settings used only for flat-field correction and round-trips them through one XML
 * element. GetInstance starts from GenDefault and then overwrites values from the XML, so optional
 * attributes and child elements that are absent keep their defaults. IsFlatFieldCorrectionEnabled
 * and ThresholdMinMaxRatio are always required, and the inner parts of FlatFieldScaleParameter are
 * required whenever that child is present. The FieldSlideRatioSetting children always replace the
 * default band list. GetElement writes the scalar values as attributes, then the bands, bead
 * density, scale parameter, abnormal-value filter and batch-mode parameter as children, and it
 * needs each of those reference properties to be non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{

    /// <summary>
    /// Flat-field 補正でのみ使用するパラメータ
    /// </summary>
    [Serializable]
    public class FlatFieldCorrectionParameter
    {
        public const string Element_Name = "FlatFieldCorrectionParameter";

        /// <summary>特長量算出対象のIntensityサイズ</summary>
        public const string FlatFieldScaleParameter_Element_Name = "FlatFieldScaleParameter";
        public const string ThinningRateSet_Element_Name = "ThinningRateSet";
        public const string ThinningRateSetItem_Element_Name = "Value";

        private bool isFlatFieldCorrectionEnabled;
        /// <summary>
        /// Matches the value set in GenDefault, so a plain new instance and a default instance
        /// agree on it.
        /// </summary>
        private decimal sampleDiameter = 16.2M;
        private bool doZSearchAtLowMgnification = true;
        /// <summary>
        /// Null on a plain new instance; GenDefault and GetInstance assign it, and GetElement calls
        /// GetElement on it.
        /// </summary>
        private NumericSettingItemBase<int> densityOfFluorescentBeads; //蛍光ビーズの密度 /mm2
        /// <summary>
        /// GenDefault does not set this, so this initializer is the only default for it; a file
        /// without the ScaleOfSlideRatio attribute loads as 100.
        /// </summary>
        private int scaleOfSlideRatio = 100;

        private int minScaleImageSize_pixel = 500;
        private decimal minScaleBeadsArea_pixel = 4.0M;
        /// <summary>
        /// Same values as GenDefault assigns; they are also kept when FlatFieldScaleParameter is
        /// missing from the XML.
        /// </summary>
        private decimal[] thinningRateSet = new decimal[] { 1, 2, 4, 8 };


        /// <summary>
        /// FlatField中央から極端に厚みが違うビーズを無視する
        ///  各領域上のビーズの最小値と最大値について、
        ///  （最小値-ベースライン） / ( 最大値-ベースライン)
        ///  ベースライン：各領域上の厚みパラメータ平均値
        ///  が本パラメータを上回る場合、即エラーとする。
        /// </summary>
        private double thresholdMinMaxRatio;

        /// <summary>
        ///  xpが一致するFlatField領域を横移動するごとにFlatField反映を無視するビーズの割合の変化値
        /// </summary>
        private List<FieldSlideRatioSetting> fieldSlideRatioSettingList;

        private AbnormalValueFilterParameter abnormalValueFilterParameter;
        private FlatFieldBatchModeParameter flatFieldBatchModeParameter;

        public bool IsFlatFieldCorrectionEnabled
        {
            get { return isFlatFieldCorrectionEnabled; }
            set { isFlatFieldCorrectionEnabled = value; }
        }

        public decimal SampleDiameter
        {
            get { return sampleDiameter; }
            set { sampleDiameter = value; }
        }

        public bool DoZSearchAtLowMgnification
        {
            get { return doZSearchAtLowMgnification; }
            set { doZSearchAtLowMgnification = value; }
        }


        public NumericSettingItemBase<int> DensityOfFluorescentBeads
        {
            get { return densityOfFluorescentBeads; }
            set { densityOfFluorescentBeads = value; }
        }

        /// <summary>領域画像のスケーリング値（倍率）</summary>
        public int ScaleOfSlideRatio
        {
            get { return scaleOfSlideRatio; }
            set { scaleOfSlideRatio = value; }
        }

        /// <summary>Intensityのスケール後の画像の大きさ[pixel]</summary>
        public int MinScaleImageSize_pixel
        {
            get { return minScaleImageSize_pixel; }
            set { minScaleImageSize_pixel = value; }
        }

        /// <summary>Intensityスケール後のビーズの最小サイズ[pixel]</summary>
        public decimal MinScaleBeadsArea_pixel
        {
            get { return minScaleBeadsArea_pixel; }
            set { minScaleBeadsArea_pixel = value; }
        }

        /// <summary>Hough変換で使用するIntensityのサイズ(ScaleOfSlideRatioとの割合)を定義したもの</summary>
        public decimal[] ThinningRateSet
        {
            get { return thinningRateSet; }
            set { thinningRateSet = value; }
        }

        public double ThresholdMinMaxRatio
        {
            get { return thresholdMinMaxRatio; }
            set { thresholdMinMaxRatio = value; }
        }

        public List<FieldSlideRatioSetting> FieldSlideRatioSettingList
        {
            get { return fieldSlideRatioSettingList; }
            set { fieldSlideRatioSettingList = value; }
        }

        /// <summary>
        /// create beads values and there is too different thickness from the flatfield center.
        /// </summary>
        public AbnormalValueFilterParameter AbnormalValueFilterParameter
        {
            get { return abnormalValueFilterParameter; }
            set { abnormalValueFilterParameter = value; }
        }

        public FlatFieldBatchModeParameter FlatFieldBatchModeParameter
        {
            get { return flatFieldBatchModeParameter; }
            set { flatFieldBatchModeParameter = value; }
        }

        public static FlatFieldCorrectionParameter GetInstance(XElement element)
        {
            // Starting from defaults is what lets a file without the optional parts load. For
            // example, XML with only the two required attributes gives ScaleOfSlideRatio 100,
            // SampleDiameter 16.2 and the default bead density, but an empty band list.
            FlatFieldCorrectionParameter parameter = GenDefault();
            parameter.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return parameter;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);

            // Boolean and numeric values are written in XmlConvert form, such as "true" and
            // "0.01", which the explicit conversions in SetValuesFromXElement parse back.
            element.SetAttributeValue(ns + "IsFlatFieldCorrectionEnabled", IsFlatFieldCorrectionEnabled);
            element.SetAttributeValue(ns + "ThresholdMinMaxRatio", ThresholdMinMaxRatio);
            element.SetAttributeValue(ns + "SampleDiameter", SampleDiameter);
            element.SetAttributeValue(ns + "ScaleOfSlideRatio", ScaleOfSlideRatio);
            element.SetAttributeValue(ns + "DoZSearchAtLowMgnification", DoZSearchAtLowMgnification);

            // Each band becomes a direct child with no wrapper element, which matches the Elements
            // lookup that SetValuesFromXElement uses when reading.
            for (int i = 0; i < FieldSlideRatioSettingList.Count; i++)
            {
                element.Add(FieldSlideRatioSettingList[i].GetElement());
            }

            // The child name passed here must equal the name that SetValuesFromXElement looks up
            // when reading, or the density falls back to its default on the next load.
            element.Add(DensityOfFluorescentBeads.GetElement("DensityOfFluorescentBeads"));
            element.Add(GetEelemenFlatFieldScaleParameter());
            element.Add(AbnormalValueFilterParameter.GetElement());
            element.Add(FlatFieldBatchModeParameter.GetElement());

            return element;
        }


        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {

            // Required: the explicit conversions throw ArgumentNullException when either attribute
            // is missing.
            this.IsFlatFieldCorrectionEnabled = (bool)element.Attribute(ns + "IsFlatFieldCorrectionEnabled");
            this.ThresholdMinMaxRatio = (double)element.Attribute(ns + "ThresholdMinMaxRatio");

            // Each of the three optional attributes is assigned only when present, so a missing
            // one keeps the value that GenDefault or a field initializer gave it.
            XAttribute sampleDiameter = element.Attribute(ns + "SampleDiameter");
            if (sampleDiameter != null)
            {
                this.SampleDiameter = (decimal)sampleDiameter;
            }

            XAttribute scaleOfSlideRatio = element.Attribute(ns + "ScaleOfSlideRatio");
            if (scaleOfSlideRatio != null)
            {
                this.ScaleOfSlideRatio = (int)scaleOfSlideRatio;
            }

            XAttribute doZSearchAtLowMgnification = element.Attribute(ns + "DoZSearchAtLowMgnification");
            if (doZSearchAtLowMgnification != null)
            {
                this.DoZSearchAtLowMgnification = (bool)doZSearchAtLowMgnification;
            }

            // The list is rebuilt from scratch, so the defaults from GenDefault are dropped. If
            // the XML has no band elements, the list is empty and GetSlideRatios then returns null
            // for every lens.
            List<FieldSlideRatioSetting> fieldSlideRatioSettingList = new List<FieldSlideRatioSetting>();
            foreach (XElement item in element.Elements(ns + FieldSlideRatioSetting.Element_Name))
            {
                fieldSlideRatioSettingList.Add(FieldSlideRatioSetting.GetInstance(item));
            }
            this.FieldSlideRatioSettingList = fieldSlideRatioSettingList;

            XElement eDenstyOfFluorescentBeads = element.Element(ns + "DensityOfFluorescentBeads");
            if (eDenstyOfFluorescentBeads != null)
            {
                this.DensityOfFluorescentBeads = NumericSettingItemBase<int>.GetInstance(eDenstyOfFluorescentBeads);
            }

            //-------------
            // Flatfield 特微量設定
            XElement eFlatFieldScaleParameter = element.Element(ns + FlatFieldScaleParameter_Element_Name);
            // When the child is absent, MinScaleImageSize_pixel, MinScaleBeadsArea_pixel and
            // ThinningRateSet keep the defaults 500, 4.0 and {1, 2, 4, 8}.
            if (eFlatFieldScaleParameter != null)
            {
                SetValuesFromXElementFlatFieldScaleParameter(eFlatFieldScaleParameter, ns);
            }

            //---------------
            XElement eAbnormalValueFilterParameter = element.Element(ns + "AbnormalValueFilterParameter");
            // Both branches give a usable object, so GetElement can always serialize this property
            // after a load.
            if (eAbnormalValueFilterParameter != null)
            {
                this.AbnormalValueFilterParameter = AbnormalValueFilterParameter.GetInstance(eAbnormalValueFilterParameter);
            }
            else
            {
                this.AbnormalValueFilterParameter = AbnormalValueFilterParameter.GenDefault();
            }

            //---------------
            XElement eFlatFieldBatchModeParameter = element.Element(ns + "FlatFieldBatchModeParameter");
            // Same fallback rule as the filter parameter above: a missing element gives the type's
            // default instance.
            this.FlatFieldBatchModeParameter = (eFlatFieldBatchModeParameter != null) ?
                FlatFieldBatchModeParameter.GetInstance(eFlatFieldBatchModeParameter) : FlatFieldBatchModeParameter.GenDefault();
        }

        /// <summary>
        /// The attribute names drop the _pixel suffix of the properties;
        /// SetValuesFromXElementFlatFieldScaleParameter reads the same shortened names.
        /// </summary>
        private XElement GetEelemenFlatFieldScaleParameter()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + FlatFieldScaleParameter_Element_Name);

            element.SetAttributeValue(ns + "MinScaleImageSize", MinScaleImageSize_pixel);
            element.SetAttributeValue(ns + "MinScaleBeadsArea", MinScaleBeadsArea_pixel);
            element.Add(GetElementThinningRateSet());

            return element;
        }

        private void SetValuesFromXElementFlatFieldScaleParameter(XElement element, XNamespace ns)
        {
            // Once FlatFieldScaleParameter is present, both attributes and the ThinningRateSet
            // child are required: a missing attribute throws ArgumentNullException, and a missing
            // child is dereferenced as null in GetInstanceThinningRateSet.
            this.MinScaleImageSize_pixel = (int)element.Attribute(ns + "MinScaleImageSize");
            this.MinScaleBeadsArea_pixel = (decimal)element.Attribute(ns + "MinScaleBeadsArea");
            this.ThinningRateSet = GetInstanceThinningRateSet(element.Element(ns + ThinningRateSet_Element_Name));
        }

        /// <summary>
        /// エレメント作成
        /// </summary>
        private XElement GetElementThinningRateSet()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + ThinningRateSet_Element_Name);

            // Rates are written in array order as Value children and come back in the same order.
            for (int i = 0; i < this.ThinningRateSet.Length; i++)
            {
                element.Add(new XElement(ns + ThinningRateSetItem_Element_Name, ThinningRateSet[i]));
            }
            return element;
        }

        private static decimal[] GetInstanceThinningRateSet(XElement element)
        {
            var setting = new List<decimal>();
            // Children of any name are accepted and parsed as decimals, then copied into an array;
            // an empty ThinningRateSet gives a zero-length array.
            foreach (var e in element.Elements())
            {
                setting.Add((decimal)e);
            }
            return setting.ToArray();
        }

        /// <summary>
        /// Builds a fully populated instance that GetElement can serialize without null references;
        /// ScaleOfSlideRatio is left at its field default of 100.
        /// </summary>
        public static FlatFieldCorrectionParameter GenDefault()
        {
            FlatFieldCorrectionParameter parameter = new FlatFieldCorrectionParameter();
            parameter.IsFlatFieldCorrectionEnabled = true;
            parameter.ThresholdMinMaxRatio = 0.01;
            parameter.SampleDiameter = 16.2M;
            parameter.MinScaleImageSize_pixel = 500;
            parameter.MinScaleBeadsArea_pixel = 4.0M;
            parameter.DoZSearchAtLowMgnification = true;
            parameter.ThinningRateSet = new decimal[] { 1, 2, 4, 8 };

            // Value 32 and Default 100 are stored as given; only Value is the current setting, and
            // both must lie inside the Minimum–Maximum range of 1 to 1,000,000.
            parameter.DensityOfFluorescentBeads = new NumericSettingItemBase<int>
            {
                Attribute = new ItemAttr
                {
                    Caption = "Density of beads",
                    Name = "BeadsDensity",
                    Unit = "count / mm2",
                    Description = "Beads density for flat field correction.",
                },
                Default = 100,
                Value = 32,
                Minimum = 1,
                Maximum = 1000000,
            };

            parameter.AbnormalValueFilterParameter = AbnormalValueFilterParameter.GenDefault();
            parameter.FlatFieldBatchModeParameter = FlatFieldBatchModeParameter.GenDefault();

            // The five bands are contiguous from 0 to 200, each High equal to the next Low, so
            // every magnification in [0, 200) matches exactly one band. For example, 60 selects
            // the 60–100 band with seven ratios, while 200 or more matches none.
            parameter.FieldSlideRatioSettingList = new List<FieldSlideRatioSetting>();
            parameter.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting
            {
                LensMagnificationRangeLow = 0,
                LensMagnificationRangeHigh = 10,
                SlideRatios = new List<decimal>{
                   -0.125M,
                   +0.125M,
                },
            });
            parameter.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting
            {
                LensMagnificationRangeLow = 10,
                LensMagnificationRangeHigh = 40,
                SlideRatios = new List<decimal>{
                    -0.5M,
                    -0.25M,
                    +0.25M,
                    +0.5M,
                },
            });
            // From this band upward the ratio lists are symmetric about zero; this band and the
            // next also include 0.0.
            parameter.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting
            {
                LensMagnificationRangeLow = 40,
                LensMagnificationRangeHigh = 60,
                SlideRatios = new List<decimal>{
                    -0.5M,
                    -0.25M,
                    0.0M,
                    +0.25M,
                    +0.5M,
                },
            });
            parameter.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting
            {
                LensMagnificationRangeLow = 60,
                LensMagnificationRangeHigh = 100,
                SlideRatios = new List<decimal>{
                   -0.6M,
                   -0.4M,
                   -0.2M,
                   0.0M,
                   +0.2M,
                   +0.4M,
                   +0.6M,
                },
            });
            parameter.FieldSlideRatioSettingList.Add(new FieldSlideRatioSetting
            {
                LensMagnificationRangeLow = 100,
                LensMagnificationRangeHigh = 200,
                SlideRatios = new List<decimal>{
                   -0.75M,
                   -0.5M,
                   -0.25M,
                   -0.1M,
                   +0.1M,
                   0.25M,
                   0.5M,
                   0.75M,
                },
            });

            return parameter;
        }
    }
}
