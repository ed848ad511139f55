using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Welbetor.LS.BTS.Measurement.Data;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Utility.CV8kMetadataCreator;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// CV8000 互換のメタデータ(MeasurementMetaData.xml、ImageMetaData.zip)を測定の間作る。
    /// 出力先フォルダ(計測、画像、射影)ごとに 1 つ作り、開始時に測定設定を書き、撮った画像を記録して、
    /// 終了時に測定設定を書き直して画像の記録を書く。
    /// </summary>
    public class CV8kMetadataManager
    {
        /// <summary>測定設定(他装置の測定メタデータ形式)のファイル名</summary>
        public const string MeasurementMetaData_File_Name = "MeasurementMetaData.xml";

        /// <summary>画像の記録のファイル名</summary>
        public const string ImageMetaData_File_Name = "ImageMetaData.zip";

        /// <summary>
        /// 計測フォルダの画像を指す、測定データを複製すると合わなくなるメタデータの拡張子
        /// </summary>
        public static List<string> CV8000FileExtensionList { get; } = new List<string> { Path.GetExtension(ImageMetaData_File_Name) };

        private CV8kMetadataCreateParameter parameter;
        private string measurementFolder;
        private EquipmentConfiguration config;
        private CV8kMetadataOption option;
        private readonly List<XElement> images = new List<XElement>();

        /// <summary>メタデータを書くフォルダ</summary>
        public string OutputFolder { get; private set; }

        /// <summary>
        /// 測定のメタデータが他装置の形式で表せるかを調べ、表せない項目があれば注意報(または警報)を返す。
        /// 切り出し幅と高さが違うと重なりを 1 つの値で表せない。射影画像を保存するのに画像だけを出力する設定、
        /// 複数エリア、途中で間隔を変えるタイムラプス、フォルダ分けは、出力条件で許されていなければ注意報になる。
        /// </summary>
        public static AlarmDefines? CheckOutputCVFormat(SystemSetting system, UserSetting user, MeasurementProtocol protocol, int cropWidth, int cropHeight)
        {
            CV8kMetadataSystemParameter cv = system.CVMetadataSystemParameter;
            ImagingProtocol imaging = protocol.ImagingProtocol;
            if (cropWidth != cropHeight)
            {
                return AlarmDefines.CV8k_METADATA_EACHOVERLAPXY_ALARM;
            }
            if (cv.OutputTarget == CVMetadataOutputTarget.Image && (imaging.ImageFileInfo.ExistsMIP || imaging.ImageFileInfo.ExistsSUM))
            {
                return AlarmDefines.CV8k_METADATA_OUTPUT_PROJECTION_CAUTION;
            }
            IEnumerable<Well> wells = imaging.Wells.UsesSameSettingParWell ? new[] { imaging.Wells.SameSetting } : imaging.Wells.GetTargetWells();
            if (!cv.Condition.IsEnableEachArea && wells.Any(well => well.Areas.Count > 1))
            {
                return AlarmDefines.CV8k_METADATA_EACHAREA_CAUTION;
            }
            if (!cv.Condition.IsEnableVariableTimelapse && imaging.TimelapsSetting.TimelapsEventList.Count > 0)
            {
                return AlarmDefines.CV8k_METADATA_VARIABLETIMELAPSE_CAUTION;
            }
            if (!cv.Condition.IsEnableDivideFolderMode && user.OtherUserParameters.FolderDividingMethod != ImageLib.Images.EFolderDividingMethod.None)
            {
                return AlarmDefines.CV8k_METADATA_DIVIDEFOLDER_CAUTION;
            }
            return null;
        }

        /// <summary>
        /// 出力先フォルダを決め、測定開始時の測定設定を書き、画像の記録を始める。
        /// </summary>
        public void Open(CV8kMetadataCreateParameter parameter, string measurementFolder, Measurement measurement, EquipmentConfiguration config, ImagingResult imagingResult, SettingProvider setting)
        {
            this.parameter = parameter;
            this.measurementFolder = measurementFolder;
            this.config = config;
            this.option = setting.System.CVMetadataSystemParameter.Option;
            this.images.Clear();
            this.OutputFolder = parameter.OutputFolderType == OutputFolderType.Measurement ? measurementFolder : Path.Combine(measurementFolder, parameter.OutputFolderType.ToString());
            Directory.CreateDirectory(this.OutputFolder);
            this.SaveMeasurementMetaData(measurement, imagingResult);
        }

        /// <summary>
        /// 測定終了時の撮像結果で測定設定を書き直し、記録した画像を書く。
        /// </summary>
        public void Save(Measurement measurement, ImagingResult imagingResult)
        {
            this.SaveMeasurementMetaData(measurement, imagingResult);
            string path = Path.Combine(this.OutputFolder, ImageMetaData_File_Name);
            using (var zip = new Ionic.Zip.ZipFile())
            {
                zip.AddEntry(Path.ChangeExtension(ImageMetaData_File_Name, ".xml"), new XElement("ImageMetaData", this.images).ToString());
                zip.Save(path);
            }
            this.images.Clear();
        }

        /// <summary>
        /// 画像の記録をやめる(書かない)。
        /// </summary>
        public void Close()
        {
            this.images.Clear();
        }

        private void SaveMeasurementMetaData(Measurement measurement, ImagingResult imagingResult)
        {
            SampleContainer container = measurement.MeasurementContext.SelectedSampleContainer;
            var plate = new WellPlateProduct { ProductID = container.ProductID, Columns = container.ColumnCount, Rows = container.RowCount };
            MeasurementSetting setting = MeasurementSettingCreator.Create(this.parameter, measurement.Protocol.MeasurementProtocol, imagingResult, this.config, plate);
            using (var stream = File.Create(Path.Combine(this.OutputFolder, MeasurementMetaData_File_Name)))
            {
                new XmlSerializer(typeof(MeasurementSetting)).Serialize(stream, setting);
            }
        }
    }
}
