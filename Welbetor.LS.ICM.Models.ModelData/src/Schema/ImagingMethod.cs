/*
 * Holds one image analysis method (its name, kind, output object name and parameter values) and
 * copies it so that the copy owns its own parameter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 画像解析メソッド(名前、種類、パラメータ、出力の名前)
    /// </summary>
    [Serializable]
    public class ImagingMethod : ICloneable
    {
        /// <summary> メソッド名 </summary>
        public string MethodName { get; set; }

        /// <summary> メソッドの種類 </summary>
        public AnalysisMethodType MethodType { get; set; }

        /// <summary> 出力するオブジェクトの名前 </summary>
        public string OutputObjectName { get; set; }

        /// <summary> パラメータ一覧 </summary>
        public List<IValueData> ParameterList { get; set; } = new List<IValueData>();

        /// <summary> 複製(パラメータも複製する) </summary>
        public object Clone()
        {
            var clone = (ImagingMethod)this.MemberwiseClone();
            // MemberwiseClone alone would share the list, so each parameter is cloned through
            // IValueData.Clone; editing a copy's parameter then leaves the source method
            // unchanged.
            clone.ParameterList = this.ParameterList.Select(p => (IValueData)p.Clone()).ToList();
            return clone;
        }
    }
}
