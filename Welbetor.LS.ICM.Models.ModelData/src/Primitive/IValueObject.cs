using System;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 値オブジェクトの共通インタフェース
    /// </summary>
    public interface IValueObject : ICloneable
    {
        /// <summary>
        /// 値オブジェクトのXML要素を取得します。
        /// </summary>
        /// <param name="elementName">値を表す要素名。</param>
        /// <returns>
        /// 値を表すXML要素。
        /// </returns>
        XElement GetElement(string elementName);
    }
}
