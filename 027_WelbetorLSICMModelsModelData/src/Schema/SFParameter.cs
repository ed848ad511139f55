using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ソフトウェアフォーカスのパラメータ(対象チャンネル、探索範囲と、観察方法ごとの撮影条件)
    /// </summary>
    [Serializable]
    public class SFParameter : List<SFMethodParameter>, ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "SFParameter";

        /// <summary> フォーカスに使うチャンネルの番号 </summary>
        public int TargetCh { get; set; }

        /// <summary> 探索範囲[μm] </summary>
        public decimal SFRange { get; set; }

        /// <summary> 探索のスライス数 </summary>
        public int SFSlices { get; set; }

        /// <summary> ソフトウェアフォーカスを行う場所 </summary>
        public FocusLocationType SFFocusLocation { get; set; } = FocusLocationType.EveryField;

        /// <summary>
        /// ICM の、観察方法ごとの既定の撮影条件: ビニングは使えるうちの最大(明るく速く撮る)、
        /// ゲインは先頭の選択肢。
        /// </summary>
        public static SFParameter GenDefault_ICM(int[] availableBinnings)
        {
            int binning = availableBinnings == null || availableBinnings.Length == 0 ? 1 : availableBinnings.Max();
            return GenDefault(binning, () => new GainSelectParameter { Index = 0 });
        }

        /// <summary>
        /// CV1000 の、観察方法ごとの既定の撮影条件: ビニング 2、ゲイン値 20。
        /// </summary>
        public static SFParameter GenDefault_CV1000()
        {
            return GenDefault(2, () => new GainValueParameter { Value = 20 });
        }

        /// <summary>
        /// 各観察方法に、出力 50、露光 100 ms の撮影条件を作る。
        /// </summary>
        private static SFParameter GenDefault(int binning, Func<IGainParameter> gain)
        {
            var parameter = new SFParameter();
            parameter.AddRange(Enum.GetValues(typeof(MethodType)).Cast<MethodType>()
                .Select(method => new SFMethodParameter { Method = method, Power = 50M, Exposure = 100M, Binning = binning, Gain = gain() }));
            return parameter;
        }

        /// <summary>
        /// フォーカスに使うチャンネル(番号が TargetCh のもの、無ければ先頭)と、その観察方法の撮影条件
        /// (無ければ null)を返す。チャンネル一覧が空なら例外。
        /// </summary>
        public SFMethodParameter GetSFMethodParameter(ChannelList chList, out Channel ch)
        {
            ch = chList.FirstOrDefault(item => item.Number == this.TargetCh) ?? chList.First();
            var method = ch.Method;
            return this.FirstOrDefault(item => item.Method == method);
        }

        /// <summary>
        /// xmlからインスタンスを生成する(SFFocusLocation は省略可、他の属性は必須)
        /// </summary>
        public static SFParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var parameter = new SFParameter
            {
                TargetCh = (int)element.Attribute(ns + nameof(TargetCh)),
                SFRange = (decimal)element.Attribute(ns + nameof(SFRange)),
                SFSlices = (int)element.Attribute(ns + nameof(SFSlices)),
                SFFocusLocation = element.Attribute(ns + nameof(SFFocusLocation)) is XAttribute location
                    ? (FocusLocationType)Enum.Parse(typeof(FocusLocationType), location.Value) : FocusLocationType.EveryField,
            };
            parameter.AddRange(element.Elements(ns + SFMethodParameter.Element_Name).Select(SFMethodParameter.GetInstance));
            return parameter;
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(TargetCh), this.TargetCh);
            element.SetAttributeValue(ns + nameof(SFRange), this.SFRange);
            element.SetAttributeValue(ns + nameof(SFSlices), this.SFSlices);
            element.SetAttributeValue(ns + nameof(SFFocusLocation), this.SFFocusLocation);
            element.Add(this.Select(item => item.GetElement()));
            return element;
        }

        /// <summary>
        /// 各撮影条件も複製する
        /// </summary>
        public object Clone()
        {
            var clone = new SFParameter { TargetCh = this.TargetCh, SFRange = this.SFRange, SFSlices = this.SFSlices, SFFocusLocation = this.SFFocusLocation };
            clone.AddRange(this.Select(item => (SFMethodParameter)item.Clone()));
            return clone;
        }
    }
}
