using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 画像解析メソッド(名前とパラメータ)
    /// </summary>
    [Serializable]
    public class ImagingMethod
    {
        /// <summary> メソッド名 </summary>
        public string Name { get; set; }

        /// <summary> パラメータ一覧 </summary>
        public List<IValueData> ParameterList { get; set; } = new List<IValueData>();
    }
}
