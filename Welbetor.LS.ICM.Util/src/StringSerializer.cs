/*
 * Turns an XML string into an object of type T with XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// XML文字列とオブジェクトを相互に変換するクラス
    /// </summary>
    /// <typeparam name="T">XmlSerializerで扱える型</typeparam>
    public static class StringSerializer<T>
    {
        /// <summary>
        /// XML文字列をオブジェクトにデシリアライズする
        /// </summary>
        /// <param name="xml">XML文字列</param>
        /// <returns>デシリアライズしたオブジェクト</returns>
        public static T DecodeFromXML(string xml)
        {
            // A null string makes StringReader throw ArgumentNullException.
            using (StringReader reader = new StringReader(xml))
            {
                // A new serializer is built on each call. XmlSerializer reports malformed XML or
                // an unexpected root as InvalidOperationException.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
