/*
 * Wraps the Z-position search settings used for self-diagnosis and converts them to and from XML
 * as a single child element. GetInstance fills the object from the child found by name, and
 * GetElement writes it back. Clone makes a deep copy, so changes to the copy's search settings do
 * not reach the original.
 */
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 底面厚測定のための個別の設定
    /// </summary>
    /// <remarks>モデルクラスの命名ルールが無いので、Schemaクラスと名に付けておく</remarks>
    [System.Serializable]
    public class SelfDiagnosisParameter : System.ICloneable
    {
        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "SelfDiagnosisParameter";
        #endregion

        #region Fields
        private SelfDiagnosisZSearchParameter selfDiagnosisZSearchParameter;
        #endregion

        #region Properties
        /// <summary>Z位置探索パラメータ</summary>
        public SelfDiagnosisZSearchParameter SelfDiagnosisZSearchParameter { get => selfDiagnosisZSearchParameter; set => selfDiagnosisZSearchParameter = value; }
        #endregion

        #region Methods
        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static SelfDiagnosisParameter GetInstance(XElement element)
        {
            var info = new SelfDiagnosisParameter();
            // Qualified with Util because this file has no using directive for it.
            info.SetValuesFromXElement(element, Util.ICMSchemaUtil.NS);

            return info;
        }

        /// <summary>
        /// XElement形式でインスタンスの値を取得します。
        /// </summary>
        /// <returns>XElementインスタンス</returns>
        public XElement GetElement()
        {
            var ns = Util.ICMSchemaUtil.NS;
            var element = new XElement(ns + Element_Name);

            // The sub-parameter must be set; an instance made with new has it null and throws
            // NullReferenceException here.
            element.Add(this.SelfDiagnosisZSearchParameter.GetElement());
            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // The child element is required, because the Z-search reader dereferences it and
            // converts each of its attributes.
            this.SelfDiagnosisZSearchParameter = SelfDiagnosisZSearchParameter.GetInstance(element.Element(ns + SelfDiagnosisZSearchParameter.Element_Name));
        }

        /// <summary>
        /// デフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static SelfDiagnosisParameter GenDefault()
        {
            return new SelfDiagnosisParameter
            {
                SelfDiagnosisZSearchParameter = SelfDiagnosisZSearchParameter.GenDefault(),
            };
        }

        /// <summary>
        /// インスタンスの複製を生成します。
        /// </summary>
        public object Clone()
        {
            var clone = MemberwiseClone() as SelfDiagnosisParameter;
            // MemberwiseClone alone would leave the original and the copy sharing one Z-search
            // object; cloning that object separately gives the copy its own values.
            clone.SelfDiagnosisZSearchParameter = this.SelfDiagnosisZSearchParameter.Clone() as SelfDiagnosisZSearchParameter;
            return clone;
        }
        #endregion
    }
}
