/*
 * A list of the lens names usable for bottom-thickness measurement that also converts itself to
 * and from XML. Each entry is written as a Value child in list order. Reading appends the text of
 * every child element, whatever its name, to a fresh instance. Because the class derives from
 * List<string>, callers use it directly as a list.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 底面厚測定システムで利用可能レンズのリスト
    /// </summary>
    [System.Serializable]
    public class MeasureBottomThicknessLensList : List<string>//ダウンキャストが必要なのでクラスに乗せておく
    {
        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "MeasureBottomThicknessLensList";

        /// <summary>各項目のXML要素名</summary>
        public const string Sub_Element_Name = "Value";
        #endregion
        #region Methods
        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static MeasureBottomThicknessLensList GetInstance(XElement element)
        {
            var info = new MeasureBottomThicknessLensList();
            info.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return info;
        }

        /// <summary>
        /// XElement形式でインスタンスの値を取得します。
        /// </summary>
        /// <returns>XElementインスタンス</returns>
        public XElement GetElement()
        {
            var ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);

            for (int index = 0; index < this.Count; index++)
            {
                // Duplicates and empty strings are written as they are. A null entry gives an
                // empty Value element, which reads back as an empty string.
                element.Add(new XElement(ns + Sub_Element_Name, this[index]));
            }

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // A null element throws NullReferenceException here, so the list element must exist.
            foreach (var elm in element.Elements())
            {
                this.Add((string)elm);
            }
        }
        #endregion

        #region Default value
        /// <summary>
        /// デフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static MeasureBottomThicknessLensList GenDefault()
        {
            // The entries are the product names of two default objective lenses, taken from
            // ObjectiveLens's generators on each call.
            return new MeasureBottomThicknessLensList
            {
                ObjectiveLens.GenDefault_UPLSAPO10X2().ProductInformation.Name,
                ObjectiveLens.GenDefault_UPLXAPO10X().ProductInformation.Name,
            };
        }
        #endregion
    }
}
