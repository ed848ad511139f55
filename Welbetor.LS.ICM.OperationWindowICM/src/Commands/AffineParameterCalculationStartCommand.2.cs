/*
 * Runs an affine (chromatic-aberration) calibration by recording a test acquisition and then
 * analysing its images. Execute checks the experiment folder, the base channel and the correction
 * images, and saves the user's measurement protocol to XML. It then rewrites the protocol into a
 * single-pass acquisition with one channel per emission, loads it and starts recording. When
 * recording exits, the handler runs the affine analysis on a background task: each enabled channel
 * is fitted against the base channel, and the result goes into the geometry parameter file. The
 * saved folder path, user folder name, dividing method and protocol are then restored, and the
 * outcome is reported by message box or through BatchFinished and WaitHandleForBatch. Mode, the
 * Temp* properties, UserMesFilePath and CancelBtnPushed carry state from Execute through to that
 * completion.
 */
using Correction;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using System.Linq;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;
using System.Text;
using System.Threading;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class AffineParameterCalculationStartCommand : IBatchExecutabule
    {
        #region Properties
        /// <summary>
        /// Its status flags gate CanExecute. The sample container it exposes must be selected
        /// before a run can start.
        /// </summary>
        public Welbetor.LS.ICM.Model.ViewModels.MeasurementContextViewModel MeasurementContextViewModel { private get; set; }

        /// <summary>
        /// Alias through which the current protocol provider is reached; ProtocolProvider and
        /// MeasurementSetting are re-read through it on every access, so they follow whatever
        /// protocol is currently loaded.
        /// </summary>
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }
        public ViewModels.MeasurementViewModel MeasurementViewModel { private get; set; }

        ImagingProtocolProvider ProtocolProvider { get { return this.MeasurementSettingArias.Target.Imaging; } }
        ImagingProtocol MeasurementSetting { get { return this.MeasurementSettingArias.Target.Imaging.Protocol; } }
        private Experiment experiment { get { return AppModel.CurrentInstance.Experiment; } }
        private SettingProvider SettingProvider { get { return AppModel.CurrentInstance.SettingProvider; } }
        private EquipmentProvider EquipmentProvider { get { return AppModel.CurrentInstance.EquipmentProvider; } }

        /// <summary>
        /// Calibration settings (base emission name, manual-area flag, morphology and pairing
        /// thresholds, algorithm names), read fresh from the setting provider on each access.
        /// </summary>
        AffineCalculateParameter Parameter => SettingProvider.FlatFieldCalibrationParameter.AffineCalculateParameter;

        /// <summary>
        /// Path of the XML copy of the user's protocol taken before the run; reloaded to restore
        /// the user's setup when recording cannot start or when the run completes.
        /// </summary>
        string UserMesFilePath { get; set; }
        /// <summary>
        /// The Temp* values hold the user's experiment folder path, user folder name and folder
        /// dividing method while the run overrides them; they are written back on every exit path
        /// after the override.
        /// </summary>
        string TempExprimentFolderPath { get; set; }
        string TempUserText { get; set; }
        EFolderDividingMethod TempFolderDividingMethod { get; set; }

        /// <summary>
        /// - 出力先
        /// </summary>
        public string OutPutFolder { get { return this.outPutFolder; } set { this.outPutFolder = value; } }
        /// <summary>
        /// Cache folder under the calibration log folder. The calibration protocol, the user's
        /// protocol copy and the dummy dark and shading images are written here, and the experiment
        /// folder is pointed here while recording.
        /// </summary>
        private string outPutFolder = Path.Combine(FolderUtil.GetCalibrationLogFolder(), subFolderName);

        /// <summary>
        /// 計算用ファイルを保存するサブフォルダ名
        /// </summary>
        public static string SubFolderName { get { return AffineParameterCalculationStartCommand.subFolderName; } }
        private const string subFolderName = "AffineParameterCalculation Cache";

        /// <summary>
        /// ダミーの DarkImage ファイル名の Prefix 
        /// </summary>
        public string DarkFilePrefix { get { return AffineParameterCalculationStartCommand.darkFilePrefix; } }
        private const string darkFilePrefix = "DC_DummyDark";

        /// <summary>
        /// ダミーの ShadingImage ファイル名の Prefix
        /// </summary>
        public string ShadingFilePrefix { get { return AffineParameterCalculationStartCommand.shadingFilePrefix; } }
        private const string shadingFilePrefix = "SC_DummyShading";

        /// <summary>
        /// Resolved from MainViewModel on every access, so AddEvent and RemoveEvent act on
        /// whichever StartRecording command is current at the time.
        /// </summary>
        StartRecordingCommand recCommand { get { return ViewModels.MainViewModel.Current.MainCommands.StartRecording; } }

        Model.Models.FlatFieldCorrection FlatFieldCorrector
        {
            get
            {
                // Captured lazily from the current measurement on first use and then kept, so
                // later accesses keep returning that same corrector object.
                if (flatFieldCorrector == null)
                    flatFieldCorrector = AppModel.CurrentInstance.Experiment.CurrentMeasurement.FlatFieldCorrector;
                return flatFieldCorrector;
            }
        }
        FlatFieldCorrection flatFieldCorrector;
        #endregion

        #region IBatchExecutabule メンバー

        public void BatchExecute()
        {
            // Batch mode suppresses the per-run message boxes and reports through BatchFinished
            // and WaitHandleForBatch instead.
            this.Execute(EImageCalibrationMode.Batch);
        }

        #endregion

        #region ICommand メンバー
        public bool CanExecute(object parameter)
        {
            // A run is refused while the protocol is recording, because Execute itself starts a
            // recording.
            if (MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Recing)
                return false;

            // Protocol of the current measurement; its channels decide whether any calibration
            // target exists.
            ImagingProtocol p = this.experiment.CurrentMeasurement.ImagingProtocol.Protocol;
            // All of these must hold: measurement, equipment and interlock idle, a sample
            // container selected and an objective lens chosen.
            if (MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle &&
                MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Idle &&
                MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Interlock_OFF &&
                MeasurementContextViewModel.SelectedSampleContainer != null &&
                MeasurementViewModel.CurrentObjectiveLens != null)
            {
                //計算実行可能なチャンネル数 // 入射ミラーの是非にかかわらず蛍光画像のみ対象
                int availableChCount = p.ChannelList.Where(val => FlatFieldCalibrationParameter.IsCalibrationExecutable(val)).Count();
                // At least one channel must pass IsCalibrationExecutable; for example, a protocol
                // whose channels all fail that test cannot start a run.
                if (availableChCount > 0)
                {
                    //マニュアル領域を使ってなければ、タイリング… 使って、完全電動なら倍率画像取得への対応…
                    //Statusは、パラメータが対応していなかったり、タイムラプスがオフの時に抑止。
                    if (!Parameter.UseManualArea || ViewModels.MainViewModel.Current.MainCommands.StartRecording.CanExecute(null))
                        return p.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.None;
                }
            }
            // Reached when any of the status or selection conditions fails, or when no channel is
            // executable.
            return false;
        }

        public void Execute(object parameter)
        {
            // Logs the call with the parameter's text; a null parameter logs an empty string.
            TraceLog tLog = new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() };
            Provider.Current.WriteLog(tLog);

            // Status stays Busy until a completion path sets Idle or Error.
            this.Status = EImageCalibrationStatus.Busy;
            // Only an EImageCalibrationMode argument selects the mode; any other value, including
            // null from a UI binding, means Normal.
            if (parameter is EImageCalibrationMode)
                this.Mode = (EImageCalibrationMode)parameter;
            else
                this.Mode = EImageCalibrationMode.Normal;

            // In Normal mode no batch runner is waiting, so the handle is cleared and the
            // completion paths skip signalling.
            if (this.Mode == EImageCalibrationMode.Normal)
                this.WaitHandleForBatch = null;

            //イメージングプロトコルの書き換え前に、実験フォルダ情報を書き換えるので、エラーチェックを先に行う。
            if (this.experiment.IsMeasurementFolderReady(false) == false)
            {
                // Fails before anything is changed, so nothing needs restoring.
                this.Status = EImageCalibrationStatus.Error;
                return;
            }

            List<Channel> enabledChs;
            // Looks up the base channel among the enabled channels of well 1, field 1; enabledChs
            // is filled here but only this null check uses the result.
            Channel baseChannel = GetBaseChannel(out enabledChs, Parameter.BaseEmissionName);
            if (baseChannel == null)
            {
                // Shown when the base emission name is null or no enabled channel has that
                // emission.
                var content = "Base channel is not found." + Environment.NewLine +
                              "Add " + Parameter.BaseEmissionName + " channel in Channel Setting.";
                MessageBox.Show(Application.Current.MainWindow, content, title, MessageBoxButton.OK, MessageBoxImage.Hand);
                this.Status = EImageCalibrationStatus.Error;
                return;
            }

            try
            {
                // Resets the corrector to its default work directory before reloading the
                // correction images.
                FlatFieldCorrector.WorkDirectory = flatFieldCorrector.DefaultWorkDirectory;
                // Reloads dark and flat (light) images for every channel whose flat-field
                // correction can execute; any exception is taken to mean the images have not been
                // acquired yet.
                foreach (Channel ch in experiment.CurrentMeasurement.ImagingProtocol.Protocol.ChannelList)
                {
                    if (FlatFieldCorrection.FlatFieldCorrctionCanExecute(ch, experiment.CurrentImagingProtocol.FlatFieldCorrectSetting))
                    {
                        this.FlatFieldCorrector.UpdateDarkImage(ch, true, false);
                        // The lens is chosen by the channel's ObjectiveIndex, so the light image
                        // matches that channel's objective.
                        ObjectiveLens objectiveLens = experiment.CurrentMeasurement.ImagingProtocol.Protocol.ObjectiveList[ch.ObjectiveIndex];
                        this.FlatFieldCorrector.UpdateLightImage(ch, objectiveLens, false);
                    }
                }
            }
            catch
            {
                var content = "Correction image is not found." + Environment.NewLine +
                              "Go the Dark-frame Acquisition or Flat-field Calibration earlier.";
                MessageBox.Show(Application.Current.MainWindow, content, title, MessageBoxButton.OK, MessageBoxImage.Hand);
                this.Status = EImageCalibrationStatus.Error;
                return;
            }

            // Batch runs must generate their own tiling fields, so a manual-area setting is
            // rejected before any setting is overridden.
            if (this.Mode == EImageCalibrationMode.Batch && Parameter.UseManualArea)
            {
                var content = "The batch-calibration cannot use manual area.";
                MessageBox.Show(Application.Current.MainWindow, content, title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.Status = EImageCalibrationStatus.Error;
                return;
            }

            // From here on, settings are overridden; each later exit path must restore them.
            this.TempExprimentFolderPath = experiment.ExperimentFolderPath;
            var orgOutPutFolder = OutPutFolder;
            // Creates the cache folder on demand, since the experiment folder is redirected into
            // it.
            if (!Directory.Exists(orgOutPutFolder))
                Directory.CreateDirectory(orgOutPutFolder);
            this.experiment.ExperimentFolderPath = orgOutPutFolder;
            this.TempFolderDividingMethod = this.SettingProvider.User.OtherUserParameters.FolderDividingMethod;
            // Folder dividing is switched off, which presumably keeps the recording in the folder
            // that the exit handler reads.
            this.SettingProvider.User.OtherUserParameters.FolderDividingMethod = EFolderDividingMethod.No;
            {
                this.UserMesFilePath = System.IO.Path.Combine(orgOutPutFolder, "UserSettingForAffineParameterCalculation.xml");
                {
                    // The user's full protocol is saved before any modification; this file is the
                    // only copy used for restoring.
                    ViewModels.MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Save(UserMesFilePath);
                }

                // Stitch-level flat-field correction is switched off for the calibration
                // recording; completion sets it to ExperimentOption.
                AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.Off;
                // Analysis and post-processing are cleared so the recording produces only raw
                // images.
                ViewModels.MainViewModel.Current.ProtocolProvider.MeasurementProtocol.AnalysisProtocol = null;
                ViewModels.MainViewModel.Current.ProtocolProvider.MeasurementProtocol.PostProcessList = null;
                SetupImagingProtocol(MeasurementSetting);

                // The rewritten protocol is saved and reloaded through the normal load command, so
                // the UI and models take it up just as a user-loaded file; message windows are
                // suppressed around the load.
                string calibrationProtocolPath = System.IO.Path.Combine(orgOutPutFolder, "AffineParameterCalculation.xml");
                ViewModels.MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Save(calibrationProtocolPath);
                ViewModels.MainViewModel.Current.SuppressMessageWindow = true;
                ViewModels.MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(calibrationProtocolPath);
                ViewModels.MainViewModel.Current.SuppressMessageWindow = false;

                // If recording cannot start, the saved settings are put back here. Otherwise the
                // ExitRecording handler restores them.
                if (ViewModels.MainViewModel.Current.MainCommands.StartRecording.CanExecute(parameter))
                {
                    // The user folder name becomes the first objective's product name, or an empty
                    // string when the list is empty.
                    ObjectiveLens objectiveLens = MeasurementSetting.ObjectiveList.FirstOrDefault();
                    this.TempUserText = this.experiment.UserFolderName;
                    experiment.UserFolderName = objectiveLens == null ? "" : objectiveLens.ProductInformation.Name;
                    // Removing before adding leaves exactly one subscription, even if a previous
                    // run left the handler attached.
                    RemoveEvent();
                    AddEvent();

                    // Recording proceeds asynchronously; the rest of the work happens in
                    // StartRecording_ExitRecording.
                    ViewModels.MainViewModel.Current.MainCommands.StartRecording.Execute("Acquire Fields");
                }
                else
                {
                    // Mirrors the restore in the completion action, except that UserFolderName was
                    // not changed on this path and is left alone.
                    this.experiment.ExperimentFolderPath = this.TempExprimentFolderPath;
                    this.SettingProvider.User.OtherUserParameters.FolderDividingMethod = this.TempFolderDividingMethod;
                    AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.ExperimentOption;
                    ViewModels.MainViewModel.Current.SuppressMessageWindow = true;
                    ViewModels.MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(this.UserMesFilePath);
                    ViewModels.MainViewModel.Current.SuppressMessageWindow = false;
                    this.Status = EImageCalibrationStatus.Error;
                    // A waiting batch runner receives an Error result and is released.
                    if (this.WaitHandleForBatch != null)
                    {
                        if (BatchFinished != null)
                            BatchFinished(new CalibrationResult() { Status = CalibrationResult.EResultPattern.Error });
                        this.WaitHandleForBatch.Set();
                    }
                }
            }
        }

        private void SetupImagingProtocol(ImagingProtocol mes)
        {
            // Flat-field correction stays on while geometric correction is off, so the recorded
            // images are not already corrected by the parameters being calculated.
            experiment.CurrentImagingProtocol.FlatFieldCorrectSetting.DoCorrection = true;
            experiment.CurrentImagingProtocol.FlatFieldCorrectSetting.DoGeometricCorrection = false;

            //タイムラプス処理の処理回数を1回
            mes.TimelapsSetting.Iteration = 1;

            //オートフォーカス機能無効
            mes.FocusSetting.IsSoftFocusEnabled = false;

            //タイリング機能無効
            mes.Wells.StitchParameter.IsStitchEnabled = false;

            // Image file settings are reset to defaults, which the analysis depends on when it
            // finds files by the "C<number>.tif" pattern.
            mes.ImageFileInfo = SaveImageFileInfo.GenDefault();

            List<string> usedEmissionName = new List<string>();
            List<Channel> orgCh = new List<Channel>();
            int channelNum = 1;
            // Keeps only executable channels and only the first channel per emission name,
            // renumbering them from 1. For example, executable channels with emissions A, B, A
            // become channels 1 (A) and 2 (B), and the second A is dropped.
            foreach (Channel ch in mes.ChannelList)
            {
                //実行可能なチャンネルのみ設定を取り込む
                if (FlatFieldCalibrationParameter.IsCalibrationExecutable(ch) && !usedEmissionName.Contains(ch.Emission.Name))
                {
                    ch.Number = channelNum;
                    // The exit handler's dummy dark and shading images are sized from the recorded
                    // base image.
                    ch.CameraSetting.Binning = 1; //Binning=1とする。
                    //ガルバノ共焦点では、Scan to Stage は禁止されているため、ZStackMode=AllSliceCapture に変更
                    //他機種では、ZStackが無効なので Channel.ZParameter.ZStackMode は無視する。
                    ch.ZParameter.ZStackMode = EChannelZStackMode.AllSliceCapture;
                    orgCh.Add(ch);
                    usedEmissionName.Add(ch.Emission.Name);
                    ++channelNum;
                }
            }
            // The list is replaced in place with the filtered channels, keeping their original
            // order.
            mes.ChannelList.Clear();
            mes.ChannelList.AddRange(orgCh);

            //画像タイル位置設定
            if (!Parameter.UseManualArea)
            {
                // Without a manual area, one area per tiling field is created after all existing
                // areas are removed.
                List<Field> fields = MakeTilingFields(this.ProtocolProvider);

                // Turned off so each created area can hold its own field coordinates.
                mes.Wells.UsesSameSettingParWell = false;
                ViewModels.MainViewModel.Current.MapViewModel.RemoveAllAreaCommand.Execute(null);
                for (int i = 0; i < fields.Count; ++i)
                {
                    ViewModels.MainViewModel.Current.FieldOverViewModel.AddOneFieldForRecCommand.Execute(null);
                }

                //Field座標の修正
                for (int i = 0; i < mes.CurrentWell.Areas.Count; ++i)
                {
                    mes.CurrentWell.Areas[i].Fields[0] = fields[i];
                }
            }
        }

        /// <summary>
        /// タイリング用の座標計算
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        private List<Field> MakeTilingFields(ImagingProtocolProvider provider)
        {
            // The field size in micrometres is the sensor size divided by magnification. For
            // example, 6.5 µm cells × 2048 pixels / 20x gives 665.6 µm.
            ImagingProtocol protocol = provider.Protocol;
            var camera = provider.SelectedChannel.CameraSetting.Camera;
            ObjectiveLens objectiveLens = protocol.ObjectiveList[provider.SelectedChannel.ObjectiveIndex];
            decimal fieldWidth_um = camera.HorizonalCellSize_um * camera.EffectiveHorizontalPixels_pixel / objectiveLens.Magnification;
            decimal fieldHeight_um = camera.VerticalCellSize_um * camera.EffectiveVerticalPixels_pixel / objectiveLens.Magnification;

            // The first field of the protocol's area is the centre; it must exist, or First
            // throws.
            Field centerField = protocol.OneArea.Fields.First();

            //倍率に応じたスライド比率
            List<decimal> slideRatios = GetSlideRatios(objectiveLens);
            AffineCalculateParameter parameter = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.AffineCalculateParameter;
            // ScaleOfSlideRatio is a percentage; 100 leaves the ratios unchanged and 50 halves
            // every offset.
            decimal slideScale = (decimal)parameter.ScaleOfSlideRatio / 100m;

            // The centre field's clone is always the first entry, even when no ratios are
            // configured.
            List<Field> fields = new List<Field>() { (Field)centerField.Clone() };
            if (slideRatios != null && slideRatios.Count > 0)
            {
            // Produces every (x, y) pair of ratios, so n ratios give n² shifted fields. For
            // example, ratios {-0.5, 0, 0.5} at scale 1 give 9 fields plus the centre clone, 10 in
            // all; the (0, 0) pair repeats the centre position.
            IEnumerable<Field> tilingFields = slideRatios.SelectMany(xr => slideRatios, (xr, yr) =>
            {
                return new Field()
                {
                    X = centerField.X + fieldWidth_um * xr * slideScale // 座標を整数に丸めると、軸ズレを起こす
                        ,
                    Y = centerField.Y + fieldHeight_um * yr * slideScale // 座標を整数に丸めると、軸ズレを起こす
                                                                         ,
                    BottomOffset = centerField.BottomOffset
                };
            });
                fields.AddRange(tilingFields.ToList());
            }

            return fields;
        }

        /// <summary>
        /// スライド比率を取得
        /// </summary>
        /// <param name="lens"></param>
        /// <returns></returns>
        private static List<decimal> GetSlideRatios(ObjectiveLens lens)
        {
            // Looks up the ratio set that matches the lens among the configured settings.
            var settingList = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.AffineCalculateParameter
                .FieldSlideRatioSettingList;
            var setting = FieldSlideRatioSetting.GetSlideRatios(lens, settingList);
            // No set for this lens is an error: the magnification goes into the message and a
            // RiseErrorException with PROGRAM_112_ERROR is thrown.
            if (setting == null)
            {
                string name = System.Reflection.MethodBase.GetCurrentMethod().Name;
                var exceptionMes = new System.ArgumentOutOfRangeException(name + ": Magnification of the lens is " + lens.Magnification + "x." +
                                                    "This is a unexpected magnification.");
                throw new RiseErrorException(AlarmDefines.PROGRAM_112_ERROR, "", exceptionMes);
            }
            return setting.SlideRatios;
        }

        private void AddEvent()
        {
            // Subscribed just before recording starts; the handler unsubscribes itself first, so
            // it runs once per started run.
            this.recCommand.ExitRecording += StartRecording_ExitRecording;
        }

        private void RemoveEvent()
        {
            this.recCommand.ExitRecording -= StartRecording_ExitRecording;
        }

        private void StartRecording_ExitRecording()
        {
            // Unsubscribes first so that later recordings started by the user do not re-enter the
            // calibration.
            RemoveEvent();

            // Folder of the finished recording; its Image or Projection subfolder supplies the
            // TIFFs, and its Calibration subfolder is the analyzer's work folder.
            var exportFolder = new DirectoryInfo(Path.Combine(this.experiment.CurrentMeasurement.RecordingItemsFolderName));
            // Single completion path for this handler. It records whether calibration succeeded,
            // restores the corrector, the folders, the dividing method and the user's protocol,
            // then reports and sets Status to Idle.
            System.Action<CalibrationResult> completedAct = (CalibrationResult result) =>
            {
                ViewModels.MainViewModel.Current.MeasurementContextViewModel.Source.IsFlatFieldCalibration = result.Status == CalibrationResult.EResultPattern.OK;

                FlatFieldCorrector.WorkDirectory = FlatFieldCorrector.DefaultWorkDirectory;
                AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.ExperimentOption;
                // The cache is reset so that later corrections pick up the geometry parameter file
                // written by the run.
                FlatFieldCorrector.ResetCache();

                this.experiment.ExperimentFolderPath = this.TempExprimentFolderPath;
                this.experiment.UserFolderName = this.TempUserText;
                this.SettingProvider.User.OtherUserParameters.FolderDividingMethod = this.TempFolderDividingMethod;

                ViewModels.MainViewModel.Current.SuppressMessageWindow = true;
                ViewModels.MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(this.UserMesFilePath);
                ViewModels.MainViewModel.Current.SuppressMessageWindow = false;

                string mes = null;
                if (result.Status == CalibrationResult.EResultPattern.OK)
                {
                    // On success, the per-channel lines are indented under a header and the
                    // message list is replaced by that one combined string, so batch callers
                    // receive the same text a dialog would show.
                    var messages = new StringBuilder();
                    messages.Append("The Command has been completed.");
                    if (result.Messages != null)
                    {
                        messages.AppendLine();
                        foreach (var msg in result.Messages)
                        {
                            messages.AppendLine();
                            messages.Append("  " + msg);
                        }
                        result.Messages.Clear();
                        result.Messages.Add(messages.ToString());
                    }
                    mes = messages.ToString();
                }
                else
                    mes = "Canceled.";

                //メッセージ
                switch (Mode)
                {
                    case EImageCalibrationMode.Batch:
                        if (this.WaitHandleForBatch != null)
                        {
                            if (BatchFinished != null)
                                BatchFinished(result);
                            this.WaitHandleForBatch.Set();
                        }
                        break;

                    default:
                        MessageBox.Show(Application.Current.MainWindow, mes
                            , title, MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                }
                this.Status = EImageCalibrationStatus.Idle;
            };
            // Recording that did not complete (HasCompleted false or null) skips the analysis and
            // ends with Cancel.
            if (ViewModels.MainViewModel.Current.MeasurementContextViewModel.Source.HasCompleted != true)
            {
                completedAct(new CalibrationResult() { Status = CalibrationResult.EResultPattern.Cancel });
                return;
            }

            var msgdlg = new CVMessageDialog()
            {
                Title = "Calculate Chromatic Aberration Parameter",
                Message = "Please wait without any operation during processing.",
                Buttons = new EDialogButton[] { EDialogButton.Cancel },
                Owner = Application.Current.MainWindow,
                Topmost = false
            };
            // The async method runs up to its first await before returning, so the dialog's close
            // callback is set before ShowDialog. ShowDialog returns when the method's finally
            // closes the dialog.
            CalculateAffineParameterAsync(msgdlg, exportFolder, completedAct);
            msgdlg.ShowDialog();
        }

        /// <summary>
        /// Affineパラメータ算出を非同期で実行。
        /// </summary>
        /// <param name="msgdlg"></param>
        private async void CalculateAffineParameterAsync(
            CVMessageDialog msgdlg,
            DirectoryInfo recordingFolder,
            System.Action<CalibrationResult> completedAct)
        {
            // Shared by the close callback, the worker and the catch blocks; a failed calculation
            // leaves it as constructed, and the catch blocks set its status.
            CalibrationResult result = new CalibrationResult();
            CancelBtnPushed = false;
            using (AutoResetEvent messageDlgCloseWaitHandle = new AutoResetEvent(false))
            {
                //メッセージダイアログクローズイベント
                msgdlg.ClosedCallbackDelegate = (CVMessageDialog sender, EDialogButton selectedBtn) =>
                {
                    // After success, closing the dialog is not a cancel; before that, Cancel or
                    // Close sets the flag that the worker loop polls between channels.
                    if (result.Status != CalibrationResult.EResultPattern.OK) //処理が完了してるならUIは閉じれてていい。
                        if (selectedBtn == EDialogButton.Cancel || selectedBtn == EDialogButton.Close)
                            CancelBtnPushed = true;

                    // Blocks the callback's thread until the worker's finally signals that the
                    // geometry file has been saved or skipped.
                    messageDlgCloseWaitHandle.WaitOne();
                };

                //バックグラウンド処理
                Action runAct = () =>
                {
                    FileInfo geoinfo = FlatFieldCorrector.CreateGeometryParameterFileInfo();
                    // Starts from the existing geometry file if there is one, so channels not
                    // processed in this run keep their earlier values.
                    Correction.GeometryParameter geometryParameter = geoinfo.Exists ? new Correction.GeometryParameter(geoinfo.FullName) : new Correction.GeometryParameter();
                    try
                    {
                        result = CalculateAffineParameter_Main(geometryParameter, msgdlg, recordingFolder);
                    }
                    finally
                    {
                        if (result.Status == CalibrationResult.EResultPattern.OK)
                        {
                            // The file is overwritten only when every channel finished; on error
                            // or cancel only the backup written earlier remains changed.
                            geometryParameter.Save(geoinfo.FullName);
                        }

                        // Shuts down any dispatcher that was created on this worker thread, so it
                        // does not outlive the task.
                        var dispatcher = System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);
                        if (dispatcher != null && !dispatcher.HasShutdownStarted)
                        {
                            dispatcher.InvokeShutdown();
                        }

                        // Always signalled, so a close callback that is waiting is released on
                        // success, failure and cancel alike.
                        messageDlgCloseWaitHandle.Set();
                    }
                };

                try
                {
                    // Exceptions from the worker, including the not-enough-contrast alarm, are
                    // rethrown here on the awaiting context.
                    await System.Threading.Tasks.Task.Run(runAct);
                }
                catch (RiseErrorException rex)
                {
                    // A failure after the user pressed Cancel is reported as Cancel, with no alarm
                    // or log.
                    if (!CancelBtnPushed)
                    {
                        result.Exception = rex;
                        result.Status = CalibrationResult.EResultPattern.Error;
                        // Normal mode raises the alarm to the user; batch mode only logs it.
                        if (Mode == EImageCalibrationMode.Normal)
                            Provider.Current.RaiseAlarm(rex.AlarmLevel, rex.AlarmCode, true, null, null, rex.MsgArgs, rex.ActArgs, rex.CauseCommand);
                        else
                            Provider.Current.WriteLog(new HandledException() { Information = this.GetType().Name, InnerException = rex });
                    }
                    else
                        result.Status = CalibrationResult.EResultPattern.Cancel;
                }
                catch (Exception ex)
                {
                    // Other exceptions are always logged when not cancelled, and also shown in a
                    // message box in Normal mode.
                    if (!CancelBtnPushed)
                    {
                        Provider.Current.WriteLog(new HandledException() { Information = this.GetType().Name, InnerException = ex });
                        result.Exception = ex;
                        result.Status = CalibrationResult.EResultPattern.Error;
                        if (this.Mode == EImageCalibrationMode.Normal)
                            MessageBox.Show(Application.Current.MainWindow, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                        result.Status = CalibrationResult.EResultPattern.Cancel;
                }
                finally
                {
                    // Closing the dialog ends ShowDialog in the exit handler; completedAct then
                    // restores the settings and reports the result.
                    msgdlg.Close();
                    completedAct(result);
                }
            }
        }

        /// <summary>
        /// Affineパラメータ算出のメイン処理
        /// </summary>
        /// <param name="msgdlg"></param>
        /// <param name="recordingFolder"></param>
        private CalibrationResult CalculateAffineParameter_Main(Correction.GeometryParameter geometryParameter, CVMessageDialog msgdlg, DirectoryInfo recordingFolder)
        {
            List<Channel> enabledChs;
            AffineTransAnalyzer analyzer = new Correction.AffineTransAnalyzer();
            ImagingProtocol mes = this.MeasurementSetting;

            // Where the analyzer works and where the timestamped backup of the geometry file is
            // written before any change.
            string calDir = Path.Combine(recordingFolder.FullName, "Calibration");

            string folderName = "Image";
            string filter = "";
            // Z-stacks are analysed from the projection images, using only files whose names
            // contain "Z000". For example, with 3 slices and base channel 1 the pattern is
            // "*Z000C1.tif"; with 1 slice it is "*C1.tif" in the Image folder.
            if (mes.ZSetting.Slices > 1)
            {
                folderName = "Projection";
                filter = "Z000";
            }
            string targetDir = Path.Combine(recordingFolder.FullName, folderName);

            geometryParameter.Save(Path.Combine(calDir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_backup_" + Correction.GeometryParameter.File_Name));
            AffineCalculateParameter parameter = Parameter;
            // Resolves the base channel and enabled channels again, from the calibration protocol
            // that is loaded now.
            Channel baseChannel = GetBaseChannel(out enabledChs, parameter.BaseEmissionName);

            List<string> basePaths = GetFilePathList(targetDir, "*" + filter + "C" + baseChannel.Number + ".tif");
            string exampleFilePath = basePaths.FirstOrDefault();

            // The dark image is all zeros and the shading image is a constant 10000, matching the
            // ShadingDivValue given to the analyzer; both are sized from the first base file, and
            // both are null if there is none.
            string darkPath = CreateDummyImage(exampleFilePath, DarkFilePrefix, 0);
            string shadingPath = CreateDummyImage(exampleFilePath, ShadingFilePrefix, 10000);

            int progressCounter = 0;
            int chIndex = 1;
            // The percentage counts completed channels. For example, with 3 channels and 1 done it
            // shows "Ch 2 / 3  (33%)", because integer division rounds down.
            Action changeProgress = () =>
            {
                string chMsg = "Ch " + chIndex + " / " + enabledChs.Count;
                string ratioMsg = "(" + (progressCounter * 100 / enabledChs.Count) + "%)";
                msgdlg.Action = chMsg + "  " + ratioMsg;
            };
            Action countChannel = () =>
            {
                ++progressCounter;
                changeProgress();
                ++chIndex;
            };

            List<string> messages = new List<string>();
            // Cancel is checked only between channels; an analysis already running is not
            // interrupted.
            foreach (Channel ch in enabledChs)
            {
                if (CancelBtnPushed)
                    break;

                changeProgress();
                ObjectiveLens lens = mes.ObjectiveList[ch.ObjectiveIndex];
                // The base channel is not analysed; its filters are recorded without a report,
                // through the overload that passes false.
                if (baseChannel == ch)
                {
                    UpdateAffineParameters(geometryParameter, ch, lens);
                    messages.Add("Ch" + ch.Number + ":" + ch.Emission.Name + "  - " + "Base");
                    countChannel();
                    continue;
                }

                int morphologyPixel = parameter.MorphologyPixel;
                // Automatic mode derives the size from magnification. For example, 20x gives
                // ceil(2)+1 = 3, 25x gives ceil(2.5)+1 = 4, and 60x gives 7.
                if (parameter.AutoMorphologyPixel)
                    morphologyPixel = (int)Math.Ceiling(lens.Magnification / 10m) + 1;

                // Slashes in emission names are replaced with hyphens, since they would act as
                // directory separators in file names built from this prefix.
                string filePrefix = lens.ProductInformation.Name + "_" + parameter.BaseEmissionName.Replace("/", "-") + "_" + ch.Emission.Name.Replace("/", "-");
                AffineTransParameter param = new AffineTransParameter();
                {
                    param.WorkFolder = calDir;
                    param.FilePrefix = filePrefix;
                    param.MaxIntensity = 65535;
                    param.ShadingDivValue = 10000; //全白の画像に基づくシェーディング補正値。
                    param.MorphologyPixel = morphologyPixel;
                    param.PairDistancePixel = parameter.PairDistancePixel;
                    param.SelectAreaSigma = parameter.SelectAreaSigma;
                    param.MainImagePathList = basePaths;
                    param.MainImageDarkPath = darkPath;
                    param.MainImageShadingPath = shadingPath;
                    param.SubImagePathList = GetFilePathList(targetDir, "*" + filter + "C" + ch.Number + ".tif");
                    param.SubImageDarkPath = darkPath;
                    param.SubImageShadingPath = shadingPath;
                    // Algorithm and ThresholdMode are stored as strings; Enum.Parse throws
                    // ArgumentException when a name does not match any member.
                    param.Algorithm = (AffineAlgorithm)Enum.Parse(typeof(AffineAlgorithm), parameter.Algorithm);
                    param.ThresholdMode = (Correction.ThresholdMode)Enum.Parse(typeof(Correction.ThresholdMode), parameter.ThresholdMode);
                    param.PairAreaMinRatio = parameter.PairAreaMinRatio;
                    param.PairAreaMaxRatio = parameter.PairAreaMaxRatio;
                }

                // Forces a collection before each analysis, which loads the channel's full image
                // set.
                GC.Collect();
                AffineParameterReport report = analyzer.Analyze(param);
                // The result is written on the UI thread without waiting, so the loop carries on
                // while it is being written.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { analyzer.WriteResult(report); }));
                // An analysis error stops the whole run with a contrast alarm; no further channels
                // are processed.
                if (report.Exception != null)
                    RiseException_NotEnoughContrast(report.Exception.Message);

                // Applies the fitted coefficients to every emission filter in this channel's
                // wavelength band.
                UpdateAffineParameters(geometryParameter, ch, lens, report);
                messages.Add("Ch" + ch.Number + ":" + ch.Emission.Name + "  - "
                    + "Result(" + report.BlockStatistics.AverageDifSource.ToString("0.000") + " ," + report.SubAndMainSTA.Average.ToString("0.000") + " ) -> ("
                    + report.BlockStatistics.AverageDifSource.ToString("0.000") + " ," + report.MoveAndMainSTA.Average.ToString("0.000")
                    + ", Used Area " + (report.BlockStatistics.FillRate * 100).ToString("###.0") + " % ");

                countChannel();
            }

            return new CalibrationResult()
            {
                Status = progressCounter == enabledChs.Count ? CalibrationResult.EResultPattern.OK : CalibrationResult.EResultPattern.Cancel,
                Messages = messages
            };
        }

        /// <summary>
        /// ベース画像取得用のチャンネルを取得
        /// </summary>
        /// <param name="channelList">取得条件のあるライブ画像チャンネルの一覧</param>
        /// <returns></returns>
        Channel GetBaseChannel(out List<Channel> channelList, string baseEmissionName)
        {
            int wellIndex = 1;
            int fieldIndex = 1;
            // Always reads well 1, field 1, so channels enabled only in other wells or fields are
            // not considered.
            channelList = ProtocolProvider.GetEnabledChannelFromWellFieldIndex(wellIndex, fieldIndex);

            if (baseEmissionName == null)
                return null;

            // SingleOrDefault returns null when no channel matches and throws when more than one
            // enabled channel has this emission name.
            Channel baseChannel = channelList.Where(item => item.Emission.Name == baseEmissionName).SingleOrDefault();
            return baseChannel;
        }

        /// <summary>
        /// アフィンパラメータ算出の対象となるファイルパスのリストを返す
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        List<string> GetFilePathList(string dir, string filter)
        {
            string[] dirs = Directory.GetFiles(dir, filter);
            // Sorted by path because Directory.GetFiles does not guarantee any order, so the base
            // and channel lists come out in a stable sequence.
            return dirs.OrderBy(file => file).ToList();
        }

        /// <summary>
        /// ダミー画像を作成
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private string CreateDummyImage(string basePath, string outputFilePrefix, UInt16 value)
        {
            // No base image means no dummy images; the analyzer then receives null dark and
            // shading paths.
            if (basePath == null)
                return null;

            YCVImage ycv = YCVImageLoader.LoadFromStandardTiffFile(new System.IO.FileInfo(basePath));
            int width = ycv.Width;
            int height = ycv.Height;
            // The name carries the size, for example "DC_DummyDark_2048_2048.tif", so an existing
            // file of that size in OutPutFolder is reused and never rewritten.
            string fileName = outputFilePrefix + "_" + width + "_" + height + ".tif";
            string path = Path.Combine(OutPutFolder, fileName);
            if (!File.Exists(path))
                CreateDummyImage(path, width, height, value);
            return path;
        }

        /// <summary>
        /// サイズ指定で、値指定でダミー画像を作成
        /// </summary>
        /// <param name="path"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="value"></param>
        private void CreateDummyImage(string path, int width, int height, UInt16 value)
        {
            YCVImage ycv = new YCVImage(width, height);
            ycv.Description.PixelFormat = PixelFormats.Gray16;
            // For a value of 0 the fill loop is skipped and the buffer is saved as constructed.
            if (value != 0)
            {
                for (int i = 0; i < ycv.data.Length; ++i)
                {
                    ycv.data[i] = value;
                }
            }
            // Saved as a 16-bit greyscale TIFF with LZW compression.
            YCVImageWriter.SaveTiffImage(ycv, path, null, TiffCompressOption.Lzw);
        }

        private void UpdateAffineParameters(Correction.GeometryParameter geometryParameter, Channel ch, ObjectiveLens lens, AffineParameterReport report = null)
        {
            // One channel result is applied to several emission filters: all those whose
            // wavelength lies between the neighbouring laser lines.
            List<EmissionFilter> emissionList = GetTargetEmmisionFilter(ch);
            foreach (var emmision in emissionList)
                UpdateAffineParameter(geometryParameter, ch, emmision, lens, report);
        }

        private void UpdateAffineParameter(Correction.GeometryParameter geometryParameter, Channel ch, EmissionFilter emmision, ObjectiveLens lens, AffineParameterReport report = null)
        {
            // Without a report only the identifying fields are passed, with false; with a report
            // the six values are the two rows of the 2×3 affine matrix.
            if (report == null)
                geometryParameter.UpdateAffineParameterFromName(ch.MethodID, ch.Method.ToString(), ch.ObjectiveIndex, lens.ProductInformation.Name, lens.Magnification, emmision.FilterWheelPosition, emmision.Name, false);
            else
                geometryParameter.UpdateAffineParameterFromName(ch.MethodID, ch.Method.ToString(), ch.ObjectiveIndex, lens.ProductInformation.Name, lens.Magnification, emmision.FilterWheelPosition, emmision.Name, true,
                    report.AffineParameter[0, 0], report.AffineParameter[0, 1], report.AffineParameter[0, 2],
                    report.AffineParameter[1, 0], report.AffineParameter[1, 1], report.AffineParameter[1, 2]);
        }

        /// <summary>
        /// 対象となるチャンネルのEmissionFilterを取得する。
        /// CHのEmissionFilterと同じか、GetMinMaxWaveLengthで得られる波長範囲のものを取得する
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        private List<EmissionFilter> GetTargetEmmisionFilter(Channel ch)
        {
            // Filters are kept when their wavelength is above the nearest laser below the emission
            // and at or below the nearest laser above it. For example, with lasers 405, 488, 561
            // and 640 and an emission of 520, filters in (488, 561] are chosen.
            var emissionFilterList = EquipmentProvider.Config.EmissionFilters.GetEmissionFilter();
            var range = GetMinMaxWaveLength(ch.Emission.WaveLength);
            var res = emissionFilterList.Where(item => item.WaveLength > range.Item1 && item.WaveLength <= range.Item2).ToList();

            return res;
        }

        /// <summary>
        /// -:発光波長以下で最も近い励起波長。+:発光波長を超えて最も近い励起波長を返す。
        /// </summary>
        /// <param name="waveLength"></param>
        /// <returns></returns>
        private Tuple<int, int> GetMinMaxWaveLength(int waveLength)
        {
            // Only Laser light sources count, sorted by wavelength, so both scans below can stop
            // at the first hit.
            var laserList = EquipmentProvider.Config.LightSourceList.Where(item => item is Welbetor.LS.ICM.Models.ModelData.Schema.Laser).OrderBy(item => (item as Welbetor.LS.ICM.Models.ModelData.Schema.Laser).WaveLength).ToList();

            // Scans downward for the largest laser wavelength strictly below the emission; if
            // there is none, int.MinValue leaves no lower bound.
            int min = int.MinValue;
            for (int i = laserList.Count - 1; i >= 0; --i)
            {
                var current = (laserList[i] as Welbetor.LS.ICM.Models.ModelData.Schema.Laser).WaveLength;
                if (waveLength > current)
                {
                    min = current;
                    break;
                }
            }
            // Scans upward for the smallest laser wavelength strictly above the emission; if there
            // is none, int.MaxValue leaves no upper bound. A laser equal to the emission is never
            // chosen as either bound.
            int max = int.MaxValue;
            for (int i = 0; i < laserList.Count; ++i)
            {
                var current = (laserList[i] as Welbetor.LS.ICM.Models.ModelData.Schema.Laser).WaveLength;
                if (waveLength < current)
                {
                    max = current;
                    break;
                }
            }

            return new Tuple<int, int>(min, max);
        }

        /// <summary>
        /// 「十分なコントラストが得られません。」の警告を出す
        /// </summary>
        /// <param name="arg"></param>
        private static void RiseException_NotEnoughContrast(string arg)
        {
            var sb = new StringBuilder();
            // The analyzer's message, when it is not empty, comes before the fixed advice text.
            if (arg != string.Empty)
                sb.AppendLine(arg);
            sb.AppendLine("Not enough contrast in one or more channels.");
            sb.Append("After changing the conditions to obtain sufficient contrast in each channel, please re-imaging the sample.");
            // Always throws; the text goes into MsgArgs for the PROGRAM_112_ERROR alarm.
            var exception = new RiseErrorException(AlarmDefines.PROGRAM_112_ERROR, "", null);
            exception.MsgArgs = new string[] { sb.ToString() };
            throw exception;
        }
        #endregion

        #region IBatchExecutabule メンバー

        /// <summary>
        /// Set by a batch runner that waits for completion; it is signalled once per run on the
        /// cancelled, failed and successful completion paths.
        /// </summary>
        public AutoResetEvent WaitHandleForBatch { get; set; }

        public System.Action<CalibrationResult> BatchFinished { get; set; }

        #endregion

        object obj = new object();

        /// <summary>
        /// Locked because the dialog's close callback writes it while the worker thread reads it
        /// between channels.
        /// </summary>
        public bool CancelBtnPushed { get { lock (obj) { return cancelBtnPushed; } } set { lock (obj) { cancelBtnPushed = value; } } }
        bool cancelBtnPushed;

        /// <summary>
        /// タイトル
        /// </summary>
        const string title = "Affine Parameter Calculation Command";
        /// <summary>
        /// Set at each Execute and read on completion to choose between the dialog and the batch
        /// callback.
        /// </summary>
        EImageCalibrationMode Mode { get; set; }
        /// <summary>
        /// Busy while a run is in progress, Error after a failed start or a failed recording start,
        /// and Idle after the completion action.
        /// </summary>
        public EImageCalibrationStatus Status { get; set; }
    }
}
