using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 選択肢から選ぶ設定項目(値、既定値、選択肢と表示属性)
    /// </summary>
    [Serializable]
    public class EnumeratableSettingItemBase<T>
    {
        /// <summary> 表示属性 </summary>
        public ItemAttr Attribute { get; set; }

        /// <summary> 値 </summary>
        public T Value { get; set; }

        /// <summary> 既定値 </summary>
        public T Default { get; set; }

        /// <summary> 選択肢 </summary>
        public List<EnumeratValue<T>> SelectableValues { get; set; } = new List<EnumeratValue<T>>();
    }
}
