/*
 * Loads the environment-control XSD into an XmlSchemaSet on first use and caches it in a static
 * field, so every caller shares one schema set. The file comes from XmlSchemaSetFileInfo when that
 * is set, otherwise from File_Name in the application startup folder.
 */
using System.IO;
using System.Xml.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    public class EnvironmentControlSchemaBase
    {
        
        public static readonly string File_Name = "EnvironmentControlSchema.xsd";
        public static readonly string Default_Namespace = "http://www.welbetor.co.jp/LSC/CV1000/EnvironmentControlSchema/1.0";
        public static readonly string Default_Namespace_Prefix = "lsc";

        static XmlSchemaSet xmlSchemaSet;

        
        public static FileInfo XmlSchemaSetFileInfo { get; set; }
 
        
        public static XmlSchemaSet XmlSchemaSet
        {
            get
            {
                // XmlSchemaSetFileInfo is read only while the cache is empty, so changing it
                // afterwards has no effect until the setter clears or replaces the cached set.
                if (xmlSchemaSet == null)
                {
                    var schemaFile = XmlSchemaSetFileInfo;
                    if (schemaFile == null) schemaFile = new FileInfo(Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetAppStartupFolder(), EnvironmentControlSchemaBase.File_Name));
                    xmlSchemaSet = XMLUtil.GetXmlSchemaSet(schemaFile.FullName, Default_Namespace);
                }
                return xmlSchemaSet;
            }
            set { xmlSchemaSet = value; }
        }
    }
}
