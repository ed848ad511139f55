using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.IRobotService
{
    /// <summary>
    /// SiLA でやり取りする XML 文字列の変換
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// XML 文字列を type のオブジェクトに戻す。XML として読めない場合は例外。
        /// </summary>
        public static object DeserializeXML(string xml, Type type)
        {
            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }

        /// <summary>
        /// 時間を xs:duration 形式 (例: PT1.5S) の文字列にする。
        /// </summary>
        public static string ConvertToDuraionString(TimeSpan duration)
        {
            return XmlConvert.ToString(duration);
        }

        /// <summary>
        /// オブジェクトを XML 宣言なしの XML 文字列にする。
        /// </summary>
        public static string GetXMLSelializedString(Type type, object target)
        {
            var builder = new StringBuilder();
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = Encoding.UTF8 };
            using (var writer = XmlWriter.Create(builder, settings))
            {
                var ns = new XmlSerializerNamespaces();
                ns.Add(string.Empty, string.Empty);
                new XmlSerializer(type).Serialize(writer, target, ns);
            }
            return builder.ToString();
        }
    }
}
