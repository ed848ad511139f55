using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// How a pass of a target search takes the areas it images
    /// </summary>
    public enum ProtocolUpdateMode
    {
        /// <summary>The areas of its own measurement protocol</summary>
        FixedArea,
        /// <summary>The areas of the previous pass</summary>
        Inherit,
        /// <summary>Areas placed on the objects the previous pass's analysis found</summary>
        AnalyzedArea,
    }

    /// <summary>
    /// Target search protocol (*.tpr): measurement passes run one after the other. The first pass
    /// images broadly and its analysis finds the targets; a later pass in AnalyzedArea mode images
    /// each target.
    /// </summary>
    public class TargetSearchProtocol
    {
        public const string Struct_Version = "1.0";

        public const string Element_Name = "TargetSearchProtocol";

        public string StructVersion { get; set; } = Struct_Version;

        public FileInformation ProtocolInformation { get; set; }

        /// <summary>Sample container and attachment of the first pass (what the protocol list filters by)</summary>
        public MeasurementTarget MeasurementTarget { get; set; }

        /// <summary>The passes in their order</summary>
        public List<MeasurementJobSetting> MeasurementJobSettingList { get; set; } = new List<MeasurementJobSetting>();

        /// <summary>
        /// A search pass over fixed areas followed by a pass over the areas its analysis finds.
        /// </summary>
        public static TargetSearchProtocol GenDefault()
        {
            return new TargetSearchProtocol
            {
                ProtocolInformation = new FileInformation { Name = "", Version = Struct_Version, CreateTime = DateTimeOffset.Now, CreateUser = Environment.UserName },
                MeasurementJobSettingList = new List<MeasurementJobSetting>
                {
                    new MeasurementJobSetting(),
                    new MeasurementJobSetting { UpdateProtocolOption = new UpdateProtocolOption { Mode = ProtocolUpdateMode.AnalyzedArea } },
                },
            };
        }

        /// <summary>Save file name from the protocol name, as MeasurementProtocol makes it (".tpr")</summary>
        public string GetFileNameFromProtocolInformation(bool withExtension, bool truncateForUserTemplate)
        {
            string name = this.ProtocolInformation?.Name ?? string.Empty;
            if (truncateForUserTemplate)
            {
                string[] parts = name.Replace('\\', '/').Split('/');
                name = Path.GetFileNameWithoutExtension(parts[parts.Length - 1]);
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return withExtension && name.Length > 0 ? name + ".tpr" : name;
        }

        /// <summary>Clears the protocol name (it no longer names a saved file)</summary>
        public void ResetProtocolName()
        {
            if (this.ProtocolInformation != null)
            {
                this.ProtocolInformation.Name = "";
            }
        }

        public static TargetSearchProtocol Load(string path)
        {
            return GetInstance(ICMSchemaUtil.Load(path));
        }

        /// <summary>Saves the protocol; its name becomes the file's name.</summary>
        public void Save(string path)
        {
            if (this.ProtocolInformation == null)
            {
                this.ProtocolInformation = new FileInformation { Version = Struct_Version, CreateTime = DateTimeOffset.Now, CreateUser = Environment.UserName };
            }
            this.ProtocolInformation.Name = Path.GetFileNameWithoutExtension(path);
            this.ProtocolInformation.LastUpdateTime = DateTimeOffset.Now;
            this.ProtocolInformation.LastUpdateUser = Environment.UserName;
            ICMSchemaUtil.Save(path, this.GetElement(), Element_Name);
        }

        public static TargetSearchProtocol GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement information = element.Element(ns + nameof(ProtocolInformation));
            XElement target = element.Element(ns + MeasurementTarget.Element_Name);
            return new TargetSearchProtocol
            {
                StructVersion = (string)element.Attribute(ns + nameof(StructVersion)),
                ProtocolInformation = information == null ? null : FileInformation.GetInstance(information),
                MeasurementTarget = target == null ? null : MeasurementTarget.GetInstance(target),
                MeasurementJobSettingList = element.Elements(ns + MeasurementJobSetting.Element_Name).Select(MeasurementJobSetting.GetInstance).ToList(),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(StructVersion), this.StructVersion);
            if (this.ProtocolInformation != null)
            {
                element.Add(this.ProtocolInformation.GetElement(nameof(ProtocolInformation)));
            }
            if (this.MeasurementTarget != null)
            {
                element.Add(this.MeasurementTarget.GetElement());
            }
            element.Add(this.MeasurementJobSettingList.Select(job => job.GetElement()));
            return element;
        }
    }

    /// <summary>
    /// One pass of a target search: its measurement protocol file, where its data go and how its
    /// areas are taken.
    /// </summary>
    public class MeasurementJobSetting
    {
        public const string Element_Name = "MeasurementJobSetting";

        /// <summary>The measurement protocol file (Name is the protocol's name)</summary>
        public PathData ProtocolPath { get; set; } = new PathData { Target = ETargetFolder.User, Value = "" };

        public SaveMeasurementDataParameter SaveMeasurementDataParameter { get; set; } = new SaveMeasurementDataParameter();

        public UpdateProtocolOption UpdateProtocolOption { get; set; } = new UpdateProtocolOption();

        /// <summary>
        /// Path data of a protocol file: relative to the user or system template protocol folder
        /// when it lies there, else the full path (CurrentFolder). No file gives an empty value.
        /// </summary>
        public static PathData GetPathData(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return new PathData { Target = ETargetFolder.User, Value = "" };
            }
            foreach (var folder in new[] { Tuple.Create(ETargetFolder.User, FolderUtil.GetUserProtocol()), Tuple.Create(ETargetFolder.System, FolderUtil.GetSystemTemplateProtocol()) })
            {
                string root = Path.GetFullPath(folder.Item2).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return new PathData { Target = folder.Item1, Value = Path.GetFullPath(fullPath).Substring(root.Length) };
                }
            }
            return new PathData { Target = ETargetFolder.CurrentFolder, Value = fullPath };
        }

        /// <summary>Full path of the protocol file (empty when none is set)</summary>
        public static string GetPath(PathData pathData)
        {
            if (pathData == null || string.IsNullOrEmpty(pathData.Value))
            {
                return string.Empty;
            }
            switch (pathData.Target)
            {
                case ETargetFolder.User:
                    return Path.Combine(FolderUtil.GetUserProtocol(), pathData.Value);
                case ETargetFolder.System:
                    return Path.Combine(FolderUtil.GetSystemTemplateProtocol(), pathData.Value);
                default:
                    return pathData.Value;
            }
        }

        public static MeasurementJobSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement path = element.Element(ns + nameof(ProtocolPath));
            XElement save = element.Element(ns + SaveMeasurementDataParameter.Element_Name);
            XElement option = element.Element(ns + UpdateProtocolOption.Element_Name);
            return new MeasurementJobSetting
            {
                ProtocolPath = path == null ? new PathData { Target = ETargetFolder.User, Value = "" } : PathData.GetInstance(path),
                SaveMeasurementDataParameter = save == null ? new SaveMeasurementDataParameter() : SaveMeasurementDataParameter.GetInstance(save),
                UpdateProtocolOption = option == null ? new UpdateProtocolOption() : UpdateProtocolOption.GetInstance(option),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new XElement(ns + Element_Name,
                this.ProtocolPath.GetElement(nameof(ProtocolPath)),
                this.SaveMeasurementDataParameter.GetElement(),
                this.UpdateProtocolOption.GetElement());
        }
    }

    /// <summary>
    /// Where a pass saves its data (experiment folder, measurement folder suffix, plate ID) and how
    /// long the sample incubates before the pass starts.
    /// </summary>
    public class SaveMeasurementDataParameter : ICloneable
    {
        public const string Element_Name = "SaveMeasurementDataParameter";

        /// <summary>Experiment folder (empty: the experiment's current folder)</summary>
        public string SaveFolder { get; set; } = "";

        public string SaveFolderSuffix { get; set; } = "";

        public string PlateName { get; set; } = "";

        public bool IsEnabledPreIncubationTime { get; set; }

        /// <summary>Wait before the pass, in minutes</summary>
        public decimal PreIncubationTime { get; set; } = 10M;

        public static SaveMeasurementDataParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new SaveMeasurementDataParameter
            {
                SaveFolder = (string)element.Attribute(ns + nameof(SaveFolder)) ?? "",
                SaveFolderSuffix = (string)element.Attribute(ns + nameof(SaveFolderSuffix)) ?? "",
                PlateName = (string)element.Attribute(ns + nameof(PlateName)) ?? "",
                IsEnabledPreIncubationTime = (bool?)element.Attribute(ns + nameof(IsEnabledPreIncubationTime)) ?? false,
                PreIncubationTime = (decimal?)element.Attribute(ns + nameof(PreIncubationTime)) ?? 10M,
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(SaveFolder), this.SaveFolder);
            element.SetAttributeValue(ns + nameof(SaveFolderSuffix), this.SaveFolderSuffix);
            element.SetAttributeValue(ns + nameof(PlateName), this.PlateName);
            element.SetAttributeValue(ns + nameof(IsEnabledPreIncubationTime), this.IsEnabledPreIncubationTime);
            element.SetAttributeValue(ns + nameof(PreIncubationTime), this.PreIncubationTime);
            return element;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// How a pass takes its areas, and for AnalyzedArea how they are placed on the targets
    /// </summary>
    public class UpdateProtocolOption
    {
        public const string Element_Name = "UpdateProtocolOption";

        public ProtocolUpdateMode Mode { get; set; } = ProtocolUpdateMode.FixedArea;

        public AnalyzedAreaParameter AnalyzedAreaParameter { get; set; } = new AnalyzedAreaParameter();

        public static UpdateProtocolOption GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var option = new UpdateProtocolOption
            {
                Mode = (ProtocolUpdateMode)Enum.Parse(typeof(ProtocolUpdateMode), (string)element.Attribute(ns + nameof(Mode)) ?? nameof(ProtocolUpdateMode.FixedArea)),
            };
            XElement area = element.Element(ns + nameof(AnalyzedAreaParameter));
            if (area != null)
            {
                ReadAttributes(area, option.AnalyzedAreaParameter);
                ReadAttributes(area.Element(ns + nameof(ObjectCenterParameter)), option.AnalyzedAreaParameter.ObjectCenterParameter);
                ReadAttributes(area.Element(ns + nameof(GridPatternParameter)), option.AnalyzedAreaParameter.GridPatternParameter);
            }
            return option;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var area = this.AnalyzedAreaParameter;
            return new XElement(ns + Element_Name,
                new XAttribute(ns + nameof(Mode), this.Mode),
                new XElement(ns + nameof(AnalyzedAreaParameter), Attributes(area),
                    new XElement(ns + nameof(ObjectCenterParameter), Attributes(area.ObjectCenterParameter)),
                    new XElement(ns + nameof(GridPatternParameter), Attributes(area.GridPatternParameter))));
        }

        /// <summary>The settable value properties (numbers, flags, enums) of a parameter as attributes</summary>
        private static IEnumerable<XAttribute> Attributes(object parameter)
        {
            return parameter.GetType().GetProperties()
                .Where(p => p.CanWrite && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(decimal)))
                .Select(p => new XAttribute(ICMSchemaUtil.NS + p.Name, Convert.ToString(p.GetValue(parameter), CultureInfo.InvariantCulture)));
        }

        /// <summary>Sets the value properties that have an attribute; the others keep their defaults.</summary>
        private static void ReadAttributes(XElement element, object parameter)
        {
            if (element == null)
            {
                return;
            }
            foreach (var p in parameter.GetType().GetProperties().Where(p => p.CanWrite))
            {
                var attribute = element.Attribute(ICMSchemaUtil.NS + p.Name);
                if (attribute != null)
                {
                    p.SetValue(parameter, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, attribute.Value) : Convert.ChangeType(attribute.Value, p.PropertyType, CultureInfo.InvariantCulture));
                }
            }
        }
    }

    /// <summary>User settings of the target search</summary>
    public class TargetSearchParameter
    {
        public const string Element_Name = "TargetSearchParameter";

        public TargetSearchAutoSaveSetting AutoSaveSetting { get; set; } = new TargetSearchAutoSaveSetting();

        /// <summary>Optional in the user setting file: none gives the defaults.</summary>
        public static TargetSearchParameter GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            var parameter = new TargetSearchParameter();
            XElement autoSave = element?.Element(ns + nameof(AutoSaveSetting));
            if (autoSave != null)
            {
                parameter.AutoSaveSetting.SaveSecondPassMeasurementProtocol = (bool?)autoSave.Attribute(ns + nameof(TargetSearchAutoSaveSetting.SaveSecondPassMeasurementProtocol)) ?? false;
            }
            return parameter;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new XElement(ns + Element_Name,
                new XElement(ns + nameof(AutoSaveSetting),
                    new XAttribute(ns + nameof(TargetSearchAutoSaveSetting.SaveSecondPassMeasurementProtocol), this.AutoSaveSetting.SaveSecondPassMeasurementProtocol)));
        }
    }

    /// <summary>What a target search saves on its own</summary>
    public class TargetSearchAutoSaveSetting
    {
        /// <summary>
        /// Save the measurement protocol a later pass was run with (its areas placed on the
        /// targets) into the user protocol folder.
        /// </summary>
        public bool SaveSecondPassMeasurementProtocol { get; set; }
    }
}
