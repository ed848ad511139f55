/*
 * Holds a path value with a name, a target folder kind, and an optional data version and hash, and
 * maps it to and from an XML element in the ICMSchemaUtil namespace. GetElement writes Name,
 * DataVersion and DataHash as attributes only when they are non-null, always writes Target, and
 * puts Value in the element text. GetInstance reads the same shape back through
 * SetValuesFromXElement. ToString, GetHashCode and GetElement all call Value.ToString, so Value
 * must be non-null before any of them is used.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>パスのデータ</summary>
    public class PathData : ICloneable
    {
        /// <summary>属性：名前</summary>
        private string name;

        /// <summary>属性：ターゲットのフォルダ</summary>
        private ETargetFolder target;

        /// <summary>値</summary>
        private string value;

        /// <summary>属性：  データのバージョン</summary>
        private string dataVersion;

        /// <summary>属性：  データのハッシュ</summary>
        private string dataHash;

        /// <summary>
        /// Gets or sets の名前
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        public ETargetFolder Target
        {
            get
            {
                return this.target;
            }
            set
            {
                this.target = value;
            }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public string Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }

        /// <summary>
        /// Gets or sets the データのバージョン.
        /// </summary>
        public string DataVersion
        {
            get
            {
                return this.dataVersion;
            }
            set
            {
                this.dataVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets the データのハッシュ.
        /// </summary>
        public string DataHash
        {
            get
            {
                return this.dataHash;
            }
            set
            {
                this.dataHash = value;
            }
        }

        /// <summary>
        /// The to string.
        /// </summary>
        public override string ToString()
        {
            // Each label is followed directly by its value: Name "img" and Value "a/b" give
            // "Nameimg Target", then the target name, then " Patha/b". A null name adds nothing; a
            // null Value throws NullReferenceException.
            return "Name" + this.name + " Target" + this.target.ToString() + " Path" + this.value.ToString();
        }

        /// <summary>
        /// Ges the hash code.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash follows the ToString text, so it changes whenever Name, Target or Value
            // changes; DataVersion and DataHash do not affect it.
            return this.ToString().GetHashCode();
        }

        /// <summary>
        /// xmlからインスタンスを生成する
        /// </summary>
        public static PathData GetInstance(XElement element)
        {
            PathData instance = new PathData();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        /// <summary>
        /// 各プロパティを格納したXElementを取得する
        /// </summary>
        public XElement GetElement(string elementName)
        {
            XNamespace ns = ICMSchemaUtil.NS;

            XElement element = new XElement(ns + elementName);
            if (this.name != null)
            {
                element.SetAttributeValue(ns + "Name", this.Name);
            }

            // Target is written unconditionally as its enum text, which SetValuesFromXElement
            // parses back with Enum.Parse.
            element.SetAttributeValue(ns + "Target", this.Target);

            if (this.dataVersion != null)
            {
                element.SetAttributeValue(ns + "DataVersion", this.DataVersion);
            }

            if (this.dataHash != null)
            {
                element.SetAttributeValue(ns + "DataHash", this.DataHash);
            }

            element.Value = this.value.ToString();

            return element;
        }

        /// <summary>
        /// 格納したXElementからインスタンスを生成する
        /// </summary>
        /// <param name="element">Xのエレメント</param>
        /// <param name="ns">ネームスペース</param>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "ns")]
        protected void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            XAttribute name = element.Attribute(ns + "Name");
            // A missing optional attribute leaves its field as it was, which is null on an
            // instance created by GetInstance.
            if (name != null)
            {
                this.Name = (string)name;
            }

            // Target is required: a missing attribute throws NullReferenceException, and text that
            // Enum.Parse cannot map to ETargetFolder throws ArgumentException.
            this.Target = (ETargetFolder)Enum.Parse(typeof(ETargetFolder), element.Attribute(ns + "Target").Value);

            XAttribute dataVersion = element.Attribute(ns + "DataVersion");
            if (dataVersion != null)
            {
                this.DataVersion = (string)dataVersion;
            }

            XAttribute dataHash = element.Attribute(ns + "DataHash");
            if (dataHash != null)
            {
                this.DataHash = (string)dataHash;
            }

            // element.Value is the element's concatenated text, so an empty element gives an empty
            // string, not null.
            this.Value = element.Value;
        }

        /// <summary>
        /// Clone method is creating a shallow copy of the class
        /// </summary>
        /// <returns>clonedNode as shallow copy of class</returns>
        public object Clone()
        {
            // Every field is a string or an enum, and strings are immutable, so the shallow copy
            // shares nothing that can be changed in place.
            return this.MemberwiseClone();
        }
    }
}
