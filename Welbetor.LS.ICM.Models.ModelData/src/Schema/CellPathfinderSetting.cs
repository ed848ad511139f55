using System.IO;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Where the CellPathfinder analysis program keeps its protocols and its
    /// results: the results of a measurement lie in ParentFolder of the measurement's recording
    /// folder, in a folder whose name contains AnslysisText, as the database DatabaseName.
    /// </summary>
    public class CellPathfinderSetting
    {
        public const string Element_Name = "CellPathfinderSetting";

        public string ParentFolder { get; set; } = "Analysis";
        public string AnslysisText { get; set; } = "CellPathfinder";
        public string DatabaseName { get; set; } = "Analysis.db";

        /// <summary>
        /// Full path of a protocol file: a system protocol lies in the system analysis protocol
        /// folder, a user protocol in the user's, and a measurement's path is already full. Null
        /// for a path that names no file.
        /// </summary>
        public static string GetPath(PathData path)
        {
            if (path == null || string.IsNullOrEmpty(path.Value))
            {
                return null;
            }
            switch (path.Target)
            {
                case ETargetFolder.System:
                    return Path.Combine(FolderUtil.GetSystemTemplateAnalysisProtocolFolder(), path.Value);
                case ETargetFolder.User:
                    return Path.Combine(FolderUtil.GetUserAnalysisProtocol(), path.Value);
                default:
                    return path.Value;
            }
        }

        public static CellPathfinderSetting GenDefault()
        {
            return new CellPathfinderSetting();
        }

        public static CellPathfinderSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var setting = GenDefault();
            setting.ParentFolder = (string)element.Attribute(ns + nameof(ParentFolder)) ?? setting.ParentFolder;
            setting.AnslysisText = (string)element.Attribute(ns + nameof(AnslysisText)) ?? setting.AnslysisText;
            setting.DatabaseName = (string)element.Attribute(ns + nameof(DatabaseName)) ?? setting.DatabaseName;
            return setting;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(ParentFolder), ParentFolder);
            element.SetAttributeValue(ns + nameof(AnslysisText), AnslysisText);
            element.SetAttributeValue(ns + nameof(DatabaseName), DatabaseName);
            return element;
        }
    }
}
