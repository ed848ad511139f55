/*
 * Describes one measurement protocol XML file for the protocol list. FromFileName reads only the
 * header attributes and the attachment and container names, so a list can be filled without
 * loading whole protocols. The MeasurementProtocol property loads the full protocol from
 * FileNameFullPath on first read and caches it. TempHtmlFilePath builds a new
 * ProtocolInformationMaker on every read, using the MeasurementProtocol XSLT, an .html extension
 * and two arguments taken from MainViewModel.Current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ProtocolFileInfo
    {
        /// <summary>
        /// File name without directory or extension, derived from FileNameFullPath by FromFileName.
        /// </summary>
        public string FileName { get; set; }
        public string FileNameFullPath { get; set; }
        public bool IsTemplate { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public string CreateUser { get; set; }
        public string LastUpdateUser { get; set; }

        /// <summary>
        /// Name attribute of AdditionalAttachmentPath if that element exists, otherwise of
        /// AttachmentPath; null when neither exists or MeasurementTarget is absent.
        /// </summary>
        public string Attachment { get; set; }
        public string Sample { get; set; }

        /// <summary>
        /// Stays null until the first read with a non-empty path; once loaded it is never reloaded,
        /// even if FileNameFullPath changes later.
        /// </summary>
        MeasurementProtocol measurementProtocol;
        public MeasurementProtocol MeasurementProtocol
        {
            get
            {
                // With an empty or null path and nothing cached, the getter returns null and
                // attempts no load.
                if (measurementProtocol == null && !string.IsNullOrEmpty(FileNameFullPath))
                {
                    measurementProtocol = Models.ModelData.Schema.MeasurementProtocol.Load(FileNameFullPath, ProtocolUpdater.Execution);
                    // A file without attachment or container paths gets fixed ones; a file's own
                    // paths are kept.
                    measurementProtocol.MeasurementTarget.AttachmentPath = measurementProtocol.MeasurementTarget.AttachmentPath ?? new PathData() { Name = "AttachmentPath", Target = ETargetFolder.MeasurementCondition, Value = "Dish1" };
                    measurementProtocol.MeasurementTarget.ContainerPath = measurementProtocol.MeasurementTarget.ContainerPath ?? new PathData() { Name = "ContainerPath", Target = ETargetFolder.MeasurementCondition, Value = "IBIDI" };
                }
                return measurementProtocol;
            }
        }

        /// <summary>
        /// ProtocolInformation must exist with Name, Version, CreateTime and CreateUser attributes;
        /// a missing one makes .Value throw NullReferenceException, and CreateTime text that
        /// DateTime.Parse cannot read throws FormatException.
        /// </summary>
        public static ProtocolFileInfo FromFileName(string fileName, bool isTemplate)
        {
            var ns = ICMSchemaUtil.NS;
            var xdoc = ICMSchemaUtil.Load(fileName);
            var eProtocolInformation = xdoc.Element(ns + "ProtocolInformation");
            string name = eProtocolInformation.Attribute(ns + "Name").Value;
            string version = eProtocolInformation.Attribute(ns + "Version").Value;
            DateTime createTime = DateTime.Parse(eProtocolInformation.Attribute(ns + "CreateTime").Value);
            var la = eProtocolInformation.Attribute(ns + "LastUpdateTime");
            // A file with only CreateTime gets the same value for both times; LastUpdateUser falls
            // back to CreateUser the same way.
            DateTime lastUpdateTimae = la != null ? DateTime.Parse(la.Value) : createTime;
            string createUser = eProtocolInformation.Attribute(ns + "CreateUser").Value;
            var lu = eProtocolInformation.Attribute(ns + "LastUpdateUser");
            string lastUpdateUser = lu != null ? lu.Value : createUser;

            ProtocolFileInfo r = new ProtocolFileInfo()
            {
                FileNameFullPath = fileName,
                FileName = Path.GetFileNameWithoutExtension(fileName),
                IsTemplate = isTemplate,
                Name = name,
                Version = version,
                CreateTime = createTime,
                LastUpdateTime = lastUpdateTimae,
                CreateUser = createUser,
                LastUpdateUser = lastUpdateUser,
            };

            var eMeasurementTarget = xdoc.Element(ns + "MeasurementTarget");
            if (eMeasurementTarget != null)
            {
                var ea = eMeasurementTarget.Element(ns + "AttachmentPath");
                var eaa = eMeasurementTarget.Element(ns + "AdditionalAttachmentPath");
                var ec = eMeasurementTarget.Element(ns + "ContainerPath");
                // AdditionalAttachmentPath takes precedence, so a file holding both elements
                // reports the additional attachment's name.
                if (eaa != null)
                {
                    r.Attachment = eaa.Attribute(ns + "Name").Value;
                }
                else if (ea != null)
                {
                    r.Attachment = ea.Attribute(ns + "Name").Value;
                }
                if (ec != null)
                {
                    r.Sample = ec.Attribute(ns + "Name").Value;
                }
            }
            return r;
        }

        public string TempHtmlFilePath
        {
            get
            {
                var maker = new ProtocolInformationMaker()
                {
                    XMLpath = FileNameFullPath,
                    XSLTName = typeof(Models.ModelData.Schema.MeasurementProtocol).Name + ".xslt",
                    TempFileExtension = ".html",
                    Arguments = new Dictionary<string, string>(),
                };
                // bool.ToString gives "True" or "False", lowered to "true" or "false" for the XSLT
                // argument; MainViewModel.Current must be set when this getter runs.
                maker.Arguments.Add("IsAnalysisEnabled", MainViewModel.Current.MenuCommands.IsAnalysisEnabled.ToString().ToLower());
                maker.Arguments.Add("Manufacturer", MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.Manufacturer);
                return maker.CreateInfo();
            }
        }
    }
}
