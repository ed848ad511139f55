/*
 * Holds a time-lapse acquisition plan: interval and count, total period and frame rate for fast or
 * live capture, soft-focus frequency, and a list of events that change the interval. It converts
 * the plan to and from one XML element, with the events as child elements. The number of frames
 * depends on the selected type. Fast and Live compute it from total period times frame rate, and
 * other types use the stored Iteration. Clone copies the events deeply, so the copy's list can be
 * edited on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema.R104
{
    /// <summary>
    /// タイムラプス設定
    /// </summary>
    [Serializable]
    public class TimelapsSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "TimelapsSetting";

        /// <summary> 撮影の種類 </summary>
        public ETimelapseSelectType TimelapseSelectType { get; set; }

        /// <summary> 撮影間隔 </summary>
        public TimeSpan Interval { get; set; }

        /// <summary> 撮影回数 </summary>
        public int Iteration { get; set; }

        /// <summary> 撮影時間の合計 </summary>
        public TimeSpan TotalPeriod { get; set; }

        /// <summary> ライブ撮影のフレームレート[fps] </summary>
        public decimal FPS { get; set; }

        /// <summary> 撮影時間の合計をフレームレートで決めるか </summary>
        public bool UseFPS { get; set; }

        /// <summary> 加速タイムラプスのフレームレート(丸める前の値)[fps] </summary>
        public decimal FPSPresise { get; set; }

        /// <summary> 加速タイムラプス(100fps まで)か </summary>
        public bool Is100FPS { get; set; }

        /// <summary> ソフトフォーカスの頻度 </summary>
        public ESoftFocusFrequency SoftFocusFrequency { get; set; }

        /// <summary> 撮影間隔を変えるイベント(回数の順) </summary>
        public List<TimelapsEvent> TimelapsEventList { get; set; } = new List<TimelapsEvent>();

        /// <summary>
        /// 撮影時間の合計の間にフレームレートで撮る回数(加速タイムラプスでは丸める前の値で数える)。
        /// 例: 10 秒を 2.5fps で 25 回。
        /// </summary>
        public int FastIteration
        {
            // Uses FPSPresise when Is100FPS is set and FPS otherwise, then floors the result, so
            // partial frames are dropped. For example, 10.5 s at 2 fps gives 21, and 3 s at 0.3
            // fps gives 0 because 0.9 floors to 0. A zero period or a zero rate gives 0.
            get { return (int)Math.Floor(this.TotalPeriod.TotalSeconds * (double)(this.Is100FPS ? this.FPSPresise : this.FPS)); }
        }

        /// <summary>
        /// 選んだ撮り方での撮影回数(加速タイムラプスとライブは FastIteration、他は Iteration)
        /// </summary>
        public int SelectedIteration
        {
            get
            {
                // Only Fast and Live use the computed count; any other type returns Iteration as
                // stored.
                return this.TimelapseSelectType == ETimelapseSelectType.Fast || this.TimelapseSelectType == ETimelapseSelectType.Live
                    ? this.FastIteration : this.Iteration;
            }
        }

        /// <summary>
        /// xmlからインスタンスを生成する(属性はすべて必須)
        /// </summary>
        public static TimelapsSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // TimelapseSelectType, Interval, Iteration, TotalPeriod and FPS are required, and a
            // missing one throws. When absent, UseFPS and Is100FPS become false, FPSPresise
            // becomes 0 and SoftFocusFrequency takes the enum's default. Enum.Parse is
            // case-sensitive and throws on text that is neither a member name nor a number. The
            // TimeSpan casts expect XML duration text, the form SetAttributeValue writes.
            return new TimelapsSetting
            {
                TimelapseSelectType = (ETimelapseSelectType)Enum.Parse(typeof(ETimelapseSelectType), element.Attribute(ns + nameof(TimelapseSelectType)).Value),
                Interval = (TimeSpan)element.Attribute(ns + nameof(Interval)),
                Iteration = (int)element.Attribute(ns + nameof(Iteration)),
                TotalPeriod = (TimeSpan)element.Attribute(ns + nameof(TotalPeriod)),
                FPS = (decimal)element.Attribute(ns + nameof(FPS)),
                UseFPS = (bool?)element.Attribute(ns + nameof(UseFPS)) ?? false,
                FPSPresise = (decimal?)element.Attribute(ns + nameof(FPSPresise)) ?? 0m,
                Is100FPS = (bool?)element.Attribute(ns + nameof(Is100FPS)) ?? false,
                SoftFocusFrequency = element.Attribute(ns + nameof(SoftFocusFrequency)) == null ? default(ESoftFocusFrequency)
                    : (ESoftFocusFrequency)Enum.Parse(typeof(ESoftFocusFrequency), element.Attribute(ns + nameof(SoftFocusFrequency)).Value),
                TimelapsEventList = element.Elements(ns + TimelapsEvent.Element_Name).Select(TimelapsEvent.GetInstance).ToList(),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(TimelapseSelectType), this.TimelapseSelectType);
            element.SetAttributeValue(ns + nameof(Interval), this.Interval);
            element.SetAttributeValue(ns + nameof(Iteration), this.Iteration);
            element.SetAttributeValue(ns + nameof(TotalPeriod), this.TotalPeriod);
            element.SetAttributeValue(ns + nameof(FPS), this.FPS);
            element.SetAttributeValue(ns + nameof(UseFPS), this.UseFPS);
            element.SetAttributeValue(ns + nameof(FPSPresise), this.FPSPresise);
            element.SetAttributeValue(ns + nameof(Is100FPS), this.Is100FPS);
            element.SetAttributeValue(ns + nameof(SoftFocusFrequency), this.SoftFocusFrequency);
            // Events are added after the attributes, as child elements in list order. GetInstance
            // reads them back in document order, so the list order is kept.
            element.Add(this.TimelapsEventList.Select(e => e.GetElement()));
            return element;
        }

        public object Clone()
        {
            // MemberwiseClone would leave both objects sharing one event list, so the clone gets a
            // new list of cloned events.
            var clone = (TimelapsSetting)this.MemberwiseClone();
            clone.TimelapsEventList = this.TimelapsEventList.Select(e => (TimelapsEvent)e.Clone()).ToList();
            return clone;
        }
    }

    /// <summary>
    /// 撮影間隔を変えるイベント(NumberTrigger 回目の撮影から ChangingInterval の間隔にする)
    /// </summary>
    [Serializable]
    public class TimelapsEvent : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "TimelapsEvent";

        /// <summary> 間隔を変える撮影の回数 </summary>
        public int NumberTrigger { get; set; }

        /// <summary> 変えた後の撮影間隔 </summary>
        public TimeSpan ChangingInterval { get; set; }

        /// <summary>
        /// Both attributes are required; a missing one throws at the cast.
        /// </summary>
        public static TimelapsEvent GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new TimelapsEvent
            {
                NumberTrigger = (int)element.Attribute(ns + nameof(NumberTrigger)),
                ChangingInterval = (TimeSpan)element.Attribute(ns + nameof(ChangingInterval)),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(NumberTrigger), this.NumberTrigger);
            element.SetAttributeValue(ns + nameof(ChangingInterval), this.ChangingInterval);
            return element;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
