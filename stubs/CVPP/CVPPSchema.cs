// Stand-in for the CV post-processor's job parameter file (namespace Welbetor.LS.CVPP.CVPPSchema):
// the post-processor is a separate program that no file holds. The parameter is written as plain
// XML of the values the program sets. Only the members that the program calls are here.
using System;
using System.Collections;
using System.Xml.Linq;

namespace Welbetor.LS.CVPP.CVPPSchema
{
    public enum TargetFolderTypeEnum
    {
        Everything,
    }

    public enum CorrectImageModeEnum
    {
        NoCorrection,
    }

    public enum ChannelRegistrationModeEnum
    {
        Disable,
    }

    public enum GeometricCorrectionModeEnum
    {
        NoCorrection,
    }

    public enum AnalysisActionTypeEnum
    {
        DataRegistrationAnalysis,
    }

    public class MoveSetting
    {
        public TargetFolderTypeEnum TargetInfo { get; set; }

        public string DestFolder { get; set; }

        public string FileFilter { get; set; }

        public bool RemoveSource { get; set; }
    }

    public class CorrectSetting
    {
        public CorrectImageModeEnum CorrectImageMode { get; set; }

        public ChannelRegistrationModeEnum ChannelRegistrationMode { get; set; }

        public GeometricCorrectionModeEnum GeometricCorrectionMode { get; set; }

        public bool CorrectCrosstalk { get; set; }
    }

    /// <summary>
    /// What the analysis software does with the data, and the analysis protocols it runs (items
    /// with a Name).
    /// </summary>
    public class AnalysisSoftActionSetting
    {
        public AnalysisActionTypeEnum ActionType { get; set; }

        public IList ProtocolList { get; set; }
    }

    /// <summary>
    /// A post-processing job's parameters, saved to a file that the post-processor reads.
    /// </summary>
    public class PostProcessParameter
    {
        public const string Setting_Version = "1.0";

        public string SettingVersion { get; set; }

        public string Name { get; set; }

        public DateTime UpdateTime { get; set; }

        public string Description { get; set; }

        public bool DoMoveMeasurementData { get; set; }

        public bool DoCorrectImage { get; set; }

        public bool ToAnalysisSoft { get; set; }

        public MoveSetting MoveSetting { get; set; }

        public CorrectSetting CorrectSetting { get; set; }

        public AnalysisSoftActionSetting AnalysisSoftActionSetting { get; set; }

        public static PostProcessParameter GetDefaultValue()
        {
            return new PostProcessParameter
            {
                SettingVersion = Setting_Version,
                MoveSetting = new MoveSetting(),
                CorrectSetting = new CorrectSetting(),
                AnalysisSoftActionSetting = new AnalysisSoftActionSetting(),
            };
        }

        public void Save(string path)
        {
            var protocols = new XElement("ProtocolList");
            foreach (object item in this.AnalysisSoftActionSetting?.ProtocolList ?? new object[0])
            {
                protocols.Add(new XElement("Protocol", item.GetType().GetProperty("Name")?.GetValue(item, null)));
            }

            new XElement("PostProcessParameter",
                new XAttribute("SettingVersion", this.SettingVersion ?? ""),
                new XAttribute("Name", this.Name ?? ""),
                new XAttribute("UpdateTime", this.UpdateTime),
                new XAttribute("Description", this.Description ?? ""),
                new XAttribute("DoMoveMeasurementData", this.DoMoveMeasurementData),
                new XAttribute("DoCorrectImage", this.DoCorrectImage),
                new XAttribute("ToAnalysisSoft", this.ToAnalysisSoft),
                new XElement("MoveSetting",
                    new XAttribute("TargetInfo", this.MoveSetting.TargetInfo),
                    new XAttribute("DestFolder", this.MoveSetting.DestFolder ?? ""),
                    new XAttribute("FileFilter", this.MoveSetting.FileFilter ?? ""),
                    new XAttribute("RemoveSource", this.MoveSetting.RemoveSource)),
                new XElement("CorrectSetting",
                    new XAttribute("CorrectImageMode", this.CorrectSetting.CorrectImageMode),
                    new XAttribute("ChannelRegistrationMode", this.CorrectSetting.ChannelRegistrationMode),
                    new XAttribute("GeometricCorrectionMode", this.CorrectSetting.GeometricCorrectionMode),
                    new XAttribute("CorrectCrosstalk", this.CorrectSetting.CorrectCrosstalk)),
                new XElement("AnalysisSoftActionSetting",
                    new XAttribute("ActionType", this.AnalysisSoftActionSetting.ActionType),
                    protocols)).Save(path);
        }
    }
}
