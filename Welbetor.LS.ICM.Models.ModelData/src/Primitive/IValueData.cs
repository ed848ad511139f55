using System;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 名前付きの値(<see cref="ValueData{T}"/>)を型に依らず扱うインタフェース
    /// </summary>
    public interface IValueData : ICloneable
    {
        /// <summary>名称</summary>
        string Name { get; set; }

        /// <summary>値の型</summary>
        Type ValueType { get; }

        /// <summary>値(object 型)</summary>
        object ValueObj { get; }

        /// <summary>値の型から決まる要素名で XML 要素を取得する。</summary>
        XElement GetElement();

        /// <summary>指定した要素名で XML 要素を取得する。</summary>
        XElement GetElement(string elementName);
    }
}
