/*
 * Holds the header carried by each configuration file and converts it to and from the attributes
 * of an element whose name the caller chooses. Writing emits every non-null value and drops nulls.
 * Reading tolerates absent values except CreateTime.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// XMLファイル基本情報(名称、バージョン、作成・更新の日時と利用者)
    /// </summary>
    [Serializable]
    public class FileInformation : ICloneable
    {
        /// <summary> 名称 </summary>
        public string Name { get; set; }

        /// <summary> ファイルバージョン </summary>
        public string Version { get; set; }

        /// <summary> 作成日時 </summary>
        public DateTimeOffset CreateTime { get; set; }

        /// <summary> 作成者 </summary>
        public string CreateUser { get; set; }

        /// <summary> 最終更新日時(未保存なら null) </summary>
        public DateTimeOffset? LastUpdateTime { get; set; }

        /// <summary> 最終更新者(未保存なら null) </summary>
        public string LastUpdateUser { get; set; }

        /// <summary> 説明(無ければ null) </summary>
        public string Description { get; set; }

        /// <summary>
        /// xmlからインスタンスを生成する。Name, Version, CreateTime は必須、他は省略可。
        /// </summary>
        public static FileInformation GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // The element must not be null. Of the seven values, only CreateTime throws when
            // absent, because the non-nullable DateTimeOffset cast rejects a null attribute; the
            // string and nullable casts return null instead.
            return new FileInformation
            {
                Name = (string)element.Attribute(ns + "Name"),
                Version = (string)element.Attribute(ns + "Version"),
                CreateTime = (DateTimeOffset)element.Attribute(ns + "CreateTime"),
                CreateUser = (string)element.Attribute(ns + "CreateUser"),
                LastUpdateTime = (DateTimeOffset?)element.Attribute(ns + "LastUpdateTime"),
                LastUpdateUser = (string)element.Attribute(ns + "LastUpdateUser"),
                Description = (string)element.Attribute(ns + "Description"),
            };
        }

        /// <summary>
        /// 各プロパティを格納したXElementを取得する(null の項目は書かない)
        /// </summary>
        /// <param name="elementName">要素名</param>
        public XElement GetElement(string elementName)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // The name is a parameter so that EquipmentConfiguration can write this element as
            // FileInformation.
            XElement element = new XElement(ns + elementName);
            element.SetAttributeValue(ns + "Name", this.Name);
            element.SetAttributeValue(ns + "Version", this.Version);
            // XAttribute converts the DateTimeOffset through XmlConvert, which keeps the offset so
            // the DateTimeOffset cast can read the value back.
            element.SetAttributeValue(ns + "CreateTime", this.CreateTime);
            element.SetAttributeValue(ns + "CreateUser", this.CreateUser);
            // A null LastUpdateTime or LastUpdateUser is not written, so a header that was never
            // saved reads back with both values null.
            element.SetAttributeValue(ns + "LastUpdateTime", this.LastUpdateTime);
            element.SetAttributeValue(ns + "LastUpdateUser", this.LastUpdateUser);
            element.SetAttributeValue(ns + "Description", this.Description);
            return element;
        }

        public object Clone()
        {
            // All properties are strings or value types, so changing the shallow copy leaves the
            // original unchanged.
            return this.MemberwiseClone();
        }
    }
}
