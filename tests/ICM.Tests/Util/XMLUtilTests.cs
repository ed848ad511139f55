/*
 * Tests XMLUtil's load and schema helpers on temporary files. It checks the exception for a
 * missing file and validates documents with a schema set read from an .xsd file.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.Util
{
    public class XMLUtilTests
    {
        private const string Ns = "urn:icm-test";

        /// <summary>
        /// Param must carry an int attribute Ch, in the urn:icm-test namespace with qualified
        /// elements.
        /// </summary>
        private const string Schema =
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:icm-test' elementFormDefault='qualified'>" +
            "<xs:element name='Param'><xs:complexType><xs:attribute name='Ch' type='xs:int' use='required'/></xs:complexType></xs:element>" +
            "</xs:schema>";

        /// <summary>
        /// Each call makes a new uniquely named temp folder, so paths never collide; the file
        /// itself is not created.
        /// </summary>
        private static string TempFile(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "icm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        [Fact]
        public void Load_OfAMissingFileThrowsFileNotFoundWithThePath()
        {
            string path = TempFile("missing.xml");

            var ex = Assert.Throws<FileNotFoundException>(() => XMLUtil.Load(path));
            // The message is exactly the path.
            Assert.Equal(path, ex.Message);
        }

        [Fact]
        public void Validate_AgainstTheSchemaFileRejectsOnlyInvalidDocuments()
        {
            string schemaPath = TempFile("param.xsd");
            File.WriteAllText(schemaPath, Schema);
            var set = XMLUtil.GetXmlSchemaSet(schemaPath, Ns);
            // Elements must be in the schema's namespace, because elementFormDefault is qualified.
            XNamespace ns = Ns;

            XMLUtil.Validate(new XDocument(new XElement(ns + "Param", new XAttribute("Ch", 1))), set);
            // Ch="x" fails the xs:int type, and the error comes out as a plain Exception naming
            // the attribute.
            var ex = Assert.Throws<Exception>(() => XMLUtil.Validate(new XDocument(new XElement(ns + "Param", new XAttribute("Ch", "x"))), set));
            Assert.Contains("Ch", ex.Message);
            // A missing schema file gives null rather than an exception.
            Assert.Null(XMLUtil.GetXmlSchemaSet(schemaPath + ".none", Ns));
        }
    }
}
