/*
 * Reads and writes a camera settings XML file that holds a specification section and a property
 * section, both in the ICMSchemaUtil namespace.
 */
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// カメラ設定ファイルの中身(カメラの仕様と属性)
    /// </summary>
    public class CameraBaseParameter
    {
        /// <summary>仕様</summary>
        public CameraBaseSpecification CameraBaseSpecification { get; set; }

        /// <summary>属性</summary>
        public CameraBaseProperty CameraBaseProperty { get; set; }

        /// <summary>
        /// カメラ設定ファイルから仕様と属性を読む
        /// </summary>
        public static CameraBaseParameter Load(string path)
        {
            XNamespace nn = ICMSchemaUtil.NS;
            // Element returns null for a missing child, and that null is passed on to GetInstance.
            XElement element = ICMSchemaUtil.Load(path);
            return new CameraBaseParameter
            {
                CameraBaseSpecification = CameraBaseSpecification.GetInstance(element.Element(nn + "CameraBaseSpecification"), nn),
                CameraBaseProperty = CameraBaseProperty.GetInstance(element.Element(nn + "CameraBaseProperty"), nn),
            };
        }

        /// <summary>
        /// 仕様と属性をカメラ設定ファイルに書く(Load で読める形)
        /// </summary>
        public void Save(string path)
        {
            XNamespace nn = ICMSchemaUtil.NS;
            // The root is named CameraBaseParameter; a null section yields null content, which
            // XElement skips, so that section is left out of the file.
            ICMSchemaUtil.Save(path, new XElement(nn + nameof(CameraBaseParameter), CameraBaseSpecification?.GetElement(nn), CameraBaseProperty?.GetElement(nn)));
        }
    }
}
