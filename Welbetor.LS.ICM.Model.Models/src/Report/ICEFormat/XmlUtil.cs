/*
 * Loads and saves XML documents as UTF-8, builds a schema set from a single schema file, and gives
 * namespace-aware XPath reads over a loaded document. XmlAccessor holds one namespace manager for
 * resolving XPath prefixes and one namespace that it puts in front of every attribute name it
 * looks up. Its typed getters follow a try pattern: the out value is reset first, and the method
 * returns false when the element or attribute is missing or the text cannot be parsed as the
 * requested type.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;

namespace Welbetor.LS.ICM.Model.Models.Report.ICEFormat
{
    public static class XmlUtil
    {
        // 指定した URIをキー、スキーマファイルのパスを値とした XmlSchemaSetを返します。
        public static XmlSchemaSet GetSchemaSet(string xmlnsUri, string xmlSchemaFilePath)
        {
            // Schema errors are reported by Add as exceptions, not through a validation callback.
            XmlSchemaSet schemaSet = new XmlSchemaSet();

            // スキーマ定義を読み込み、XmlSchemaSetに追加．
            schemaSet.Add(xmlnsUri, new XmlTextReader(xmlSchemaFilePath) { DtdProcessing = DtdProcessing.Prohibit });

            return schemaSet;
        }

        // 指定された XMLドキュメントを指定されたファイルに UTF-8エンコーディングで保存します。
        public static void SaveDocument(XDocument doc, string filePath)
        {
            // Encoding here and on the StreamWriter are both UTF-8, so the written declaration and
            // the actual bytes agree. CloseOutput means closing xw also closes sw.
            XmlWriterSettings xmlSettings = new XmlWriterSettings
            {
                Encoding = UTF8Encoding.UTF8,
                CloseOutput = true,
                ConformanceLevel = ConformanceLevel.Document,
                Indent = true,
                IndentChars = "  ",
                NewLineOnAttributes = false,
            };

            // false overwrites an existing file rather than appending. UTF8Encoding.UTF8 writes a
            // byte-order mark.
            StreamWriter sw = new StreamWriter(filePath, false, UTF8Encoding.UTF8);
            XmlWriter xw = XmlWriter.Create(sw, xmlSettings);
            try
            {
                doc.Save(xw);
            }
            finally
            {
                // xw is closed first so its buffered output reaches sw before the stream is
                // closed. Closing sw afterwards is a repeat close and has no further effect.
                xw.Close();
                sw.Close();
            }
        }

        // 指定されたファイルパスから XMLドキュメントを読み込んで返します。
        public static XDocument LoadDocument(string filePath)
        {
            FileStream fs = null;
            StreamReader sr = null;
            XDocument doc = null;

            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // true lets a byte-order mark for another encoding, such as UTF-16, override the
                // UTF-8 default.
                sr = new StreamReader(fs, UTF8Encoding.UTF8, true);
                // Load reads the whole document into memory, so the streams can be closed
                // afterwards and doc stays usable. If parsing fails, the exception propagates
                // after the cleanup below.
                doc = XDocument.Load(sr);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                }
            }

            return doc;
        }
    }
}

namespace Welbetor.LS.ICM.Model.Models.Report.ICEFormat
{
    // XML文書の要素にアクセスするメゾットを提供します。
    public class XmlAccessor
    {
        // ns_mgrは Extensionメソッドの引数 namespaceResolverとして指定するものです。
        private XmlNamespaceManager ns_mgr;
        /// <summary>
        /// Put in front of every attribute name passed to GetAttribute and GetAttributeValue.
        /// Attributes without a prefix are in no namespace, so they are found only when ns is
        /// XNamespace.None.
        /// </summary>
        private XNamespace ns;

        // 指定された XmlNamespaceManagerによって XmlAccessorクラスのインスタンスを初期化します。
        public XmlAccessor(XmlNamespaceManager ns_mgr, XNamespace ns)
        {
            this.ns_mgr = ns_mgr;
            this.ns = ns;
        }

        // 指定された XElementから、指定された XPath式で表される子要素を返します。
        public XElement GetElement(XElement element, string xpath)
        {
            // Returns the first match, or null when nothing matches. Prefixes in xpath are
            // resolved through ns_mgr, and a prefix it does not know makes the call throw.
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);
            return ele;
        }

        // 指定された XElementから、指定された XPath式で表される子要素セットを返します。
        public IEnumerable<XElement> GetElements(XElement element, string xpath)
        {
            // Yields an empty sequence, not null, when nothing matches.
            IEnumerable<XElement> eles = element.XPathSelectElements(xpath, ns_mgr);
            return eles;
        }

        // 指定された XElementから、指定された XPath式で表される子要素の値を返します。
        public bool GetElementValue(XElement element, string xpath, out int value)
        {
            // Reset before the lookup so the caller sees 0 on every false return.
            value = 0;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);

            if (ele == null)
            {
                return false;
            }

            try
            {
                // The explicit conversion parses the element's text with XmlConvert, which ignores
                // culture. "42" succeeds and "4.2" gives false, but text too large for int throws
                // OverflowException, which is not caught here.
                value = (int)ele;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の値を返します。
        public bool GetElementValue(XElement element, string xpath, out double value)
        {
            value = 0;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);

            if (ele == null)
            {
                return false;
            }

            try
            {
                // XmlConvert accepts "." as the only decimal separator, plus "INF", "-INF" and
                // "NaN". "1,5" therefore gives false.
                value = (double)ele;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の値を返します。
        public bool GetElementValue(XElement element, string xpath, out decimal value)
        {
            value = 0;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);

            if (ele == null)
            {
                return false;
            }

            try
            {
                // Overflow raises OverflowException, which escapes the method like in the int
                // overload.
                value = (decimal)ele;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の値を返します。
        public bool GetElementValue(XElement element, string xpath, out string value)
        {
            value = null;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);

            if (ele == null)
            {
                return false;
            }

            try
            {
                // The string conversion returns the element's text, which is an empty string for
                // an empty element, and does not throw FormatException. This overload returns true
                // whenever the element exists.
                value = (string)ele;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の値を返します。
        public bool GetElementValue(XElement element, string xpath, out bool value)
        {
            value = false;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);

            if (ele == null)
            {
                return false;
            }

            try
            {
                // Accepts the XML boolean forms "true", "false", "1" and "0". Any other text gives
                // false.
                value = (bool)ele;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の値を返します。
        public bool GetElementValue(XElement element, string xpath, out DateTime value)
        {
            value = new DateTime();
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);

            if (ele == null)
            {
                return false;
            }

            try
            {
                // The text must be in XML Schema date/time form. Other layouts give false.
                value = (DateTime)ele;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の値を返します。
        public bool GetElementValue(XElement element, string xpath, out TimeSpan value)
        {
            value = new TimeSpan();
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);

            if (ele == null)
            {
                return false;
            }

            try
            {
                // Uses XML duration form: "PT1H30M" gives 1.5 hours, while "01:30:00" fails to
                // parse and gives false.
                value = (TimeSpan)ele;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の属性を返します。
        public XAttribute GetAttribute(XElement element, string xpath, string attrName)
        {
            // Returns null both when the element is missing and when it lacks the attribute, so
            // callers cannot tell the two apart.
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);
            if (ele == null)
            {
                return null;
            }

            return ele.Attribute(ns + attrName);
        }

        // 指定された XElementの属性を返します。
        public XAttribute GetAttribute(XElement element, string attrName)
        {
            // Looks on element itself, with no XPath step.
            return element.Attribute(ns + attrName);
        }

        // 指定された XElementから、指定された XPath式で表される子要素の属性の値を返します。
        public bool GetAttributeValue(XElement element, string xpath, string attrName, out int value)
        {
            // Same pattern as the element getters, with one more step: a missing element and a
            // missing attribute each return false with value left at 0.
            value = 0;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);
            if (ele == null)
            {
                return false;
            }

            XAttribute attr = ele.Attribute(ns + attrName);
            if (attr == null)
            {
                return false;
            }

            try
            {
                // Parsed by XmlConvert through the attribute conversion. Overflowing text throws
                // instead of returning false.
                value = (int)attr;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の属性の値を返します。
        public bool GetAttributeValue(XElement element, string xpath, string attrName, out double value)
        {
            value = 0;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);
            if (ele == null)
            {
                return false;
            }

            XAttribute attr = ele.Attribute(ns + attrName);
            if (attr == null)
            {
                return false;
            }

            try
            {
                // Same number rules as the double element getter: invariant "." separator, and
                // "INF"/"NaN" accepted.
                value = (double)attr;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の属性の値を返します。
        public bool GetAttributeValue(XElement element, string xpath, string attrName, out decimal value)
        {
            value = 0;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);
            if (ele == null)
            {
                return false;
            }

            XAttribute attr = ele.Attribute(ns + attrName);
            if (attr == null)
            {
                return false;
            }

            try
            {
                value = (decimal)attr;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の属性の値を返します。
        public bool GetAttributeValue(XElement element, string xpath, string attrName, out string value)
        {
            value = null;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);
            if (ele == null)
            {
                return false;
            }

            XAttribute attr = ele.Attribute(ns + attrName);
            if (attr == null)
            {
                return false;
            }

            try
            {
                // An attribute's value is never null once the attribute exists, so this overload
                // returns true whenever it is found.
                value = (string)attr;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の属性の値を返します。
        public bool GetAttributeValue(XElement element, string xpath, string attrName, out bool value)
        {
            value = false;
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);
            if (ele == null)
            {
                return false;
            }

            XAttribute attr = ele.Attribute(ns + attrName);
            if (attr == null)
            {
                return false;
            }

            try
            {
                // Accepts "true", "false", "1" and "0". Other text gives false.
                value = (bool)attr;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の属性の値を返します。
        public bool GetAttributeValue(XElement element, string xpath, string attrName, out DateTime value)
        {
            value = new DateTime();
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);
            if (ele == null)
            {
                return false;
            }

            XAttribute attr = ele.Attribute(ns + attrName);
            if (attr == null)
            {
                return false;
            }

            try
            {
                // Needs XML Schema date/time text. Other layouts give false.
                value = (DateTime)attr;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 指定された XElementから、指定された XPath式で表される子要素の属性の値を返します。
        public bool GetAttributeValue(XElement element, string xpath, string attrName, out TimeSpan value)
        {
            value = new TimeSpan();
            XElement ele = element.XPathSelectElement(xpath, ns_mgr);
            if (ele == null)
            {
                return false;
            }

            XAttribute attr = ele.Attribute(ns + attrName);
            if (attr == null)
            {
                return false;
            }

            try
            {
                // Needs XML duration text such as "PT30S". A clock form like "00:00:30" gives
                // false.
                value = (TimeSpan)attr;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
