using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// フォーカス設定
    /// </summary>
    [Serializable]
    public class FocusSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "FocusSetting";

        /// <summary> ソフトウェアフォーカス(画像AF)を使うかどうか </summary>
        public bool IsSoftFocusEnabled { get; set; }

        /// <summary> ソフトウェアフォーカスのパラメータ </summary>
        public SFParameter SFParameter { get; set; } = SFParameter.GenDefault_ICM(null);

        /// <summary> レーザー AF を使うかどうか </summary>
        public bool IsUseAF { get; set; }

        /// <summary> AF 済みの視野でも、視野が変わるたびに AF し直すかどうか </summary>
        public bool IsAutoFocusEnabled { get; set; }

        /// <summary> ソフトウェアフォーカスをタイムポイントごとに(全ウェルで毎回)行うかどうか </summary>
        public bool IsSoftFocusRunEveryTimepoint { get; set; }

        /// <summary> Where the laser AF takes its focus </summary>
        public LaserAFType LaserAFType { get; set; }

        /// <summary> AF を行う場所: the AF mode's; Center of Well (UseCenter) and Center of Area (UseNeighbor) once an area at its centre, the others at every field </summary>
        public FocusLocationType AFFocusLocation => this.LaserAFType == LaserAFType.UseCenter || this.LaserAFType == LaserAFType.UseNeighbor ? FocusLocationType.CenterArea : FocusLocationType.EveryField;

        /// <summary> 画像で焦点を探す(Z サーチ)範囲[um] </summary>
        public decimal ImageFocusRange { get; set; } = Default_ImageFocusRange;

        /// <summary> 画像で焦点を探す(Z サーチ)枚数 </summary>
        public int ImageFocusSlices { get; set; } = Default_ImageFocusSlices;

        /// <summary> 予測 AF の設定 </summary>
        public PredictionAFParameter PredictionAFParameter { get; set; } = new PredictionAFParameter();

        /// <summary> Acquisition parameters of the sample Z search (empty until set) </summary>
        public ZSearchParameter ZSearchParameter { get; set; } = new ZSearchParameter();

        /// <summary> Z サーチの範囲と枚数の既定値(10 um 刻み) </summary>
        private const decimal Default_ImageFocusRange = 200M;
        private const int Default_ImageFocusSlices = 21;

        /// <summary>
        /// xmlからインスタンスを生成する(IsUseAF, IsAutoFocusEnabled, IsSoftFocusRunEveryTimepoint 他の追加の項目は省略可)
        /// </summary>
        public static FocusSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new FocusSetting
            {
                IsSoftFocusEnabled = (bool)element.Attribute(ns + nameof(IsSoftFocusEnabled)),
                SFParameter = SFParameter.GetInstance(element.Element(ns + SFParameter.Element_Name)),
                IsUseAF = (bool?)element.Attribute(ns + nameof(IsUseAF)) ?? false,
                IsAutoFocusEnabled = (bool?)element.Attribute(ns + nameof(IsAutoFocusEnabled)) ?? false,
                IsSoftFocusRunEveryTimepoint = (bool?)element.Attribute(ns + nameof(IsSoftFocusRunEveryTimepoint)) ?? false,
                ImageFocusRange = (decimal?)element.Attribute(ns + nameof(ImageFocusRange)) ?? Default_ImageFocusRange,
                ImageFocusSlices = (int?)element.Attribute(ns + nameof(ImageFocusSlices)) ?? Default_ImageFocusSlices,
                PredictionAFParameter = element.Element(ns + PredictionAFParameter.Element_Name) == null ? new PredictionAFParameter()
                    : PredictionAFParameter.GetInstance(element.Element(ns + PredictionAFParameter.Element_Name)),
                LaserAFType = element.Attribute(ns + nameof(LaserAFType)) == null ? default(LaserAFType)
                    : (LaserAFType)System.Enum.Parse(typeof(LaserAFType), element.Attribute(ns + nameof(LaserAFType)).Value),
                ZSearchParameter = element.Element(ns + ZSearchParameter.Element_Name) == null ? new ZSearchParameter()
                    : ZSearchParameter.GetInstance(element.Element(ns + ZSearchParameter.Element_Name)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(IsSoftFocusEnabled), this.IsSoftFocusEnabled);
            element.SetAttributeValue(ns + nameof(IsUseAF), this.IsUseAF);
            element.SetAttributeValue(ns + nameof(IsAutoFocusEnabled), this.IsAutoFocusEnabled);
            element.SetAttributeValue(ns + nameof(IsSoftFocusRunEveryTimepoint), this.IsSoftFocusRunEveryTimepoint);
            element.SetAttributeValue(ns + nameof(LaserAFType), this.LaserAFType);
            element.SetAttributeValue(ns + nameof(ImageFocusRange), this.ImageFocusRange);
            element.SetAttributeValue(ns + nameof(ImageFocusSlices), this.ImageFocusSlices);
            element.Add(this.SFParameter.GetElement());
            element.Add(this.PredictionAFParameter.GetElement());
            element.Add(this.ZSearchParameter.GetElement());
            return element;
        }

        /// <summary>
        /// CV1000 の既定(CV1000 は AF ユニットを持たないのでソフトフォーカスで合わせる)
        /// </summary>
        public static FocusSetting GenDefault_CV1000()
        {
            return new FocusSetting { IsSoftFocusEnabled = true, SFParameter = SFParameter.GenDefault_CV1000() };
        }

        /// <summary>
        /// ICM の既定(レーザー AF を使い、ソフトフォーカスは使わない。Z サーチは既定の範囲と枚数)
        /// </summary>
        public static FocusSetting GenDefault_ICM()
        {
            return new FocusSetting { IsSoftFocusEnabled = false };
        }

        /// <summary>
        /// 予測 AF(Pre AF)の設定(AF の種類と予測 AF の点)を source のものに戻す
        /// </summary>
        public void RestorePreAFSetting(FocusSetting source)
        {
            this.LaserAFType = source.LaserAFType;
            this.PredictionAFParameter = (PredictionAFParameter)source.PredictionAFParameter.Clone();
        }

        public object Clone()
        {
            var clone = (FocusSetting)this.MemberwiseClone();
            clone.SFParameter = (SFParameter)this.SFParameter.Clone();
            clone.ZSearchParameter = (ZSearchParameter)this.ZSearchParameter?.Clone();
            clone.PredictionAFParameter = (PredictionAFParameter)this.PredictionAFParameter.Clone();
            return clone;
        }
    }
}
