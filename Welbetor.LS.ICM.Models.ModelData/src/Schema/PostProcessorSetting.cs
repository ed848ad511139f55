/*
 * Wraps the CV post-processor settings in one XML element and converts it to and from XElement.
 * When the child element is missing on read, GetInstance uses the CV defaults instead of null.
 * After GetInstance or GenDefault the CV setting is therefore always set, and GetElement relies on
 * that when it writes the child.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ポストプロセッサ設定
    /// </summary>
    [Serializable]
    public class PostProcessorSetting
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "PostProcessorSetting";

        /// <summary> CVポストプロセッサの設定 </summary>
        public CVPostProcessorSetting CVPostProcessorSetting { get; set; }

        /// <summary>
        /// インスタンスを取得します。CVポストプロセッサの設定が無ければ既定値になります。
        /// </summary>
        public static PostProcessorSetting GetInstance(XElement element)
        {
            // Only a direct child in the schema namespace is found. A child with another name or
            // namespace counts as missing and leads to defaults.
            XElement cv = element.Element(ICMSchemaUtil.NS + CVPostProcessorSetting.Element_Name);
            return new PostProcessorSetting
            {
                CVPostProcessorSetting = cv != null ? CVPostProcessorSetting.GetInstance(cv) : CVPostProcessorSetting.GenDefault(),
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            return new XElement(ICMSchemaUtil.NS + Element_Name, this.CVPostProcessorSetting.GetElement());
        }

        /// <summary>
        /// デフォルト値を生成します。
        /// </summary>
        public static PostProcessorSetting GenDefault()
        {
            return new PostProcessorSetting { CVPostProcessorSetting = CVPostProcessorSetting.GenDefault() };
        }
    }
}
