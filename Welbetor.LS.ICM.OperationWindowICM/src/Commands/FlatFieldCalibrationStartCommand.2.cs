/*
 * Runs a flat-field calibration in two stages that share state through fields. Execute checks that
 * dark frames exist and saves the user's protocol and folders. It then loads a generated protocol
 * that images a regular grid plus random tiles around the first field, and starts a recording.
 * When that recording raises ExitRecording, a background task builds a projected image per channel
 * and scales it by a thinning rate from CheckAndGetThinningRate. It runs a spline shading analysis
 * against a matching dark image and writes the result into the corrector's default work directory.
 * A completion callback restores the saved protocol and folders and signals batch callers, while a
 * lock-protected flag carries the dialog's Cancel to the worker thread.
 */
using Correction;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R103;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;
using ICMTaskDialog = Welbetor.LS.ICM.WpfControlLibrary.TaskDialog;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class FlatFieldCalibrationStartCommand : IBatchExecutabule
    {
        #region variable
        /// <summary>
        /// Injected by the owner and readable only inside the class; CanExecute dereferences it
        /// without a null check, so it must be set before the command is queried.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel { private get; set; }
        /// <summary>
        /// Source of the imaging protocol; ProtocolProvider and MeasurementSetting below re-read
        /// Target on every access rather than caching it.
        /// </summary>
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }
        public MeasurementViewModel MeasurementViewModel { private get; set; }
        /// <summary>
        /// Starts with an empty handler so RaiseCanExecuteChanged can invoke the event without a
        /// null check.
        /// </summary>
        public event EventHandler CanExecuteChanged = (s, arg) => { };
        private ImagingProtocolProvider ProtocolProvider { get { return MeasurementSettingArias.Target.Imaging; } }
        private ImagingProtocol MeasurementSetting { get { return MeasurementSettingArias.Target.Imaging.Protocol; } }
        /// <summary>
        /// Resolved on each access, so AddEvent and RemoveEvent act on whatever StartRecording
        /// command the main view model holds at that moment.
        /// </summary>
        private StartRecordingCommand recCommand { get { return MainViewModel.Current.MainCommands.StartRecording; } }
        private FlatFieldCorrection flatFieldCorrector = null;
        /// <summary>
        /// Lock object guarding cancelBtnPushed, which the dialog's close callback on the UI thread
        /// writes and the worker task reads.
        /// </summary>
        private object obj = new object();
        private const string subFolderName = "FlatFieldCalibration Cache";
        private bool cancelBtnPushed = false;
        private const string title = "Flat-field Calibration Command";

        private Experiment experiment { get { return AppModel.CurrentInstance.Experiment; } }

        /// <summary>
        /// The first read caches the corrector of the measurement current at that moment; later
        /// reads return that same instance even if the experiment's current measurement changes.
        /// </summary>
        private FlatFieldCorrection FlatFieldCorrector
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
        /// Path of the user's protocol saved by Execute, reloaded when calibration ends or fails to
        /// start.
        /// </summary>
        private string userMesFilePath { get; set; }
        /// <summary>
        /// Experiment folder saved before it is redirected to the calibration cache folder;
        /// restored afterwards.
        /// </summary>
        private string tmpExprimentFolderPath { get; set; }
        /// <summary>
        /// User folder name saved before it is replaced with the objective's product name for the
        /// calibration recording.
        /// </summary>
        private string TempUserText { get; set; }

        public static string SubFolderName { get { return subFolderName; } }
        #endregion

        /// <summary>
        /// Allowed only while the protocol is not being edited, the system is idle, ready and
        /// interlocked, a sample container and objective are selected, at least one channel
        /// qualifies for calibration, and timelapse selection is Normal.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Editing)
            {
                return false;
            }
            if (MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                && MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Ready
                && MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Closed
                && MeasurementContextViewModel.SelectedSampleContainer != null
                && MeasurementViewModel.CurrentObjectiveLens != null)
            {
                // Any single channel that FlatFieldCalibrationParameter accepts is enough;
                // SetupMesForFlatFieldCorrection later keeps only those channels.
                if (experiment.CurrentMeasurement.ImagingProtocol.Protocol.ChannelList.Where(val => FlatFieldCalibrationParameter.IsCalibrationExecutable(val)).Count() > 0)
                {
                    return MeasurementSetting.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal;
                }
            }
            return false;
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets up and starts the calibration recording; the image processing happens later in
        /// StartRecording_ExitRecording. A non-mode parameter, including null, selects Normal mode.
        /// </summary>
        public void Execute(object parameter)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog
            {
                ClassName = GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter ?? "").ToString(),
            });
            // Busy stays set until the completion callback sets Idle or a failure path sets Error.
            Status = EImageCalibrationStatus.Busy;
            if (parameter is EImageCalibrationMode)
            {
                Mode = (EImageCalibrationMode)parameter;
            }
            else
            {
                Mode = EImageCalibrationMode.Normal;
            }

            switch (Mode)
            {
                // In Normal mode any batch handle left from an earlier batch run is dropped, so
                // the completion callback will not signal it.
                case EImageCalibrationMode.Normal:
                    WaitHandleForBatch = null;
                    break;
            }


            // Stops before anything is changed, so no state needs restoring on this path.
            if (!experiment.IsMeasurementFolderReady(false))
            {
                Status = EImageCalibrationStatus.Error;
                return;
            }

            // The property getter on the left runs first and fills the cached field that the
            // right-hand side reads directly.
            FlatFieldCorrector.WorkDirectory = flatFieldCorrector.DefaultWorkDirectory;

            // Every channel that will be flat-field corrected must already have a dark image,
            // because the worker later scales it and passes it to the shading analysis.
            foreach (var channel in experiment.CurrentMeasurement.ImagingProtocol.Protocol.ChannelList)
            {
                if (FlatFieldCorrection.FlatFieldCorrctionCanExecute(channel, experiment.CurrentImagingProtocol.FlatFieldCorrectSetting))
                {
                    if (FlatFieldCorrector.UpdateDarkImage(channel, false, false) == null)
                    {
                        var message = "Dark-frame image does not exist." + Environment.NewLine +
                                      "Please execute the Dark-frame Acquisition before.";
                        MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        Status = EImageCalibrationStatus.Error;
                        return;
                    }
                }
            }

            // Saved so both the failure branch and the completion callback can put the experiment
            // folder back.
            tmpExprimentFolderPath = experiment.ExperimentFolderPath;
            string subFolderPath = Path.Combine(FolderUtil.GetCalibrationLogFolder(), subFolderName);
            if (!Directory.Exists(subFolderPath))
            {
                Directory.CreateDirectory(subFolderPath);
            }
            experiment.ExperimentFolderPath = subFolderPath;

            // The user's protocol is written into the corrector's work directory before any of the
            // changes below, so it can be reloaded unchanged at the end.
            userMesFilePath = Path.Combine(flatFieldCorrector.WorkDirectory.FullName, "UserSettingForFlatFieldCalibration.xml");
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Save(userMesFilePath);
            // Whole-image correction mode and disabled per-image correction apply only during
            // calibration; both end paths set the stitch mode back to NO.
            AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.WHOLE_IMAGE;
            experiment.CurrentImagingProtocol.FlatFieldCorrectSetting.DoCorrection = false;
            // Clearing areas, analysis and post-processing leaves a bare protocol for
            // SetupMesForFlatFieldCorrection to fill with generated fields.
            MainViewModel.Current.MapViewModel.RemoveAllAreaCommand.Execute(null);
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.AnalysisProtocol = null;
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.PostProcessList = null;

            SetupMesForFlatFieldCorrection(MeasurementSetting);
            // The generated protocol is saved to a file and loaded back through the menu command,
            // so the application runs it like any protocol loaded by a user.
            var file = Path.Combine(FlatFieldCorrector.WorkDirectory.FullName, "FlatFieldCalibration.xml");
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Save(file);
            MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(file);

            if (MainViewModel.Current.MainCommands.StartRecording.CanExecute(parameter))
            {
                var selectedObj = MeasurementSetting.ObjectiveList.FirstOrDefault();

                // The recording is filed under the first objective's product name, or an empty
                // name when the objective list is empty.
                TempUserText = experiment.UserFolderName;
                experiment.UserFolderName = selectedObj?.ProductInformation.Name ?? "";
                // Removing before adding keeps at most one subscription even if an earlier run
                // never reached its exit handler.
                RemoveEvent();
                AddEvent();
                MainViewModel.Current.MainCommands.StartRecording.Execute("Acquire 16 Fields");
            }
            else
            {
                // Recording could not start, so the state changed above is restored here instead
                // of in the exit handler.
                FlatFieldCorrector.WorkDirectory = FlatFieldCorrector.DefaultWorkDirectory;
                AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.NO;
                experiment.ExperimentFolderPath = tmpExprimentFolderPath;
                MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(userMesFilePath);
                Status = EImageCalibrationStatus.Error;
                // A batch caller is told of the error through BatchFinished before its wait handle
                // is released.
                if (Mode == EImageCalibrationMode.Batch && WaitHandleForBatch != null)
                {
                    BatchFinished?.Invoke(new CalibrationResult() { Status = CalibrationResult.EResultPattern.Error });
                    WaitHandleForBatch.Set();
                }
            }
        }

        /// <summary>
        /// Set by a batch caller, which waits on it; it is signalled after BatchFinished when the
        /// run ends.
        /// </summary>
        public AutoResetEvent WaitHandleForBatch { get; set; } = null;

        public Action<CalibrationResult> BatchFinished { get; set; } = null;

        /// <summary>
        /// Chosen from the Execute parameter and read later by the completion code to decide
        /// between message boxes and batch signalling.
        /// </summary>
        private EImageCalibrationMode Mode { get; set; } = EImageCalibrationMode.Normal;

        public EImageCalibrationStatus Status { get; set; } = EImageCalibrationStatus.Idle;

        /// <summary>
        /// Entry point for batch runs; Batch mode keeps WaitHandleForBatch so the end of the run
        /// can signal it.
        /// </summary>
        public void BatchExecute()
        {
            Execute(EImageCalibrationMode.Batch);
        }

        /// <summary>
        /// Runs CheckAndGetThinningRate over fixed tables of binning and magnification pairs for
        /// two camera geometries; results are written to locals and discarded.
        /// </summary>
        private void TestCheckAndThinningRate()
        {
            int beadsDiameter = 16;

            int minThresh_pixel = 512;
            double minThresh_area = 4;
            double[] thinningRates = { 1, 2, 4, 8 };

            // Builds five-item tuples; the test lambda passes the first item as the binning and
            // the second as the lens magnification.
            Func<int, double, int, double, bool, Tuple<int, double, int, double, bool>> createParam = (a, b, c, d, e) => new Tuple<int, double, int, double, bool>(a, b, c, d, e);

            var paraList_9 = new List<Tuple<int, double, int, double, bool>>
            {
                createParam(1,    1,    1,  1, false),
                createParam(1,    2,    1,  1, false),
                createParam(1,    4,    1,  1, true),
                createParam(2,    4,    1,  1, false),
                createParam(1,   10,    1,  1, true),
                createParam(2,   10,    1,  1, false),
                createParam(1,   20,    1,  1, true),
                createParam(2,   20,    1,  1, false),
                createParam(1,   40,    1,  1, true),
                createParam(2,   40,    1,  1, false),
                createParam(1,   60,    1,  1, true),
                createParam(2,   60,    1,  1, false),
                createParam(1,  100,    1,  1, true),
                createParam(2,  100,    1,  1, false),
                createParam(1,  200,    1,  1, true),
                createParam(2,  200,    1,  1, false),
            };
            Action<Tuple<int, double, int, double, bool>, int, int, double, double, int[]> testCheckAndThinningRate = (para, camEH_pixel, camEV_pixel, camCellH, camCellV, avBins) =>
            {
                var correctDevBin = 1;
                var correctThinningRate = 1.0;
                var message = string.Empty;
                CheckAndGetThinningRate(para.Item1, camEH_pixel, camEV_pixel, camCellH, camCellV, avBins, para.Item2, beadsDiameter, minThresh_pixel, minThresh_area, thinningRates, ref correctDevBin, ref correctThinningRate, ref message);
            };
            foreach (var val in paraList_9) {
                testCheckAndThinningRate(val, 512, 512, 16.0, 16.0, new int[] { 1, 2, 4 });
            }


            var paraList = new List<Tuple<int, double, int, double, bool>>
            {
                createParam(1,    1,    1,  1, true),
                createParam(2,    1,    1,  1, false),
                createParam(1,    2,    2,  2, true),
                createParam(2,    2,    2,  1, true),
                createParam(4,    2,    2,  1, false),
                createParam(8,    2,    2,  1, false),
                createParam(1,    4,    4,  4, true),
                createParam(2,    4,    4,  2, true),
                createParam(4,    4,    4,  1, true),
                createParam(8,    4,    4,  1, false),
                createParam(1,   10,    4,  4, true),
                createParam(2,   10,    4,  2, true),
                createParam(4,   10,    4,  1, true),
                createParam(8,   10,    4,  1, false),
                createParam(1,  200,    4,  4, true),
                createParam(2,  200,    4,  2, true),
                createParam(4,  200,    4,  1, true),
                createParam(8,  200,    4,  1, false),
            };
            // Each pair is run with the sensor dimensions in both orders, which
            // CheckAndGetThinningRate reduces to the smaller side either way.
            foreach(var val in paraList) {
                testCheckAndThinningRate(val, 2560, 2160, 6.5, 6.5, new int[] { 1, 2, 4, 8 });
                testCheckAndThinningRate(val, 2160, 2560, 6.5, 6.5, new int[] { 1, 2, 4, 8 });
            }
        }
                
        /// <summary>
        /// Returns false with a message when the camera binning cannot meet the limits, otherwise
        /// sets correctDevBin to the largest allowed binning and correctThinningRate to the chosen
        /// rate. A scale is valid when the image's smaller side divided by the scale is at least
        /// minThresh_pixel and the sample area divided by the scaled cell area is at least
        /// minThresh_area.
        /// </summary>
        private bool CheckAndGetThinningRate(
                int camDevBinning, int camDevE_H_pixels, int camDevE_V_pixels,
                double camCellSize_H_um, double camCellSize_V_um,
                int[] AvailableBinnings, double lensMagnification,
                double sampleDiameter, int minThresh_pixel, double minThresh_area,
                double[] thinningRateSet,
                ref int correctDevBin, ref double correctThinningRate,
                ref string message
        ) {
            // The smaller sensor side decides the pixel limit, so orientation does not matter.
            var devPixel = camDevE_H_pixels;
            if (camDevE_V_pixels < devPixel) {
                devPixel = camDevE_V_pixels;
            }

            // Area of the magnified sample on the sensor in square micrometres. For diameter 16
            // and magnification 10 this is pi*80^2, about 20106.
            double sampleArea = Math.Pow(sampleDiameter * lensMagnification / 2, 2) * Math.PI;

            Func<double, double> getCellArea = (scale) => {
                return camCellSize_H_um * scale * camCellSize_V_um * scale;
            };
            // With a 2160-pixel side, 6.5 um cells and that area, scale 4 gives 540 pixels and an
            // area ratio of about 29.7, so it is valid; scale 8 gives 270 pixels and fails the
            // 512-pixel limit.
            Func<double, bool> isValidScale = (scale) => { return devPixel / scale >= minThresh_pixel && (sampleArea / getCellArea(scale)) >= minThresh_area; };


            // If no available binning passes, the caller gets false and the message; otherwise the
            // largest passing binning becomes correctDevBin.
            var avBinFilteredList = AvailableBinnings.Where(bin => isValidScale(bin));
            if (avBinFilteredList.Count() < 1)
            {
                message =
                    "MinScaleImageSize is " + minThresh_pixel + " pixel, MinScaleBeadsArea is " + minThresh_area + " pixel." + Environment.NewLine
                    + "This program can not get a correct value of camera binning." + Environment.NewLine
                    + "If you set the camera binning, please reset 1 to it.";
                return false;
            }

            correctDevBin = avBinFilteredList.Max();

            // A current binning above the largest valid one is rejected rather than adjusted.
            if (camDevBinning > correctDevBin)
            {
                message = "Please set the binning value to lower than "+correctDevBin+" or equal.";
                return false;
            }

            // The value falls as the combined scale grows, so among valid rates the largest tends
            // to win. With binning 1 and the numbers above, rate 1 gives about 525.7 and rate 4
            // about 29.9.
            Func<double, double> getDiff = (rate) => { return Math.Abs(sampleArea / (getCellArea((camDevBinning*rate)) - minThresh_area)); };

            // Only rates whose product with the current binning is a valid scale take part.
            var filterdTRateSet = thinningRateSet.Where(tRate => {
                return isValidScale((camDevBinning * tRate));
            });
            
            // Keeps every rate whose value equals the minimum; the sequences are lazy, so the
            // minimum is recomputed per element.
            var tmpAry = filterdTRateSet.Select(tRate => new { tRate, mostMinTRate = filterdTRateSet.Min(getDiff) });
            var filteredTRateEnum = tmpAry.Where(a => a.mostMinTRate == getDiff(a.tRate)).Select(a => a.tRate);

            // Single throws if no rate passed the filter or several share the minimum, so the
            // thinning rate set must give one clear winner.
            correctThinningRate = filteredTRateEnum.Single();

            return true;
        }

        /// <summary>
        /// Rewrites the given protocol in place into the calibration protocol: one channel per
        /// light source, generated tiling fields, a single iteration and default file settings.
        /// </summary>
        private void SetupMesForFlatFieldCorrection(ImagingProtocol mes)
        {
            // Per-well settings are turned off so the fields set below apply without a shared well
            // setting.
            mes.Wells.UsesSameSettingParWell = false;

            var lightsourceList = new List<string>();
            var channelList = new List<Channel>();
            var channelIndex = 1;
            foreach (var channel in mes.ChannelList)
            {
                // The first qualifying channel of each light source name is kept; later ones with
                // the same source are dropped. Kept channels are renumbered from 1 and set to the
                // APPOINT Z-stack mode.
                if (FlatFieldCalibrationParameter.IsCalibrationExecutable(channel) && !lightsourceList.Contains(channel.LightSource.Name))
                {
                    channel.Number = channelIndex;
                    channel.ZParameter.ZStackMode = EChannelZStackMode.APPOINT;
                    channelList.Add(channel);
                    lightsourceList.Add(channel.LightSource.Name);
                    channelIndex++;
                }
            }

            // The list is cleared and refilled so the protocol keeps its own list instance.
            mes.ChannelList.Clear();
            foreach (var ch in channelList)
            {
                mes.ChannelList.Add(ch);
            }

            // Fields are generated before any are added, so the command below runs once per
            // generated field.
            var fieldList = MakeTilingFields(ProtocolProvider);

            for (int i = 0; i < fieldList.Count; i++)
            {
                MainViewModel.Current.FieldOverViewModel.AddOneFieldForRecCommand.Execute(null);
            }

            // Fields are assigned by area position, so the current well must not have more areas
            // than generated fields; Execute removes all areas beforehand.
            for (int i = 0; i < mes.CurrentWell.Areas.Count; i++)
            {
                mes.CurrentWell.Areas[i].Fields[0] = fieldList[i];
            }

            // One iteration with soft focus off gives one image set per field for the projection
            // step.
            mes.TimelapsSetting.Iteration = 1;
            mes.FocusSetting.IsSoftFocusEnabled = false;
            mes.ImageFileInfo = SaveImageFileInfo.GenDefault();
        }

        /// <summary>
        /// Builds the calibration fields around the protocol's first field. Each round yields one
        /// field for every pair of slide ratios: round 1 places them on a regular grid, and later
        /// rounds give each coordinate a random offset.
        /// </summary>
        private List<Field> MakeTilingFields(ImagingProtocolProvider provider) 
        {
            ImagingProtocol imagingProtocol = provider.Protocol;

            CameraAccessor selectedCamera = provider.SelectedChannel.CameraSetting.Camera;
            ObjectiveLens selectedObj = imagingProtocol.ObjectiveList[provider.SelectedChannel.ObjectiveIndex];

            // Field size on the sample is cell size times effective pixels divided by
            // magnification. For example 6.5 um, 2048 pixels and 10x give 1331.2 um.
            decimal fieldWidth_um = ((selectedCamera.HorizonalCellSize_um) *
                selectedCamera.EffectiveHorizontalPixels_pixel) / selectedObj.Magnification;
            decimal fieldHeight_um = ((selectedCamera.VerticalCellSize_um) *
                selectedCamera.EffectiveVerticalPixels_pixel) / selectedObj.Magnification;
            Field oriField = imagingProtocol.OneArea.Fields.First();

            var slideRatios = GetSlideRatios(selectedObj);

            // The camera size ratio divides the round count below, so a larger ratio gives fewer
            // rounds.
            double scale = ImagingProtocolProvider.GetCameraSizeRatio(selectedCamera);

            var flatFieldCalcuParam = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter;
            // The round count is the default-to-current density ratio divided by the camera ratio,
            // rounded to the nearest integer with ties to even. A default of 100, a setting of 50
            // and a ratio of 1 give 2 rounds.
            var fieldCount = Convert.ToInt32((double)flatFieldCalcuParam.DensityOfFluorescentBeads.Default.Value / (double)flatFieldCalcuParam.DensityOfFluorescentBeads.Value / scale);
            // At least one round is always generated, even when the settings round down to zero.
            if (fieldCount < 1)
            {
                fieldCount = 1;
            }
            // The setting is a percentage; 50 becomes 0.5 and halves every offset.
            var slideScale = (decimal)flatFieldCalcuParam.ScaleOfSlideRatio / 100;

            List<Field> fields = null;
            // Seeded from the tick count, so the random rounds differ between runs.
            int seed = Environment.TickCount;
            var rnd = new Random(seed);
            Func<decimal> fCreateRndVal = () =>
            {
                // Next(-100, 100) returns -100 to 99, so the multiplier ranges from -1.00 to 0.99
                // times the largest slide ratio.
                return ((decimal)rnd.Next(-100, 100) / 100) * slideRatios.Max();
            };
            // Round 1 uses the given ratio; every other round ignores it and draws a fresh random
            // ratio for each coordinate.
            Func<decimal, int, decimal> fX = (xr, i) =>
            {
                decimal revXr = (i == 1) ? xr : fCreateRndVal();
                return oriField.X + fieldWidth_um * revXr * slideScale;
            };
            Func<decimal, int, decimal> fY = (yr, i) =>
            {
                decimal revYr = (i == 1) ? yr : fCreateRndVal();
                return oriField.Y + fieldHeight_um * revYr * slideScale;
            };

            // With four slide ratios each round adds 16 fields, so two rounds give 32.
            for (int i = 1; i <= fieldCount; i++)
            {
                // ToList is called within the same iteration, so the closures read the current i;
                // enumerating later would see the loop's final value.
                var fieldEnumerable = slideRatios.SelectMany(xr => slideRatios, (xr, yr) => new Field
                {
                    X = fX(xr, i),
                    Y = fY(yr, i),
                    BottomOffset = oriField.BottomOffset
                });
                if (fields == null)
                {
                    fields = fieldEnumerable.ToList();
                }
                else
                {
                    fields.AddRange(fieldEnumerable.ToList());
                }
            };

            return fields;
        }

        /// <summary>
        /// Looks up the slide ratios configured for the lens; a lens with no matching setting stops
        /// calibration with a calibration alarm that carries the magnification.
        /// </summary>
        private static List<decimal> GetSlideRatios(ObjectiveLens lens)
        {
            var fieldSlideRatioSettingList = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter
                .FlatFieldCorrectionParameter.FieldSlideRatioSettingList;
            var fieldSlideRatioSetting =
                ICM.Models.ModelData.Schema.FieldSlideRatioSetting.GetSlideRatios(lens, fieldSlideRatioSettingList);
            if (fieldSlideRatioSetting == null)
            {
                string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                var ex = new ArgumentOutOfRangeException(methodName + ": Magnification of the lens is " +
                                                         lens.Magnification + "x." +
                                                         "This is a unexpected magnification.");
                throw new RiseErrorException(AlarmDefines.CALIB_ERROR_GENETATE_COMMON, "", ex);
            }
            return fieldSlideRatioSetting.SlideRatios;
        }

        /// <summary>
        /// Written by the dialog's close callback on the UI thread and read by the worker task,
        /// hence the lock on each access.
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
        /// Builds the flat-field images in a background task while the dialog is shown, then closes
        /// the dialog and passes the result to completedAct. The method returns at the await, which
        /// lets the caller's ShowDialog open the dialog while the work runs.
        /// </summary>
        private async void CreateFlatFieldCorrectionImageAsync(CVMessageDialog msgdlg, DirectoryInfo srcDir, Action<CalibrationResult> completedAct)
        {
            CalibrationResult result = new CalibrationResult();

            // Cleared here because the flag persists across runs on the same command instance.
            CancelBtnPushed = false;
            using (var waitEvent = new AutoResetEvent(false))
            {
                // Closing the dialog before the result is OK marks a cancel, then blocks the UI
                // thread until the worker's finally sets waitEvent. A callback that runs after the
                // worker has finished passes the wait at once.
                msgdlg.ClosedCallbackDelegate = (sender, selectedBtn) =>
                {
                    if (result.Status != CalibrationResult.EResultPattern.OK)
                    {
                        if (selectedBtn == EDialogButton.CANCEL || selectedBtn == EDialogButton.CLOSE)
                        {
                            CancelBtnPushed = true;
                        }
                    }
                    waitEvent.WaitOne();
                };

                // Runs on a thread-pool thread; any exception propagates to the await below, where
                // it is classified as an error or a cancel.
                Action actExecute = () =>
                {
                    try
                    {
                        //Get image
                        var cursor = new ImageCursor();
                        // Time point 1 without projection or summing selects the stored single
                        // time point image stacks.
                        cursor.TimePointIndex = 1;
                        cursor.Mip = false;
                        cursor.Sum = false;

                        var mes = MeasurementSetting;
                        // Value 1 serves both as the well index and as the first field index in
                        // the loop below.
                        var wellIndex = 1;

                        var chList = this.ProtocolProvider.GetEnabledChannelFromWellFieldIndex(1, wellIndex);

                        var progressCounter = 0;
                        var totalCount = chList.Count();
                        var chIndex = 1;

                        AppModel model = AppModel.CurrentInstance;
                        SettingProvider setting = model.SettingProvider;
                        FlatFieldCalibrationParameter flatFieldCorrectionSetting = setting.FlatFieldCalibrationParameter;
                        var compressType = setting.User.ImageCompressParameter.GetTiffCompressOption();
                        foreach (var ch in chList)
                        {
                            // Checked only between channels, so a cancel lets the current channel
                            // finish its passes.
                            if (CancelBtnPushed)
                            {
                                break;
                            }

                            Action actExeMsg = new Action(() =>
                            {
                                // For channel 2 of 4 with one finished, this reads "Ch 2 / 4
                                // (25%)".
                                string firstPart = "Ch " + chIndex + " / " + totalCount;
                                string prgrsPercent = "(" + (progressCounter * 100) / totalCount + "%)";
                                msgdlg.Action = firstPart + "  " + prgrsPercent;
                            });
                            actExeMsg();

                            ObjectiveLens currentLens = null;
                            // The lens on the revolver, not the protocol's selection, decides the
                            // filter choice and the magnification used below.
                            if (MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens == null)
                            {
                                throw new ArgumentOutOfRangeException("CurrentObjectiveLens null");
                            }
                            currentLens = MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens;
                            int start = 1;
                            // With the peak-cut filter enabled for this magnification two passes
                            // run (1 then 2), otherwise only pass 2.
                            if (!flatFieldCorrectionSetting.FlatFieldCorrectionParameter.AbnormalValueFilterParameter.IsCurrentLensPeakCutFilterEnabled(currentLens.Magnification))
                            {
                                start = 2;
                            }
                            Func<int, bool> checkFlag = i => (i == 2);

                            YCVImage maskImage = null;

                            FileInfo outputFileInfo = null;

                            // Pass 1 writes into srcDir\tmp and pass 2 into srcDir. maskImage and
                            // outputFileInfo from pass 1 feed the high-cut masking in pass 2,
                            // which runs only when the same filter condition made pass 1 run.
                            for (int number = start; number <= 2; number++)
                            {
                                DirectoryInfo tmpDir = srcDir;
                                DirectoryInfo tmpDir2 = new DirectoryInfo(System.IO.Path.Combine(srcDir.FullName, "tmp"));
                                if (!checkFlag(number))
                                {
                                    tmpDir = tmpDir2;
                                }
                                // Work directory of the corrector is switched per pass; it is set
                                // back to the default around the dark image update below.
                                FlatFieldCorrector.WorkDirectory = tmpDir;

                                cursor.ChannelNumber = ch.Number;
                                cursor.ChannelIndex = chIndex;
                                var mip = new ImageStackProjection();
                                // Covers field indices 1 through the area count of the first
                                // enabled well, one recorded field per area.
                                for (int field = wellIndex; field - 1 < mes.EnabledWells.First().Areas.Count; field++)
                                {
                                    cursor.FieldIndex = field;

                                    var image = experiment.CurrentMeasurement.RecordingItems.ImageDatabase.GetImage(cursor).First();
                                    StitchHelper.CancelStitchParameter(image.Description);

                                    var stack = new ImageStackProjection();
                                    var fileNamePaths = experiment.CurrentMeasurement.RecordingItems.ImageDatabase.ImageIndex.GetImageFileNames(cursor);
                                    int z = 1;
                                    // Each Z file of the field is loaded and numbered from 1 so
                                    // the stack can be projected into one image per field.
                                    foreach (string fileNamePath in fileNamePaths)
                                    {
                                        var zimage = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(Path.Combine(experiment.CurrentMeasurement.RecordingItemsFolderName, fileNamePath)));
                                        zimage.Description = image.Description;
                                        zimage.Description.Z = z;
                                        stack.Add(zimage);
                                        z++;
                                    }
                                    var mipImage = stack.MipImage;
                                    mipImage.Description = image.Description;
                                    // Z is reused to carry the field number, so the outer
                                    // projection sees one layer per field.
                                    mipImage.Description.Z = field;
                                    mip.Add(mipImage);
                                }

                                // Projection across all fields gives one image per channel for the
                                // shading analysis.
                                var mipY16 = mip.MipImage;

                                double scale = 1.0;
                                var flatFieldCalcuParam = flatFieldCorrectionSetting.FlatFieldCorrectionParameter;
                                var sampleDiameter = flatFieldCalcuParam.SampleDiameter;

                                int correctDevBin = 0;
                                string correctMessage = String.Empty;

                                // On success scale receives the chosen thinning rate; on failure
                                // the message becomes an ArgumentException caught by the generic
                                // handler.
                                if (!CheckAndGetThinningRate(
                                    ch.CameraSetting.Binning,
                                    ch.CameraSetting.Camera.DeviceEffectiveHorizontalPixels_pixel,
                                    ch.CameraSetting.Camera.DeviceEffectiveVerticalPixels_pixel,
                                    Convert.ToDouble(ch.CameraSetting.Camera.HorizonalCellSize_um),
                                    Convert.ToDouble(ch.CameraSetting.Camera.VerticalCellSize_um),
                                    ch.CameraSetting.Camera.IProperty.AvailableBinnings,
                                    Convert.ToDouble(currentLens.Magnification),
                                    Convert.ToDouble(sampleDiameter),
                                    flatFieldCalcuParam.MinScaleImageSize_pixel,
                                    Convert.ToDouble(flatFieldCalcuParam.MinScaleBeadsArea_pixel),
                                    flatFieldCalcuParam.ThinningRateSet.Select(val => Convert.ToDouble(val)).ToArray(),
                                    ref correctDevBin, ref scale, ref correctMessage
                                )) {
                                    throw new ArgumentException(correctMessage);
                                }

                                // Shrinks by the thinning rate, so rate 4 scales the image to a
                                // quarter per side.
                                mipY16 = ImageUtility.Transform(mipY16, 1.0/scale);

                                var mipFileInfo = FlatFieldCorrector.CreateMipImageFileInfo(ch, currentLens);
                                mipY16.Description.FileNameRelativePath = mipFileInfo.Name;
                                mipY16.Description.FileNameFullPath = mipFileInfo.FullName;
                                mipY16.Description.Channel = ch;
                                ImageDatabase.SaveTiffImage(mipY16, compressType);

                                var abnormalValueFilterParameter = flatFieldCalcuParam.AbnormalValueFilterParameter;
                                // Only pass 2 with the filter enabled reaches this, so maskImage
                                // and outputFileInfo hold pass 1 values; the mean of the scaled
                                // dark image serves as both thresholds.
                                if (checkFlag(number) && abnormalValueFilterParameter.IsCurrentLensPeakCutFilterEnabled(currentLens.Magnification))
                                {
                                    var darkImageMean = Convert.ToUInt16(maskImage != null ? maskImage.Mean : 0);
                                    var thresh2 = darkImageMean;
                                    // Expects exactly one folder in tmp whose name starts with the
                                    // light image file name; Single throws on none or several.
                                    var foldByCreatingImage = Directory.GetDirectories(tmpDir2.FullName, Path.GetFileNameWithoutExtension(FlatFieldCorrector.CreateLightImageFileInfo(ch, currentLens).Name) + "*").Single();
                                    var pathHighCutO = System.IO.Path.Combine(foldByCreatingImage, abnormalValueFilterParameter.MaskFileName);
                                    var pathHighCutOC = System.IO.Path.Combine(foldByCreatingImage, abnormalValueFilterParameter.CorrectionFileName);
                                    var pathHighCutOD = System.IO.Path.Combine(foldByCreatingImage, outputFileInfo.Name);
                                    ImageDatabase.SaveTiffImage(FlatFieldCorrection.MaskByHighCutOffThreshold(
                                        mipFileInfo.FullName, pathHighCutO, pathHighCutOC, pathHighCutOD
                                        , thresh2, abnormalValueFilterParameter.IgnoreThreshold, Convert.ToDouble(abnormalValueFilterParameter.SigmaLevel), darkImageMean), compressType);

                                }

                                // Pixel size passed to the analysis is cell size times binning
                                // times thinning rate, so 6.5 um, binning 1 and rate 4 give 26 um.
                                var lightImageCalcuParam = new ShadingCalcParameter_Spline(Path.Combine(FlatFieldCorrector.DefaultWorkDirectory.FullName, typeof(ShadingCalcParameter_Spline).Name + ".xml"))
                                {
                                    LightFilePath = mipFileInfo.FullName,
                                    OutputFolder = tmpDir.FullName,
                                    FilePrefix = Path.GetFileNameWithoutExtension(FlatFieldCorrector.CreateLightImageFileInfo(ch, currentLens).FullName),
                                    Magnification = currentLens.Magnification,
                                    CameraPixel_um = ch.CameraSetting.Camera.HorizonalCellSize_um * ch.CameraSetting.Binning * Convert.ToDecimal(scale),
                                    BeadsDiameter_um = sampleDiameter,
                                };

                                // The dark image is fetched with the default work directory set,
                                // then scaled like the light image and saved into the pass's
                                // folder for the analysis to read.
                                FlatFieldCorrector.WorkDirectory = FlatFieldCorrector.DefaultWorkDirectory;
                                var darkYCVImage = FlatFieldCorrector.UpdateDarkImage(ch, true, false);
                                maskImage = ImageUtility.Transform(darkYCVImage, 1.0 / scale);
                                outputFileInfo = new FileInfo(Path.Combine(tmpDir.FullName, Path.GetFileName(darkYCVImage.Description.FileNameFullPath)));
                                maskImage.Description.FileNameRelativePath = outputFileInfo.Name;
                                maskImage.Description.FileNameFullPath = outputFileInfo.FullName;
                                maskImage.Description.Channel = ch;
                                ImageDatabase.SaveTiffImage(maskImage, compressType);

                                lightImageCalcuParam.DarkFilePath = outputFileInfo.FullName;

                                // Set back to the pass folder before the analysis and before the
                                // light image file info is created.
                                FlatFieldCorrector.WorkDirectory = tmpDir;

                                ShadingOutput_Spline analizeResult = Analize(ch, mipFileInfo, lightImageCalcuParam);
                                var lightFlatFieldCorrectedImageFileInfo = FlatFieldCorrector.CreateLightImageFileInfo(ch, currentLens);

                                var ffcImage = YCVImageLoader.LoadFromStandardTiffFile(lightFlatFieldCorrectedImageFileInfo);
                                ffcImage.Description = mipY16.Description;
                                ffcImage.Description.MaxIntensity = 0;
                                ffcImage.Description.MinIntensity = 0;
                                ffcImage.Description.TimeStamp = DateTime.Now;
                                ffcImage.Description.ShadingAnalizerOutput = new ShadingRepoter().GetShadingEvaluationStatisticsReport_Spline(analizeResult);
                                ffcImage.Description.FileNameRelativePath = lightFlatFieldCorrectedImageFileInfo.Name;
                                ffcImage.Description.FileNameFullPath = lightFlatFieldCorrectedImageFileInfo.FullName;
                                ffcImage.Description.Channel = ch;
                                // Enlarges by thinning rate times binning to return to unbinned
                                // size; rate 2 with binning 2 enlarges by 4, and the image is
                                // saved as binning 1.
                                var finalImage = ImageUtility.Transform(ffcImage, scale * ch.CameraSetting.Binning);
                                finalImage.Description.BinningNumber = 1;
                                ImageDatabase.SaveTiffImage(finalImage, compressType);
                                // Each pass overwrites the copy in the default work directory, so
                                // the pass 2 result is the one kept.
                                lightFlatFieldCorrectedImageFileInfo.CopyTo(Path.Combine(FlatFieldCorrector.DefaultWorkDirectory.FullName, lightFlatFieldCorrectedImageFileInfo.Name), true);
                            }

                            progressCounter++;

                            actExeMsg();
                            chIndex++;
                        }
                        // OK only when every channel finished; a cancel break or an empty channel
                        // list with zero count differ, since zero equals zero and also gives OK.
                        if (progressCounter == totalCount)
                        {
                            result.Status = CalibrationResult.EResultPattern.OK;
                        }
                    }
                    finally
                    {
                        // Shuts down any dispatcher created on this worker thread by the work
                        // above, then releases a close callback waiting on waitEvent.
                        var dispatcher = System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);
                        if (dispatcher != null && dispatcher.HasShutdownStarted == false)
                        {
                            dispatcher.InvokeShutdown();
                        }
                        waitEvent.Set();
                    }
                };

                try
                {
                    await System.Threading.Tasks.Task.Run(actExecute);
                }
                catch (RiseErrorException RiseException)
                {
                    // After a cancel any exception counts as Cancel; otherwise Normal mode raises
                    // the alarm and Batch mode only logs it.
                    if (CancelBtnPushed == false)
                    {
                        result.Exception = RiseException;
                        result.Status = CalibrationResult.EResultPattern.Error;
                        if (Mode == EImageCalibrationMode.Normal)
                        {
                            FrameWorkService.Provider.Current.RaiseAlarm(RiseException.AlarmLevel, RiseException.AlarmCode, true, null, null, RiseException.MsgArgs, RiseException.ActArgs, RiseException.CauseCommand);
                        }
                        else
                        {
                            FrameWorkService.Provider.Current.WriteLog(new HandledException { Information = GetType().Name, InnerException = RiseException });
                        }
                    }
                    else
                    {
                        result.Status = CalibrationResult.EResultPattern.Cancel;
                    }
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged in both modes, but only Normal mode shows a
                    // message box.
                    if (CancelBtnPushed == false)
                    {
                        FrameWorkService.Provider.Current.WriteLog(new HandledException { Information = GetType().Name, InnerException = ex });
                        result.Exception = ex;
                        result.Status = CalibrationResult.EResultPattern.Error;
                        if (Mode == EImageCalibrationMode.Normal)
                        {
                            MessageBox.Show(Application.Current.MainWindow, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    else
                    {
                        result.Status = CalibrationResult.EResultPattern.Cancel;
                    }
                }
                finally
                {
                    // Closing here ends the caller's ShowDialog; completedAct then runs even after
                    // an exception.
                    msgdlg.Close();
                    completedAct(result);
                }
            }
        }

        /// <summary>
        /// Checks contrast, runs the spline shading analysis and writes its result through the UI
        /// dispatcher. Each failure is raised as a calibration alarm exception, so the caller never
        /// sees a partial result.
        /// </summary>
        private ShadingOutput_Spline Analize(Channel ch, FileInfo mipFileInfo, ShadingCalcParameter_Spline param)
        {
            var shadingAnalizer = new ShadingAnalyzer_Spline();

            var mipImage = YCVImageLoader.LoadFromStandardTiffFile(mipFileInfo);
            var maxLightImageIntensity = mipImage.data.Max();
            // The brightest pixel of the projected image must reach the camera's ADU limit before
            // analysis runs.
            int thresholdLimit = ch.CameraSetting.Camera.IProperty.ThreshLimitForFlatFieldCalibration_ADU;
            if (maxLightImageIntensity < thresholdLimit)
            {
                RiseException_NotEnoughContrast("#Max: " + maxLightImageIntensity + ", #Define: " + thresholdLimit);
            }

            var flatFieldCorrectionParam = AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter;
            var analizerOutput = shadingAnalizer.Execute(param, false);

            if (analizerOutput != null && (analizerOutput.Error == null || analizerOutput.Error == ""))
            {
                ImageProcessingLib.MaxMinAveStdv<double> ret = ImageProcessingLib.MaxMinAveStdv.GetMaxMinAveStdv(analizerOutput.ModelImage.Pixels);
                // With a ratio of 0.5 and a model maximum of 1000, a minimum below 500 is
                // rejected.
                if (ret.Min < ret.Max * Convert.ToDouble(flatFieldCorrectionParam.ThresholdMinMaxRatio))
                {
                    RiseException_NotEnoughContrast("Minimum Intensity: " + ret.Min);
                }

                Action cleanWrite = () =>
                {
                    shadingAnalizer.WriteShadingResult(analizerOutput);
                };
                // Closing the dialog with Cancel sets the flag before the close callback blocks
                // the UI thread on waitEvent, so skipping the write, or abandoning it while still
                // queued, keeps the worker from waiting on a UI thread that is waiting on it.
                if(!CancelBtnPushed)
                {
                    var operation = Application.Current.Dispatcher.BeginInvoke(cleanWrite);
                    // Waits in 100 ms slices while the write is queued or running. Abort succeeds
                    // only on a queued operation, so once the write runs the loop waits for it to
                    // end.
                    while ((operation.Status == System.Windows.Threading.DispatcherOperationStatus.Pending
                            || operation.Status == System.Windows.Threading.DispatcherOperationStatus.Executing)
                           && !(CancelBtnPushed && operation.Abort()))
                    {
                        operation.Wait(TimeSpan.FromMilliseconds(100));
                    }
                }
            }
            else if(analizerOutput.Error.Contains(ShadingAnalyzer_Spline.overMaskSizeLimit))
            {
                RiseException_NotEnoughContrast(analizerOutput.Error);
            }
            else
            {
                var exception = new RiseErrorException(AlarmDefines.CALIB_ERROR_GENETATE_COMMON, "", null);
                exception.MsgArgs = new string[] { analizerOutput.Error };
                throw exception;
            }

            return analizerOutput;
        }

        /// <summary>
        /// Always throws; callers rely on that to stop.
        /// </summary>
        private static void RiseException_NotEnoughContrast(string arg)
        {
            var msg = new StringBuilder();
            // A non-empty detail goes on its own line before the fixed text.
            if (arg != string.Empty)
            {
                msg.AppendLine(arg);
            }
            msg.AppendLine("Not enough contrast in one or more channels.");
            msg.Append("After changing the conditions to obtain sufficient contrast in each channel, please re-imaging the sample.");
            var exception = new RiseErrorException(AlarmDefines.CALIB_ERROR_GENETATE_COMMON, "", null);
            exception.MsgArgs = new string[] { msg.ToString() };
            throw exception;
        }

        /// <summary>
        /// Handler is attached just before recording starts and detached when it fires or before
        /// the next attach.
        /// </summary>
        private void AddEvent()
        {
            recCommand.ExitRecording += StartRecording_ExitRecording;
        }

        private void RemoveEvent()
        {
            recCommand.ExitRecording -= StartRecording_ExitRecording;
        }

        /// <summary>
        /// Runs when the calibration recording exits and starts processing; detaching first makes
        /// it run once per calibration.
        /// </summary>
        private void StartRecording_ExitRecording()
        {
            RemoveEvent();

            // The worker reads its images through the database and uses this folder only as the
            // output base for both passes.
            var srcDir = new DirectoryInfo(Path.Combine(experiment.CurrentMeasurement.RecordingItemsFolderName, "Calibration"));
            var msgdlg = new CVMessageDialog
            {
                Title = "Flat Field Correction Image Creating",
                Message = "Please wait without any operation during processing.",
                Buttons = new EDialogButton[] { EDialogButton.CANCEL },
                Owner = Application.Current.MainWindow,
                Topmost = false
            };
            // Runs once at the end, from the worker's finally or directly when recording did not
            // complete.
            Action<CalibrationResult> ExitRerodAction = (result) =>
            {
                // The success flag is saved under the calibration cache folder, since the
                // experiment folder is restored only after this save.
                MainViewModel.Current.MeasurementContextViewModel.Source.IsFlatFieldCalibration = result.Status == CalibrationResult.EResultPattern.OK;

                var experimentFolderPath = Path.Combine(AppModel.CurrentInstance.Experiment.ExperimentFolderPath, AppModel.CurrentInstance.Experiment.CurrentMeasurement.RecordingItems.FolderName);
                MainViewModel.Current.MeasurementContextViewModel.Source.Save(experimentFolderPath);

                // Restores everything Execute changed, including the user's protocol reloaded from
                // its saved file.
                FlatFieldCorrector.WorkDirectory = FlatFieldCorrector.DefaultWorkDirectory;
                AppModel.CurrentInstance.SettingProvider.StitchParameter.FlatFieldCorrectionMode = EFlatFieldCorrection.NO;
                FlatFieldCorrector.ResetCache();
                experiment.ExperimentFolderPath = tmpExprimentFolderPath;
                experiment.UserFolderName = TempUserText;
                MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(userMesFilePath);

                string message = "The Command has been completed.";

                // Error and Cancel both show "Canceled."; callers that need the difference read
                // result.Status.
                if (result.Status != CalibrationResult.EResultPattern.OK)
                {
                    message = "Canceled.";
                }
                // Batch mode reports through BatchFinished and the wait handle, with no message
                // box; Normal mode shows the message.
                switch (Mode)
                {
                    case EImageCalibrationMode.Batch:
                        if (WaitHandleForBatch != null)
                        {
                            if (BatchFinished != null)
                            {
                                BatchFinished(result);
                            }
                            WaitHandleForBatch.Set();
                        }
                        break;

                    default: /* Normal */
                        MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        break;
                }
                // Idle is set on every outcome, including errors.
                Status = EImageCalibrationStatus.Idle;
            };
            // A recording that did not complete skips image creation and ends as Cancel.
            if (MainViewModel.Current.MeasurementContextViewModel.Source.HasCompleted == false)
            {
                ExitRerodAction(new CalibrationResult() { Status = CalibrationResult.EResultPattern.Cancel });
                return;
            }

            // Starts the work first; the dialog then blocks here until the worker's finally closes
            // it.
            CreateFlatFieldCorrectionImageAsync(msgdlg, srcDir, ExitRerodAction);
            msgdlg.ShowDialog();
        }
    }
}
