using System.IO;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// A channel preset: a list of channels saved under a name, in the system's or the user's
    /// preset folder. A system preset is read-only to the user.
    /// </summary>
    public class PresetChannelList
    {
        public const string Element_Name = "PresetChannelList";

        public PresetChannelList(string fileNameFullPath, bool isSystemPreset)
        {
            this.FileNameFullPath = fileNameFullPath;
            this.IsSystemPreset = isSystemPreset;
        }

        public string FileNameFullPath { get; private set; }

        public bool IsSystemPreset { get; private set; }

        /// <summary> The file name without its extension </summary>
        public string Name => Path.GetFileNameWithoutExtension(this.FileNameFullPath);

        /// <summary> プリセットの番号(一覧での並び順。1 から。保存しない) </summary>
        public int Number { get; set; }

        public FileInformation FileInformation { get; set; } = new FileInformation();

        public ChannelList Channels { get; set; } = new ChannelList();

        /// <summary> Reads a preset file; null when it cannot be read. </summary>
        public static PresetChannelList Load(string fileNameFullPath, bool isSystemPreset)
        {
            try
            {
                XElement root = XElement.Load(fileNameFullPath);
                XNamespace ns = ICMSchemaUtil.NS;
                XElement info = root.Element(ns + "FileInformation");
                return new PresetChannelList(fileNameFullPath, isSystemPreset)
                {
                    FileInformation = info != null ? FileInformation.GetInstance(info) : new FileInformation(),
                    Channels = ChannelList.GetInstance(root.Element(ns + ChannelList.Element_Name)),
                };
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.FileNameFullPath));
            ICMSchemaUtil.Save(this.FileNameFullPath,
                new XElement(ICMSchemaUtil.NS + Element_Name, this.FileInformation.GetElement("FileInformation"), this.Channels.GetElement()));
        }

        public void Delete()
        {
            File.Delete(this.FileNameFullPath);
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
