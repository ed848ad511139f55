/*
 * Runs the chromatic-aberration (affine) calibration. It checks that the instrument and protocol
 * allow a run, rewrites the current imaging protocol into a calibration acquisition and records
 * it. It then computes affine parameters for each channel against a base channel and stores them
 * in the geometry parameter file. Execute saves the user's folder path, folder dividing method,
 * user text and protocol, starts recording and subscribes to the recorder's ExitRecording event;
 * that handler runs the analysis on a background task behind a modal progress dialog. A failed
 * start, a stopped recording and a finished analysis all end in UpdateStatusAndRestoreSetting,
 * which restores the saved settings and reports the result to the user or, in batch mode, to
 * BatchFinished and WaitHandleForBatch.
 */
using Correction;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Correction;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Implements IBatchExecutabule so a batch runner can start it through BatchExecute and wait on
    /// WaitHandleForBatch; the same instance also serves as a UI command through CanExecute and
    /// Execute.
    /// </summary>
    public class AffineParameterCalculationStartCommand : IBatchExecutabule
    {
        /// <summary>
        /// Subfolder under the calibration log folder; it becomes the temporary experiment folder
        /// and also holds the cached dummy images.
        /// </summary>
        const string subFolderName = "AffineParameterCalculation Cache";
        /// <summary>
        /// Prefix for the cached dark image made with value 0 by CreateDummyImage; width and height
        /// are appended, so each image size gets its own file.
        /// </summary>
        const string darkFilePrefix = "DC_DummyDark";
        /// <summary>
        /// Prefix for the cached shading image whose pixels are all 10000, the same value passed as
        /// ShadingDivValue to the analyzer.
        /// </summary>
        const string shadingFilePrefix = "SC_DummyShading";
        /// <summary>
        /// Caption for every message box this command shows.
        /// </summary>
        const string title = "Chromatic Aberration Parameter Calculation Command";

        /// <summary>
        /// Backing field filled lazily from the current measurement by FlatFieldCorrector; once set
        /// it is not fetched again.
        /// </summary>
        FlatFieldCorrection flatFieldCorrector;

        public MeasurementContextViewModel MeasurementContextViewModel { private get; set; }

        /// <summary>
        /// Set by the owner; ProtocolProvider and MeasurementSetting both read through its Target,
        /// so it must be set before Execute runs.
        /// </summary>
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }

        public MeasurementViewModel MeasurementViewModel { private get; set; }

        /// <summary>
        /// Both properties go through MeasurementSettingArias.Target.Imaging; MeasurementSetting is
        /// the protocol that SetupImagingProtocol rewrites and that the analysis reads.
        /// </summary>
        private ImagingProtocolProvider ProtocolProvider { get { return MeasurementSettingArias.Target.Imaging; } }

        private ImagingProtocol MeasurementSetting { get { return MeasurementSettingArias.Target.Imaging.Protocol; } }

        /// <summary>
        /// Read from the app model on each access rather than cached.
        /// </summary>
        private Experiment experiment { get { return AppModel.CurrentInstance.Experiment; } }

        private SettingProvider SettingProvider { get { return AppModel.CurrentInstance.SettingProvider; } }

        private EquipmentProvider EquipmentProvider { get { return AppModel.CurrentInstance.EquipmentProvider; } }

        /// <summary>
        /// Affine calibration settings, read live from the setting provider on each access.
        /// </summary>
        private AffineCalculateParameter Parameter { get { return SettingProvider.FlatFieldCalibrationParameter.AffineCalculateParameter; } }

        /// <summary>
        /// Path of the XML copy of the user's protocol taken in Execute; it is reloaded after the
        /// run in Normal mode.
        /// </summary>
        private string UserMesFilePath { get; set; }

        /// <summary>
        /// Set from the dialog close callback on the UI thread and read by the background analysis
        /// loop; access it only through CancelBtnPushed.
        /// </summary>
        private bool cancelBtnPushed = false;

        /// <summary>
        /// Computed once when the instance is constructed; OutPutFolder can replace it before
        /// Execute.
        /// </summary>
        private string outPutFolder = Path.Combine(FolderUtil.GetCalibrationLogFolder(), SubFolderName);
        /// <summary>
        /// These three values are saved in Execute and written back by
        /// UpdateStatusAndRestoreSetting.
        /// </summary>
        private string TempExprimentFolderPath { get; set; }
        private string TempUserText { get; set; }
        private EFolderDividingMethod TempFolderDividingMethod { get; set; }

        public string OutPutFolder { get { return outPutFolder; } set { outPutFolder = value; } }

        /// <summary>保存先フォルダのサブフォルダのフォルダ名</summary>
        public static string SubFolderName { get { return subFolderName; } }

        public string DarkFilePrefix { get { return darkFilePrefix; } }

        public string ShadingFilePrefix { get { return shadingFilePrefix; } }

        /// <summary>
        /// Shared recording command from the main view model; its ExitRecording event drives the
        /// second half of the run.
        /// </summary>
        private StartRecordingCommand recCommand { get { return MainViewModel.Current.MainCommands.StartRecording; } }

        /// <summary>
        /// Lock object guarding cancelBtnPushed.
        /// </summary>
        private object obj = new object();

        /// <summary>
        /// Returns the cached corrector, fetching it from the current measurement on first use.
        /// </summary>
        private FlatFieldCorrection FlatFieldCorrector
        {
            get
            {
                if (this.flatFieldCorrector == null)
                {
                    this.flatFieldCorrector = AppModel.CurrentInstance.Experiment.CurrentMeasurement.FlatFieldCorrector;
                }
                return flatFieldCorrector;
            }
        }

        /// <summary>
        /// Locked because the dialog callback and the Task.Run worker reach it from different
        /// threads.
        /// </summary>
        public bool CancelBtnPushed
        {
            get
            {
                lock (obj)
                {
                    return this.cancelBtnPushed;
                }
            }
            set
            {
                lock (obj)
                {
                    this.cancelBtnPushed = value;
                }
            }
        }

        /// <summary>
        /// Set by the batch runner; Execute clears it in Normal mode, and
        /// UpdateStatusAndRestoreSetting signals it only in Batch mode and only when it is
        /// non-null.
        /// </summary>
        public AutoResetEvent WaitHandleForBatch { get; set; }

        /// <summary>
        /// Invoked with the final result just before WaitHandleForBatch is set in batch mode.
        /// </summary>
        public Action<CalibrationResult> BatchFinished { get; set; }

        private EImageCalibrationMode Mode { get; set; }

        /// <summary>
        /// Busy while running, Error after a failed precondition or start, Idle once
        /// UpdateStatusAndRestoreSetting has run.
        /// </summary>
        public EImageCalibrationStatus Status { get; set; }

        /// <summary>
        /// Entry point for batch runs: passing the mode enum makes Execute select Batch mode.
        /// </summary>
        public void BatchExecute()
        {
            this.Execute(EImageCalibrationMode.Batch);
        }

        /// <summary>
        /// True only when no protocol is in progress, the instrument is idle and connected, the
        /// operation mode is Normal, the interlock is cleared, a sample container and an objective
        /// lens are selected, at least one channel is calibration-executable, recording can start
        /// when a manual area is used, and the timelapse type is Normal.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // インターロック確認
            if (MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Progress)
            {
                return false;
            }

            ImagingProtocol mes = experiment.CurrentMeasurement.ImagingProtocol.Protocol;
            if (MainViewModel.Current.MeasurementViewModel.IsIdleAndConnected
                && MeasurementContextViewModel.ProtocolOperationMode.Status == EProtocolOperationMode.Normal
                && MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared
                && MeasurementContextViewModel.SelectedSampleContainer != null
                && MeasurementViewModel.CurrentObjectiveLens != null)
            {
                // Only channels accepted by IsCalibrationExecutable count; with none, the command
                // stays disabled.
                var executableChannels = mes.ChannelList.Where(val => FlatFieldCalibrationParameter.IsCalibrationExecutable(val));
                int channelCountP = executableChannels.Count();
                if (channelCountP > 0)
                {
                    bool canUseRecord = true;
                    // With a manual area the existing recording fields are used, so the recording
                    // command itself must also be ready.
                    if (Parameter.UseManualArea)
                    {
                        canUseRecord = MainViewModel.Current.MainCommands.StartRecording.CanExecute(null);
                    }

                    if (canUseRecord)
                    {
                        return mes.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks preconditions, switches the application into a calibration acquisition and starts
        /// recording; the analysis continues in StartRecording_ExitRecording. Any parameter that is
        /// not an EImageCalibrationMode selects Normal mode.
        /// </summary>
        public void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = this.GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter ?? string.Empty).ToString()
            });

            this.Status = EImageCalibrationStatus.Busy;
            if (parameter is EImageCalibrationMode)
            {
                this.Mode = (EImageCalibrationMode)parameter;
            }
            else
            {
                this.Mode = EImageCalibrationMode.Normal;
            }

            if (this.Mode == EImageCalibrationMode.Normal)
            {
                // 測定実行時には必要ないので、明示的に null に設定する
                this.WaitHandleForBatch = null;
            }

            // Stops before any setting has changed, so nothing needs restoring on this path.
            if (this.experiment.IsMeasurementFolderReady(false) == false)
            {
                this.Status = EImageCalibrationStatus.Error;
                return;
            }

            // A base channel matching the configured method and emission must exist among the
            // enabled channels; otherwise the run stops with a message that names it as
            // method_emission.
            Channel baseChannel = GetBaseChannel(out var baseChannels, Parameter.BaseMethodType, Parameter.BaseEmissionName);
            if (baseChannel == null)
            {
                string baseChName = string.Format("{0}_{1}", Parameter.BaseMethodType, Parameter.BaseEmissionName);
                string chMsg2 = string.Format(Resources.MSG_CalibrationCommand_AffineParam_ChMSG2, baseChName);

                string message = Resources.MSG_CalibrationCommand_AffineParam_ChMSG1 + Environment.NewLine + chMsg2;
                MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Hand);

                Status = EImageCalibrationStatus.Error;
                return;
            }

            // Dark/Lightの空間補正データは1枚は必ずあるはずなので、Dark則Lightのいずれか見つからなければエラーとし測定を行わない
            try
            {
                // The getter on the left runs first and fills the cached field, so the field read
                // on the right is already set; the lookups below then use the default work
                // directory.
                FlatFieldCorrector.WorkDirectory = flatFieldCorrector.DefaultWorkDirectory;
                var setting = experiment.CurrentImagingProtocol.FlatFieldCorrectSetting;
                // Every protocol channel needs a dark image, and a light image as well when
                // flat-field correction can run for it; a missing image or any exception lands in
                // the catch and aborts the run with the dark/light message.
                foreach (Channel chPt in experiment.CurrentMeasurement.ImagingProtocol.Protocol.ChannelList)
                {
                    var dImage = FlatFieldCorrector.UpdateDarkImage(chPt, true);
                    if (dImage == null)
                    {
                        throw new Exception("Dark Image not found.");
                    }

                    if (Model.Models.FlatFieldCorrection.FlatFieldCorrctionCanExecute(chPt, setting))
                    {
                        var objPt = experiment.CurrentMeasurement.ImagingProtocol.Protocol.ObjectiveList[chPt.ObjectiveIndex];
                        var lImage = FlatFieldCorrector.UpdateLightImage(chPt, objPt);
                        if (lImage == null)
                        {
                            throw new Exception("Light Image not found.");
                        }
                    }
                }
            }
            catch
            {
                string message = Resources.MSG_CalibrationCommand_AffineParam_DarkMSG1 + Environment.NewLine + Resources.MSG_CalibrationCommand_AffineParam_DarkMSG2;
                MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Hand);

                Status = EImageCalibrationStatus.Error;
                return;
            }

            // 一括撮影中は視野を固定できないため、このコマンドの前提条件を満たせない
            if (this.Mode == EImageCalibrationMode.Batch && Parameter.UseManualArea)
            {
                string message = Resources.MSG_CalibrationCommand_AffineParam_cantUseMSG;
                MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Information);

                Status = EImageCalibrationStatus.Error;
                return;
            }

            // 元情報退避
            TempExprimentFolderPath = this.experiment.ExperimentFolderPath;
            // The calibration output folder becomes the experiment folder for the recording, so
            // images land there instead of in the user's folder; it is created on demand.
            string analysisFolderPath = this.OutPutFolder;
            if (Directory.Exists(analysisFolderPath) == false)
            {
                Directory.CreateDirectory(analysisFolderPath);
            }

            this.experiment.ExperimentFolderPath = analysisFolderPath;

            // Folder dividing is switched off for the calibration recording; the saved value is
            // restored afterwards.
            TempFolderDividingMethod = SettingProvider.User.OtherUserParameters.FolderDividingMethod;
            SettingProvider.User.OtherUserParameters.FolderDividingMethod = EFolderDividingMethod.None;

            // The user's protocol is saved before any change so UpdateStatusAndRestoreSetting can
            // reload it.
            UserMesFilePath = Path.Combine(analysisFolderPath, "UserSettingForAffineParameterCalculation.xml");

            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Save(UserMesFilePath);
            // Calibration correction mode stays on until UpdateStatusAndRestoreSetting sets it
            // back to Normal; analysis and post-processing are dropped from the calibration
            // protocol.
            AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.Calibration;
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.AnalysisProtocol = null;
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.PostProcessList = null;

            // Order matters: the protocol is rewritten, saved to its own XML and loaded back
            // through LoadMeasurementProtocol before recording starts.
            this.SetupImagingProtocol(MeasurementSetting);

            string mesPath = Path.Combine(analysisFolderPath, "AffineParameterCalculation.xml");
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Save(mesPath);

            // 測定設定の読み込みと記録実行
            // 測定設定の読み込み
            FlatFieldCalibrationStartCommand.LoadMeasurementProtocol(mesPath);

            CommandResult result = null;
            // Saved before the CanExecute check so the restore has a value even if recording never
            // starts.
            this.TempUserText = experiment.UserFolderName;
            if (recCommand.CanExecute(parameter))
            {
                // 対物レンズ
                var lens = MeasurementSetting.ObjectiveList.FirstOrDefault();

                // 記録実行
                this.TempUserText = experiment.UserFolderName;
                // Names the user folder after the first objective lens, or leaves it empty when
                // there is none.
                experiment.UserFolderName = lens != null ? lens.ProductInformation.Name : "";
                // Removing before adding keeps exactly one subscription even if an earlier run
                // left the handler attached.
                this.RemoveEvent();
                this.AddEvent();
                recCommand.Execute("Acquire Fields");
                result = recCommand.ResultAtLast;
            }

            // A null result means recording could not be started; both cases restore settings with
            // the error shown and then set Error, replacing the Idle set by the restore.
            if (result == null || !result.IsSuccess)
            {
                // Detaching here keeps a later ExitRecording from running the analysis for a
                // recording that never started.
                this.RemoveEvent();

                string faileMsg = result != null ? result.Message : "The conditions for execution are not met.";
                Exception exception = new Exception("Failed to start measurement. " + faileMsg);
                CalibrationResult calibrationResult = new CalibrationResult { Status = CalibrationResult.EResultPattern.Error, Exception = exception };
                UpdateStatusAndRestoreSetting(calibrationResult, true);

                this.Status = EImageCalibrationStatus.Error;
            }
        }

        /// <summary>
        /// Rewrites the protocol in place for calibration: one timepoint, no soft focus, no
        /// stitching, MIP-only saving for z-stacks, a deduplicated and renumbered channel list,
        /// and, without a manual area, a generated set of fields.
        /// </summary>
        private void SetupImagingProtocol(ImagingProtocol mes)
        {
            if (Parameter.IsRequiredCorrection)
            {
                // Correction is only switched on here when required, never off; geometric
                // correction is always turned off for the acquisition.
                experiment.CurrentImagingProtocol.FlatFieldCorrectSetting.DoCorrection = true;
            }

            experiment.CurrentImagingProtocol.FlatFieldCorrectSetting.DoGeometricCorrection = false;


            // １時反復は１
            mes.TimelapsSetting.Iteration = 1;
            // SoftFocusを行わない。妙なSoftFocusが入ると、計測重複領域とのずれが発生する
            mes.FocusSetting.IsSoftFocusEnabled = false;

            // スティッチしない ＝ 重複領域を解析できない（セキュリティグループでの疑問点）
            // スティッチしないことで必要以上に処理が重くなるのを防止
            mes.Wells.StitchParameter.IsStitchEnabled = false;

            // MIP/SUMを保存
            if (mes.ZSetting.Slices > 1)
            {
                mes.ImageFileInfo = new SaveImageFileInfo { ExistsSlice = false, ExistsMIP = true, ExistsSUM = false };
            }
            else
            {
                mes.ImageFileInfo = SaveImageFileInfo.GenDefault();
            }

            // 蛍光波長名リスト。ここに積んだ波長名が存在した場合は除外する
            List<string> dupulicateRemoveWaveLengthList = new List<string>();

            // Example: three executable channels with emissions A, A and B become two channels,
            // numbered 1 (the first A) and 2 (B); the second A is dropped.
            List<Channel> enabledChannelsForDiv = new List<Channel>();
            // Channelsを作り直す。
            int chacc = 1;
            foreach (var ch in mes.ChannelList)
            {
                // キャリブレーションのチャンネルになれないチャンネルは、測定再設定から除外する
                if (FlatFieldCalibrationParameter.IsCalibrationExecutable(ch) == false)
                {
                    continue;
                }

                // 同一蛍光波長が設定されたChはキャリブレーション測定設定から除外する
                if (dupulicateRemoveWaveLengthList.Contains(ch.Emission.Name) == true)
                {
                    continue;
                }

                ch.Number = chacc;

                //「左・右視野一括撮影」のチェック状態と無関係にキャリブレーション用の画像を撮影できるようにする
                CameraSetting camSetting = ch.CameraSetting;
                camSetting.Binning = 1;                         // ビン数を1になるように再設定
                // Each channel acquires a single centred z position.
                ch.ZParameter.ZStackMode = EChannelZStackMode.Center1;

                enabledChannelsForDiv.Add(ch);
                dupulicateRemoveWaveLengthList.Add(ch.Emission.Name);
                chacc++;
            }

            // Channel更新
            mes.ChannelList.Clear();
            mes.ChannelList.AddRange(enabledChannelsForDiv);

            // Without a manual area, all map areas are removed and one single-field area is added
            // per tile; the next loop assigns tiles by index, so the area count must equal
            // tiles.Count.
            if (Parameter.UseManualArea == false)
            {
                var tiles = MakeTilingFields(ProtocolProvider);

                mes.Wells.UsesSameSettingParWell = false;
                MainViewModel.Current.MapViewModel.RemoveAllAreaCommand.Execute(null);
                for (int i = 0; i < tiles.Count; i++)
                {
                    MainViewModel.Current.FieldOverViewModel.AddOneFieldForRecCommand.Execute(null);
                }

                for (int i = 0; i < mes.CurrentWell.Areas.Count; i++)
                {
                    mes.CurrentWell.Areas[i].Fields[0] = tiles[i];
                }
            }
        }

        /// <summary>
        /// Builds the centre field plus an n×n grid of offset fields. Field size is cell size ×
        /// effective pixels ÷ magnification, e.g. 6.5 µm × 2048 px ÷ 20 = 665.6 µm. Each offset is
        /// field size × ratio × ScaleOfSlideRatio/100, so ratios {-1, 0, 1} at 50 give 9 fields
        /// shifted by −332.8, 0 or 332.8 µm in X and Y, one of them on the centre, plus the cloned
        /// centre: 10 fields in all.
        /// </summary>
        public List<Field> MakeTilingFields(ImagingProtocolProvider provider)
        {
            var mes = provider.Protocol;
            var camera = provider.SelectedChannel.CameraSetting.Camera;
            var lens = mes.ObjectiveList[provider.SelectedChannel.ObjectiveIndex];
            decimal fieldWidth_um = camera.HorizonalCellSize_um * camera.EffectiveHorizontalPixels_pixel / lens.Magnification;
            decimal fieldHeight_um = camera.VerticalCellSize_um * camera.EffectiveVerticalPixels_pixel / lens.Magnification;
            // The first field of the current area is the centre; only its position and bottom
            // offset carry over to the offset fields.
            var centerField = mes.OneArea.Fields.First();

            var slideRatios = GetSlideRatios(lens);
            var paramater = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.AffineCalculateParameter;
            decimal slideScale = new decimal(paramater.ScaleOfSlideRatio) / 100;
            // The centre is cloned; without slide ratios, this one field is all that is returned.
            List<Field> fields = new List<Field>() { (Field)centerField.Clone() };
            if (slideRatios != null && slideRatios.Count > 0)
            {
                var offsetFields = from xr in slideRatios
                                   from yr in slideRatios
                                   select new Field
                                   {
                                       X = centerField.X + fieldWidth_um * xr * slideScale,
                                       Y = centerField.Y + fieldHeight_um * yr * slideScale,
                                       BottomOffset = centerField.BottomOffset,
                                   };
                fields.AddRange(offsetFields.ToList());
            }

            return fields;
        }

        /// <summary>
        /// Looks up the slide ratios configured for this lens; when none match, it throws a
        /// calibration RiseErrorException whose message includes this method's name and the lens
        /// magnification.
        /// </summary>
        private static List<decimal> GetSlideRatios(ObjectiveLens lens)
        {
            List<FieldSlideRatioSetting> settingList = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.AffineCalculateParameter.FieldSlideRatioSettingList;
            var slideSetting = FieldSlideRatioSetting.GetSlideRatios(lens, settingList);
            if (slideSetting == null)
            {
                string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                ArgumentOutOfRangeException exceptionError = new ArgumentOutOfRangeException(
                    string.Format(Resources.EXEC_CalibrationStart_MagnificationOfLens, methodName, lens.Magnification));
                throw new RiseErrorException(AlarmDefines.SEC_ICM_CALIBRATION_ERROR, "", exceptionError);
            }

            return slideSetting.SlideRatios;
        }

        /// <summary>
        /// Attaches the one-shot completion handler; the handler detaches itself before anything
        /// else.
        /// </summary>
        private void AddEvent()
        {
            this.recCommand.ExitRecording += this.StartRecording_ExitRecording;
        }

        private void RemoveEvent()
        {
            this.recCommand.ExitRecording -= this.StartRecording_ExitRecording;
        }

        /// <summary>
        /// Runs when recording ends. A stop before completion (HasCompleted not true, including
        /// null) ends as Cancel; otherwise the analysis starts on a background task and the modal
        /// progress dialog blocks here until it is closed.
        /// </summary>
        private void StartRecording_ExitRecording()
        {
            this.RemoveEvent();

            // Path.Combine with one argument returns it unchanged; this folder holds the Image or
            // Projection output read by the analysis.
            DirectoryInfo recordingFolder = new DirectoryInfo(Path.Combine(experiment.CurrentMeasurement.RecordingItemsFolderName));

            // 測定終了後にストップボタンが押されていた場合は、すべてのポジションが撮影されていない可能性があるので、
            // 測定の延長線上にある視野調整を行わず測定が終わった状態に設定する
            if (MainViewModel.Current.MeasurementContextViewModel.Source.HasCompleted != true)
            {
                var calibrationResult = new CalibrationResult { Status = CalibrationResult.EResultPattern.Cancel };
                this.UpdateStatusAndRestoreSetting(calibrationResult);
            }
            else
            {
                // OKを押しても閉じないダイアログ
                var msgdlg = new CVMessageDialog
                {
                    Title = "Calculate Chromatic Aberration Parameter",
                    Message = "Please wait without any operation during processing.",
                    Buttons = new[] { EDialogButton.Cancel },
                    Owner = Application.Current.MainWindow,            // 親がいないとこの画面の処理中メッセージがひとり立ちしてしまう
                    Topmost = false,                            // メニューから実行した場合などを考えると、前面にいると不便
                };

                // Started before ShowDialog: the async method runs up to its await and returns,
                // and its continuation, which closes the dialog, runs in the dialog's message
                // loop.
                this.CalculateAffineParameterAsync(
                    msgdlg,
                    recordingFolder,
                    result => // completedAction
                    {
                        this.UpdateStatusAndRestoreSetting(result);
                    }
                );
                msgdlg.ShowDialog();
            }
        }

        /// <summary>
        /// Restores everything Execute changed and reports the result. The flat-field calibration
        /// flag is set only for OK. showErrorMessage is passed only on Execute's start-failure
        /// path; without it, a non-OK result shows the canceled text.
        /// </summary>
        private void UpdateStatusAndRestoreSetting(CalibrationResult result, bool showErrorMessage = false)
        {
            // 記録結果が正常終了で、算出結果が成功であれば校正ボタンを有効にする
            MainViewModel.Current.MeasurementContextViewModel.Source.IsFlatFieldCalibration = (result.Status == CalibrationResult.EResultPattern.OK);

            // 退避しておいたフォルダーパスにもどす
            FlatFieldCorrector.WorkDirectory = FlatFieldCorrector.DefaultWorkDirectory;
            AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.Normal;
            // Reset so that nothing cached during the calibration run carries over.
            this.FlatFieldCorrector.ResetCache();

            this.experiment.ExperimentFolderPath = TempExprimentFolderPath;
            this.experiment.UserFolderName = TempUserText;

            SettingProvider.User.OtherUserParameters.FolderDividingMethod = TempFolderDividingMethod;
            // Only Normal mode reloads the user's saved protocol here; batch mode leaves the
            // protocol as it is.
            if (Mode == EImageCalibrationMode.Normal)
            {
                FlatFieldCalibrationStartCommand.LoadMeasurementProtocol(UserMesFilePath);
            }

            // キャリブレーションが完了したことをユーザーに通知する
            string message;
            MessageBoxImage image = MessageBoxImage.Information;
            if (result.Status == CalibrationResult.EResultPattern.OK)
            {
                var successMsg = this.GetSuccessResultMessage(result);
                message = successMsg;
                // On success the result's messages are replaced by the single formatted summary,
                // which is what BatchFinished then receives.
                if (result.Messages != null)
                {
                    result.Messages.Clear();
                    result.Messages.Add(successMsg);
                }
            }
            else if (showErrorMessage && result.Exception != null)
            {
                message = result.Exception?.Message;
                image = MessageBoxImage.Error;
            }
            else
            {
                message = Resources.CalibrationStart_completedAction_canceled;
            }

            // Batch mode reports only through BatchFinished and the wait handle and shows no
            // message box; nothing is signalled when WaitHandleForBatch is null.
            if (this.Mode == EImageCalibrationMode.Batch)
            {
                if (this.WaitHandleForBatch != null)
                {
                    if (this.BatchFinished != null)
                    {
                        this.BatchFinished.Invoke(result);
                    }
                    this.WaitHandleForBatch.Set();
                }
            }
            else
            {
                MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, image);
            }
            this.Status = EImageCalibrationStatus.Idle;
        }

        /// <summary>
        /// Output layout: the completion text, a blank line, then each channel message on its own
        /// line, indented by two spaces.
        /// </summary>
        private string GetSuccessResultMessage(CalibrationResult result)
        {
            StringBuilder msg = new StringBuilder();
            msg.Append(Resources.CalibrationStart_CompletedAction);

            if (result.Messages != null)
            {
                msg.AppendLine();

                // 校正結果（計算結果）を表示
                foreach (var rMsg in result.Messages)
                {
                    msg.AppendLine();
                    msg.Append("  " + rMsg);
                }
            }

            return msg.ToString();
        }

        #region 計算

        /// <summary>
        /// Runs CalculateAffineParameter_Main on a thread-pool task while the modal dialog stays
        /// up, turns exceptions into Error or Cancel results, then closes the dialog and calls
        /// completedAct. Being async void, it handles exceptions itself instead of returning them
        /// to the caller.
        /// </summary>
        private async void CalculateAffineParameterAsync(CVMessageDialog msgdlg, DirectoryInfo recordingFolder, Action<CalibrationResult> completedAct)
        {
            var result = new CalibrationResult();

            // Reset on each run so an earlier cancel does not stop this one.
            CancelBtnPushed = false;

            using (var autoResetEvent = new AutoResetEvent(false))
            {
                // Cancel or Close counts as a user cancel only while the result is not yet OK. In
                // every case the callback then waits for the worker's event while pumping
                // dispatcher calls, so it returns only after the worker has signalled.
                msgdlg.ClosedCallbackDelegate = (sender, selectedBtn) =>
                {
                    // 出力ファイルが生成される「前」はどのタイミングで中断しても大丈夫だが、
                    // 「後」に中断してしまうと、一部の検査に進まなくなる
                    if (result.Status != CalibrationResult.EResultPattern.OK)
                    {
                        if (selectedBtn == EDialogButton.Cancel || selectedBtn == EDialogButton.Close)
                        {
                            this.CancelBtnPushed = true;
                        }
                    }
                    WaitServingDispatcherCalls(autoResetEvent);
                };

                // Loads the existing geometry file if there is one, else starts from an empty
                // GeometryParameter; the file is written only when the result is OK, so a failed
                // or cancelled run leaves it untouched.
                Action calculateAffineParameterAction = () =>
                {
                    var geoParameterFile = FlatFieldCorrector.CreateGeometryParameterFileInfo();
                    GeometryParameter geometryParameter = geoParameterFile.Exists
                        ? new GeometryParameter(geoParameterFile.FullName)
                        : new GeometryParameter();
                    try
                    {
                        result = this.CalculateAffineParameter_Main(geometryParameter, msgdlg, recordingFolder);
                    }
                    finally
                    {
                        if (result.Status == CalibrationResult.EResultPattern.OK)
                        {
                            geometryParameter.Save(geoParameterFile.FullName);
                        }

                        // 非同期だと msgdlg.ClosedCallback からの Set が以下の Close で間違って現在のスレッドに反映されてしまうため
                        // 明示的に Set する
                        {
                            // FromThread returns null when no dispatcher was created on this pool
                            // thread; if one exists, it is shut down before the event is set.
                            var dispathcer = Dispatcher.FromThread(Thread.CurrentThread);
                            if (dispathcer != null)
                            {
                                if (!dispathcer.HasShutdownStarted)
                                {
                                    dispathcer.InvokeShutdown();
                                }
                            }
                        }

                        // Set in finally so a waiting close callback is released even when the
                        // calculation throws.
                        autoResetEvent.Set();
                    }
                };

                try
                {
                    // An exception thrown inside the task is rethrown here by await and sorted by
                    // the handlers below.
                    await Task.Run(calculateAffineParameterAction);
                }
                catch (RiseErrorException ex)
                {
                    if (!this.CancelBtnPushed)
                    {
                        result.Exception = ex;
                        result.Status = CalibrationResult.EResultPattern.Error;
                        if (Mode == EImageCalibrationMode.Normal)
                        {
                            Provider.Current.RaiseAlarm(ex.AlarmLevel, ex.AlarmCode, true, null, null, ex.MsgArgs, ex.ActArgs, ex.CauseCommand);
                        }
                        else
                        {
                            Provider.Current.WriteLog(new HandledException { Information = this.GetType().Name, InnerException = ex });
                        }
                    }
                    else
                    {
                        result.Status = CalibrationResult.EResultPattern.Cancel;
                    }
                }
                catch (Exception ex)
                {
                    if (!this.CancelBtnPushed)
                    {
                        Provider.Current.WriteLog(new HandledException { Information = this.GetType().Name, InnerException = ex });
                        result.Exception = ex;
                        result.Status = CalibrationResult.EResultPattern.Error;
                        if (Mode == EImageCalibrationMode.Normal)
                        {
                            MessageBox.Show(Application.Current.MainWindow, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        result.Status = CalibrationResult.EResultPattern.Cancel;
                    }
                }
                finally
                {
                    msgdlg.Close();
                    completedAct(result);
                }
            }
        }

        /// <summary>
        /// Blocks until the handle is signalled while keeping the current dispatcher responsive:
        /// every 10 ms it pushes a frame that exits after one Send-priority callback, so queued
        /// work runs in between. On the UI thread this lets the worker's Dispatcher.Invoke for
        /// WriteResult complete; a plain WaitOne would leave that call waiting and the event would
        /// never be set.
        /// </summary>
        private static void WaitServingDispatcherCalls(WaitHandle handle)
        {
            while (!handle.WaitOne(10))
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
        }

        /// <summary>
        /// Analyses each channel. Images come from the Image folder, or from Projection with Z000
        /// when there are several slices, and are matched by channel-number suffix, e.g.
        /// *Z000C2.tif. The base channel is written without coefficients, and every other channel
        /// is compared against the base images. The result is OK only when every channel was
        /// processed; a cancel breaks the loop and yields Cancel.
        /// </summary>
        private CalibrationResult CalculateAffineParameter_Main(GeometryParameter geometryParameter, CVMessageDialog msgdlg, DirectoryInfo recordingFolder)
        {
            var analyzer = new AffineTransAnalyzer();
            var mes = this.MeasurementSetting;
            string workFolder = Path.Combine(recordingFolder.FullName, "Calibration");
            string imageType = "Image";
            string zPart = "";
            if (mes.ZSetting.Slices > 1)
            {
                imageType = "Projection";
                zPart = "Z000";
            }
            string targetImagePath = Path.Combine(recordingFolder.FullName, imageType);

            // Geometryが正常でない場合があるので backup を保存しておく(debug_if)
            geometryParameter.Save(
                Path.Combine(
                    workFolder,
                    DateTime.Now.ToString(@"yyyyMMdd_HHmmss") + "_backup_" + GeometryParameter.File_Name));

            var parameter = this.Parameter;

            // ベースとなるチャンネルを算出
            Channel baseChannel = this.GetBaseChannel(out var enabledChs, parameter.BaseMethodType, parameter.BaseEmissionName);

            // 展開されたチャンネル数
            var chCount = enabledChs.Count;

            List<string> baseImagePathList = GetFilePathList(targetImagePath, "*" + zPart + "C" + baseChannel.Number.ToString() + ".tif");
            var baseImage = baseImagePathList.FirstOrDefault();
            // Both dummies take the base image's size and serve the main and sub images alike;
            // they are null when no base image file was found.
            string baseDummyDark = CreateDummyImage(baseImage, this.DarkFilePrefix, 0);
            string baseDummyShading = CreateDummyImage(baseImage, this.ShadingFilePrefix, 10000);

            int progressCounter = 0;
            int chIndex = 1;
            // Example with 4 channels: the display reads "Ch 1 / 4  (0%)" at the start and "Ch 2 /
            // 4  (25%)" before the second channel. progressCounter counts finished channels, and
            // chIndex is the current one.
            System.Action changeProgress = () =>
            {
                var text0 = "Ch " + chIndex.ToString() + " / " + chCount.ToString();
                var text1 = "(" + ((progressCounter) * 100 / chCount).ToString() + "%)";
                msgdlg.Action = text0 + "  " + text1;
            };

            System.Action changeProgress_and_NextCh = () =>
            {
                progressCounter++;
                changeProgress();
                chIndex++;
            };

            var resultMessages = new List<string>();
            foreach (var ch in enabledChs)
            {
                // Checked once per channel, so a cancel takes effect only after the current
                // analysis returns.
                if (this.CancelBtnPushed)
                {
                    break;
                }

                changeProgress();

                ObjectiveLens lens = mes.ObjectiveList[ch.ObjectiveIndex];

                // Reference comparison works because the base channel was taken from this same
                // enabled list.
                if (baseChannel == ch)
                {
                    this.UpdateAffineParameters(geometryParameter, ch, lens, 1, null);
                    resultMessages.Add("Ch" + ch.Number.ToString() + ":" + ch.Emission.Name + "  - Base");
                    changeProgress_and_NextCh();
                    continue;
                }

                // Automatic morphology size is ceil(magnification / 10) + 1, e.g. 20x gives 3
                // pixels and 60x gives 7.
                int morphologyPixel = parameter.MorphologyPixel;
                if (parameter.AutoMorphologyPixel)
                {
                    morphologyPixel = (int)Math.Ceiling(lens.Magnification / 10) + 1;
                }

                // The file prefix joins the lens name, base emission and channel emission, with
                // each '/' replaced by '-'.
                AffineTransParameter param = new AffineTransParameter
                {
                    WorkFolder = workFolder,
                    FilePrefix = lens.ProductInformation.Name + "_" +
                        parameter.BaseEmissionName.Replace("/", "-") + "_" +
                        ch.Emission.Name.Replace("/", "-"),
                    MaxIntensity = 65535,
                    ShadingDivValue = 10000,
                    MorphologyPixel = morphologyPixel,
                    PairDistancePixel = parameter.PairDistancePixel,
                    SelectAreaSigma = parameter.SelectAreaSigma,
                    MainImagePathList = baseImagePathList,
                    MainImageDarkPath = baseDummyDark,
                    MainImageShadingPath = baseDummyShading,
                    SubImagePathList = GetFilePathList(targetImagePath, "*" + zPart + "C" + ch.Number.ToString() + ".tif"),
                    SubImageDarkPath = baseDummyDark,
                    SubImageShadingPath = baseDummyShading,
                    Algorithm = GetAffineAlgorithm(lens, parameter, this.Mode),
                    ThresholdMode = (ThresholdMode)Enum.Parse(typeof(ThresholdMode), parameter.ThresholdMode),
                    PairAreaMinRatio = parameter.PairAreaMinRatio,
                    PairAreaMaxRatio = parameter.PairAreaMaxRatio,
                };
                GC.Collect();
                var report = analyzer.Analyze(param);

                // UIスレッドから呼び出さないと FileNotFindエラー が発生
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    analyzer.WriteResult(report);
                }));

                // A report exception aborts the whole run through a RiseErrorException, which the
                // async wrapper turns into an Error or Cancel result.
                if (report.Exception != null)
                {
                    RiseException_NotEnoughContrast(report.Exception.Message);
                }

                // The summary lists the difference and sub-vs-main averages before alignment, the
                // move-vs-main average after it, and the used area as a FillRate percentage; a
                // FillRate of 0.85 prints 85.0 %.
                this.UpdateAffineParameters(geometryParameter, ch, lens, 1, report);
                resultMessages.Add("Ch" + ch.Number.ToString() + ":" + ch.Emission.Name + "  - Result(" + report.BlockStatistics.AverageDifSource.ToString("0.000")
                    + " ," + report.SubAndMainSTA.Average.ToString("0.000") + " ) -> (" + report.BlockStatistics.AverageDifSource.ToString("0.000")
                    + " ," + report.MoveAndMainSTA.Average.ToString("0.000") + "), Used Area " + (report.BlockStatistics.FillRate * 100d).ToString("###.0") + " % ");
                changeProgress_and_NextCh();
            }

            // Without a cancel every channel increments progressCounter, so the counts match; zero
            // channels also gives OK.
            var status = (progressCounter == chCount) ? CalibrationResult.EResultPattern.OK : CalibrationResult.EResultPattern.Cancel;
            var result = new CalibrationResult { Status = status, Messages = resultMessages };
            return result;
        }

        /// <summary>
        /// Fills channelList with the enabled channels for well field index 1 before checking the
        /// emission name, so the out list is set even when null is returned.
        /// </summary>
        private Channel GetBaseChannel(out List<Channel> channelList, MethodType method, string baseEmissionName)
        {
            int peroID = 1;
            channelList = ProtocolProvider.GetEnabledChannelFromWellFieldIndex(1, peroID);
            if (baseEmissionName == null) return null;

            // The window's base methods (AutoSelect, Manual) are no channel's method: they take the
            // base emission alone. Several matches are resolved by the lowest filter wheel index, then position.
            return channelList.Where((ch) => (ch.Method == method || method == MethodType.AutoSelect || method == MethodType.Manual) && ch.Emission.Name == baseEmissionName)
                              .OrderBy((ch) => ch.Emission.FilterWheelIndex)
                              .ThenBy((ch) => ch.Emission.FilterWheelPosition)
                              .FirstOrDefault();
        }

        /// <summary>
        /// Sorted by path, so repeated calls give the same order whatever order the file system
        /// returns.
        /// </summary>
        private List<string> GetFilePathList(string dir, string filter)
        {
            return Directory.GetFiles(dir, filter).OrderBy((file) => file).ToList();
        }

        /// <summary>
        /// Returns the cached dummy path for basePath's image size, creating the file only if it
        /// does not yet exist; a 2048×2048 base gives DC_DummyDark_2048_2048.tif in OutPutFolder.
        /// </summary>
        private string CreateDummyImage(string basePath, string outputFilePrefix, ushort value)
        {
            if (basePath == null)
            {
                return null;
            }
            YCVImage baseImage = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(basePath));
            int width = baseImage.Width;
            int height = baseImage.Height;

            string fName = outputFilePrefix + "_" + width.ToString() + "_" + height.ToString() + ".tif";
            var dummyImagePath = Path.Combine(this.OutPutFolder, fName);

            if (File.Exists(dummyImagePath) == false)
            {
                CreateDummyImage(dummyImagePath, width, height, value);
            }
            return dummyImagePath;
        }

        /// <summary>
        /// Writes a 16-bit grayscale LZW TIFF; for value 0 the fill loop is skipped and the new
        /// image's data is written as allocated.
        /// </summary>
        private void CreateDummyImage(string path, int width, int height, ushort value)
        {
            var img = new YCVImage(width, height);
            img.Description.PixelFormat = System.Windows.Media.PixelFormats.Gray16;
            if (value != 0)
            {
                for (int i = 0; i < img.data.Length; i++)
                {
                    img.data[i] = value;
                }
            }
            YCVImageWriter.SaveTiffImage(img, path, null, System.Windows.Media.Imaging.TiffCompressOption.Lzw);
        }

        /// <summary>
        /// Uses the configured algorithm name, except in Batch mode with the high-magnification
        /// switch on and a lens magnification at least HighMagnification, e.g. a threshold of 40
        /// and a 60x lens. Enum.Parse throws for a name that is not an AffineAlgorithm member.
        /// </summary>
        private AffineAlgorithm GetAffineAlgorithm(ObjectiveLens lens, AffineCalculateParameter parameter, EImageCalibrationMode mode)
        {
            var algoStr = parameter.Algorithm;
            var batchParameter = parameter.AffineBatchModeParameter;
            if (mode == EImageCalibrationMode.Batch)
            {
                if (batchParameter.HighMagnification <= lens.Magnification && batchParameter.IsChangeAlgorithmAtHighMagnification)
                {
                    algoStr = batchParameter.HighMagnificationAlgorithm;
                }
            }

            return (AffineAlgorithm)Enum.Parse(typeof(AffineAlgorithm), algoStr);
        }

        /// <summary>
        /// Writes the same result to every emission filter in the channel's wavelength band, then
        /// to each enabled same-method entry whose method and CSU flag match the channel, using
        /// that entry's target method and CSU setting. Both shown callers pass 1 as imageSpliterID.
        /// </summary>
        private void UpdateAffineParameters(GeometryParameter geometryParameter, Channel ch, ObjectiveLens lens, int imageSpliterID = 1, AffineParameterReport report = null)
        {
            var target_spliter = imageSpliterID;

            // 各フィルターチャンネルで見ていく
            var emAll = GetTargetEmmisionFilter(ch);

            foreach (var item in emAll)
            {
                UpdateAffineParameter(geometryParameter, ch.Method, target_spliter, ch.UseCSU, item, lens, report);
            }

            // 同一パラメーターが必要な場合の調整
            var sameItems = this.Parameter.AffineParameterSameMethodList.Where((targetSet) =>
                                        targetSet.IsEnable == true &&
                                        targetSet.Method == ch.Method &&
                                        targetSet.UseCSU == ch.UseCSU);
            foreach (var item in sameItems)
            {
                foreach (var target in item.TargetList)
                {
                    foreach (var em in emAll)
                    {
                        UpdateAffineParameter(geometryParameter, target.Item1, imageSpliterID, target.Item2, em, lens, report);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves method and emission to the geometry file's index and name pairs. Without a
        /// report, the entry is written with the use flag off and no coefficients, as for the base
        /// channel; with a report, the flag is on and the six coefficients of the 2×3 matrix are
        /// passed row by row.
        /// </summary>
        private void UpdateAffineParameter(GeometryParameter geometryParameter, MethodType method, int imageSpliterIndex, bool useCSU, EmissionFilter emmision, ObjectiveLens lens, AffineParameterReport report = null)
        {
            Tuple<int, string> meInfo = GeometryParameterUtil.GetMethodInfo(method, imageSpliterIndex, useCSU);
            Tuple<int, string> emInfo = GeometryParameterUtil.GetEmissionInfo(emmision);

            if (report == null)
            {
                geometryParameter.UpdateAffineParameterFromName(meInfo.Item1, meInfo.Item2, lens.BitValue, lens.ProductInformation.Name, lens.Magnification,
                                                               emInfo.Item1, emInfo.Item2, false, Array.Empty<double>());
            }
            else
            {
                geometryParameter.UpdateAffineParameterFromName(
                    meInfo.Item1, meInfo.Item2, lens.BitValue, lens.ProductInformation.Name, lens.Magnification, emInfo.Item1, emInfo.Item2,
                    true, // UseParameter==true で、検査する。
                    report.AffineParameter[0, 0], report.AffineParameter[0, 1], report.AffineParameter[0, 2],
                    report.AffineParameter[1, 0], report.AffineParameter[1, 1], report.AffineParameter[1, 2]
                    );
            }
        }

        /// <summary>
        /// Selects filters on the same wheel as the channel's emission whose wavelength lies above
        /// the nearest laser below it and at or below the nearest laser above it.
        /// </summary>
        private List<EmissionFilter> GetTargetEmmisionFilter(Channel ch)
        {
            var waveLengthRange = this.GetMinMaxWaveLength(ch.Emission.WaveLength);

            var result = EquipmentProvider.Config.EmissionFilters.GetEmissionFilter().
                Where((item) => (item.FilterWheelIndex == ch.Emission.FilterWheelIndex) &&
                                (item.WaveLength > waveLengthRange.Item1) && (item.WaveLength <= waveLengthRange.Item2)).ToList();
            return result;
        }

        /// <summary>
        /// Returns the nearest laser wavelengths strictly below and strictly above waveLength,
        /// using int.MinValue or int.MaxValue when there is none. With lasers at 405, 488, 561 and
        /// 640, 525 gives (488, 561), 488 gives (405, 561) and 700 gives (640, int.MaxValue).
        /// </summary>
        private Tuple<int, int> GetMinMaxWaveLength(int waveLength)
        {
            // LaserWaveLengthがいい加減な状態で設定されていると、計算不可能なのでここではソースを割り切る。
            const int min_initValue_WL = int.MinValue;
            const int max_initValue_WL = Int32.MaxValue;

            // Only lasers count, sorted ascending so the downward and upward scans stop at the
            // nearest neighbours.
            var lightSourceList = EquipmentProvider.Config.LightSourceList.Where(
                                (item)=> item is Laser ).OrderBy(
                                (item) => ((Laser)item).WaveLength).ToList();
            int min = min_initValue_WL;
            for (int i = lightSourceList.Count - 1; i >= 0; --i)
            {
                var wl = ((Laser)lightSourceList[i]).WaveLength;
                if (waveLength > wl)
                {
                    min = wl;
                    break;
                }
            }

            int max = max_initValue_WL;
            for (int i = 0; i < lightSourceList.Count; ++i)
            {
                var wl = ((Laser)lightSourceList[i]).WaveLength;
                if (waveLength < wl)
                {
                    max = wl;
                    break;
                }
            }

            return new Tuple<int, int>(min, max);
        }

        /// <summary>
        /// Builds the alarm text from the analyzer's message, when it is not empty, followed by two
        /// resource lines, and always throws, so the caller never continues past it.
        /// </summary>
        static void RiseException_NotEnoughContrast(string arg)
        {
            var displayMessage = new StringBuilder();
            if(arg != string.Empty)
            {
                displayMessage.AppendLine(arg);
            }

            displayMessage.AppendLine(Resources.CalibrationStart_NotEnoughContrastMSG1);
            displayMessage.Append(Resources.CalibrationStart_NotEnoughContrastMSG2);
            RiseErrorException e = new RiseErrorException(AlarmDefines.SEC_ICM_CALIBRATION_ERROR, "", inner:null)
            {
                MsgArgs = new string[] { displayMessage.ToString() }
            };
            throw e;
        }
            #endregion 計算
    }
}
