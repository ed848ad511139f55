/*
 * Writes the files of a measurement's result folder at four points: imaging start and end, and
 * analysis start and end. At imaging start, a deep copy of the protocol gets its
 * measurement-target entries filled by SetMeasurementTarget and is saved first. The attachment,
 * container, equipment configuration, view settings, first imaging result, calibration copies and
 * environment settings follow. The start also creates CV8k metadata managers and stores them in
 * the measurement's CV8kMetaDataManagerList. Imaging end relies on that list: it writes the final
 * imaging result, updates the view files, then saves and clears the managers, or on any failure
 * closes and clears them. The analysis methods write into the measurement's analysis subfolder and
 * do nothing unless the protocol has an analysis protocol with DoAnalyze set.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
    using Util;
    using Welbetor.LS.ICM.Models.ModelData.Primitive;
    using Welbetor.LS.ICM.Utility.CV8kMetadataCreator;
    using Welbetor.LS.ICM.Model.Models.R104;
    using Welbetor.LS.ICM.Model.ViewModels;

    /// <summary>
    /// 計測/情報解析結果の保存を行うクラス
    /// </summary>
    public class MeasurementResultsWriter
    {
        /// <summary>
        /// Shared by the imaging and analysis methods; it builds the ImagingResult at both imaging
        /// start and end, and the analysis result files at both analysis start and end.
        /// </summary>
        private MeasurementResultMaker resultMaker = new MeasurementResultMaker();

        /// <summary>
        /// 計測開始時につくるファイルの作成処理(記録コマンドから)
        /// </summary>
        public void SaveFilesOfMeasurementStart(MeasurementContextViewModel context, Experiment experiment, Measurement measurement, EquipmentProvider equipmentProvider, SettingProvider setting, IEnvironmentController environmentController, ImageAcquisition imageAcquisition, TargetSearchProvider targetSearchProvider)
        {
            // Delegates to the six-argument overload below, which does all the work.
            this.SaveFilesOfMeasurementStart(experiment, measurement, equipmentProvider, setting, environmentController, imageAcquisition);
        }

        /// <summary>
        /// 計測開始時につくるファイルの作成処理. 
        /// 具体的には計測実行時プロトコルファイル、IC8000設定ファイル、計測実行時容器データ、計測実行時添付データ、結果フォルダ、計測結果設定ファイル
        /// の作成を行う
        /// </summary>
        public void SaveFilesOfMeasurementStart(Experiment experiment, Measurement measurement, EquipmentProvider equipmentProvider, SettingProvider setting, IEnvironmentController environmentController, ImageAcquisition imageAcquisition)
        {
            // Results/nameX/ 以下に保存する. nameX はViewModel で生成され、
            // MeasurementList にfolderName として記録されている
            string measurementFolder = Path.Combine(experiment.ExperimentFolderPath, measurement.RecordingItems.FolderName);
            // The folder is the experiment folder joined with the recording folder name, e.g.
            // "C:\Exp1" and "Meas1" give "C:\Exp1\Meas1\MeasurementProtocol.xml".
            string measurementProtocolFile = Path.Combine(measurementFolder, "MeasurementProtocol.xml");

            // 保存時にフィールドを書き換える必要があるため、識別子を保持した生成済みProtocol をDeep Copy したものを使う
            MeasurementProtocol protocol = measurement.Protocol.MeasurementProtocol.Clone() as MeasurementProtocol;
            // These objects from the measurement context supply the target entries written into
            // the cloned protocol and are saved beside it below.
            AttachmentProvider attachmentProvider = measurement.MeasurementContext.LoadedAttachment;
            var container = measurement.MeasurementContext.SelectedSampleContainer;
            var equipmentStatus = measurement.MeasurementContext.EquipmentStatusMonitor;

            // SetMeasurementTarget must run before the saves further down, because those file
            // names are read from the MeasurementTarget paths it fills in.
            try
            {
                this.SetMeasurementTarget(protocol, attachmentProvider, container, equipmentStatus);
                protocol.Save(measurementProtocolFile);
            }
            catch (Exception e)
            {
                // Rethrowing ends the method here, so none of the other files are written when the
                // protocol cannot be saved.
                throw e;
            }

            // 以下を先に保存していると、保存に失敗して処理が中断したにも関わらず、
            // 出来損ない（.xmlがない）のResultsフォルダが残ってしまう. protocol の保存後に消すようにした.
            attachmentProvider.Attachment.Save(Path.Combine(measurementFolder, protocol.MeasurementTarget.AttachmentPath.Value));
            // SetMeasurementTarget sets AdditionalAttachmentPath to null when there is no
            // additional attachment, so this check keeps its Value from being read.
            if (attachmentProvider.AdditionalAttachment != null)
            {
                attachmentProvider.AdditionalAttachment.Save(Path.Combine(measurementFolder, protocol.MeasurementTarget.AdditionalAttachmentPath.Value));
            }
            // The container file name comes from ContainerPath as SetMeasurementTarget filled it:
            // the name it was read from, or its own name plus ".xml".
            container.Save(Path.Combine(measurementFolder, protocol.MeasurementTarget.ContainerPath.Value));
            // Copies the camera and grabber ini files and writes EquipmentConfiguration.xml with
            // relative paths into the result folder.
            SaveEquipmentConfigurationFiles(measurementFolder, equipmentProvider.Config, protocol);

            // 画像解析用json設定ファイル（ImageViewSetting.xml）保存
            SaveImageViewSetting(Path.Combine(measurementFolder, "ImageViewSetting.xml"), protocol.ImagingProtocol);

            // 画像解析出力設定ファイル（OutputImageInfo.xml）保存
            SaveOutputImageInfo(Path.Combine(measurementFolder, "OutputImageInfo.xml"), protocol.ImagingProtocol);

            // MeasurementIdを確定する前に必要なImageingResult部分を事前に作成
            ImagingResult imagingResult = this.resultMaker.SaveImagingResult(measurementFolder, measurement.PlateID, false, measurement, equipmentProvider, setting, null, null, imageAcquisition);

            // ObjectiveLensCalibrationList.xml ファイルのコピー
            var sourceCalibrationFileObjectiveLensCalibrationList = Path.Combine(FolderUtil.GetCalibrationFolder(), "ObjectiveLensCalibrationList.xml");
            // The Calibration subfolder is created by CopyFileAndCreateFolder only when a file is
            // actually copied into it.
            var destCalibrationFolder = Path.Combine(measurementFolder, "Calibration");
            // If the source list is missing, nothing is copied and no error is raised.
            CopyFileAndCreateFolder(sourceCalibrationFileObjectiveLensCalibrationList, destCalibrationFolder, "ObjectiveLensCalibrationList.xml");

            // GasMixerUnit が搭載されていればEnvironmentCalibration.xml ファイルのコピー
            if (equipmentProvider.OptionUnits.IsGasMixerUnit)
            {
                // Copied only when a gas mixer unit is fitted; a missing source file is skipped
                // the same way.
                var sourceCalibrationFileEnvironmentCalibration = EnvironmentCalibration.GetFilePath();
                CopyFileAndCreateFolder(sourceCalibrationFileEnvironmentCalibration, destCalibrationFolder, "EnvironmentCalibration.xml");
            }

            // 計測中のComplete時点で保存するデータの保存 (PostMeasurement-DataDependOnMeasurementEnd)
            environmentController.SaveSetting(measurementFolder);

            //CV8000互換メタデータ(MeasurementMetaData.xml,ImageMetaData.zip)初期化
            InitializeCV8kMetadataOfMeasurementStart(experiment, measurement, equipmentProvider, setting, imageAcquisition, measurementFolder, imagingResult);
        }

        /// <summary>
        /// Copies srcPath to dstFolder\dstFileName, overwriting any existing file of that name.
        /// When the source does not exist, it returns without creating the folder or raising an
        /// error.
        /// </summary>
        private void CopyFileAndCreateFolder(string srcPath, string dstFolder, string dstFileName)
        {
            if (!File.Exists(srcPath))
                return;

            // Creates the target folder first, because File.Copy does not create missing folders.
            if (!Directory.Exists(dstFolder))
            {
                Directory.CreateDirectory(dstFolder);
            }
            var dstFilePath = Path.Combine(dstFolder, dstFileName);
            File.Copy(srcPath, dstFilePath, true);
        }

        /// <summary>
        /// 計測終了時につくるファイルの作成処理
        /// </summary>
        public void SaveFilesOfMeasurementEnd(Experiment experiment, Measurement measurement, EquipmentProvider equipmentProvider, SettingProvider setting, ImageAcquisition imageAcquisition)
        {
            // Everything sits inside the try, including the flat-field copy, so any failure
            // reaches the catch that closes the CV8k managers and empties their list before
            // rethrowing.
            try
            {
                // This is the same folder the start method wrote into.
                string measurementFolder = Path.Combine(experiment.ExperimentFolderPath, measurement.RecordingItems.FolderName);

                // Both dictionaries stay null in Normal flat-field mode and are passed to
                // SaveImagingResult as null.
                Dictionary<int, string> FlatFieldCorrectionInfo = null;
                Dictionary<int, string> FlatFieldCorrectionTileInfo = null;
                if (setting.StitchParameter.FlatFieldCorrectionMode != EFlatFieldCorrection.Normal)
                {
                    // The work directory and the geometry file come from the experiment's current
                    // measurement, not from the measurement parameter.
                    var workDirectory = experiment.CurrentMeasurement.FlatFieldCorrector.DefaultWorkDirectory;
                    // The copy fills both dictionaries through out parameters; they then go into
                    // the final imaging result below.
                    imageAcquisition.CopyFlatFieldCorrectionImagesToCurrentRecordingItemsFolder(workDirectory, out FlatFieldCorrectionInfo, out FlatFieldCorrectionTileInfo);
                    //幾何補正パラメータのコピー
                    FileInfo geoInfo = experiment.CurrentMeasurement.FlatFieldCorrector.CreateGeometryParameterFileInfo();
                    // The geometry parameter file is optional; when it does not exist, nothing is
                    // copied.
                    if (geoInfo.Exists)
                    {
                        // This Calibration folder is built from
                        // measurement.RecordingItemsFolderName and is created here when missing;
                        // an existing copy of the file is overwritten.
                        string calibrationDirectory = Path.Combine(measurement.RecordingItemsFolderName, "Calibration");
                        if (!Directory.Exists(calibrationDirectory))
                        {
                            Directory.CreateDirectory(calibrationDirectory);
                        }
                        geoInfo.CopyTo(Path.Combine(calibrationDirectory, geoInfo.Name), true);
                    }
                }
                
                // This second SaveImagingResult call passes true where the start call passed
                // false, and adds the flat-field dictionaries. Its result feeds the CV8k metadata
                // written below.
                var imageingResult = this.resultMaker.SaveImagingResult(measurementFolder, measurement.PlateID, true, measurement, equipmentProvider, setting, FlatFieldCorrectionInfo, FlatFieldCorrectionTileInfo, imageAcquisition);
                experiment.CopyMapFolder();
                measurement.SaveDescription();

                // 画像解析用設定ファイル（ImageViewSetting.xml）と画像解析出力設定ファイル（OutputImageInfo.xml）の更新
                var protocol = measurement.Protocol.MeasurementProtocol;
                // These use the live protocol rather than a clone, and update the files written at
                // start: see SaveImageViewSetting and SaveOutputImageInfo, which merge into
                // existing files.
                SaveImageViewSetting(Path.Combine(measurementFolder, "ImageViewSetting.xml"), protocol.ImagingProtocol);
                SaveOutputImageInfo(Path.Combine(measurementFolder, "OutputImageInfo.xml"), protocol.ImagingProtocol);

                //CV8000互換メタデータ(MeasurementMetaData.xml,ImageMetaData.zip)終了処理
                SaveCV8kMetadataOfMeasurementEnd(measurement, imageAcquisition, imageingResult);

            }
            catch
            {
                //CV8000互換メタデータを保存せず終了する。
                ReleaseCV8kMetadataManager(measurement, imageAcquisition);
                // A bare throw rethrows the original exception after the managers have been
                // released.
                throw;
            }
        }

        /// <summary>
        /// ICの設定ファイルの保存
        /// </summary>
        private void SaveEquipmentConfigurationFiles(string measurementFolder, EquipmentConfiguration config, MeasurementProtocol protocol)
        {
            // This builds a second configuration from the element of the source, so the relative
            // paths are set on it; the grabber list of the destination is cleared below.
            var destConfig = EquipmentConfiguration.GetInstance(config.GetElement());

            // Only enabled channels count, so cameras used by no enabled channel get no ini files
            // copied.
            var enableChannels = protocol.ImagingProtocol.EnabledChannels;
            // Grouping by camera key handles each camera once, even when several channels share
            // it.
            var groupedPerCameraChannelList = enableChannels.GroupBy(ch => ch.CameraSetting.SimpleCameraParameterKey);

            foreach (var keys in groupedPerCameraChannelList)
            {
                // Source and destination ports are matched by the same key. SingleOrDefault gives
                // null when no port matches and throws when more than one does.
                var sourceCameraPorts = config.CameraPortInfos.Where(cameraPort => cameraPort.SimpleCameraParameterKey == keys.Key);
                var sourceCameraPort = sourceCameraPorts.SingleOrDefault();
                var destCameraPert = destConfig.CameraPortInfos.Where(cameraPort => cameraPort.SimpleCameraParameterKey == keys.Key).SingleOrDefault();

                // The ini file is copied only when the source port exists and its file is on disk;
                // otherwise the destination keeps the path that came with the copied element.
                if (sourceCameraPort != null && File.Exists(sourceCameraPort.CameraParameter.Camera.CamIniFile))
                {
                    string camIniFileName = Path.GetFileName(sourceCameraPort.CameraParameter.Camera.CamIniFile);
                    string saveCameraPath = Path.Combine(measurementFolder, camIniFileName);

                    File.Copy(sourceCameraPort.CameraParameter.Camera.CamIniFile, saveCameraPath, true);
                    // The copy sits beside EquipmentConfiguration.xml, so the bare file name works
                    // as the relative path.
                    destCameraPert.CameraParameter.Camera.CamIniFileRelativePath = camIniFileName;
                }

                // Grabber ini files are handled only for CameraLink grabbers whose relative path
                // list is not empty.
                if (sourceCameraPort != null && sourceCameraPort.CameraParameter.Grabber.CameraLink != null && sourceCameraPort.CameraParameter.Grabber.CameraLink.IniFileRelativePathList.Count > 0)
                {
                    // 計測時にFullPathが入ってしまっているので、保存時にFileNameのみにする
                    var fullPathList = sourceCameraPort.CameraParameter.Grabber.CameraLink.IniFileList;
                    // The paths are read from IniFileList, while the list of the destination is
                    // cleared, so during saving only file names end up in the destination.
                    destCameraPert.CameraParameter.Grabber.CameraLink.IniFileRelativePathList.Clear();

                    // Missing files are skipped, so the destination list can end up shorter than
                    // IniFileList; e.g. "C:\a\x.ini" and "C:\b\y.ini", both present, give
                    // ["x.ini", "y.ini"].
                    foreach (string iniFilePath in fullPathList)
                    {
                        if (File.Exists(iniFilePath))
                        {
                            string iniFileName = Path.GetFileName(iniFilePath);
                            string savePath = Path.Combine(measurementFolder, iniFileName);

                            File.Copy(iniFilePath, savePath, true);
                            destCameraPert.CameraParameter.Grabber.CameraLink.IniFileRelativePathList.Add(iniFileName);
                        }
                    }
                }
            }

            // Saved after the loop, so the file holds every relative path rewritten above.
            destConfig.Save(Path.Combine(measurementFolder, "EquipmentConfiguration.xml"));
        }

        /// <summary>
        /// 解析開始時につくるファイルを作成する. 
        /// 具体的には結果フォルダ、計測実行時プロトコルファイル、計測実行時容器データ、計測実行時添付データ、計測結果設定ファイル
        /// の作成を行う
        /// </summary>
        public void SaveFilesOfAnalysisStart(string experimentFolderPath, Measurement measurement, SettingProvider setting, EMeasurementStatus status)
        {
            // ResultsFolderName + nameX / Analysis/ に保存する
            if (measurement.Protocol.MeasurementProtocol.AnalysisProtocol == null
                 || !measurement.Protocol.MeasurementProtocol.AnalysisProtocol.DoAnalyze)
            {
                // Without an analysis protocol, or with DoAnalyze off, no analysis files are
                // written; SaveFilesOfAnalysisEnd uses the same check.
                return;
            }

            // E.g. experiment "C:\Exp1", folder "Meas1" and an AnalysisRelativePath of "Analysis"
            // give "C:\Exp1\Meas1\Analysis".
            string analysisFolder = Path.Combine(experimentFolderPath, measurement.RecordingItems.FolderName, measurement.RecordingItems.AnalysisRelativePath);

            // 保存時にフィールドを書き換える必要があるため、識別子を保持した生成済みProtocol をDeep Copy したものを使う
            MeasurementProtocol protocol = measurement.Protocol.MeasurementProtocol.Clone() as MeasurementProtocol;
            AttachmentProvider attachmentProvider = measurement.MeasurementContext.LoadedAttachment;
            var container = measurement.MeasurementContext.SelectedSampleContainer;
            var equipmentStatus = measurement.MeasurementContext.EquipmentStatusMonitor;

            try
            {
                // This fills a fresh clone the same way as at imaging start; the live protocol is
                // left unchanged.
                this.SetMeasurementTarget(protocol, attachmentProvider, container, equipmentStatus);
                string measurementProtocolFile = Path.Combine(analysisFolder, "MeasurementProtocol.xml");
                protocol.Save(measurementProtocolFile);
            }
            catch (Exception e)
            {
                // Rethrowing stops here, so the attachment, container and result files are not
                // written when the protocol save fails.
                throw e;
            }

            // These file names come from the target paths just set, exactly as in
            // SaveFilesOfMeasurementStart.
            attachmentProvider.Attachment.Save(Path.Combine(analysisFolder, protocol.MeasurementTarget.AttachmentPath.Value));
            if (attachmentProvider.AdditionalAttachment != null)
            {
                attachmentProvider.AdditionalAttachment.Save(Path.Combine(analysisFolder, protocol.MeasurementTarget.AdditionalAttachmentPath.Value));
            }
            container.Save(Path.Combine(analysisFolder, protocol.MeasurementTarget.ContainerPath.Value));

            // 計測結果設定ファイルの作成
            bool hasAnalyze = status != EMeasurementStatus.AnalyzingOnly;
            // hasAnalyze is false only for AnalyzingOnly status. The false flag here pairs with
            // true in SaveFilesOfAnalysisEnd.
            this.resultMaker.SaveAnalysisResult(analysisFolder, false, measurement, setting, hasAnalyze);

            // 解析表示設定ファイル（AnalysisViewSetting.xml）保存
            this.SaveAnalysisViewSetting(Path.Combine(analysisFolder, "AnalysisViewSetting.xml"), protocol.AnalysisProtocol);
        }

        /// <summary>
        /// Completes the analysis files under the same guard and folder as
        /// SaveFilesOfAnalysisStart, then stamps the feature database's analysis end time.
        /// </summary>
        public void SaveFilesOfAnalysisEnd(string experimentFolderPath, Measurement measurement, SettingProvider setting, EMeasurementStatus status)
        {
            if (measurement.Protocol.MeasurementProtocol.AnalysisProtocol == null
                 || !measurement.Protocol.MeasurementProtocol.AnalysisProtocol.DoAnalyze)
            {
                return;
            }

            string analysisFolder = Path.Combine(experimentFolderPath, measurement.RecordingItems.FolderName, measurement.RecordingItems.AnalysisRelativePath);

            bool hasAnalyze = status != EMeasurementStatus.AnalyzingOnly;
            // This second SaveAnalysisResult call passes true, with the same hasAnalyze rule as at
            // start.
            this.resultMaker.SaveAnalysisResult(analysisFolder, true, measurement, setting, hasAnalyze);

            // DB書き出し終了時刻の書き換え
            var dbInfo = measurement.RecordingItems.FeatureDataBase.GetFeatureDBInfo();
            // The end time is taken after the result file is written. The info is read, changed
            // and written back through the feature database.
            dbInfo.EndAnalysisTime = DateTimeOffset.Now;
            measurement.RecordingItems.FeatureDataBase.SetFeatureDBInfo(dbInfo);

        }

        /// <summary>
        /// Builds the measurement folder from the measurement itself and rewrites its
        /// ImageViewSetting.xml from the current imaging protocol.
        /// </summary>
        public void SaveImageViewSetting(Measurement measurement)
        {
            string measurementFolder = Path.Combine(measurement.ExperimentFolderPath, measurement.RecordingItems.FolderName);
            var protocol = measurement.Protocol.MeasurementProtocol;
            SaveImageViewSetting(Path.Combine(measurementFolder, "ImageViewSetting.xml"), protocol.ImagingProtocol);
        }

        /// <summary>
        /// When the file exists, it is loaded and the protocol writes its values into that object,
        /// so entries the protocol does not set are kept. Otherwise a fresh setting comes from the
        /// protocol. Imaging start creates the file this way and imaging end updates it.
        /// </summary>
        public void SaveImageViewSetting(string path, ImagingProtocol protocol)
        {
            ImageViewSetting viewSetting = null;
            if (File.Exists(path))
            {
                viewSetting = ImageViewSetting.Load(path);
                protocol.ToImageViewSetting(ref viewSetting);
            }
            else
            {
                viewSetting = protocol.GetImageViewSetting();
            }
            // The merged or new setting always overwrites the file at path.
            viewSetting.Save(path);
        }

        /// <summary>
        /// Uses the same load-and-merge or create rule as SaveImageViewSetting, for the analysis
        /// view settings.
        /// </summary>
        public void SaveAnalysisViewSetting(string path, AnalysisProtocol protocol)
        {
            AnalysisViewSetting analysisViewSetting = null;
            if (File.Exists(path))
            {
                analysisViewSetting = AnalysisViewSetting.Load(path);
                protocol.ToViewSetting(ref analysisViewSetting);
            }
            else
            {
                analysisViewSetting = protocol.GetAnalysisViewSetting();
            }
            analysisViewSetting.Save(path);
        }

        /// <summary>
        /// On an existing file, only ImageFileInfo is replaced and everything else in it is kept;
        /// without one, the whole info is built from the protocol.
        /// </summary>
        public void SaveOutputImageInfo(string path, ImagingProtocol protocol)
        {
            OutputImageInfo outputImageInfo = null;
            if (File.Exists(path))
            {
                outputImageInfo = OutputImageInfo.Load(path);
                outputImageInfo.ImageFileInfo = protocol.GetImageFileInfoForOutput();
            }
            else
            {
                outputImageInfo = protocol.GetOutputImageInfo();
            }
            outputImageInfo.Save(path);
        }

        /// <summary>
        /// 計測対象情報（ProtocolFile以外の結果フォルダに保存する他４つ）の情報を書き込む
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="attachmentProvider"></param>
        /// <param name="container"></param>
        /// <param name="equipmentStatus"></param>
        private void SetMeasurementTarget(MeasurementProtocol protocol, AttachmentProvider attachmentProvider, SampleContainer container, EquipmentStatus equipmentStatus)
        {
            // The file name is that of ReadPath when the attachment was read from a file, else its
            // FileInformation name plus ".xml"; e.g. "C:\x\A1.xml" gives "A1.xml", and an unread
            // attachment named "A1" also gives "A1.xml".
            string attachmentFileName = (attachmentProvider.Attachment.ReadPath != null) ? Path.GetFileName(attachmentProvider.Attachment.ReadPath) : attachmentProvider.Attachment.FileInformation.Name + ".xml";
            // Each target entry records the file name with the data's structure version and XML
            // hash, all set on the cloned protocol only.
            protocol.MeasurementTarget.AttachmentPath = new PathData
            {
                Name = attachmentProvider.Attachment.ProductInformation.Name,
                Target = ETargetFolder.Measurement,
                Value = attachmentFileName,
                DataVersion = attachmentProvider.Attachment.StructVersion,
                DataHash = attachmentProvider.Attachment.XMLDataHash.ToString()
            };

            if (attachmentProvider.AdditionalAttachment != null)
            {
                string additionalAttachmentFileName = (attachmentProvider.AdditionalAttachment.ReadPath != null) ? Path.GetFileName(attachmentProvider.AdditionalAttachment.ReadPath) : attachmentProvider.AdditionalAttachment.FileInformation.Name + ".xml";

                protocol.MeasurementTarget.AdditionalAttachmentPath = new PathData
                {
                    Name = attachmentProvider.AdditionalAttachment.ProductInformation.Name,
                    Target = ETargetFolder.Measurement,
                    Value = additionalAttachmentFileName,
                    DataVersion = attachmentProvider.AdditionalAttachment.StructVersion,
                    DataHash = attachmentProvider.AdditionalAttachment.XMLDataHash.ToString()
                };
            }
            else
            {
                // AdditionalAttachmentサポート前の古いプロトコルを使った場合とAdditionalAttachmentが指定されない場合はnull
                protocol.MeasurementTarget.AdditionalAttachmentPath = null;
            }

            // This follows the same file-name rule as the attachments, but the entry's Name comes
            // from FileInformation rather than ProductInformation.
            string containerFileName = (container.ReadPath != null) ? Path.GetFileName(container.ReadPath) : container.FileInformation.Name + ".xml";
            protocol.MeasurementTarget.ContainerPath = new PathData
            {
                Name = container.FileInformation.Name,
                Target = ETargetFolder.Measurement,
                Value = containerFileName,
                DataVersion = container.StructVersion,
                DataHash = container.XMLDataHash.ToString()
            };

            // The CO2 parameter is kept only when both the CO2 control unit and the chamber are
            // mounted; e.g. a CO2 unit without a chamber clears it.
            if (!(equipmentStatus.IsCo2ControlUnitMounted && equipmentStatus.IsChamberMounted))
            {
                // CO2,もしくはチャンバーが搭載されていないならCO2パラメータはNull
                protocol.MeasurementTarget.EnvironmentSetting.Co2ControlParameter = null;
            }
        }

        /// <summary>
        /// 計測開始時のCV8000互換メタデータ(MeasurementMetaData.xml,ImageMetaData.zip)初期化
        /// </summary>
        private void InitializeCV8kMetadataOfMeasurementStart(Experiment experiment, Measurement measurement,
            EquipmentProvider equipmentProvider, SettingProvider setting, ImageAcquisition imageAcquisition,
            string measurementFolder, ImagingResult imagingResult)
        {
            //CV8000互換メタデータ(MeasurementMetaData.xml,ImageMetaData.zip)初期化
            //ORIGINALの計測でビュワー実行のため前回の計測で残っているファイルがあっても問題ない。
            //同一計測ファイルでビュワー実行しない場合問題が発生するため
            foreach (var cv8kMetadataManager in measurement.CV8kMetaDataManagerList)
            {
                // Managers left from an earlier start on this measurement are closed and dropped
                // before new ones are made.
                cv8kMetadataManager.CloseMeasurementLogCreator(imageAcquisition);
            }
            measurement.CV8kMetaDataManagerList.Clear();

            // One manager is created for each parameter this returns, all of them sharing the same
            // folder and imaging result.
            var cv8kMetadataCreateParameter = CV8kMetadataCreateParameter.CreateCV8kMetadataCreateParameter(measurement.Protocol.MeasurementProtocol, setting.System, setting.User, imagingResult);

            foreach (var parameter in cv8kMetadataCreateParameter)
            {
                var cv8kMetadataManager = new CV8kMetadataManager();
                cv8kMetadataManager.InitializeCV8kMetadataOfMeasurementStart(parameter, measurementFolder, experiment, measurement, equipmentProvider.Config, imagingResult, setting, imageAcquisition);
                // Storing the managers on the measurement lets SaveFilesOfMeasurementEnd find
                // them, either to save them or, on failure, to release them.
                measurement.CV8kMetaDataManagerList.Add(cv8kMetadataManager);
            }
        }

        /// <summary>
        /// 計測終了時のCV8000互換メタデータ(MeasurementMetaData.xml,ImageMetaData.zip)書き出し処理
        /// </summary>
        private static void SaveCV8kMetadataOfMeasurementEnd(Measurement measurement, ImageAcquisition imageAcquisition, ImagingResult imagingResult)
        {
            // Each manager writes its metadata with the final imaging result; clearing the list
            // afterwards means a later start finds no managers to close.
            foreach (var cv8kMetadataManager in measurement.CV8kMetaDataManagerList)
            {
                cv8kMetadataManager.SaveCV8kMetadataOfMeasurementEnd(measurement, imagingResult, imageAcquisition);
            }
            measurement.CV8kMetaDataManagerList.Clear();
        }

        /// <summary>
        /// Used on failure at imaging end: closes each manager without saving its metadata, then
        /// empties the list.
        /// </summary>
        private static void ReleaseCV8kMetadataManager(Measurement measurement, ImageAcquisition imageAcquisition)
        {
            foreach (var cv8kMetadataManager in measurement.CV8kMetaDataManagerList)
            {
                cv8kMetadataManager.CloseMeasurementLogCreator(imageAcquisition);
            }
            measurement.CV8kMetaDataManagerList.Clear();
        }

    }
}
