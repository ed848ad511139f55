/*
 * Holds whether saved images are compressed and with which method, converts both to and from one
 * XML element, and maps them to the WPF TiffCompressOption. The instance method
 * GetTiffCompressOption passes the object's two values to the static ConvertTiffCompressOption, so
 * code without an instance gets the same mapping.
 */
using System;
using System.Xml.Linq;
using System.Windows.Media.Imaging;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    public class ImageCompressParameter : ICloneable
    {
        public const string Element_Name = "ImageCompressParameter";

        private bool isImageCompress; // 画像圧縮のフラグ
        private EImageCompressType imageCompressType;
        public bool IsImageCompress { get => this.isImageCompress; set => this.isImageCompress = value; }
        public EImageCompressType ImageCompressType { get => this.imageCompressType; set => this.imageCompressType = value; }


        /// <summary>
        /// Returns None whenever compression is off, whatever the type. Otherwise it casts the type
        /// by its underlying number, so each EImageCompressType member must share its numeric value
        /// with the TiffCompressOption member it stands for.
        /// </summary>
        public static TiffCompressOption ConvertTiffCompressOption(bool isImageCompress, EImageCompressType imageCompressType)
        {
            TiffCompressOption ret = TiffCompressOption.None;
            if (isImageCompress)
            {
                ret = (TiffCompressOption)imageCompressType;
            }

            return ret;
        }
        public TiffCompressOption GetTiffCompressOption()
        {
            return ConvertTiffCompressOption(this.IsImageCompress, this.ImageCompressType);
        }

        #region XML

        public static ImageCompressParameter GetInstance(XElement element)
        {
            ImageCompressParameter instance = new ImageCompressParameter();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "IsImageCompress", IsImageCompress);
            // Written by enum name so Enum.Parse can read it back.
            element.SetAttributeValue(ns + "ImageCompressType", ImageCompressType);
            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            IsImageCompress = (bool)element.Attribute(ns + "IsImageCompress");
            // Enum.Parse throws on a name that is not an EImageCompressType member, and a missing
            // attribute fails at .Value.
            ImageCompressType = (EImageCompressType)Enum.Parse(typeof(EImageCompressType), element.Attribute(ns + "ImageCompressType").Value);
        }
        #endregion

        /// <summary>
        /// With isImageCompress false the result still carries Lzw. ConvertTiffCompressOption
        /// ignores that type until compression is switched on.
        /// </summary>
        public static ImageCompressParameter GenDefault(bool isImageCompress = true)
        {
            var value = new ImageCompressParameter()
            {
                isImageCompress = isImageCompress,
                ImageCompressType = EImageCompressType.Lzw
            };
            return value;
        }

        #region ICloneable メンバー

        public object Clone()
        {
            return MemberwiseClone() as ImageCompressParameter;
        }
        #endregion
    }
}
