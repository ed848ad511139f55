/*
 * Writes the result files of a measurement and of its analysis. SaveImagingResult is used at the
 * start and at the end of a measurement. The start call writes a result marked UnexpectedAbort,
 * and the end call overwrites it but keeps the begin time already in the file, then adds
 * MeasurementResult.xml. SaveAnalysisResult follows the same start-and-end pattern for the
 * analysis folder. MakeOMEFromCustomExport scans an exported folder and its ImagingResult.xml to
 * write one OME-XML file for each selected image set. GetResult turns the measurement context's
 * flags into the outcome used by both save methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using ChannelInfo = Welbetor.LS.ICM.Models.ModelData.Schema.ChannelInfo;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 計測フォルダの MeasurementResult.xml: 記録した画像の数と計測フォルダの大きさ(測定の一覧が読む)
    /// </summary>
    public class MeasurementResult
    {
        /// <summary>
        /// Taken from the image acquisition's total image count, or 0 when no acquisition is given.
        /// </summary>
        public int TotalImageCount { get; set; }

        /// <summary>計測フォルダの大きさ[MB](1 MB = 1,000,000 バイト)</summary>
        public double TotalFileSize_MB { get; set; }
    }

    /// <summary>
    /// 計測と解析の結果のファイル(ImagingResult.xml、AnalysisResult.xml、MeasurementResult.xml、
    /// 書き出した測定の OME-XML)を作る。
    /// </summary>
    public class MeasurementResultMaker
    {
        /// <summary>書き出した測定の画像の組の OME-XML のファイル名(スライス、MIP、SUM)</summary>
        public const string OME_Slice_File_Name = "Image.ome.xml";
        public const string OME_MIP_File_Name = "MIP.ome.xml";
        public const string OME_SUM_File_Name = "SUM.ome.xml";

        /// <summary>
        /// 撮影結果を計測フォルダの ImagingResult.xml に保存する。開始時(isEnd でない)の結果は、測定が終わらないまま
        /// プログラムが終わったときに残る結果として UnexpectedAbort。終了時は測定の状態から終わり方と最後のタイムポイントを書き、
        /// 開始時刻は開始時のファイルから引き継ぎ、MeasurementResult.xml も書く。フラットフィールド補正の画像
        /// (チャネル番号ごとの暗画像とシェーディング画像、null なら無し)はそのファイル名をチャネルの情報に残す。
        /// </summary>
        public ImagingResult SaveImagingResult(string measurementFolder, string plateID, bool isEnd, Measurement measurement, EquipmentProvider equipmentProvider, SettingProvider setting,
            Dictionary<int, string> darkImages, Dictionary<int, string> shadingImages, ImageAcquisition imageAcquisition)
        {
            ImagingProtocol imaging = measurement.Protocol.MeasurementProtocol.ImagingProtocol;
            MeasurementContext context = measurement.MeasurementContext;
            string path = Path.Combine(measurementFolder, "ImagingResult.xml");
            // MapParameter is cloned only when it is set, while ImageFileInfo is always cloned.
            // The product ID falls back to the configured product name when the context has none.
            var result = new ImagingResult
            {
                FileInformation = new FileInformation { Name = ImagingResult.Element_Name, Version = "1.0", CreateTime = DateTimeOffset.Now, CreateUser = Environment.UserName },
                MachineInfo = new MachineInfo { ProductID = context.ProductID ?? equipmentProvider.Config?.ProductInformation?.Name, SerialNumber = context.SerialNumber, FirmwareVersion = context.FirmwareVersion, AutoFocusRevision = context.AutoFocusRevision },
                MapParameter = (MapParameter)setting.System.MapParameter?.Clone(),
                ImageFileInfo = (SaveImageFileInfo)imaging.ImageFileInfo.Clone(),
            };
            result.ResultInfo.PlateID = plateID;
            result.ResultInfo.BeginTime = context.MeasurementStartedTime;
            // The end call takes the begin time from the file written at the start, so the begin
            // time on disk stays the same.
            if (isEnd && File.Exists(path))
            {
                result.ResultInfo.BeginTime = ImagingResult.Load(path).ResultInfo.BeginTime;
            }
            // At the start, EndTime equals BeginTime, so a file that is never updated shows a zero
            // duration.
            result.ResultInfo.EndTime = isEnd ? DateTimeOffset.Now : result.ResultInfo.BeginTime;
            result.ResultInfo.Result = isEnd ? GetResult(context) : EMeasurementResult.UnexpectedAbort;

            // Holds the camera setting keys already seen, so each camera gets one
            // CameraApertureResult even when several channels share it.
            var cameras = new List<string>();
            foreach (Channel ch in imaging.EnabledChannels)
            {
                var camera = ch.CameraSetting.Camera;
                // A binning of 0 or less is treated as 1, so pixel counts are never divided by
                // zero.
                int binning = Math.Max(1, ch.CameraSetting.Binning);
                // An objective index past the end of the list gives magnification 0, and then no
                // pixel size is written.
                decimal magnification = imaging.ObjectiveList.Count > ch.ObjectiveIndex ? imaging.ObjectiveList[ch.ObjectiveIndex].Magnification : 0m;
                var info = new ChannelInfo { Ch = ch.Number, CameraNumber = ch.CameraSetting.Number };
                // A calibration entry is added for every channel. Its offset is null when the
                // channel has no camera.
                result.CalibrationInfoList.Add(new CalibrationInfo { Ch = ch.Number, BaseIntensityOffset = camera?.DarkCharge_ADU, CameraPrameterKey = ch.CameraSetting.Key });
                if (camera != null)
                {
                    // For example, 2048 effective pixels with binning 2 give 1024.
                    info.PixelWidth = camera.EffectiveHorizontalPixels_pixel / binning;
                    info.PixelHeight = camera.EffectiveVerticalPixels_pixel / binning;
                    if (magnification > 0)
                    {
                        // Pixel size in µm is the cell size times binning divided by
                        // magnification, so 6.5 µm cells with binning 2 at 20× give 0.65 µm.
                        info.HorizontalPixelSize = camera.HorizonalCellSize_um * binning / magnification;
                        info.VerticalPixelSize = camera.VerticalCellSize_um * binning / magnification;
                    }
                    if (!cameras.Contains(ch.CameraSetting.Key))
                    {
                        cameras.Add(ch.CameraSetting.Key);
                        result.CameraApertureResults.Add(new CameraApertureResult
                        {
                            CameraNumber = ch.CameraSetting.Number,
                            ApertureHorizontalPixels = camera.EffectiveHorizontalPixels_pixel,
                            ApertureVerticalPixels = camera.EffectiveVerticalPixels_pixel,
                            HorizontalPixels = camera.DeviceEffectiveHorizontalPixels_pixel,
                            VerticalPixels = camera.DeviceEffectiveVerticalPixels_pixel,
                        });
                    }
                }
                // Only the file name is kept, and a channel missing from the dictionary gets null.
                info.DarkImageFileName = darkImages != null && darkImages.TryGetValue(ch.Number, out string dark) ? Path.GetFileName(dark) : null;
                info.ShadingImageFileName = shadingImages != null && shadingImages.TryGetValue(ch.Number, out string shading) ? Path.GetFileName(shading) : null;
                result.ChannelInfoList.Add(info);
            }
            result.CameraApertureResults.StitchParameter = (StitchParameter)setting.StitchParameter.Clone();

            ImageDataInfo data = result.ImageDataInfo;
            data.IsFlatFieldCalibration = setting.StitchParameter.FlatFieldCorrectionMode == EFlatFieldCorrection.Calibration;
            // Uses the context's total time points if known, otherwise the protocol's selected
            // iteration count.
            data.TotalTimePoint = context.TotalTimePoint ?? imaging.TimelapsSetting.SelectedIteration;
            data.LastTimePoint = isEnd ? context.LastTimePoint : null;
            data.FolderDividingMethod = setting.User.OtherUserParameters.FolderDividingMethod;
            data.ImageCompressParameter = (ImageCompressParameter)setting.User.ImageCompressParameter.Clone();
            // When every well shares one setting, only that shared well is used for the area and
            // field counts. W still counts all target wells.
            IEnumerable<Well> layouts = imaging.Wells.UsesSameSettingParWell ? new[] { imaging.Wells.SameSetting } : imaging.Wells.GetTargetWells();
            data.DimensionsInfo.W.Max = Math.Max(1, imaging.Wells.GetTargetWells().Count());
            // At the end, the last time point reached is used, and at the start the total. For
            // example, stopping after 3 of 10 time points gives 3.
            data.DimensionsInfo.T.Max = Math.Max(1, data.LastTimePoint ?? data.TotalTimePoint ?? 1);
            // DefaultIfEmpty(1) keeps Max from throwing when there are no wells.
            data.DimensionsInfo.A.Max = Math.Max(1, layouts.Select(well => well.Areas.Count).DefaultIfEmpty(1).Max());
            // Fields are summed over each well's areas before the maximum is taken, so areas with
            // 4 and 6 fields give 10.
            data.DimensionsInfo.F.Max = Math.Max(1, layouts.Select(well => well.Areas.Sum(area => area.Fields.Count)).DefaultIfEmpty(1).Max());
            data.DimensionsInfo.Z.Max = Math.Max(1, imaging.ZSetting.Slices);
            List<int> channelNumbers = imaging.EnabledChannels.Select(ch => ch.Number).ToList();
            // Without enabled channels, both C limits are 1.
            data.DimensionsInfo.C.Min = channelNumbers.DefaultIfEmpty(1).Min();
            data.DimensionsInfo.C.Max = channelNumbers.DefaultIfEmpty(1).Max();
            // This file is saved before the folder is measured, so the size computed below
            // includes it.
            result.Save(path);

            if (isEnd)
            {
                var folder = new DirectoryInfo(measurementFolder);
                var measurementResult = new MeasurementResult
                {
                    TotalImageCount = imageAcquisition?.Deliverer.MeasurementContextViewModel.TotalImageCount ?? 0,
                    TotalFileSize_MB = folder.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length) / 1000000d,
                };
                // File.Create overwrites an existing MeasurementResult.xml.
                using (var stream = File.Create(Path.Combine(measurementFolder, nameof(MeasurementResult) + ".xml")))
                {
                    new XmlSerializer(typeof(MeasurementResult)).Serialize(stream, measurementResult);
                }
            }
            return result;
        }

        /// <summary>
        /// 解析結果を解析フォルダの AnalysisResult.xml に保存する。開始時の結果は UnexpectedAbort(終わらなかった解析)、
        /// 終了時は解析が終わったか(hasAnalyze: 計測と一緒に解析したなら、計測の終わり方も見る)。
        /// </summary>
        public void SaveAnalysisResult(string analysisFolder, bool isEnd, Measurement measurement, SettingProvider setting, bool hasAnalyze)
        {
            MeasurementContext context = measurement.MeasurementContext;
            string path = Path.Combine(analysisFolder, "AnalysisResult.xml");
            var result = new AnalysisResult();
            result.ResultInfo.PlateID = measurement.PlateID;
            // Uses the context's analysis start time if set, otherwise the current time.
            result.ResultInfo.BeginTime = context.AnalysisStartedTime ?? DateTime.Now;
            if (isEnd && File.Exists(path))
            {
                result.ResultInfo.BeginTime = AnalysisResult.Load(path).ResultInfo.BeginTime;
            }
            result.ResultInfo.EndTime = isEnd ? DateTimeOffset.Now : result.ResultInfo.BeginTime;
            if (!isEnd)
            {
                result.ResultInfo.Result = EMeasurementResult.UnexpectedAbort;
            }
            else if (context.AnalysisResult.HasValue)
            {
                result.ResultInfo.Result = context.AnalysisResult.Value;
            }
            else
            {
                // Without hasAnalyze, imaging is taken as Completed. Only a definite false for
                // HasAnalysisCompleted, together with completed imaging, gives
                // SuccessImageAcqusitionWithAnalysisFailure. For example, stopped imaging with
                // failed analysis stays Stopped.
                EMeasurementResult imagingResult = hasAnalyze ? GetResult(context) : EMeasurementResult.Completed;
                result.ResultInfo.Result = context.HasAnalysisCompleted == false && imagingResult == EMeasurementResult.Completed
                    ? EMeasurementResult.SuccessImageAcqusitionWithAnalysisFailure : imagingResult;
            }
            // The analysis folder may not exist yet. CreateDirectory does nothing when it already
            // does.
            Directory.CreateDirectory(analysisFolder);
            result.Save(path);
        }

        /// <summary>
        /// 書き出した測定(dest)の画像の組の OME-XML を、選んだ種類(スライス、MIP、SUM)ごとに書く。画像はフォルダの中の
        /// 画像ファイルの名前(W0001F0001T0001Z001C1.tif、投影は Z000 / ZSUM)から、大きさは最初の画像から、
        /// 画素の大きさは ImagingResult.xml のチャネルの情報から、装置の型は測定の状態(無ければ書き出した装置構成)から取る。setting は使わない。組の UUID は測定のもの(MIP と SUM は別)。
        /// </summary>
        public void MakeOMEFromCustomExport(string dest, Measurement measurement, EquipmentProvider equipmentProvider, SettingProvider setting, bool isSlices, bool isMIP, bool isSUM)
        {
            var images = new List<ImageDescription>();
            foreach (string file in Directory.EnumerateFiles(dest, "*" + ImageUtility.Extension, SearchOption.AllDirectories))
            {
                // Files whose names ParseFileName rejects (returns null for) are skipped.
                ImageDescription description = ImageUtility.ParseFileName(file);
                if (description != null)
                {
                    description.FileNameFullPath = file;
                    // The relative path drops the dest prefix and any leading separators. A fresh
                    // UUID is generated for each image on every call.
                    description.FileNameRelativePath = file.Substring(dest.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    description.UUID = Guid.NewGuid();
                    images.Add(description);
                }
            }
            string imagingResultPath = Path.Combine(dest, "ImagingResult.xml");
            // Without ImagingResult.xml, every image gets resolution 0.
            ImagingResult imagingResult = File.Exists(imagingResultPath) ? ImagingResult.Load(imagingResultPath) : null;
            foreach (ImageDescription description in images)
            {
                ChannelInfo info = imagingResult?.ChannelInfoList.FirstOrDefault(ch => ch.Ch == description.ChannelNumber);
                // The horizontal pixel size of the first channel entry with the image's channel
                // number is used as the XY resolution.
                description.XYResolution_um = info?.HorizontalPixelSize ?? 0m;
            }

            // Slices are the images that are neither MIP nor SUM.
            var sets = new[]
            {
                new { Selected = isSlices, File = OME_Slice_File_Name, UUID = measurement.MeasurementUUID, Images = images.Where(d => !d.Mip && !d.Sum).ToList() },
                new { Selected = isMIP, File = OME_MIP_File_Name, UUID = measurement.MeasurementUUID_OmeMip, Images = images.Where(d => d.Mip).ToList() },
                new { Selected = isSUM, File = OME_SUM_File_Name, UUID = measurement.MeasurementUUID_OmeSum, Images = images.Where(d => d.Sum).ToList() },
            };
            // No file is written for a set that is unselected or has no images.
            foreach (var set in sets.Where(s => s.Selected && s.Images.Count > 0))
            {
                // The width and height of the set's first image are passed for every image in the
                // set.
                YCVImage first = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(set.Images[0].FileNameFullPath));
                var ome = OMEImageDescriptionMaker.MakeOME(set.UUID, measurement.PlateID, set.Images, first.Width, first.Height,
                    measurement.MeasurementContext?.ProductID ?? equipmentProvider.Config?.ProductInformation?.Name, measurement.MeasurementContext?.SerialNumber);
                // An existing OME-XML file with the same name is overwritten.
                new System.Xml.Linq.XDocument(ome).Save(Path.Combine(dest, set.File));
            }
        }

        /// <summary>測定の状態から終わり方を決める(例外で終わった、中断した、止めた、最後まで撮った)</summary>
        private static EMeasurementResult GetResult(MeasurementContext context)
        {
            // The checks run in order: an exception exit beats a forced exit, which beats a stop.
            // So a forced exit that also stopped recording gives Aborted. A null flag counts as
            // false.
            if (context.HasExceptionExit == true)
            {
                return EMeasurementResult.UnexpectedAbort;
            }
            if (context.HasForcedRecordingExit == true)
            {
                return EMeasurementResult.Aborted;
            }
            return context.HasStopedRecording == true ? EMeasurementResult.Stopped : EMeasurementResult.Completed;
        }
    }
}
