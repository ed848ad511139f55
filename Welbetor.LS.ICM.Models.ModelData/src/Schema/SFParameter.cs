/*
 * Holds the software-focus settings (target channel, search range, slice count and image AF type)
 * together with one acquisition setting per observation method, stored as SFMethodParameter items
 * of the list. GetInstance reads an SFParameter element, and GetElement writes one back with the
 * same attribute and child names, so a round trip keeps the four settings and the items in order.
 * The GenDefault_ methods fill the list with one item per MethodType value. GetSFMethodParameter
 * picks the item whose method matches the target channel. SingleOrDefault, Where and GetElement
 * cast every item to SFMethodParameter, so the list must hold nothing else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ソフトウェアフォーカスのパラメータ(対象チャンネル、探索範囲と、観察方法ごとの撮影条件)。
    /// 撮影条件の一覧はフォーカスの撮影条件の一覧(AcquisitionMethodParameterList)で、項目は SFMethodParameter。
    /// 項目を SFMethodParameter として読む SingleOrDefault と Where を持つ。
    /// </summary>
    [Serializable]
    public class SFParameter : AcquisitionMethodParameterList
    {
        public const string Element_Name = "SFParameter";

        /// <summary> フォーカスに使うチャンネルの番号 </summary>
        public int TargetCh { get; set; }

        /// <summary> 探索範囲 [um] </summary>
        public decimal SFRange { get; set; }

        /// <summary> 探索のスライス数 </summary>
        public int SFSlices { get; set; }

        /// <summary> ソフトウェアフォーカスを行う場所: the image AF mode's; Center of Area (useneighbor) and Center of Well (use3point) once an area at its centre, Every Field at every field </summary>
        public FocusLocationType SFFocusLocation => this.ImageAFType == ImageAFType.useneighbor || this.ImageAFType == ImageAFType.use3point ? FocusLocationType.CenterArea : FocusLocationType.EveryField;

        /// <summary> 画像 AF の焦点の取り方 </summary>
        public ImageAFType ImageAFType { get; set; }

        /// <summary> 観察方法ごとの撮影条件のうち、predicate を満たす一つ(無ければ null) </summary>
        public SFMethodParameter SingleOrDefault(Func<SFMethodParameter, bool> predicate)
        {
            // Throws InvalidCastException if any item is not an SFMethodParameter, and
            // InvalidOperationException when more than one item matches.
            return this.Cast<SFMethodParameter>().SingleOrDefault(predicate);
        }

        /// <summary> 観察方法ごとの撮影条件のうち、predicate を満たすもの </summary>
        public IEnumerable<SFMethodParameter> Where(Func<SFMethodParameter, bool> predicate)
        {
            // The cast and the filter are deferred, so they run only when the result is
            // enumerated, and they see the list as it is at that time.
            return this.Cast<SFMethodParameter>().Where(predicate);
        }

        /// <summary>
        /// ICM の、観察方法ごとの既定の撮影条件: ビニングは使えるうちの最大(明るく速く撮る)、ゲインは先頭の選択肢。
        /// </summary>
        public static SFParameter GenDefault_ICM(int[] availableBinnings)
        {
            // A null or empty array falls back to binning 1; for example, {1, 2, 4} gives 4.
            int binning = availableBinnings == null || availableBinnings.Length == 0 ? 1 : availableBinnings.Max();
            // The factory is called once per item, so each method gets its own gain object instead
            // of sharing one instance.
            return GenDefault(binning, () => new GainSelectParameter { Index = 0 });
        }

        /// <summary> SS2000 を付けた装置の既定(ICM と同じ) </summary>
        public static SFParameter GenDefault_SS2000(int[] availableBinnings)
        {
            return GenDefault_ICM(availableBinnings);
        }

        /// <summary> CV1000 の既定: ビニング 2、ゲイン値 20 </summary>
        public static SFParameter GenDefault_CV1000()
        {
            return GenDefault(2, () => new GainValueParameter { Value = 20 });
        }

        /// <summary>
        /// Shared builder: a range of 20 um over 11 slices gives a step of 2 um (20 / (11 - 1) by
        /// CalcStepHeight_um); TargetCh and ImageAFType keep their type defaults.
        /// </summary>
        private static SFParameter GenDefault(int binning, Func<IGainParameter> gain)
        {
            var parameter = new SFParameter { SFRange = 20M, SFSlices = 11 };
            // One item per value that Enum.GetValues returns for MethodType, each with power 50
            // and exposure 100.
            parameter.AddRange(Enum.GetValues(typeof(MethodType)).Cast<MethodType>()
                .Select(method => new SFMethodParameter { Method = method, Power = 50M, Exposure = 100, Binning = binning, Gain = gain() }));
            return parameter;
        }

        /// <summary>
        /// 対象チャンネル(無ければ先頭のチャンネル)ch の観察方法の撮影条件
        /// </summary>
        public SFMethodParameter GetSFMethodParameter(ChannelList chList, out Channel ch)
        {
            // Falls back to the first channel when none is numbered TargetCh; First throws
            // InvalidOperationException on an empty channel list.
            ch = chList.FirstOrDefault(item => item.Number == this.TargetCh) ?? chList.First();
            var method = ch.Method;
            // Returns null when no item has the channel's method; when several do, the first wins,
            // unlike SingleOrDefault, which throws.
            return this.Where(item => item.Method == method).FirstOrDefault();
        }

        /// <summary>
        /// xmlからインスタンスを生成する(ImageAFType は省略可、他の属性は必須)
        /// </summary>
        public static SFParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // The explicit XAttribute casts throw ArgumentNullException when a required attribute
            // is missing and FormatException when it is malformed; Enum.Parse throws on a name it
            // does not know.
            var parameter = new SFParameter
            {
                TargetCh = (int)element.Attribute(ns + nameof(TargetCh)),
                SFRange = (decimal)element.Attribute(ns + nameof(SFRange)),
                SFSlices = (int)element.Attribute(ns + nameof(SFSlices)),
                ImageAFType = element.Attribute(ns + nameof(ImageAFType)) is XAttribute imageAF
                    ? (ImageAFType)Enum.Parse(typeof(ImageAFType), imageAF.Value) : default(ImageAFType),
            };
            // Only child elements with SFMethodParameter's name in this namespace become items,
            // kept in document order; any other child is ignored.
            parameter.AddRange(element.Elements(ns + SFMethodParameter.Element_Name).Select(SFMethodParameter.GetInstance));
            return parameter;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(TargetCh), this.TargetCh);
            element.SetAttributeValue(ns + nameof(SFRange), this.SFRange);
            element.SetAttributeValue(ns + nameof(SFSlices), this.SFSlices);
            // The enum is written as its member name, which is the form Enum.Parse in GetInstance
            // reads back.
            element.SetAttributeValue(ns + nameof(ImageAFType), this.ImageAFType);
            element.Add(this.Cast<SFMethodParameter>().Select(item => item.GetElement()));
            return element;
        }

        public override object Clone()
        {
            // Only the four properties declared here are set on the clone; how the items are
            // copied is left to the base Clone.
            var clone = (SFParameter)base.Clone();
            clone.TargetCh = this.TargetCh;
            clone.SFRange = this.SFRange;
            clone.SFSlices = this.SFSlices;
            clone.ImageAFType = this.ImageAFType;
            return clone;
        }
    }
}
