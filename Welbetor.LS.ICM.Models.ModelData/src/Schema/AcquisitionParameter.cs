/*
 * Holds the acquisition-related settings, which here consist of one camera reconnection parameter
 * set, and converts them to and from XML in the shared schema namespace. GetInstance creates an
 * empty object and fills it from the child element. GetElement writes that child back under an
 * element that has no attributes of its own, and GenDefault supplies the child's defaults.
 */
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 取得パラメータ
    /// </summary>
    [System.Serializable]
    public class AcquisitionParameter
    {
        #region Element Names
        /// <summary>XML要素名</summary>
        public const string Element_Name = "AcquisitionParameter";
        #endregion

        #region フィールド
        private CameraReconnectionParameter cameraReconnectionParameter;
        #endregion

        #region プロパティ
        /// <summary>カメラ再接続パラメータ</summary>
        public CameraReconnectionParameter CameraReconnectionParameter
        {
            get => cameraReconnectionParameter;
            set => cameraReconnectionParameter = value;
        }
        #endregion

        #region メソッド
        /// <summary>
        /// 指定されたエレメントからインスタンスを生成します。
        /// </summary>
        /// <param name="element">エレメント</param>
        /// <returns>新しいインスタンス</returns>
        public static AcquisitionParameter GetInstance(XElement element)
        {
            var info = new AcquisitionParameter();
            // ICMSchemaUtil.NS is passed so that the child lookup uses the same namespace
            // GetElement writes with; an element in another namespace is not found.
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

            // The property must be set before this call; an instance made with new and never
            // filled has it null and throws NullReferenceException here.
            element.Add(CameraReconnectionParameter.GetElement());

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // The child element is required: when it is absent, Element returns null and
            // CameraReconnectionParameter's reader dereferences it. Each load creates a fresh
            // reconnection object, so its in-memory elapsed-time and image counters start over.
            CameraReconnectionParameter = CameraReconnectionParameter.GetInstance(element.Element(ns + CameraReconnectionParameter.Element_Name));
        }

        /// <summary>
        /// デフォルト値で初期化されたインスタンスを生成します。
        /// </summary>
        /// <returns>新しいインスタンス</returns>
        public static AcquisitionParameter GenDefault()
        {
            return new AcquisitionParameter
            {
                CameraReconnectionParameter = CameraReconnectionParameter.GenDefault(),
            };
        }
        #endregion
    }
}
