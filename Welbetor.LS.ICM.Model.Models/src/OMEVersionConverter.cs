/*
 * Converts OME XML text written against an older schema version into the current version, then
 * deserializes it. DecodeOME reads the version from the text, picks a converter from a static
 * table, and passes the converted text to the deserializer. The 2011-06 converter runs an XSLT
 * stylesheet loaded from an application resource. The 2012-06 entry returns the text unchanged.
 * The compiled stylesheet is kept in static fields and reused across calls.
 */
using System.Xml;

using System.Xml.Xsl;

using System;

using System.Windows;

using OME;

using System.Xml.Serialization;

using System.IO;

using System.Collections.Generic;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models {
    public class OMEVersionConverter {

        private static XslCompiledTransform xslt;

        // 2011-06→2012-06の変換を表す
        private static readonly Dictionary<string, Func<string, string>> convFuncDic = new Dictionary<string, Func<string, string>>(){
        { "OME/2011-06", XMLTransformOME2011to2012 },
        { "OME/2012-06", Nop }
        };

        /// <summary>
        /// ver 4.70 add
        /// 古いのファイルを読んだときのみ変換を行う
        /// </summary>
        /// <param name="omeXmlText"></param>
        /// <returns></returns>
        public static OME.OME DecodeOME(string omeXmlText) {
            // Uses the last occurrence, so a later "Schemas/OME" in the text takes precedence over
            // earlier ones.
            int l = omeXmlText.LastIndexOf("Schemas/OME");
            // Skips the 8 characters of "Schemas/" and takes 11, so ".../Schemas/OME/2011-06"
            // yields "OME/2011-06".
            string ver = omeXmlText.Substring(l + 8, 11);
            omeXmlText = convFuncDic[ver](omeXmlText);
            OME.OME ome = StringSerializer<OME.OME>.DecodeFromXML(omeXmlText);        // 変換後の文字列でOMEにデシリアライズ
            return ome;
        }


        /// <summary>
        /// ver 4.70 add
        /// 何もしない
        /// </summary>
        /// <param name="xmlStr"></param>
        /// <returns></returns>
        private static string Nop(string xmlStr) {
            return xmlStr;
        }

        /// <summary>
        /// ver 4.70 add
        /// 2011-06 → 2012-06 の変換を行う
        /// </summary>
        /// <param name="xmlStr"></param>
        /// <returns></returns>
        private static string XMLTransformOME2011to2012(string xmlStr) {
            return XMLTransform(xmlStr, "/CV1kModel;component/Models/OME/2011-06-to-2012-06.xsl");
        }


        /// <summary>
        /// Holds the resource URI of the stylesheet currently compiled in xslt; a different URI
        /// reloads and recompiles it.
        /// </summary>
        static string cashedVersion = "";

        /// <summary>
        /// 指定されたソースXMLを指定されたXSLTリソースで変換し、文字列で返します。
        /// </summary>
        /// <param name="xmlStr"></param>
        /// <param name="xsltResourceUri"></param>
        /// <returns></returns>
        private static string XMLTransform(string xmlStr, string xsltResourceUri) {
            if (cashedVersion != xsltResourceUri) {
                cashedVersion = xsltResourceUri;
                Uri uri = new Uri(xsltResourceUri, UriKind.Relative);
                System.Windows.Resources.StreamResourceInfo info = System.Windows.Application.GetResourceStream(uri);
                XmlTextReader xsltXml = new XmlTextReader(info.Stream);

                // The true argument turns on debug mode for the compiled stylesheet.
                xslt = new System.Xml.Xsl.XslCompiledTransform(true);
                xslt.Load(xsltXml);
            }

            using (System.IO.StringReader srIn = new System.IO.StringReader(xmlStr)) {
                XmlTextReader xmlIn = new XmlTextReader(srIn);
                // With no resolver, external DTD or entity references in the input are not
                // fetched.
                xmlIn.XmlResolver = null;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                System.IO.StringWriter sw = new System.IO.StringWriter(sb);
                XmlTextWriter xmlOut = new XmlTextWriter(sw);
                xslt.Transform(xmlIn, xmlOut);
                return sb.ToString();
            }
        }


    }
}
