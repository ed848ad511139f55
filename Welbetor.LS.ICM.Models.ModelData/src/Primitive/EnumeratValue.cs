/*
 * Pairs a selectable value with its display attribute, and builds option lists from plain values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 選択肢の値と、その表示属性
    /// </summary>
    [Serializable]
    public class EnumeratValue<T>
    {
        /// <summary> 値 </summary>
        public T Value { get; set; }

        /// <summary> 表示属性 </summary>
        public ItemAttr Attribute { get; set; }

        /// <summary>
        /// 値の一覧から選択肢を作る(表示名は値の文字列)。
        /// </summary>
        public static List<EnumeratValue<T>> GenValues(IEnumerable<T> values)
        {
            // Name and Caption both take the value's ToString, and ToList enumerates the input
            // only once.
            return values.Select(v => new EnumeratValue<T> { Value = v, Attribute = new ItemAttr { Name = v.ToString(), Caption = v.ToString() } }).ToList();
        }
    }
}
