using System;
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

        /// <summary>
        /// xmlからインスタンスを生成する(属性はすべて必須)
        /// </summary>
        public static TimelapsSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new TimelapsSetting
            {
                TimelapseSelectType = (ETimelapseSelectType)Enum.Parse(typeof(ETimelapseSelectType), element.Attribute(ns + nameof(TimelapseSelectType)).Value),
                Interval = (TimeSpan)element.Attribute(ns + nameof(Interval)),
                Iteration = (int)element.Attribute(ns + nameof(Iteration)),
                TotalPeriod = (TimeSpan)element.Attribute(ns + nameof(TotalPeriod)),
                FPS = (decimal)element.Attribute(ns + nameof(FPS)),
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
            return element;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
