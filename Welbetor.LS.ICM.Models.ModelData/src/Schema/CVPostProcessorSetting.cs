/*
 * Holds two post-processing settings, a dummy-file flag and a folder length limit, and converts
 * them to and from attributes of one XML element in the schema namespace. GetInstance and
 * GetElement each create the object or element and then delegate to the protected
 * SetValuesFromXElement and SetValuesToXElement pair, which must use matching attribute names. The
 * field initializers and GenDefault give the same values, so an instance made with new equals the
 * default.
 */
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// CVポストプロセッサ
    /// </summary>
    /// <remarks>CVポストプロセッサと共通化</remarks>
    [System.Serializable]
    public class CVPostProcessorSetting : System.ICloneable
    {
        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "CVPostProcessorSetting";
        /// <summary>CVPPポストプロセスのフォルダ以下の制限文字長</summary>
        public const int Max_CVPPPostProcess_Folder_Length = 100;
        #endregion

        #region フィールド
        private bool isCreateDummyMRFFile = true;
        /// <summary>
        /// Starts at the constant limit of 100 characters; a loaded element replaces it.
        /// </summary>
        private int maxFolderLength = Max_CVPPPostProcess_Folder_Length;
        #endregion

        #region プロパティ
        /// <summary>ダミーのMRFファイル生成の有無</summary>
        /// <remarks>CVPP連携用のMRFファイルはダミー作成の予定でしたが使用しないことになりましたが、
        /// 将来的な機能追加を見据えてプロパティは残しておきます</remarks>
        public bool IsCreateDummyMRFFile { get => isCreateDummyMRFFile; set => isCreateDummyMRFFile = value; }

        /// <summary>フォルダ以下の制限文字長</summary>
        public int MaxFolderLength { get => maxFolderLength; set => maxFolderLength = value; }
        #endregion

        #region メソッド
        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static CVPostProcessorSetting GetInstance(XElement element)
        {
            var info = new CVPostProcessorSetting();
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
            var element = new XElement(ns + Element_Name);
            SetValuesToXElement(element, ns);
            return element;
        }

        /// <summary>
        /// エレメントの値を設定する
        /// </summary>
        /// <param name="element">ICMポストプロセス情報を保持するエレメント</param>
        /// <param name="ns">名前空間</param>
        protected void SetValuesToXElement(XElement element, XNamespace ns)
        {
            // nameof ties the attribute names to the property names, so renaming a property
            // changes the stored XML format and stops older files from being read.
            element.SetAttributeValue(ns + nameof(IsCreateDummyMRFFile), IsCreateDummyMRFFile);
            element.SetAttributeValue(ns + nameof(MaxFolderLength), MaxFolderLength);
        }

        /// <summary>
        /// XMLエレメントからのインスタンスの値を取得する
        /// </summary>
        /// <param name="element">ICMポストプロセス情報を保持するエレメント</param>
        /// <param name="ns">名前空間</param>
        protected void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // Both attributes are required. A missing one makes the explicit conversion throw
            // ArgumentNullException, and text that XmlConvert cannot parse throws FormatException.
            // Booleans are written as true or false.
            IsCreateDummyMRFFile = (bool)element.Attribute(ns + nameof(IsCreateDummyMRFFile));
            MaxFolderLength = (int)element.Attribute(ns + nameof(MaxFolderLength));
        }

        /// <summary>
        /// デフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static CVPostProcessorSetting GenDefault()
        {
            return new CVPostProcessorSetting
            {
                IsCreateDummyMRFFile = true,
                MaxFolderLength = Max_CVPPPostProcess_Folder_Length,
            };
        }

        /// <summary>
        /// インスタンスの複製を生成します。
        /// </summary>
        public object Clone()
        {
            // Both fields are value types, so this shallow copy is fully independent of the
            // original.
            return MemberwiseClone() as CVPostProcessorSetting;
        }
        #endregion
    }
}
