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
        public SFParameter SFParameter { get; set; } = new SFParameter();

        /// <summary> レーザー AF を使うかどうか </summary>
        public bool IsUseAF { get; set; }

        /// <summary> AF 済みの視野でも、視野が変わるたびに AF し直すかどうか </summary>
        public bool IsAutoFocusEnabled { get; set; }

        /// <summary> AF を行う場所 </summary>
        public FocusLocationType AFFocusLocation { get; set; } = FocusLocationType.EveryField;

        /// <summary>
        /// xmlからインスタンスを生成する(IsUseAF, IsAutoFocusEnabled, AFFocusLocation は省略可、他は必須)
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
                AFFocusLocation = element.Attribute(ns + nameof(AFFocusLocation)) is XAttribute location
                    ? (FocusLocationType)Enum.Parse(typeof(FocusLocationType), location.Value) : FocusLocationType.EveryField,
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
            element.SetAttributeValue(ns + nameof(AFFocusLocation), this.AFFocusLocation);
            element.Add(this.SFParameter.GetElement());
            return element;
        }

        /// <summary>
        /// CV1000 の既定(CV1000 は AF ユニットを持たないのでソフトフォーカスで合わせる)
        /// </summary>
        public static FocusSetting GenDefault_CV1000()
        {
            return new FocusSetting { IsSoftFocusEnabled = true };
        }

        public object Clone()
        {
            var clone = (FocusSetting)this.MemberwiseClone();
            clone.SFParameter = (SFParameter)this.SFParameter.Clone();
            return clone;
        }
    }
}
