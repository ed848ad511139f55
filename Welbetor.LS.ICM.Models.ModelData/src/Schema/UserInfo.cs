/*
 * Stores a user name and converts it to and from an XML element with a single UserName attribute
 * in the ICMSchemaUtil.NS namespace; the default is the logon name of the account running the
 * process.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ユーザー情報
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "UserInfo";

        /// <summary> ユーザー名 </summary>
        public string UserName { get; set; }

        /// <summary>
        /// インスタンスを取得します。
        /// </summary>
        public static UserInfo GetInstance(XElement element)
        {
            // A missing attribute yields a null UserName rather than an exception.
            return new UserInfo { UserName = (string)element.Attribute(ICMSchemaUtil.NS + "UserName") };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // A null UserName omits the attribute, which GetInstance reads back as null.
            element.SetAttributeValue(ns + "UserName", this.UserName);
            return element;
        }

        /// <summary>
        /// 現在のログオンユーザーの情報を生成します。
        /// </summary>
        public static UserInfo GenDefault()
        {
            return new UserInfo { UserName = Environment.UserName };
        }
    }
}
