using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ソフトウェアフォーカスの、観察方法ごとの撮影条件
    /// </summary>
    [Serializable]
    public class SFMethodParameter : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "SFMethodParameter";

        /// <summary> 観察方法 </summary>
        public MethodType Method { get; set; }

        /// <summary> 光源の出力 </summary>
        public decimal Power { get; set; }

        /// <summary> 露光時間[ms] </summary>
        public decimal Exposure { get; set; }

        /// <summary> ビニング </summary>
        public int Binning { get; set; } = 1;

        /// <summary> カメラのゲイン(無ければ null) </summary>
        public IGainParameter Gain { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(属性はすべて必須、ゲインは省略可)
        /// </summary>
        public static SFMethodParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new SFMethodParameter
            {
                Method = (MethodType)Enum.Parse(typeof(MethodType), element.Attribute(ns + nameof(Method)).Value),
                Power = (decimal)element.Attribute(ns + nameof(Power)),
                Exposure = (decimal)element.Attribute(ns + nameof(Exposure)),
                Binning = (int)element.Attribute(ns + nameof(Binning)),
                Gain = element.Element(ns + GainParameterIO.Element_Name) is XElement gain ? GainParameterIO.GetInstance(gain) : null,
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(Method), this.Method);
            element.SetAttributeValue(ns + nameof(Power), this.Power);
            element.SetAttributeValue(ns + nameof(Exposure), this.Exposure);
            element.SetAttributeValue(ns + nameof(Binning), this.Binning);
            if (this.Gain != null)
            {
                element.Add(GainParameterIO.GetElement(this.Gain));
            }
            return element;
        }

        public object Clone()
        {
            var clone = (SFMethodParameter)this.MemberwiseClone();
            clone.Gain = (IGainParameter)this.Gain?.Clone();
            return clone;
        }
    }
}
