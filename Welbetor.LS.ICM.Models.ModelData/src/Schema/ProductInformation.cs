/*
 * Stores a product's name, manufacturer, description and model type as attributes of one XML
 * element. Only Name is required when reading; the other three read as null when absent.
 * SetAttributeValue with a null value adds no attribute, so a null property is left out when
 * writing and reads back as null.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 製品情報
    /// </summary>
    [Serializable]
    public class ProductInformation : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ProductInformation";

        /// <summary> 製品名 </summary>
        public string Name { get; set; }

        /// <summary> 製造元(省略可) </summary>
        public string Manufacturer { get; set; }

        /// <summary> 説明 </summary>
        public string Description { get; set; }

        /// <summary> 機種名(装置構成のみ、省略可) </summary>
        public string ModelType { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する(Name は必須、Description, ModelType は省略可)
        /// </summary>
        public static ProductInformation GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Name is read through .Value rather than a cast, so a missing Name attribute throws
            // NullReferenceException, while the other attributes become null. Name and Description
            // use literal strings that equal the property names.
            return new ProductInformation
            {
                Manufacturer = (string)element.Attribute(ns + nameof(Manufacturer)),
                Name = element.Attribute(ns + "Name").Value,
                Description = (string)element.Attribute(ns + "Description"),
                ModelType = (string)element.Attribute(ns + nameof(ModelType)),
            };
        }

        /// <summary>
        /// XElementを取得する
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(Manufacturer), this.Manufacturer);
            element.SetAttributeValue(ns + "Name", this.Name);
            element.SetAttributeValue(ns + "Description", this.Description);
            element.SetAttributeValue(ns + nameof(ModelType), this.ModelType);
            return element;
        }

        public object Clone()
        {
            // A shallow copy is enough because every member is an immutable string.
            return this.MemberwiseClone();
        }
    }
}
