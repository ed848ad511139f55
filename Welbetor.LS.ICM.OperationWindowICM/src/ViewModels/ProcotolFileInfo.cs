/*
 * Reads the header of a protocol XML file into a light record used by the load lists: file name,
 * who created and changed it, when, its version, its attachment and its sample container. Parsing
 * is split into two static steps, SetFileName and SetMeasurementTargetInfo. The base class and the
 * measurement subclass both build their own object and call these two steps in the same order. The
 * measurement subclass adds things loaded lazily on first read and then cached: the full
 * MeasurementProtocol, and a SampleContainer found through a function the owner plugs in.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System.IO;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ProtocolFileInfo
    {
        #region PROPERTIES_PROTOCOL BASIC DATA
        /// <summary>
        /// ファイル名を取得・設定します
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Defaults to the file name without extension. Subclasses may override it to return
        /// another name.
        /// </summary>
        public virtual string IdentificationName { get { return FileName; } }

        /// <summary>
        /// ファイルのフルパス名を取得・設定します
        /// </summary>
        public string FileNameFullPath { get; set; }

        /// <summary>
        /// Protocol loaded from isTemplate or not
        /// </summary>
        public bool IsTemplate { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public string CreateUser { get; set; }
        public string LastUpdateUser { get; set; }
        #endregion

        #region PROPERTIES IN MEASUREMENT TARGET-but also as base of Experiment's string
        /// <summary>
        /// 測定対象(Attachment)
        /// </summary>
        public string Attachment { get; set; }

        public string AttachmentName { get; set; }
        public string AdditionalAttachmentName { get; set; }
        #endregion

        #region PROPERTIES FOR  measurement
        /// <summary>
        /// サンプルコンテナー情報
        /// </summary>
        public PathData SampleContainerPath { get; set; }
        public string Sample { get; set; }

        #endregion



        /// <summary>
        /// Any parse error from ICMSchemaUtil.Load or SetFileName is thrown out of this method to
        /// the caller.
        /// </summary>
        public static ProtocolFileInfo FromFileName(string fileName, bool isTemplate)
        {
            var file = ICMSchemaUtil.Load(fileName);
            
            ProtocolFileInfo info = new ProtocolFileInfo();
            ProtocolFileInfo.SetFileName(info, fileName, file, isTemplate);

            ProtocolFileInfo.SetMeasurementTargetInfo(info, file);
            
            return info;
        }

        /// <summary>
        /// ファイル名のset
        /// </summary>
        /// <param name="target"></param>
        /// <param name="fileName"></param>
        /// <param name="element"></param>
        /// <param name="isTemplate"></param>
        public static void SetFileName(ProtocolFileInfo target, string fileName, XElement element, bool isTemplate)
        {
            XNamespace NS = ICMSchemaUtil.NS;

            // ProtocolInformation and its Name, Version, CreateTime and CreateUser attributes are
            // required, because reading .Value on a missing one throws NullReferenceException.
            // Only LastUpdateTime and LastUpdateUser are optional.
            var protocolInformation = element.Element(NS + "ProtocolInformation");
            var lastUpdateTime = protocolInformation.Attribute(NS + "LastUpdateTime");
            var lastUpdateUser = protocolInformation.Attribute(NS + "LastUpdateUser");

            target.FileNameFullPath = fileName;
            target.FileName = Path.GetFileNameWithoutExtension(fileName);
            target.IsTemplate = isTemplate;
            target.Name = protocolInformation.Attribute(NS + "Name").Value;

            target.Version = protocolInformation.Attribute(NS + "Version").Value;
            // DateTime.Parse uses the current culture and throws FormatException on text it cannot
            // read.
            target.CreateTime = DateTime.Parse(protocolInformation.Attribute(NS + "CreateTime").Value);
            // A file never updated has no LastUpdateTime. It shows its creation time instead, and
            // likewise its creator as the last user.
            target.LastUpdateTime = lastUpdateTime != null ? DateTime.Parse(lastUpdateTime.Value) : target.CreateTime;
            target.CreateUser = protocolInformation.Attribute(NS + "CreateUser").Value;
            target.LastUpdateUser = lastUpdateUser != null ? lastUpdateUser.Value : target.CreateUser;
        }

        /// <summary>
        /// Returns leaving the attachment and sample fields null when the element is null or has no
        /// MeasurementTarget. Each path element is optional, but a path element that is present
        /// must carry a Name attribute.
        /// </summary>
        public static void SetMeasurementTargetInfo(ProtocolFileInfo target, XElement element)
        {
            XNamespace NS = ICMSchemaUtil.NS;

            var mt = element?.Element(NS + "MeasurementTarget");
            if (mt == null)
                return;

            //"AttachmentPath" 要素が存在しない場合は、nullが返って来る（Null条件演算子は、C# 6.0から使用可能）
            var attachmentElement = mt.Element(NS + "AttachmentPath");

            if (attachmentElement != null)
                target.AttachmentName = attachmentElement.Attribute(NS + "Name").Value;

            var additionalAttachmentElement = mt.Element(NS + "AdditionalAttachmentPath");

            if (additionalAttachmentElement != null)
                target.AdditionalAttachmentName = additionalAttachmentElement.Attribute(NS + "Name").Value;

            // The additional attachment wins when it is present. For example, AttachmentPath Name
            // "A" with AdditionalAttachmentPath Name "B" gives Attachment "B". With only "A"
            // present, Attachment is "A".
            target.Attachment = target.AdditionalAttachmentName != null ? target.AdditionalAttachmentName : target.AttachmentName;

            //Sample(サンプルコンテナーパス)
            var containerElement = mt.Element(NS + "ContainerPath");

            if (containerElement != null)
            {
                // Sample holds the container's Name, which is the value the sort and the display
                // both use.
                target.SampleContainerPath = PathData.GetInstance(containerElement);
                target.Sample = target.SampleContainerPath.Name;
            }
        }

    }
    public class MeasurementProtocolFileInfo : ProtocolFileInfo
    {
        /// <summary>
        /// Both fields are filled on first read of their property and then reused.
        /// </summary>
        private MeasurementProtocol measurementProtocol;
        private SampleContainer sampleContainer;

        /// <summary>
        /// MeasureProtocolスキーマを取得します
        /// </summary>
        public MeasurementProtocol MeasurementProtocol
        {
            get
            {
                // No path means no protocol and a null result. If Load returns null, the next read
                // tries again.
                if (measurementProtocol == null && !string.IsNullOrEmpty(this.FileNameFullPath))
                    measurementProtocol = MeasurementProtocol.Load(this.FileNameFullPath, ProtocolUpdater.Execution);
                return measurementProtocol;
            }
        }

        /// <summary>
        /// Until an owner sets a loader, SampleContainer stays null.
        /// </summary>
        private Func<PathData, string, SampleContainer> getSampleContainerFunc =
                                (path, protocolFolder) => { return null; };

        /// <summary>
        /// サンプルコンテナー 情報のロード手段を取得・設定します
        /// </summary>
        public Func<PathData, string, SampleContainer> GetSampleContainerFunc
        {
            get { return this.getSampleContainerFunc; }
            set { this.getSampleContainerFunc = value; }
        }
        /// <summary>
        /// サンプルコンテナーを取得します
        /// </summary>
        public SampleContainer SampleContainer
        {
            get
            {
                // The loader is given the container path and the folder holding this protocol
                // file, so it can resolve the container against that folder. A null result is not
                // cached, so the next read calls the loader again.
                if (sampleContainer == null)
                {
                    string protocolFolder = Path.GetDirectoryName(this.FileNameFullPath);
                    sampleContainer = this.GetSampleContainerFunc(this.SampleContainerPath, protocolFolder);
                }

                return sampleContainer;
            }
        }

        /// <summary>
        /// 保存名からprotocolfileinfoを生成します
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="isTemplate"></param>
        /// <returns></returns>
        public static new MeasurementProtocolFileInfo FromFileName(string fileName, bool isTemplate)
        {
            XNamespace NS = ICMSchemaUtil.NS;

            // Same two parsing steps as the base FromFileName, but builds the measurement
            // subclass. It hides the base static method rather than overriding it, so callers must
            // name this class to get this type.
            var file = ICMSchemaUtil.Load(fileName);
            MeasurementProtocolFileInfo info = new MeasurementProtocolFileInfo();
            ProtocolFileInfo.SetFileName(info, fileName, file, isTemplate);

            // element 'MeasurementTarget' member name
            ProtocolFileInfo.SetMeasurementTargetInfo(info, file);
            
            return info;
        }

        public string TempHtmlFilePath
        {
            get
            {
                // Each read builds a new HTML preview through the XSLT named after the
                // MeasurementProtocol type (MeasurementProtocol.xslt), so every read calls
                // CreateInfo again. The analysis flag is passed lower-cased, so a value printed as
                // True reaches the stylesheet as true.
                var pim = new ProtocolInformationMaker
                {
                    XMLpath = this.FileNameFullPath,
                    XSLTName = typeof(MeasurementProtocol).Name + ".xslt",
                    TempFileExtension = ".html",
                    Arguments = new System.Collections.Generic.Dictionary<string, string>
                    {
                        // XSLT側(<xsl:param/>タグ)から、このArgumentsの値を取得することが出来ます
                        { "IsAnalysisEnabled", MainViewModel.Current.MenuCommands.IsAnalysisEnabled.ToString().ToLower() },
                        { "Manufacturer", MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.Manufacturer }
                    }
                };

                return pim.CreateInfo();
            }
        }

        /// <summary>
        /// Returns the protocol name only after the MeasurementProtocol property has loaded the
        /// full protocol; until then it returns null.
        /// </summary>
        public override string ToString()
        {
            if (measurementProtocol != null)
                return measurementProtocol.ProtocolInformation.Name;
            else
                return null;
        }
    }
}
