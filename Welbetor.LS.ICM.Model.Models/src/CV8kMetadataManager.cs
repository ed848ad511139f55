/*
 * Builds CV8000-style metadata during a measurement: a settings XML written at start and rewritten
 * at end, and a zipped list of per-image records. InitializeCV8kMetadataOfMeasurementStart must
 * run first. It stores the parameter, configuration and imaging protocol that later calls read,
 * creates the output folder, and subscribes AddImage and RollbackImage to the deliverer's
 * image-writer events. Those handlers add records to, or remove them from, a list that is locked
 * on every access. SaveCV8kMetadataOfMeasurementEnd unsubscribes, rewrites the settings and zips
 * the list, while CloseMeasurementLogCreator unsubscribes and discards the list without writing.
 * CheckOutputCVFormat is a static pre-check that uses no instance state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Welbetor.LS.BTS.Measurement.Data;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Utility.CV8kMetadataCreator;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// CV8000 互換のメタデータ(MeasurementMetaData.xml、ImageMetaData.zip)を測定の間作る。
    /// 出力先フォルダ(計測、画像、射影)ごとに 1 つ作り、開始時に測定設定を書き、記録用に書いた画像を 1 枚ずつ記録して、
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

        /// <summary>
        /// These fields stay null until InitializeCV8kMetadataOfMeasurementStart sets them, and
        /// AddImage and the settings writer dereference them.
        /// </summary>
        private CV8kMetadataCreateParameter parameter;
        private string measurementFolder;
        private EquipmentConfiguration config;
        private CV8kMetadataOption option;
        /// <summary>
        /// Image records kept in the order they were added; RollbackImage removes from the tail, so
        /// this order must be kept.
        /// </summary>
        private readonly List<XElement> images = new List<XElement>();
        private ImagingProtocol imagingProtocol;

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
            // The checks run in a fixed order and only the first failure is returned, so a
            // non-square crop reports the overlap alarm even if later checks would fail too; null
            // means every check passed.
            if (cropWidth != cropHeight)
            {
                return AlarmDefines.CV8k_METADATA_EACHOVERLAPXY_ALARM;
            }
            if (cv.OutputTarget == CVMetadataOutputTarget.Image && (imaging.ImageFileInfo.ExistsMIP || imaging.ImageFileInfo.ExistsSUM))
            {
                return AlarmDefines.CV8k_METADATA_OUTPUT_PROJECTION_CAUTION;
            }
            // When all wells share one setting, only that shared well is checked for more than one
            // area; otherwise every target well is checked.
            IEnumerable<Well> wells = imaging.Wells.UsesSameSettingParWell ? new[] { imaging.Wells.SameSetting } : imaging.Wells.GetTargetWells();
            if (!cv.Condition.IsEnableEachArea && wells.Any(well => well.Areas.Count > 1))
            {
                return AlarmDefines.CV8k_METADATA_EACHAREA_CAUTION;
            }
            if (!cv.Condition.IsEnableVariableTimelapse && imaging.TimelapsSetting.TimelapsEventList.Count > 0)
            {
                return AlarmDefines.CV8k_METADATA_VARIABLETIMELAPSE_CAUTION;
            }
            // Any folder dividing method other than None counts as folder division.
            if (!cv.Condition.IsEnableDivideFolderMode && user.OtherUserParameters.FolderDividingMethod != ImageLib.Images.EFolderDividingMethod.None)
            {
                return AlarmDefines.CV8k_METADATA_DIVIDEFOLDER_CAUTION;
            }
            return null;
        }

        /// <summary>
        /// 出力先フォルダを決め、測定開始時の測定設定を書き、記録用の画像の書き込み(画像取得の配信)から画像の記録を始める。
        /// </summary>
        public void InitializeCV8kMetadataOfMeasurementStart(CV8kMetadataCreateParameter parameter, string measurementFolder, Experiment experiment, Measurement measurement,
            EquipmentConfiguration config, ImagingResult imagingResult, SettingProvider setting, ImageAcquisition imageAcquisition)
        {
            this.parameter = parameter;
            this.measurementFolder = measurementFolder;
            this.config = config;
            this.option = setting.System.CVMetadataSystemParameter.Option;
            this.imagingProtocol = measurement.Protocol.MeasurementProtocol.ImagingProtocol;
            // Drops any records still held from an earlier use of this instance.
            lock (this.images)
            {
                this.images.Clear();
            }
            // The Measurement type writes straight into the measurement folder; any other type
            // uses a subfolder named after the enum value, e.g. Projection gives
            // measurementFolder\Projection.
            this.OutputFolder = parameter.OutputFolderType == OutputFolderType.Measurement ? measurementFolder : Path.Combine(measurementFolder, parameter.OutputFolderType.ToString());
            Directory.CreateDirectory(this.OutputFolder);
            // The start-time settings are written before the handlers are subscribed, and the
            // subscription comes last so AddImage never runs before the fields above are set.
            this.SaveMeasurementMetaData(measurement, imagingResult);
            // Each call adds another subscription, so calling this again without End or Close
            // would record every image twice.
            imageAcquisition.Deliverer.AddImageIndexForImageWriterRec += this.AddImage;
            imageAcquisition.Deliverer.RollbackImageIndexForImageWriterRec += this.RollbackImage;
        }

        /// <summary>
        /// 測定終了時の撮像結果で測定設定を書き直し、記録した画像を書いて、記録をやめる。
        /// </summary>
        public void SaveCV8kMetadataOfMeasurementEnd(Measurement measurement, ImagingResult imagingResult, ImageAcquisition imageAcquisition)
        {
            // Unsubscribing first stops new records from arriving while the list is serialized.
            this.StopRecordingImages(imageAcquisition);
            // Rewrites the same settings file with the end-of-measurement imaging result,
            // replacing the start-time contents.
            this.SaveMeasurementMetaData(measurement, imagingResult);
            string path = Path.Combine(this.OutputFolder, ImageMetaData_File_Name);
            using (var zip = new Ionic.Zip.ZipFile())
            {
                lock (this.images)
                {
                    // The entry name is ImageMetaData.xml, made by swapping .zip for .xml; its
                    // root element ImageMetaData holds the Image records in recording order.
                    zip.AddEntry(Path.ChangeExtension(ImageMetaData_File_Name, ".xml"), new XElement("ImageMetaData", this.images).ToString());
                    // The XML text has already been added to the zip, so the list can be cleared
                    // before saving.
                    this.images.Clear();
                }
                zip.Save(path);
            }
        }

        /// <summary>
        /// 画像の記録をやめる(書かない)。
        /// </summary>
        public void CloseMeasurementLogCreator(ImageAcquisition imageAcquisition)
        {
            // Only the image records are discarded; the settings file written at start stays on
            // disk.
            this.StopRecordingImages(imageAcquisition);
            lock (this.images)
            {
                this.images.Clear();
            }
        }

        /// <summary>
        /// Removes the same two handlers that InitializeCV8kMetadataOfMeasurementStart added.
        /// </summary>
        private void StopRecordingImages(ImageAcquisition imageAcquisition)
        {
            imageAcquisition.Deliverer.AddImageIndexForImageWriterRec -= this.AddImage;
            imageAcquisition.Deliverer.RollbackImageIndexForImageWriterRec -= this.RollbackImage;
        }

        /// <summary>
        /// 書いた画像 1 枚を記録する(この出力先フォルダの対象でない種類の画像は記録しない)。チャネルは、この出力先で
        /// スライスと射影のチャネルを分けるなら、測定設定と同じく種類ごとのチャネル数ずつずらした番号。
        /// </summary>
        public void AddImage(ImageDescription description)
        {
            // A negative offset means this image kind does not belong in this output folder, so it
            // is not recorded.
            int offset = this.GetChannelOffset(description);
            if (offset < 0)
            {
                return;
            }
            string fullPath = Path.GetFullPath(description.FileNameFullPath);
            // Exactly one trailing separator is added, so an output folder named Image does not
            // match files in a sibling folder such as Image2.
            string folder = Path.GetFullPath(this.OutputFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Files under the output folder are stored relative to it, compared
            // case-insensitively, e.g. output C:\m\Image and file C:\m\Image\A01.tif give A01.tif;
            // any other file uses the description's relative path.
            string file = fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? fullPath.Substring(folder.Length) : description.FileNameRelativePath;
            // MIP takes precedence over SUM when both flags are set; a null file becomes an empty
            // string, and backslashes become forward slashes.
            var record = new XElement("Image",
                new XAttribute("Row", description.RowIndex), new XAttribute("Column", description.ColumnIndex),
                new XAttribute("Field", description.F), new XAttribute("TimePoint", description.T), new XAttribute("ZIndex", description.Z),
                new XAttribute("Ch", description.ChannelNumber + offset),
                new XAttribute("Type", description.Mip ? "MIP" : description.Sum ? "SUM" : "Slice"),
                new XAttribute("X_um", description.CenterPositionX), new XAttribute("Y_um", description.CenterPositionY), new XAttribute("Z_um", description.PositionZ),
                new XAttribute("ExposureTime_ms", description.ExpotureTime_ms), new XAttribute("Time", description.TimeStamp),
                new XAttribute("File", (file ?? "").Replace('\\', '/')));
            lock (this.images)
            {
                this.images.Add(record);
            }
        }

        /// <summary>
        /// 最後に記録した画像を取り消す(撮り直すフィールドの画像を消すとき、1 枚ごとに呼ばれる)。
        /// </summary>
        public void RollbackImage()
        {
            // Removes only the newest record and ignores an empty list; n rolled-back images need
            // n calls.
            lock (this.images)
            {
                if (this.images.Count > 0)
                {
                    this.images.RemoveAt(this.images.Count - 1);
                }
            }
        }

        /// <summary>
        /// 画像の種類のチャネル番号のずれ(この出力先の対象でなければ -1)。測定設定(CV8kMetadataCreator の MeasurementSettingCreator)と同じく、
        /// Z が 1 枚ならずれ無し、それ以外はスライス、MIP、SUM の順に、この出力先で保存する種類の並びの位置にチャネル数を掛ける。
        /// </summary>
        private int GetChannelOffset(ImageDescription description)
        {
            SaveImageFileInfo saved = this.imagingProtocol.ImageFileInfo;
            OutputFolderType folder = this.parameter.OutputFolderType;
            bool isProjection = description.Mip || description.Sum;
            // Image folders reject projections, Projection folders reject slices, and Measurement
            // folders accept every kind.
            if ((folder == OutputFolderType.Image && isProjection) || (folder == OutputFolderType.Projection && !isProjection))
            {
                return -1;
            }
            // With fewer than two Z slices, every kind keeps its own channel number.
            if (this.imagingProtocol.ZSetting.Slices < 2)
            {
                return 0;
            }
            // The kinds saved to this folder, in slice, MIP, SUM order. Example: a Measurement
            // folder saving slices and MIP with 3 channels and splitting on gives slices offset 0
            // and MIP offset 3, so MIP channel 2 becomes Ch 5.
            var kinds = new List<string>();
            if (folder != OutputFolderType.Projection && saved.ExistsSlice) kinds.Add("Slice");
            if (folder != OutputFolderType.Image && saved.ExistsMIP) kinds.Add("MIP");
            if (folder != OutputFolderType.Image && saved.ExistsSUM) kinds.Add("SUM");
            // A kind that the protocol does not save is not in the list, so it gets -1 and the
            // image is skipped.
            int index = kinds.IndexOf(description.Mip ? "MIP" : description.Sum ? "SUM" : "Slice");
            // With splitting off the channel count is 0, so every saved kind gets offset 0.
            int channelCount = this.parameter.IsSplitChannelOfSameIndex ? this.imagingProtocol.ChannelList.Count : 0;
            return index < 0 ? -1 : channelCount * index;
        }

        private void SaveMeasurementMetaData(Measurement measurement, ImagingResult imagingResult)
        {
            SampleContainer container = measurement.MeasurementContext.SelectedSampleContainer;
            // The plate is described only by the selected container's product ID, column count and
            // row count.
            var plate = new WellPlateProduct { ProductID = container.ProductID, Columns = container.ColumnCount, Rows = container.RowCount };
            MeasurementSetting setting = MeasurementSettingCreator.Create(this.parameter, measurement.Protocol.MeasurementProtocol, imagingResult, this.config, plate);
            // File.Create truncates an existing file, so each call fully replaces the settings
            // XML.
            using (var stream = File.Create(Path.Combine(this.OutputFolder, MeasurementMetaData_File_Name)))
            {
                new XmlSerializer(typeof(MeasurementSetting)).Serialize(stream, setting);
            }
        }
    }
}
