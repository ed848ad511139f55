/*
 * Applies an XSLT stylesheet file to an XML file and returns the output as a string. Each
 * dictionary entry becomes a stylesheet parameter in the empty namespace. The stylesheet is
 * compiled once per call, and the result is written to memory as UTF-8 and then decoded.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace Welbetor.LS.ICM.Util
{
    public class XSLTransform
    {
        public static string Transform(string xmlpath, string xsltpath, Dictionary<string, string> paramList)
        {
            string retText = string.Empty;
            XsltArgumentList arg = new XsltArgumentList();
            // A null paramList throws at the foreach before any file is opened.
            foreach (var item in paramList)
            {
                arg.AddParam(item.Key, "", (object)item.Value);
            }

            XslCompiledTransform xslt = new XslCompiledTransform();
            using (FileStream xsltFs = new FileStream(xsltpath, FileMode.Open, FileAccess.Read))
            using (XmlReader xsltReader = XmlReader.Create(xsltFs))
            {
                // Load compiles the stylesheet, so a malformed or invalid stylesheet throws here,
                // before the XML file is opened.
                xslt.Load(xsltReader);
            }

            retText = string.Empty;
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter xw = new XmlTextWriter(ms, Encoding.UTF8))
            {
                using (FileStream fs = new FileStream(xmlpath, FileMode.Open, FileAccess.Read))
                using (XmlReader xr = XmlReader.Create(fs))
                {
                    xslt.Transform(xr, arg, xw);
                }

                // The buffer is rewound so the reader decodes everything the transform wrote.
                ms.Position = 0;
                using (StreamReader sr = new StreamReader(ms))
                {
                    retText = sr.ReadToEnd();
                }
            }

            return retText;
        }
    }
}
