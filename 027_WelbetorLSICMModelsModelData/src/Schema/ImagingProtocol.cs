using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮影プロトコル
    /// </summary>
    [Serializable]
    public class ImagingProtocol : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ImagingProtocol";

        /// <summary> Z スタック設定 </summary>
        public ZSetting ZSetting { get; set; } = new ZSetting();

        /// <summary>
        /// xmlからインスタンスを生成する(ZSetting は必須)
        /// </summary>
        public static ImagingProtocol GetInstance(XElement element)
        {
            return new ImagingProtocol
            {
                ZSetting = ZSetting.GetInstance(element.Element(ICMSchemaUtil.NS + ZSetting.Element_Name)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            return new XElement(ICMSchemaUtil.NS + Element_Name, this.ZSetting.GetElement());
        }

        public object Clone()
        {
            var clone = (ImagingProtocol)this.MemberwiseClone();
            clone.ZSetting = (ZSetting)this.ZSetting.Clone();
            return clone;
        }
    }
}
