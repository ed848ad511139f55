/*
 * Maps objective model names to recommended Z step widths in µm. Each ZProperStep holds an
 * optional resolution-based value and an optional view-based value, and a ZProperStepMode picks
 * one of them. The dictionary loads from and saves to one element with one ZProperStep child per
 * entry. HasValue lets callers check a lens and mode before GetValue, which throws when the value
 * is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 対物レンズの型名ごとの Z スタックの推奨刻み幅(ZPositions の一部)
    /// </summary>
    [Serializable]
    public class ZProperStepDic : Dictionary<string, ZProperStep>
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ZProperStepDic";

        /// <summary>
        /// 型名のレンズにそのモードの推奨刻み幅があるか
        /// </summary>
        public bool HasValue(string modelName, ZProperStepMode mode)
        {
            ZProperStep step;
            // A null modelName returns false instead of reaching TryGetValue, which rejects null
            // keys. A known lens whose selected value is null also returns false.
            return modelName != null && this.TryGetValue(modelName, out step) && step.GetValueOrNull(mode).HasValue;
        }

        /// <summary>
        /// xmlからインスタンスを生成する
        /// </summary>
        public static ZProperStepDic GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var dic = new ZProperStepDic();
            foreach (XElement item in element.Elements(ns + ZProperStep.Element_Name))
            {
                ZProperStep step = ZProperStep.GetInstance(item);
                // The indexer is used instead of Add, so a duplicate ModelName keeps the last
                // element rather than throwing. A step without a ModelName gives a null key, which
                // the indexer rejects with an exception.
                dic[step.ModelName] = step;
            }
            return dic;
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Entries are written in dictionary enumeration order. No separate key is written
            // because each step carries its own ModelName.
            return new XElement(ns + Element_Name, this.Values.Select(step => step.GetElement()));
        }
    }

    /// <summary>
    /// 一つのレンズの推奨刻み幅[um](0 はスライス一枚を推奨)
    /// </summary>
    [Serializable]
    public class ZProperStep
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ZProperStep";

        /// <summary> 対物レンズの型名 </summary>
        public string ModelName { get; set; }

        /// <summary> 分解能から決めた刻み幅[um] </summary>
        public decimal? Resolution { get; set; }

        /// <summary> 視野番号から決めた刻み幅[um] </summary>
        public decimal? View { get; set; }

        /// <summary> モードの刻み幅(無ければ null) </summary>
        public decimal? GetValueOrNull(ZProperStepMode mode)
        {
            // Any mode other than View selects Resolution.
            return mode == ZProperStepMode.View ? this.View : this.Resolution;
        }

        /// <summary> モードの刻み幅(無ければ例外) </summary>
        public decimal GetValue(ZProperStepMode mode)
        {
            decimal? value = this.GetValueOrNull(mode);
            if (!value.HasValue)
            {
                throw new InvalidOperationException(string.Format("No {0} Z step is defined for {1}.", mode, this.ModelName));
            }
            return value.Value;
        }

        public static ZProperStep GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new ZProperStep
            {
                ModelName = (string)element.Attribute(ns + nameof(ModelName)),
                Resolution = (decimal?)element.Attribute(ns + nameof(Resolution)),
                View = (decimal?)element.Attribute(ns + nameof(View)),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(ModelName), this.ModelName);
            element.SetAttributeValue(ns + nameof(Resolution), this.Resolution);
            // SetAttributeValue with a null value removes the attribute, so an absent step width
            // is omitted and reads back as null.
            element.SetAttributeValue(ns + nameof(View), this.View);
            return element;
        }
    }
}
