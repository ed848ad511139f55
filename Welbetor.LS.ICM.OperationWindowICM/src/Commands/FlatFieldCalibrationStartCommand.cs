/*
 * Runs a flat-field (shading) calibration: it acquires bead images with a rewritten protocol, then
 * turns them into per-channel correction images. Execute checks the preconditions and saves the
 * user's protocol. It then points the experiment at a calibration cache folder, rewrites the
 * protocol and starts a recording with its exit event subscribed. When recording exits,
 * StartRecording_ExitRecording shows a modal dialog while CreateFlatFieldCorrectionImageAsync
 * processes each channel on a worker thread. ExecEndProcessing restores the folder, user folder
 * name, stitch mode and user protocol saved by Execute, then either signals a batch caller or
 * shows a message. The cancel flag is shared between the dialog callback and the worker under a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Correction;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using TiffCompressOption = System.Windows.Media.Imaging.TiffCompressOption;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Can be started from the UI (Normal mode) or through BatchExecute (Batch mode). Status goes
    /// to Busy on Execute and ends as Idle after ExecEndProcessing, or as Error on a failed start.
    /// </summary>
    public class FlatFieldCalibrationStartCommand : IBatchExecutabule
    {
        #region fields
        /// <summary>
        /// Filled on first read of the FlatFieldCorrector property and kept afterwards.
        /// </summary>
        private FlatFieldCorrection flatFieldCorrector;
        /// <summary>
        /// The experiment folder is redirected to this subfolder of the calibration log folder
        /// while calibration runs.
        /// </summary>
        private const string subFolderName = "FlatFieldCalibration Cache";
        /// <summary>
        /// Set by the dialog's closed callback and read by the worker thread, so every access goes
        /// through CancelBtnPushed and its lock on obj.
        /// </summary>
        private bool cancelBtnPushed = false;
        private object obj = new object();
        private const string title = "Flat-field Calibration Command";
        #endregion


        #region プロパティ
        public MeasurementContextViewModel MeasurementContextViewModel { private get; set; }
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }
        public MeasurementViewModel MeasurementViewModel { private get; set; }
        /// <summary>
        /// Read through MeasurementSettingArias.Target on each access rather than cached, so it
        /// follows whatever protocol is current at that moment.
        /// </summary>
        private ImagingProtocolProvider ProtocolProvider { get { return MeasurementSettingArias.Target.Imaging; } }
        private ImagingProtocol MeasurementSetting { get { return MeasurementSettingArias.Target.Imaging.Protocol; } }
        private StartRecordingCommand recCommand { get { return MainViewModel.Current.MainCommands.StartRecording; } }
        private Experiment experiment { get { return AppModel.CurrentInstance.Experiment; } }

        #endregion

        #region メソッド

        /// <summary>
        /// Returns true only when no protocol is in progress, the device is idle and connected,
        /// operation mode is Normal, the interlock is cleared, a container and an objective are
        /// selected, at least one channel can be calibrated and the timelapse type is Normal.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Progress) return false;
            if (   MeasurementViewModel.IsIdleAndConnected  //機能接続状態
                && MeasurementContextViewModel.ProtocolOperationMode.Status == EProtocolOperationMode.Normal    //稼動準備中
                && MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared //インターロック解除
                && MeasurementContextViewModel.SelectedSampleContainer != null    //検体容器形状選択あり
                && MeasurementViewModel.CurrentObjectiveLens != null      //対物レンズ選択あり
                )
            {

                // At least one channel of the current measurement must pass
                // IsCalibrationExecutable; otherwise the method falls through to false.
                if( experiment.CurrentMeasurement.ImagingProtocol.Protocol.ChannelList.Where((val)=> FlatFieldCalibrationParameter.IsCalibrationExecutable(val)).Count() >0)
                {
                    return MeasurementSetting.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal;
                }
            }
            return false;
        }

        public void RaiseCanExecuteChanged()
        {
            // The event starts with a no-op handler, so it can be raised without a null check.
            CanExecuteChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// The first read caches the corrector of the measurement that is current at that time; a
        /// later change of CurrentMeasurement is not picked up by this property.
        /// </summary>
        FlatFieldCorrection FlatFieldCorrector
        {
            get
            {
                if (flatFieldCorrector == null)
                {
                    flatFieldCorrector = AppModel.CurrentInstance.Experiment.CurrentMeasurement.FlatFieldCorrector;
                }
                return flatFieldCorrector;
            }
        }

        /// <summary>
        /// Path of the user's own protocol, saved before it is rewritten. ExecEndProcessing reloads
        /// it in Normal mode.
        /// </summary>
        private string userMesFilePath;

        /// <summary>
        /// Experiment folder path from before the redirect to the cache subfolder;
        /// ExecEndProcessing writes it back.
        /// </summary>
        private string tmpExprimentFolderPath { get; set; }

        /// <summary>
        /// User folder name from before it is replaced by the lens name; ExecEndProcessing writes
        /// it back.
        /// </summary>
        private string TempUserText { get; set; }

        /// <summary>
        /// 傷あり画像、傷なし画像のfolder名
        /// </summary>
        public static string SubFolderName
        {
            get
            {
                return subFolderName;
            }
        }

        /// <summary>
        /// The order matters: everything the later steps change (folder path, stitch mode,
        /// protocol, user folder name) is saved first, so ExecEndProcessing can undo it on every
        /// path once recording has been attempted.
        /// </summary>
        public void Execute(object parameter)
        {
            // A null parameter is logged as an empty string.
            FrameWorkService.Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            // Busy is set before any check, and each early return below replaces it with Error.
            Status = EImageCalibrationStatus.Busy;
            // Any other parameter, including null or the string passed by the recording command,
            // selects Normal mode.
            if (parameter is EImageCalibrationMode)
            {
                this.Mode = (EImageCalibrationMode)parameter;
            }
            else
            {
                this.Mode = EImageCalibrationMode.Normal;
            }

            // Drops a wait handle left from an earlier batch run. ExecEndProcessing only signals
            // the handle in Batch mode.
            if (Mode == EImageCalibrationMode.Normal)
            {
                WaitHandleForBatch = null;
            }

            // Nothing has been changed yet at this point, so the early returns here and in the
            // dark-frame check need no restore.
            if (experiment.IsMeasurementFolderReady(false) == false)
            {
                Status = EImageCalibrationStatus.Error;
                return;
            }

            // The getter on the left runs before the right side is read, so the flatFieldCorrector
            // field is already filled when it is read here.
            FlatFieldCorrector.WorkDirectory = flatFieldCorrector.DefaultWorkDirectory;

            //チェック
            foreach(Channel item in experiment.CurrentMeasurement.ImagingProtocol.Protocol.ChannelList)
            {
                //シェーディング補正用のダークフレームの存在確認
                //存在しなければエラー通知
                if (FlatFieldCorrector.UpdateDarkImage(item, false, false) == null)
                {
                    // Every channel in the list needs a dark frame, not only the calibratable
                    // ones; the first missing one stops the run.
                    string mes = Resources.MSG_CalibrationCommand_DarkFrameMSG1 + Environment.NewLine + Resources.MSG_CalibrationCommand_DarkFrameMSG2;
                    MessageBox.Show(Application.Current.MainWindow, mes, title,
                                            MessageBoxButton.OK, MessageBoxImage.Hand);
                    Status = EImageCalibrationStatus.Error;
                    return;
                }
            }


            // Must be captured before the experiment folder is reassigned below.
            tmpExprimentFolderPath = experiment.ExperimentFolderPath;

            string subFolder = Path.Combine(FolderUtil.GetCalibrationLogFolder(), FlatFieldCalibrationStartCommand.subFolderName);

            if (!Directory.Exists(subFolder))
            {
                Directory.CreateDirectory(subFolder);
            }
            experiment.ExperimentFolderPath = subFolder;

            //測定用のプロトコルを保存。
            userMesFilePath = Path.Combine(flatFieldCorrector.WorkDirectory.FullName, "UserSettingForFlatFieldCalibration.xml");
            // Saved before any of the edits below, so this file holds the user's unmodified
            // settings.
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Save(userMesFilePath);

            // ステッチ補正をなしにする。
            AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.Calibration;
            // 画像補正項目をなしにする。
            experiment.CurrentImagingProtocol.FlatFieldCorrectSetting.DoCorrection = false;
            // 領域消去
            MainViewModel.Current.MapViewModel.RemoveAllAreaCommand.Execute(null);

            //解析は無効にする。
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.AnalysisProtocol = null;
            // SetupMesForFlatFieldCorrection edits the imaging protocol in place: channel list,
            // fields, iteration count and image format.
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.PostProcessList = null;
            SetupMesForFlatFieldCorrection(this.MeasurementSetting);
            
            //save MeasurementProtocol for FlatFieldCalibration.
            string setCalibrationMeasurementProtocol_path = Path.Combine(FlatFieldCorrector.WorkDirectory.FullName, "FlatFieldCalibration.xml");
            // The rewritten protocol is saved into the work directory and then loaded back through
            // the menu load command.
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Save(setCalibrationMeasurementProtocol_path);
            //Load Temp Measurement Protocol
            LoadMeasurementProtocol(setCalibrationMeasurementProtocol_path);
            //計測スタート
            CommandResult result = null;
            // Captured before the CanExecute check, so ExecEndProcessing has a value to restore
            // even when recording never starts.
            this.TempUserText = experiment.UserFolderName;

            // If the recording command cannot execute, result stays null and the failure branch
            // below runs.
            var com=recCommand;
            if (com.CanExecute(parameter))
            {
                ////対物レンズ名       -> ユーザーフォルダ名に反映
                var lens = MeasurementSetting.ObjectiveList.FirstOrDefault();

                // The user folder name becomes the product name of the first objective in the
                // protocol, or an empty string when there is none.
                this.TempUserText = experiment.UserFolderName;
                experiment.UserFolderName = lens!=null ? lens.ProductInformation.Name :"";

                // Removing before adding keeps exactly one subscription, even if an earlier run
                // left its handler attached.
                RemoveEvent();
                AddEvent();

                // The string parameter makes Execute fall into Normal mode if this command is ever
                // re-entered with it; the exit handler continues the calibration after recording.
                com.Execute("Acquire 16 Fields");

                // ResultAtLast is read right after Execute returns and only reports whether the
                // recording started.
                result =com.ResultAtLast;
            }

            // A start failure unsubscribes the handler and restores state through
            // ExecEndProcessing with error display. ExecEndProcessing ends by setting Idle, and
            // the line after it overrides that with Error.
            if ((result == null) || (result.IsSuccess == false))
            {
                RemoveEvent();

                string mes = (result != null) ? result.Message : "The conditions for execution are not met.";
                CalibrationResult cResult = new CalibrationResult { Status = CalibrationResult.EResultPattern.Error, Exception = new Exception("Failed to start measurement. " +mes) };
                ExecEndProcessing(cResult, true);
                Status = EImageCalibrationStatus.Error;
            }
        }

        /// <summary>
        /// Set by the batch caller. In Batch mode ExecEndProcessing sets it after calling
        /// BatchFinished.
        /// </summary>
        public AutoResetEvent WaitHandleForBatch { get; set; }
        /// <summary>
        /// Called with the final result before WaitHandleForBatch is set, and only when that handle
        /// is not null.
        /// </summary>
        public Action<CalibrationResult> BatchFinished { get; set; }

        private EImageCalibrationMode Mode { get; set; }
        public EImageCalibrationStatus Status { get; set; }

        /// <summary>
        /// バッチ実行の入口
        /// </summary>
        public void BatchExecute()
        {
            // Unlike Normal mode, Batch mode keeps WaitHandleForBatch and skips reloading the user
            // protocol at the end.
            Execute(EImageCalibrationMode.Batch);
        }

        private void TestCheckAndThinningRate()
        {
            //テスト
            int beadsDiameter = 16;
            int minThresh_pixel = 512;
            double minThresh_area = 4;
            double[] thinningRates = new double[] { 1, 2, 4, 8 };

            // Tuple fields in order: camera binning, lens magnification, expected binning,
            // expected thinning rate, expected result. fTest passes on only the first two.
            Func<int, double, int, double, bool, Tuple<int, double, int, double, bool>> gen =
                (binning, magnification, expectedBinning, expectedRate, expected) => { return new Tuple<int, double, int, double, bool>(binning, magnification, expectedBinning, expectedRate, expected); };
            var test = new List<Tuple<int, double, int, double, bool>>
            {
                gen(1, 1, 1, 1, false),
                gen(1, 2, 1, 1, false),
                gen(1, 4, 1, 1, true),
                gen(2, 4, 1, 1, false),
                gen(1, 10, 1, 1, true),
                gen(2, 10, 1, 1, false),
                gen(1, 20, 1, 1, true),
                gen(2, 20, 1, 1, false),
                gen(1, 40, 1, 1, true),
                gen(2, 40, 1, 1, false),
                gen(1, 60, 1, 1, true),
                gen(2, 60, 1, 1, false),
                gen(1, 100, 1, 1, true),
                gen(2, 100, 1, 1, false),
                gen(1, 200, 1, 1, true),
                gen(2, 200, 1, 1, false),
            };

            // Runs CheckAndGetThinningRate with a 16 um bead, a 512 pixel minimum size, a minimum
            // area ratio of 4 and thinning rates 1, 2, 4 and 8.
            Action<Tuple<int, double, int, double, bool>, int, int, double, double, int[]> fTest =
            (para, camEH_pixel, camEV_pixel, camCellH, camCellV, avBins) => {
                int dumi_correctDevBin = 1;
                double dumi_correctThinningRate = 1;
                string dumi_message = string.Empty;
                this.CheckAndGetThinningRate(para.Item1, camEH_pixel, camEV_pixel, camCellH, camCellV, avBins,
                    para.Item2, beadsDiameter, minThresh_pixel, minThresh_area, thinningRates,
                    ref dumi_correctDevBin, ref dumi_correctThinningRate, ref dumi_message);
            };

            foreach (var para in test)
            {
                // A 512 x 512 sensor with 16 um cells and binnings 1, 2 and 4.
                fTest(para, 512, 512, 16, 16, new int[] { 1, 2, 4 });
            }

            var test2 = new List<Tuple<int, double, int, double, bool>>
            {
                gen(1, 1, 1, 1, true),
                gen(2, 1, 1, 1, false),

                gen(1, 2, 2, 2, true),
                gen(2, 2, 2, 1, true),
                gen(4, 2, 2, 1, false),
                gen(8, 2, 2, 1, false),

                gen(1, 4, 4, 4, true),
                gen(2, 4, 4, 2, true),
                gen(4, 4, 4, 1, true),
                gen(8, 4, 4, 1, false),

                gen(1, 10, 4, 4, true),
                gen(2, 10, 4, 2, true),
                gen(4, 10, 4, 1, true),
                gen(8, 10, 4, 1, false),

                gen(1, 200, 4, 4, true),
                gen(2, 200, 4, 2, true),
                gen(4, 200, 4, 1, true),
                gen(8, 200, 4, 1, false),
            };

            foreach (var para in test2)
            {
                // Both orientations of a 2560 x 2160 sensor are run, so the smaller-side selection
                // gives 2160 each time.
                fTest(para, 2560, 2160, 6.5, 6.5, new int[] { 1, 2, 4, 8 });
                fTest(para, 2160, 2560, 6.5, 6.5, new int[] { 1, 2, 4, 8 });
            }
        }

        /// <summary>
        /// カメラのビニングが妥当かを確認し、ビーズ面積の条件を満たす間引き率を求める。
        /// </summary>
        private bool CheckAndGetThinningRate(
            int camDevBinning,
            int camDevE_H_pixels,
            int camDevE_V_pixels,
            double camCellSize_H_um,
            double camCellSize_V_um,
            int[] AvailableBinnings,
            double lensMagnification,
            double sampleDiameter,
            int minThresh_pixel,
            double minThresh_area,
            double[] thinningRateSet,
            ref int correctDevBin,
            ref double correctThinningRate,
            ref string message)
        {

            //最小撮像像面は、小さい方に合わせる。
            var devPixel = camDevE_H_pixels;

            // Uses the shorter sensor side. With 2560 x 2160 or 2160 x 2560, devPixel is 2160.
            if (camDevE_V_pixels < devPixel)
            {
                devPixel = camDevE_V_pixels;
            }

            // Area of the bead image on the sensor in um squared: pi x (diameter x magnification /
            // 2)^2. For 16 um at 4x the radius is 32 um, giving about 3217.
            var sampleArea = Math.Pow(sampleDiameter*lensMagnification / 2, 2) * Math.PI;

            // Area of one pixel after scaling by binning (times thinning rate). With 6.5 um cells,
            // scale 2 gives 13 x 13 = 169.
            System.Func<double, double> getCellArea=(scale)=> 
            {
                return camCellSize_H_um * scale * camCellSize_V_um *scale;
            };

            //設定可能なBINの中に、設定できるのがあるかを調べる。
            System.Func<double, bool> isValidScale = (scale) =>
            {
                // A scale is valid when the shorter side still has at least minThresh_pixel pixels
                // and the bead covers at least minThresh_area pixels. Both terms shrink as scale
                // grows, so every scale below a valid one is valid too. Example, 2160 pixels at 1x
                // with a 16 um bead: scale 1 gives 2160 and 201/42.25 = 4.76 (valid), scale 2
                // gives 201/169 = 1.19 (invalid).
                return devPixel / scale >= minThresh_pixel && (sampleArea / getCellArea(scale)) >= minThresh_area;
            };

            var devBinSet = AvailableBinnings.Where(bin => isValidScale(bin));

            if (devBinSet.Count() < 1)
            {
                //binningなし
                message = "MinScaleImageSize is " + minThresh_pixel + " pixel, MinScaleBeadsArea is " + minThresh_area + " pixel." + Environment.NewLine +
                    "This program can not get a correct value of camera binning." + Environment.NewLine + "If you set the camera binning, please reset 1 to it.";
                return false;
            }

            //有効なbinning中で最大のもの。
            correctDevBin = devBinSet.Max();

            // The chosen binning is the largest valid one. A camera binning above it is rejected:
            // at 1x the maximum is 1, so binning 2 returns false.
            if (camDevBinning > correctDevBin)
            {
                message = "Please set the binning value to lower than " + correctDevBin + " or equal.";
                return false;
            }

            // Score for a thinning rate: the absolute value of sampleArea divided by (scaled pixel
            // area minus minThresh_area).
            System.Func<double, double> getDiff = (rate) => Math.Abs(sampleArea / (getCellArea(camDevBinning * rate) - minThresh_area));

            // Keeps only the rates for which binning x rate is still a valid scale. Example at 4x
            // with binning 1: rates 1, 2 and 4 pass, rate 8 fails (2160 / 8 = 270 < 512).
            var filterdTRateSet = thinningRateSet.Where(tRate=> isValidScale(camDevBinning * tRate));

            // Pairs each remaining rate with the smallest score over the filtered set; that
            // minimum is recomputed for every element.
            var diffList= filterdTRateSet.Select(tRate => new { tRate = tRate,mostMinTRate= filterdTRateSet.Min(getDiff)});

            // Continuing the 4x example, the scores are about 84.1 for rate 1, 19.5 for rate 2 and
            // 4.79 for rate 4, so rate 4 is kept. With binning 2 the same steps select rate 2.
            var answer = diffList.Where(a => a.mostMinTRate == getDiff(a.tRate)).Select(a => a.tRate);

            // Single throws InvalidOperationException when no rate passes the filter or when
            // several rates tie for the minimum.
            correctThinningRate = answer.Single();

            return true;
        }

        /// <summary>
        /// Edits the protocol in place. The caller has already removed all areas, so the fields
        /// added here become the only areas.
        /// </summary>
        private void SetupMesForFlatFieldCorrection(ImagingProtocol mes)
        {
            // Turns off the same-setting-per-well option before the channels and fields are
            // replaced.
            mes.Wells.UsesSameSettingParWell = false;

            List<string> lightSources = new List<string>();
            List<Channel> validChList = new List<Channel>();

            // Keeps the first calibratable channel for each light-source name and renumbers the
            // kept channels from 1. Example: A(LED1), B(LED1), C(LED2) become A = 1 and C = 2, and
            // B is dropped.
            int channelNumber = 1;

            //光源名でチャンネルをフィルタリングして、ch番号を1から振りなおしている。
            foreach (Channel item in mes.ChannelList)
            {
                bool isCalibarationExecutable = FlatFieldCalibrationParameter.IsCalibrationExecutable(item);
                if (isCalibarationExecutable && !lightSources.Contains(item.LightSource.Name))
                {
                    item.Number = channelNumber;
                    item.ZParameter.ZStackMode = EChannelZStackMode.Center1;
                    validChList.Add(item);
                    lightSources.Add(item.LightSource.Name);

                    channelNumber++;
                }
            }

            // The list is cleared and refilled rather than replaced, so anything holding this
            // ChannelList sees the filtered channels.
            mes.ChannelList.Clear();

            foreach (Channel item in validChList)
            {
                mes.ChannelList.Add(item);
            }

            // MakeTilingFields reads the provider's selected channel and objective, after the
            // channel list has been filtered.
            List<Field> newFields = this.MakeTilingFields(this.ProtocolProvider);

            // Adds one area per generated field through the field overview command; the next loop
            // then fills those areas.
            for (int i = 0; i < newFields.Count; i++)
            {
                MainViewModel.Current.FieldOverViewModel.AddOneFieldForRecCommand.Execute(null);
            }

            // Each area's first field becomes the generated field with the same index.
            // newFields[i] throws if there are more areas than generated fields.
            for (int i = 0; i < mes.CurrentWell.Areas.Count; i++)
            {
                mes.CurrentWell.Areas[i].Fields[0] = newFields[i];
            }

            // One iteration with soft focus off; the timelapse selection type itself is already
            // Normal, as CanExecute requires.
            mes.TimelapsSetting.Iteration = 1;
            mes.FocusSetting.IsSoftFocusEnabled = false;

            //画像格納形式
            mes.ImageFileInfo = SaveImageFileInfo.GenDefault();
        }

        /// <summary>
        /// Builds the acquisition field list around the first field of OneArea. Each pass lays a
        /// grid of slide-ratio x slide-ratio offsets; the first pass uses the ratios themselves and
        /// later passes use random offsets.
        /// </summary>
        public System.Collections.Generic.List<Welbetor.LS.ICM.Models.ModelData.Schema.Field> MakeTilingFields(Welbetor.LS.ICM.Model.Models.ImagingProtocolProvider provider)
        {
            ImagingProtocol mpro = provider.Protocol;
            Welbetor.LS.ICM.ImageLib.ICaptureDevice.ICameraAccessor cam = provider.SelectedChannel.CameraSetting.Camera;
            ObjectiveLens objLens = mpro.ObjectiveList[provider.SelectedChannel.ObjectiveIndex];

            // x-y
            decimal fieldWidth_um = (cam.HorizonalCellSize_um * cam.EffectiveHorizontalPixels_pixel) / objLens.Magnification;
            // Field size on the sample in um is cell size x effective pixels / magnification. For
            // example, 6.5 um x 2048 / 10 gives 1331.2 um.
            decimal fieldHeight_um = (cam.VerticalCellSize_um * cam.EffectiveVerticalPixels_pixel) / objLens.Magnification;

            Field centerField = mpro.OneArea.Fields.First();

            List<decimal> slideRatios = GetSlideRatios(objLens);

            double imagingResolutionScale = ImagingProtocolProvider.GetCameraSizeRatio(cam);

            FlatFieldCorrectionParameter corParam = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter;

            // Number of passes is the default bead density / the set density / the camera size
            // ratio, rounded by Convert.ToInt32 (halves go to even). Default 100, set 50 and ratio
            // 1 give 2 passes.
            int tilingCount = Convert.ToInt32(
                (double)corParam.DensityOfFluorescentBeads.Default.Value / (double)corParam.DensityOfFluorescentBeads.Value / imagingResolutionScale);

            //0では、繰り返しが発生しないので。
            if (tilingCount < 1)
            {
                tilingCount = 1;
            }

            // The slide scale is stored as a percentage: 50 becomes 0.5.
            decimal slideScale = (decimal)corParam.ScaleOfSlideRatio / 100;

            List<Field> newAreaFields = null;
            // Seeded from the tick count, so random passes differ between runs.
            int seed = Environment.TickCount;
            Random rnd = new Random(seed);

            // rnd.Next(-100, 100) yields -100 to 99, so the offset ranges from -1.00 to 0.99 times
            // the largest slide ratio.
            Func<decimal> fCreateRndVal = () => (decimal)rnd.Next(-100, 100) / 100 * slideRatios.Max();
            // Pass 1 places the field at the ratio itself. Later passes draw new random values for
            // X and for Y independently, once per field.
            Func<decimal, int, decimal> fX = (xr, i) => centerField.X + fieldWidth_um * ((i == 1) ? xr : fCreateRndVal()) * slideScale;
            Func<decimal, int, decimal> fY = (yr, i) => centerField.Y + fieldHeight_um * ((i == 1) ? yr : fCreateRndVal()) * slideScale;

            for (int i = 1; i <= tilingCount; i++)
            {
                // Cartesian product of the ratios, so each pass adds Count squared fields. Ratios
                // {-1, 0, 1} give 9 fields per pass, or 18 for two passes.
                var newFields = slideRatios.SelectMany(
                    xr => slideRatios,
                    (xr, yr) => {
                        return new Field
                        {
                            X = fX(xr, i),
                            Y = fY(yr, i),
                            BottomOffset = centerField.BottomOffset
                        };
                    });
                // ToList runs the lazy query inside the same iteration, so fX and fY see the
                // current i and the random values are drawn once. At least one pass always runs,
                // so the returned list is never null.
                if (newAreaFields == null)
                {
                    newAreaFields = newFields.ToList();
                }
                else
                {
                    newAreaFields.AddRange(newFields.ToList());
                }
            }

            return newAreaFields;
        }

        /// <summary>
        /// Throws RiseErrorException (system alarm) when no slide-ratio setting matches the lens;
        /// the inner ArgumentOutOfRangeException carries this method's name and the lens
        /// magnification.
        /// </summary>
        private static List<decimal> GetSlideRatios(Welbetor.LS.ICM.Models.ModelData.Schema.ObjectiveLens lens)
        {
            var settingList = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter.FieldSlideRatioSettingList;
            var setting = FieldSlideRatioSetting.GetSlideRatios(lens, settingList);

            if (setting == null)
            {
                string method = System.Reflection.MethodBase.GetCurrentMethod().Name;
                var exNum = new ArgumentOutOfRangeException(string.Format(Resources.EXEC_CalibrationStart_MagnificationOfLens, method, lens.Magnification));
                throw new RiseErrorException(AlarmDefines.E_System, "", exNum);
            }

            return setting.SlideRatios;
        }

        /// <summary>
        /// Locked because the dialog callback and the worker thread access the flag from different
        /// threads.
        /// </summary>
        public bool CancelBtnPushed
        {
            get
            {
                lock (obj)
                {
                    return cancelBtnPushed;
                }
            }
            set
            {
                lock (obj)
                {
                    cancelBtnPushed = value;
                }
            }
        }

        /// <summary>
        /// 画像生成処理を行う
        /// </summary>
        private async void CreateFlatFieldCorrectionImageAsync(
            CVMessageDialog msgdlg, DirectoryInfo srcDir, Action<CalibrationResult> completedAct)
        {
            // result.Status is set to OK only after every enabled channel has been processed. With
            // no enabled channels, 0 equals 0 and the result is OK as well.
            CalibrationResult result = new CalibrationResult();

            // Resets the flag from any earlier run before the dialog can set it.
            CancelBtnPushed = false;

            // The worker sets this event in its finally block; the dialog's closed callback waits
            // on it.
            using (AutoResetEvent are = new AutoResetEvent(false))
            {
                // Assigned before the first await, so it is already in place when the caller goes
                // on to ShowDialog.
                msgdlg.ClosedCallbackDelegate = (CVMessageDialog sender, EDialogButton selectedBtn) =>
                {
                    // A Cancel or Close after the result is OK does not count as a cancel.
                    if (result.Status != CalibrationResult.EResultPattern.OK)
                    {
                        if (selectedBtn == EDialogButton.Cancel || selectedBtn == EDialogButton.Close)
                        {
                            CancelBtnPushed = true;
                        }
                    }

                    // Holds the closing path until the worker has finished. When the close comes
                    // from the finally block after the await, the event is already set and the
                    // wait returns at once.
                    are.WaitOne();

                };

                Action createImage = () =>
                {
                    try
                    {
                        // Reads time point 1 as single images, with no projection or sum from the
                        // database.
                        var cursor = new ImageCursor();
                        cursor.TimePointIndex = 1;
                        cursor.Mip = false;
                        cursor.Sum = false;

                        var imed = MeasurementSetting;

                        int wellIndex = 1;
                        int fieldIndex = 1;
                        // Channels enabled for well 1, field 1 decide the channel loop and the
                        // progress total.
                        var enabledChs = ProtocolProvider.GetEnabledChannelFromWellFieldIndex(wellIndex, fieldIndex);
                        int progressCounter = 0;
                        int totalCount = enabledChs.Count();

                        int chIndex = 1;

                        SettingProvider ag = AppModel.CurrentInstance.SettingProvider;
                        FlatFieldCalibrationParameter flatFieldSettingParameter = ag.FlatFieldCalibrationParameter;
                        TiffCompressOption compOption = ag.User.ImageCompressParameter.GetTiffCompressOption();


                        foreach (Channel ch in enabledChs)
                        {
                            // Cancel is checked only between channels here. Within a channel, only
                            // Analize's result write reacts to it.
                            if(CancelBtnPushed)
                            {
                                break;
                            }

                            //メッセージ更新
                            Action updateMsg = () =>
                            {
                                // Example: second channel of three with one done shows "Ch 2 / 3
                                // (33%)".
                                string msgA = "Ch " + chIndex + " / " + totalCount;
                                string msgB = "(" + (int)((double)progressCounter * 100 / totalCount) + "%)";
                                msgdlg.Action = msgA + "  " + msgB;
                            };
                            updateMsg();

                            ObjectiveLens objLens = null;

                            // A missing current objective throws ArgumentOutOfRangeException,
                            // which the general catch reports as an error.
                            if (MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens == null)
                            {
                                throw new ArgumentOutOfRangeException(Resources.EXEC_CalibrationStart_CurrentObjectiveLens);
                            }
                            objLens = MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens;


                            // With the peak-cut filter enabled for this magnification the loop
                            // runs passes 1 and 2; otherwise it runs only pass 2.
                            int BeginLens = 1;

                            if (!flatFieldSettingParameter.FlatFieldCorrectionParameter.AbnormalValueFilterParameter.IsCurrentLensPeakCutFilterEnabled(objLens.Magnification))
                            {
                                BeginLens = 2;
                            }

                            // Only pass 2 writes into srcDir and applies the mask. Pass 1 works in
                            // srcDir/tmp and produces the files the mask step reads.
                            Func<int, bool> isValidLens = (lens) => (lens == 2);

                            // Declared outside the pass loop so pass 2 can use the dark frame
                            // written in pass 1. Pass 2 applies the mask only when pass 1 ran, so
                            // darkFileInfo is set by then.
                            YCVImage darkFrame = null;
                            FileInfo darkFileInfo = null;

                            for (int count = BeginLens; count <= 2; count++)
                            {
                                DirectoryInfo workDir = srcDir;
                                DirectoryInfo tmpWorkDir = new DirectoryInfo(Path.Combine(srcDir.FullName, "tmp"));

                                if (!isValidLens(count))
                                {
                                    workDir = tmpWorkDir;
                                }

                                // The corrector's work directory decides where
                                // CreateMipImageFileInfo and CreateLightImageFileInfo point, so it
                                // must be set before those calls.
                                FlatFieldCorrector.WorkDirectory = workDir;

                                cursor.ChannelNumber = ch.Number;
                                cursor.ChannelIndex = chIndex;

                                ImageStackProjection ips = new ImageStackProjection();
                                // Visits fields 1 to Areas.Count of the first enabled well. Each
                                // field gets one area from SetupMesForFlatFieldCorrection.
                                for (int i = fieldIndex; (i - 1) < imed.EnabledWells.First().Areas.Count; i++)
                                {
                                    cursor.FieldIndex = i;
                                    // Takes the first image record for the cursor; its description
                                    // is attached to the loaded slices.
                                    var timePoint = experiment.CurrentMeasurement.RecordingItems.ImageDatabase.GetImage(cursor).First();
                                    // Clears stitch settings from the description before the
                                    // images are combined.
                                    StitchHelper.CancelStitchParameter(timePoint.Description);
                                    ImageStackProjection zips = new ImageStackProjection();
                                    // Loads every z-slice file of the field, numbering Z from 1,
                                    // and takes their maximum projection.
                                    List<string> fileNames = experiment.CurrentMeasurement.RecordingItems.ImageDatabase.ImageIndex.GetImageFileNames(cursor);
                                    int zStackIndex = 1;
                                    foreach (var fileName in fileNames)
                                    {
                                        var img = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(Path.Combine(experiment.CurrentMeasurement.RecordingItemsFolderName, fileName)));
                                        img.Description = timePoint.Description;
                                        img.Description.Z = zStackIndex;
                                        zips.Add(img);
                                        zStackIndex++;
                                    }
                                    YCVImage zipsMip = zips.MipImage;
                                    zipsMip.Description = timePoint.Description;
                                    // Each field's projection gets Z = its field position, so the
                                    // field stack can be projected like a z-stack.
                                    zipsMip.Description.Z = i - fieldIndex + 1;
                                    ips.Add(zipsMip);
                                }
                                // Maximum projection over all fields: one bead image per channel.
                                YCVImage ycvImage = ips.MipImage;

                                double thinningRate = 1;
                                var param = flatFieldSettingParameter.FlatFieldCorrectionParameter;
                                decimal beadsDiameter = param.SampleDiameter;

                                int correctDevBin = 0;
                                string message = string.Empty;


                                // Checks the channel's binning against the sensor and bead size
                                // and gets the thinning rate; a false result becomes an
                                // ArgumentException with the guidance text.
                                if (!CheckAndGetThinningRate(ch.CameraSetting.Binning, ch.CameraSetting.Camera.DeviceEffectiveHorizontalPixels_pixel,
                                    ch.CameraSetting.Camera.DeviceEffectiveVerticalPixels_pixel, Convert.ToDouble(ch.CameraSetting.Camera.HorizonalCellSize_um),
                                    Convert.ToDouble(ch.CameraSetting.Camera.VerticalCellSize_um), ch.CameraSetting.Camera.IProperty.AvailableBinnings,
                                    Convert.ToDouble(objLens.Magnification),
                                    Convert.ToDouble(beadsDiameter), param.MinScaleImageSize_pixel, Convert.ToDouble(param.MinScaleBeadsArea_pixel),
                                    param.ThinningRateSet.Select(val => Convert.ToDouble(val)).ToArray(), ref correctDevBin, ref thinningRate, ref message))
                                {
                                    throw new ArgumentException(message);
                                }

                                // The image is passed to Transform with factor 1 / rate (0.25 for
                                // rate 4). The dark frame later gets the same factor.
                                ycvImage = ImageUtility.Transform(ycvImage, 1 / thinningRate);

                                var resultFilInfo = FlatFieldCorrector.CreateMipImageFileInfo(ch, objLens);
                                ycvImage.Description.FileNameRelativePath = resultFilInfo.Name;
                                ycvImage.Description.FileNameFullPath = resultFilInfo.FullName;
                                ycvImage.Description.Channel = ch;

                                // The projection is saved where CreateMipImageFileInfo points in
                                // the current work directory.
                                ImageDatabase.SaveTiffImage(ycvImage, compOption);


                                var aParam = param.AbnormalValueFilterParameter;
                                // Pass 2 only: masks the projection using files from the single
                                // tmp subfolder whose name starts with the light-image file name.
                                // Single throws if there are none or several.
                                if (isValidLens(count) && aParam.IsCurrentLensPeakCutFilterEnabled(objLens.Magnification))
                                {
                                    // Threshold is the mean of the pass-1 dark frame, or 0 without
                                    // one; it is passed both as the low and the final argument.
                                    ushort thresholdLevel = Convert.ToUInt16(darkFrame != null ? darkFrame.Mean : 0);

                                    var workDirP = Directory.GetDirectories(
                                        tmpWorkDir.FullName, Path.GetFileNameWithoutExtension(
                                        FlatFieldCorrector.CreateLightImageFileInfo(ch, objLens).Name) + "*").Single();

                                    ImageDatabase.SaveTiffImage(
                                    FlatFieldCorrection.MaskByHighCutOffThreshold(
                                    resultFilInfo.FullName,
                                    Path.Combine(workDirP,aParam.MaskFileName),
                                    Path.Combine(workDirP, aParam.CorrectionFileName),
                                    Path.Combine(workDirP, darkFileInfo.Name),
                                    thresholdLevel,
                                    aParam.IgnoreThreshold,
                                    Convert.ToDouble(aParam.SigmaLevel),
                                    thresholdLevel),
                                    compOption);
                                }
                                //シェーディング補正用のMip画像
                                ShadingCalcParameter_Spline kp = new ShadingCalcParameter_Spline(Path.Combine(FlatFieldCorrector.DefaultWorkDirectory.FullName, typeof(ShadingCalcParameter_Spline).Name + ".xml"))
                                {
                                    // Values read from the shared XML parameter file are
                                    // overridden for this channel and pass.
                                    LightFilePath = resultFilInfo.FullName,
                                    OutputFolder = workDir.FullName,
                                    FilePrefix = Path.GetFileNameWithoutExtension(FlatFieldCorrector.CreateLightImageFileInfo(ch, objLens).FullName),
                                    Magnification = objLens.Magnification,
                                    CameraPixel_um = ch.CameraSetting.Camera.HorizonalCellSize_um * ch.CameraSetting.Binning * Convert.ToDecimal(thinningRate),
                                    BeadsDiameter_um = beadsDiameter
                                };

                                //ダーク画像を追加
                                FlatFieldCorrector.WorkDirectory = FlatFieldCorrector.DefaultWorkDirectory;
                                // The dark frame is looked up with the work directory set to the
                                // default, then written into this pass's directory.
                                var readDarkFrame = FlatFieldCorrector.UpdateDarkImage(ch, true, false);


                                //LightImageと同じ変換をする。
                                darkFrame = ImageUtility.Transform(readDarkFrame, 1 / thinningRate);
                                // Keeps the dark frame's original file name inside the pass
                                // directory.
                                darkFileInfo = new FileInfo(Path.Combine(workDir.FullName, Path.GetFileName(readDarkFrame.Description.FileNameFullPath)));

                                darkFrame.Description.FileNameRelativePath = darkFileInfo.Name;
                                darkFrame.Description.FileNameFullPath = darkFileInfo.FullName;
                                darkFrame.Description.Channel = ch;

                                ImageDatabase.SaveTiffImage(darkFrame, compOption);

                                kp.DarkFilePath = darkFileInfo.FullName;

                                // Switched back so Analize and CreateLightImageFileInfo use this
                                // pass's directory.
                                FlatFieldCorrector.WorkDirectory = workDir;

                                // Throws when contrast is too low or the analyzer reports an
                                // error; the exception ends the whole channel loop.
                                ShadingOutput_Spline output = Analize(ch, resultFilInfo, kp);

                                // Reads the correction image written by the analyzer under the
                                // light-image name.
                                FileInfo outFile = FlatFieldCorrector.CreateLightImageFileInfo(ch, objLens);
                                var loadResultFile = YCVImageLoader.LoadFromStandardTiffFile(outFile);
                                loadResultFile.Description = ycvImage.Description;
                                // Copies the projection's description; intensity range and time
                                // stamp are reset for the new image.
                                loadResultFile.Description.MaxIntensity = 0;
                                loadResultFile.Description.MinIntensity = 0;
                                loadResultFile.Description.TimeStamp = DateTime.Now;

                                loadResultFile.Description.ShadingAnalizerOutput = new ShadingRepoter().GetShadingEvaluationStatisticsReport_Spline(output);
                                loadResultFile.Description.FileNameRelativePath = outFile.Name;
                                loadResultFile.Description.FileNameFullPath = outFile.FullName;
                                loadResultFile.Description.Channel = ch;

                                // Transformed by binning x thinning rate, the inverse of the
                                // earlier factor for binning 1 (e.g. 1 x 4 = 4). The result is
                                // marked as binning 1.
                                YCVImage corImgBin = ImageUtility.Transform(loadResultFile, ch.CameraSetting.Binning * thinningRate);

                                corImgBin.Description.BinningNumber = 1;

                                ImageDatabase.SaveTiffImage(corImgBin, compOption);

                                // Overwrites any earlier file of the same name in the default work
                                // directory.
                                outFile.CopyTo(Path.Combine(FlatFieldCorrector.DefaultWorkDirectory.FullName, outFile.Name), true);
                            }

                            // Counted only after both passes finish, so a cancel between channels
                            // leaves it below totalCount and the result is not OK.
                            progressCounter++;
                            //メッセージ更新
                            updateMsg();
                            chIndex++;
                        }

                        if (progressCounter == totalCount)
                        {
                            result.Status = CalibrationResult.EResultPattern.OK;
                        }
                    }
                    finally
                    {
                        // Dispatcher.FromThread returns null when this pool thread has no
                        // dispatcher; one that exists is shut down before the thread goes back to
                        // the pool.
                        var currentThreadDispatcher= System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);
                        if( (currentThreadDispatcher!=null) && (!currentThreadDispatcher.HasShutdownStarted) )
                        {
                            currentThreadDispatcher.InvokeShutdown();
                        }
                        // Set in finally so the closing callback's wait ends even when the worker
                        // throws.
                        are.Set();
                    }
                };

                try
                {
                    // Worker exceptions surface here. A cancel turns any exception into a Cancel
                    // result.
                    await Task.Run(createImage);
                }
                catch (RiseErrorException exNum)
                {
                    if (CancelBtnPushed)
                    {
                        result.Status = CalibrationResult.EResultPattern.Cancel;
                    }
                    else
                    {
                        result.Exception = exNum;
                        result.Status = CalibrationResult.EResultPattern.Error;

                        // In Normal mode an alarm is raised with the exception's arguments; Batch
                        // mode only logs it.
                        if (Mode == EImageCalibrationMode.Normal)
                        {
                            FrameWorkService.Provider.Current.RaiseAlarm(
                                            exNum.AlarmLevel, exNum.AlarmCode, true, null, null, exNum.MsgArgs, exNum.ActArgs, exNum.CauseCommand);
                        }
                        else
                        {
                            FrameWorkService.Provider.Current.WriteLog(new HandledException() { Information = this.GetType().Name, InnerException = exNum });
                        }

                    }
                }
                catch (Exception exception)
                {
                    if (CancelBtnPushed)
                    {
                        result.Status = CalibrationResult.EResultPattern.Cancel;
                    }
                    else
                    {
                        FrameWorkService.Provider.Current.WriteLog(new HandledException() { Information = this.GetType().Name, InnerException = exception });
                        result.Exception = exception;
                        result.Status = CalibrationResult.EResultPattern.Error;
                        // Normal mode shows the message; Batch mode only logs it and passes it on
                        // in the result.
                        if (Mode == EImageCalibrationMode.Normal)
                        {
                            System.Windows.MessageBox.Show(Application.Current.MainWindow, exception.Message, title,
                                MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }

                }
                finally
                {
                    // Closing triggers the closed callback, whose wait returns at once because the
                    // worker's event is already set.
                    msgdlg.Close();
                    // Hands the result to the caller's end processing, which restores the state
                    // Execute changed.
                    completedAct(result);
                }
            }
        }

        private ShadingOutput_Spline Analize(Channel ch, FileInfo mipFileInfo, ShadingCalcParameter_Spline param)
        {
            ShadingAnalyzer_Spline shadingAnalizer = new ShadingAnalyzer_Spline();

            //画素は十分なコントラストの高さか？
            ushort max = YCVImageLoader.LoadFromStandardTiffFile(mipFileInfo).data.Max();

            // The brightest pixel of the saved projection must reach the camera's per-model ADU
            // limit, or a not-enough-contrast error is thrown.
            int threshLimitBit = ch.CameraSetting.Camera.IProperty.ThreshLimitForFlatFieldCalibration_ADU;

            if (max < threshLimitBit) { RiseException_NotEnoughContrast("#Max: " + max + ", #Define: " + threshLimitBit); }

            var adosParam = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter;

            // The spline analyzer works from the files and folders named in param.
            var output = shadingAnalizer.Execute(param, false);

            if (output != null)
            {
                // An error text that is neither null nor empty skips the success branch and goes
                // to the error handling below.
                if (output.Error == null || output.Error == "")
                {
                    var valueAnalize = MaxMinAveStdv.GetMaxMinAveStdv(output.ModelImage.Pixels);
                    // The model image must not fall too far from its peak: with max 1000 and a
                    // ratio of 0.5, a minimum below 500 fails.
                    if (valueAnalize.Min < valueAnalize.Max * Convert.ToDouble(adosParam.ThresholdMinMaxRatio))
                    {
                        RiseException_NotEnoughContrast("Minimum Intensity: " + valueAnalize.Min);
                    }

                    //エラーでないならば、解析結果を書き込む
                    Action action = () => { shadingAnalizer.WriteShadingResult(output); };
                    if (!CancelBtnPushed)
                    {
                        // The result is written on the UI thread, and is skipped once cancel is
                        // set. An error in the write still reaches this worker.
                        var op = Application.Current.Dispatcher.InvokeAsync(action);
                        // Polls every 100 ms so a cancel can abort a write that has not started
                        // yet instead of waiting for the UI thread to run it.
                        while (op.Wait(TimeSpan.FromMilliseconds(100)) != System.Windows.Threading.DispatcherOperationStatus.Completed
                            && op.Status != System.Windows.Threading.DispatcherOperationStatus.Aborted)
                        {
                            if (CancelBtnPushed && op.Abort())
                            {
                                break;
                            }
                        }
                        if (op.Status == System.Windows.Threading.DispatcherOperationStatus.Completed)
                        {
                            // Rethrows on this worker any exception raised by the write on the UI
                            // thread.
                            op.Task.GetAwaiter().GetResult();
                        }
                    }

                    return output;
                }
            }

            // A mask-size-limit error is reported as not enough contrast; any other analyzer error
            // becomes a system alarm with the analyzer text as its message argument.
            if (output.Error.Contains(ShadingAnalyzer_Spline.overMaskSizeLimit))
            {
                RiseException_NotEnoughContrast(output.Error);
            }

            var ex = new RiseErrorException(AlarmDefines.E_System, "", null);
            ex.MsgArgs = new string[] { output.Error };
            throw ex;
        }

        /// <summary>
        /// Always throws, so callers never continue past it. The message is the optional detail
        /// line followed by the two resource lines.
        /// </summary>
        private static void RiseException_NotEnoughContrast(string arg)
        {
            StringBuilder sb = new StringBuilder();
            if (arg != string.Empty)
            {
                sb.AppendLine(arg);
            }
            sb.AppendLine(Resources.CalibrationStart_NotEnoughContrastMSG1);
            sb.Append(Resources.CalibrationStart_NotEnoughContrastMSG2);

            var ex = new RiseErrorException(AlarmDefines.E_System, "", null);
            ex.MsgArgs = new string[] { sb.ToString() };
            throw ex;
        }

        /// <summary>
        /// A new Action over the same method compares equal, so RemoveEvent's -= detaches the
        /// handler added here.
        /// </summary>
        private void AddEvent()
        {
            this.recCommand.ExitRecording += new Action(StartRecording_ExitRecording);
        }

        private void RemoveEvent()
        {
            this.recCommand.ExitRecording -= new Action(StartRecording_ExitRecording);
        }

        /// <summary>
        /// 計測終了時の処理
        /// </summary>
        private void StartRecording_ExitRecording()
        {
            // Unsubscribes first, so each Execute handles only one recording exit.
            RemoveEvent();

            // Images are read from the Calibration subfolder of the recording folder.
            DirectoryInfo srcDir = new DirectoryInfo(
               Path.Combine(experiment.CurrentMeasurement.RecordingItemsFolderName, "Calibration"));

            // The dialog has only a Cancel button; its closed callback is wired up inside
            // CreateFlatFieldCorrectionImageAsync.
            CVMessageDialog msgdlg = new CVMessageDialog();
            msgdlg.Title = "Flat Field Correction Image Creating";
            msgdlg.Message = "Please wait without any operation during processing.";
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = false;

            Action<CalibrationResult> doEndProcess = (result) =>
            {
                //撮影条件を保存
                string path = Path.Combine(AppModel.CurrentInstance.Experiment.ExperimentFolderPath, AppModel.CurrentInstance.Experiment.CurrentMeasurement.RecordingItems.FolderName);
                // The context is saved before ExecEndProcessing runs, so the path still uses the
                // calibration cache folder.
                MainViewModel.Current.MeasurementContextViewModel.Source.Save(path);

                ExecEndProcessing(result, false);
            };

            // HasCompleted false means the recording was canceled and ends with a Cancel result;
            // null or true go on to image creation.
            var isCanceled = MainViewModel.Current.MeasurementContextViewModel.Source.HasCompleted;
            if (isCanceled.HasValue && isCanceled.Value == false)//キャンセル
            {
                doEndProcess(new CalibrationResult { Status = CalibrationResult.EResultPattern.Cancel });
                return;
            }

            // Runs synchronously up to its first await, which sets the dialog callback, then
            // returns here.
            CreateFlatFieldCorrectionImageAsync(msgdlg, srcDir, doEndProcess);

            // Blocks in a modal loop until the worker's finally closes the dialog.
            msgdlg.ShowDialog();
        }

        /// <summary>
        /// 測定プロトコルのロード
        /// </summary>
        /// <param name="path"></param>
        internal static void LoadMeasurementProtocol(string path)
        {
            //メッセージウィンドゥを抑止する
            bool bak = MainViewModel.Current.SuppressMessageWindow;
            // The previous flag value is restored after loading.
            MainViewModel.Current.SuppressMessageWindow = true;
            MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(path);
            MainViewModel.Current.SuppressMessageWindow = bak;
        }

        private void ExecEndProcessing(CalibrationResult result, bool showErrorMessage = false)
        {
            // Marks the context as calibrated only on an OK result.
            MainViewModel.Current.MeasurementContextViewModel.Source.IsFlatFieldCalibration =(result.Status == CalibrationResult.EResultPattern.OK);

            FlatFieldCorrector.WorkDirectory = FlatFieldCorrector.DefaultWorkDirectory;
            // Undoes the Calibration stitch mode set in Execute and clears the corrector cache.
            AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.Normal;
            FlatFieldCorrector.ResetCache();

            // Both values are restored even when Execute failed to start recording, because they
            // are captured before the start attempt.
            experiment.ExperimentFolderPath = tmpExprimentFolderPath;
            experiment.UserFolderName = this.TempUserText;

            // Only Normal mode reloads the user's saved protocol.
            if (Mode == EImageCalibrationMode.Normal)
            {
                LoadMeasurementProtocol(userMesFilePath);
            }

            if (this.Mode == EImageCalibrationMode.Batch)
            {
                // Without a wait handle, BatchFinished is not called either.
                if (this.WaitHandleForBatch != null)
                {
                    if (this.BatchFinished != null)
                    {
                        BatchFinished(result);
                    }
                    this.WaitHandleForBatch.Set();
                }
            }
            else
            {
                string mes = Resources.CalibrationStart_CompletedAction;
                MessageBoxImage img = MessageBoxImage.Asterisk;
                // After recording the caller passes false, so any non-OK result shows the canceled
                // text. Errors from image creation have already been shown by their catch block.
                if (result.Status != CalibrationResult.EResultPattern.OK)
                {
                    if (showErrorMessage && (result.Exception != null))
                    {
                        mes = result.Exception?.Message;
                        img = MessageBoxImage.Hand;
                    }
                    else
                    {
                        mes = Resources.CalibrationStart_completedAction_canceled;
                    }
                }

                MessageBox.Show(Application.Current.MainWindow, mes, title, MessageBoxButton.OK, img);
            }

            // On a failed start, Execute sets Error after this call returns.
            Status = EImageCalibrationStatus.Idle;
        }

        /// <summary>
        /// Starts with a no-op handler so RaiseCanExecuteChanged can invoke it without a null
        /// check.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, arg) => { };
    }
    #endregion
}
