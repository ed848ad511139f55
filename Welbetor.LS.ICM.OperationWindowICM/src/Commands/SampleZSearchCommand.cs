/*
 * Runs a one-shot Z-direction sample search as a WPF command. It checks preconditions, temporarily
 * rewrites the imaging protocol and Z range for the search, and hands an action sequence to the
 * shared measurement sequencer. Execute guards against re-entry with a locked busy flag.
 * Execute_Main then saves the user's channel, well, time-lapse and Z-range settings in
 * SetupTheMeasurementSetting and swaps in a cloned channel configured from a ZSearchParameter. The
 * sequencer runs BackgourndWorker_DoWork_OneClicAcquision and then
 * BackgourndWorker_RunWorkerCompleted, which turns the captured stack into an intensity profile
 * and restores the saved settings. Failures inside Execute_Main's try block go through
 * RunErrorExitProcess, which also restores the settings and raises ExitAcquision.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using Welbetor.LS.ICM.ImageLib.Images;
using static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class SampleZSearchCommand : ICommand, ICanExecutUpdate
    {
        /// <summary>
        /// Defaults only; Execute_Main overwrites both range and slice count from
        /// ZSearchSettingViewModel before SetupTheMeasurementSetting reads them.
        /// </summary>
        decimal searchingRange = 1000;
        int serchSlices = 0;
        decimal sfSerchBeginPos = 0;

        decimal sfExcitationPower_pct = 15;
        int sfExpTime_ms = 10;
        int sfBinNo = 4;
        int sfGain_pct = 66;

        /// <summary>
        /// Set and cleared only under busy_state_lock_object so two concurrent Execute calls cannot
        /// both pass the check; the second is logged and dropped.
        /// </summary>
        bool isBusy = false;
        object busy_state_lock_object = new object();

        /// <summary>
        /// Both events start with an empty delegate, so RaiseCanExecuteChanged and
        /// RunErrorExitProcess can invoke them without a null check.
        /// </summary>
        public event EventHandler CanExecuteChanged = delegate { };
        public event Action ExitAcquision = delegate { };

        /// <summary>
        /// These three must be assigned before CanExecute or Execute is called, since both
        /// dereference them without null checks.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel { private get; set; }
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }
        public MeasurementViewModel MeasurementViewModel { private get; set; }


        public decimal SearchingRange
        {
            get
            {
                return this.searchingRange;
            }
            set
            {
                this.searchingRange = value;
            }
        }

        public int SearchingSlices
        {
            get
            {
                return this.serchSlices;
            }
            set
            {
                this.serchSlices = value;
            }
        }

        public decimal SfSerchBeginPos { get => sfSerchBeginPos; set => sfSerchBeginPos = value; }
        public decimal SfExcitationPower_pct { get => sfExcitationPower_pct; set => sfExcitationPower_pct = value; }
        public int SfExpTime_ms { get => sfExpTime_ms; set => sfExpTime_ms = value; }
        public int SfBinNo { get => sfBinNo; set => sfBinNo = value; }
        public int SfGain_pct { get => sfGain_pct; set => sfGain_pct = value; }
        public System.Threading.AutoResetEvent WaitHandleForBatch { get; set; }


        /// <summary>
        /// Resolved through the alias on every access, so a change of the alias target is picked up
        /// without re-wiring this command.
        /// </summary>
        ImagingProtocolProvider ImagingProtocolProvider
        {
            get { return this.MeasurementSettingArias.Target.Imaging; }
        }

        ImagingProtocol MeasurementSetting
        {
            get { return this.ImagingProtocolProvider.Protocol; }
        }

        Experiment currentExperiment
        {
            get { return AppModel.CurrentInstance.Experiment; }
        }

        EquipmentProvider currentEquipmentProvider
        {
            get { return AppModel.CurrentInstance.EquipmentProvider; }
        }

        /// <summary>
        /// The sequencer is shared with other commands, so callbacks assigned to it here are
        /// detached again in BackgourndWorker_RunWorkerCompleted and PreviewWorker_Completed.
        /// </summary>
        IRecordable Worker
        {
            get { return MainViewModel.Current.MainCommands.MeasurementSequencer; }
        }

        ZRangeViewModel ZRangeViewModel
        {
            get
            {
                return MainViewModel.Current.ZRangeViewModel;
            }
        }

        public bool CanExecute(object parameter)
        {
            // All five conditions must hold: idle and connected, interlock cleared, a sample
            // container and an objective lens selected, and no field-size error on the map.
            bool isCalculable =
                   this.MeasurementViewModel.IsIdleAndConnected
                && this.MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared
                && this.MeasurementContextViewModel.SelectedSampleContainer != null
                && this.MeasurementViewModel.CurrentObjectiveLens != null
                && !MainViewModel.Current.MapViewModel.HasFieldSizeError;

            // These two vetoes return false even when every condition above holds; the conditions
            // are still evaluated first, so their properties are read either way.
            if (MainViewModel.Current.MeasurementSetting.Protocol.IsAllWellIgnored) return false;

            if (!MainViewModel.Current.ChannelAcquisitionSettingViewModel.IsAvailableAllChannel) return false;

            return isCalculable;
        }

        public void RaiseCanExecuteChanged()
        {
            this.CanExecuteChanged(this, EventArgs.Empty);
        }

        public void Execute(object parameter)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = this.GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter ?? "").ToString()
            });

            // A true result from CheckInterlock ends the call before the busy flag is taken, so
            // nothing needs releasing.
            if (StartRecordingCommand.CheckInterlock(this.GetType())) return;

            bool isAccept = true;
            lock (busy_state_lock_object)
            {
                if (isBusy)
                {
                    FrameWorkService.Provider.Current.WriteLog(new TraceLog()
                    {
                        ClassName = this.GetType().ToString(),
                        MethodName = "Execute()",
                        Information = "Sample Search is already running."
                    });
                    isAccept = false;
                }
                else
                {
                    isBusy = true;
                }
            }

            // The flag is cleared in finally as soon as Execute_Main returns, whether it started
            // the sequencer, returned early or caught an error.
            if (isAccept)
            {
                try
                {
                    Execute_Main(parameter);
                }
                finally
                {
                    lock (busy_state_lock_object) isBusy = false;
                }
            }

        }


        private void Execute_Main(object parameter)
        {
            // The Z profile buttons stay disabled while the search is prepared; the range and
            // slice count are copied here because SetupTheMeasurementSetting applies them to the Z
            // range.
            MainViewModel.Current.MeasurementContextViewModel.MeasurementStartedTime = DateTime.Now;
            ZRangeViewModel.ZProfileViewModel.IsPlotDataEnabled = false;
            ZRangeViewModel.ZProfileViewModel.IsRangeSetButtonEnabled = false;
            ZRangeViewModel.ZProfileViewModel.IsCenterSetButtonEnabled = false;
            this.SearchingRange = ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.Range;
            this.SearchingSlices = ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.Slices;

            // Used in SetupTheMeasurementSetting as the temporary DoesLensRangeLimit value during
            // the search.
            IsAfAbailable = MainViewModel.Current.ZRangeViewModel.IsAfAbailable;

            // These two checks return before SetupTheMeasurementSetting saves and overrides the
            // protocol, so no restore is run on these paths.
            if (!this.currentExperiment.IsMeasurementFolderReady(true))
            {
                return;
            }

            if (!MainViewModel.Current.MeasurementViewModel.CheckWaterImmersionLensPreparation())
            {
                return;
            }

            MeasurementContextViewModel.RecordingMode.Status = ERecordingMode.ZSearching;

            //画像ビューアークリア
            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(false);

            //操作ウィンドウ関係のクリア
            try
            {
                //ZRange算出及び、画像解析にて使用するチャンネルの設定
                SetupTheMeasurementSetting();

                // Clearing the preview stacks ensures AnalyzeImageStack later sees only images
                // from this search.
                MeasurementContextViewModel.MeasurementPrevirewData.ClearChannelImageStacks();

                MeasurementContextViewModel.FootPrintCursor.W_Count = 1;
                MeasurementContextViewModel.FootPrintCursor.C_Count = 1;
                MeasurementContextViewModel.FootPrintCursor.T_Count = 1;
                MeasurementContextViewModel.FootPrintCursor.F_Count = 1;
                // SetupTheMeasurementSetting has already set the slice count to SearchingSlices,
                // so the cursor's Z count matches the search stack, not the user's previous Z
                // range.
                MeasurementContextViewModel.FootPrintCursor.Z_Count = ZRangeViewModel.NumberOfSlices;
                MeasurementContextViewModel.FootPrintCursor.InitToFirst();

                MainViewModel.Current.ViewerViewModel.ResetModels();
                MainViewModel.Current.ThumbnailChartViewModel1.UpdateColumnList();
                MainViewModel.Current.ThumbnailChartViewModel2.UpdateColumnList();
                MainViewModel.Current.ThumbnailChartViewModel3.UpdateColumnList();
                MainViewModel.Current.FeatureTableViewModel.ResetData();
                
                MainViewModel.Current.WellTableViewModel.InitializeWellInformation();   // InitializeWellInformation() must be called after FootPrintCursor.InitToFirst()

                //取得のシーケンス　生成
                actSequence = MainViewModel.Current.ActionListMaker.MakeSequenceSampleSearch(
                    MeasurementSetting.OneArea,
                    ZRangeViewModel.Source);

                MainViewModel.Current.MainCommands.InitializeSequencer();
                MainViewModel.Current.MapViewModel.UpdateImagingArea();

                // Only the first field of OneArea is tested, so OneArea must contain at least one
                // field or this line throws into the catch below.
                bool is_in_z_range = MainViewModel.Current.MeasurementViewModel
                    .IsInZRange(MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0]);

                bool is_enable_move_one_area = MainViewModel.Current.MapRestrictedModel
                    .IsEnableMoveOneArea(
                        MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0].X,
                        MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0].Y);

                if (is_in_z_range && is_enable_move_one_area)
                {
                    // Completed and StopCompleted both go to PreviewWorker_Completed, so the batch
                    // wait handle is released whether the run ends normally or is stopped.
                    Worker.Work = this.BackgourndWorker_DoWork_OneClicAcquision;
                    Worker.Completed += PreviewWorker_Completed;
                    Worker.StopCompleted += PreviewWorker_Completed;
                    Worker.CompletedWork = this.BackgourndWorker_RunWorkerCompleted;

                    // This success path returns here; the saved settings stay in place until the
                    // completion callback restores them.
                    Worker.StartMeasurement();
                    return;
                }


                // Line breaks are removed only for the single-line log entry; the message box
                // shows the original text.
                var logInfo = Resources.CTRPNL_ImageZstack_SampleSearch_Failed_Message.Replace(Environment.NewLine, "");
                FrameWorkService.Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = this.GetType().ToString(),
                    MethodName = "Execute()",
                    Information = logInfo
                });

                this.RunErrorExitProcess(Resources.CTRPNL_ImageZstack_SampleSearch_Failed_Message, MessageBoxImage.Exclamation);
            }
            catch (Exception e)
            {
                FrameWorkService.Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = this.GetType().ToString(),
                    MethodName = "Execute()",
                    Information = e.ToString()
                });          

                // Any exception from SetupTheMeasurementSetting onward ends here, including the
                // InvalidOperationException for an unsupported gain type.
                this.RunErrorExitProcess(e.Message, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Restores the saved settings, clears and redraws the Z profile, shows the message and
        /// raises ExitAcquision; null-conditional access lets it run when the profile view models
        /// are not yet in place.
        /// </summary>
        private void RunErrorExitProcess(string message, MessageBoxImage imageIcon)
        {
            RestoreMeasurementSetting();
            ZRangeViewModel?.ZProfileViewModel?.IntensityProfire?.Clear();
            ZRangeViewModel?.ZProfileViewModel?.Redraw();
            MainViewModel.Current.ShowMessageBox(message, Resources.CTRPNL_ImageZstack_SampleSearch, MessageBoxButton.OK, imageIcon, MessageBoxResult.OK, false, null);
            ExitAcquision();
        }

        /// <summary>
        /// ZRange算出及び、画像解析にて使用するチャンネルの設定
        /// </summary>
        private void SetupTheMeasurementSetting()
        {
            // Every value saved here is written back by RestoreMeasurementSetting; the centre is
            // saved too, although this method itself does not change it.
            previousSelectedChannel = this.ImagingProtocolProvider.SelectedChannel;
            previous_MeasurementSetting_SelectedWell_IsEnabled = this.MeasurementSetting.SelectedWell.IsEnabled;
            prevTimelapsCondition_Iteration = this.MeasurementSetting.TimelapsSetting.Iteration;
            prevCenterAbs_um = ZRangeViewModel.CenterAbs_um;
            previousZRange = ZRangeViewModel.Range_um;
            previousNSlices = ZRangeViewModel.NumberOfSlices;
            previousDoesLensRangeLimit = ZRangeViewModel.DoesLensRangeLimit;
            ZRangeViewModel.DoesLensRangeLimit = IsAfAbailable;
            ZRangeViewModel.Range_um = SearchingRange;
            ZRangeViewModel.SetNumberOfSlicesFromSampleSearch(SearchingSlices);

            // A clone is edited so the user's channel object stays untouched and can be put back
            // from previousSelectedChannel.
            Channel sfCh = (Channel)this.ImagingProtocolProvider.SelectedChannel.Clone();
            sfCh.IsEnabled = true;
            sfCh.ZParameter.ZStackMode = EChannelZStackMode.All;

            //装置から取得できるBinning
            var param = Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.Experiment.CurrentImagingProtocol.FocusSetting
                .ZSearchParameter.SingleOrDefault(p => p.Method == sfCh.Method.AsBase());

            // If the experiment has no parameter for this method, one comes from the machine
            // defaults, which hold every method. CQ-series defaults use the camera's available binnings.
            if (param == null)
            {
                // SingleOrDefault throws if the experiment holds more than one parameter for this
                // method, and First throws if the chosen default list has none.
                var supportedBinning = sfCh.CameraSetting.Camera.IProperty.AvailableBinnings;
                param = ((currentEquipmentProvider.MachineType.IsCQSeries())
                    ? ZSearchParameter.GenDefault_ICM(supportedBinning)
                    : ZSearchParameter.GenDefault_CV1000()).First(p => p.Method == sfCh.Method.AsBase())
                    ;
            }

            sfCh.CameraSetting.Binning = param.Binning;
            // Analog gain is copied as a value; digital gain as an index plus its text; any other
            // gain type throws, which Execute_Main catches and reports.
            if (sfCh.CameraSetting.Gain.Type == ECameraGainType.Analog)
            {
                sfCh.CameraSetting.Gain.Value = param.Gain.Value;
            }
            else if (sfCh.CameraSetting.Gain.Type == ECameraGainType.Digital)
            {
                sfCh.CameraSetting.Gain.Index = param.Gain.Index;
                sfCh.CameraSetting.Gain.Text = param.Gain.Text;
            }
            else
            {
                throw new InvalidOperationException();
            }
            sfCh.LightSource.Power = param.Power;
            sfCh.LightSource.Exposure = param.Exposure;

            this.ImagingProtocolProvider.SelectedChannel = sfCh;

            // The search always runs with the selected well enabled and a single time-lapse
            // iteration; both are restored afterwards.
            this.MeasurementSetting.SelectedWell.IsEnabled = true;

            this.MeasurementSetting.TimelapsSetting.Iteration = 1;
        }


        /// <summary>
        /// Runs on the sequencer; an exception from any of the three calls is logged as a handled
        /// exception and then rethrown so the sequencer still sees the failure.
        /// </summary>
        private void BackgourndWorker_DoWork_OneClicAcquision()
        {
            try
            {

                Worker.RunNextField(0, 1);

                actSequence.Exec();

                Worker.RunNextField(1, 1);

            }
            catch (Exception e)
            {
                FrameWorkService.Provider.Current
                    .WriteLog(new HandledException()
                    {
                        Information = "Error has occurred on Sample Z Search."
                    });
                throw e;
            }
        }

        /// <summary>
        /// 取得画像の解析
        /// 1枚の画像に対して（or ひとつのチャンネル画像スタックのZ間ごとに）
        /// 輝度値の標準偏差を求め、算出結果を使用して、ViewModestore(Datastore)で使用する描画用のColleection
        /// </summary>
        private void AnalyzeImageStack()
        {
            // The profile is cleared first, so if the stack has no entry for the channel the plot
            // ends up empty.
            var ip = ZRangeViewModel.ZProfileViewModel.IntensityProfire;
            ip.Clear();
            var imageStack = MeasurementContextViewModel.MeasurementPrevirewData.ChannelImageStacks;

            // At this point SelectedChannel is still the search clone, because
            // BackgourndWorker_RunWorkerCompleted analyses before it restores the settings.
            if (imageStack.ContainsKey(ImagingProtocolProvider.SelectedChannel.Number))     //データを持っている事を確認
            {
                var ch = ImagingProtocolProvider.SelectedChannel;
                // SpotSearch uses the difference between neighbouring slices; every other method
                // uses each slice's own intensity spread.
                if (ch.Method.AsBase() != MethodType.SpotSearch)
                {
                    this.CalcIntensityProfireOfStDev(ip, imageStack, ch);
                }
                else
                {
                    this.CalcIntensityProfireOfDifImageStDev(ip, imageStack, ch);
                }
            }
        }

        private void CalcIntensityProfireOfStDev(IntensityProfire ip, Dictionary<int, ImageStackProjection> imageStack, Channel ch)
        {
            // Each image becomes one point, its Z position against the standard deviation of its
            // pixel values, taken from MaxMinAveStdv.
            foreach (var stat in imageStack[ch.Number].Values.ToList()
                .Select(img => new { MaxMinAveStdv = MaxMinAveStdv.GetMaxMinAveStdv(img.data), ZPos = img.Description.PositionZ })
                .ToList())
            {
                ip.Add(new Point((double)stat.ZPos, (double)stat.MaxMinAveStdv.StDv));
            }
        }

        /// <summary>
        /// Produces one point per image: for each neighbouring pair in the Values order, the
        /// standard deviation of the pixel-wise difference is plotted at the first image's Z, and
        /// the last image gets 0. For images at Z 0, 10 and 20 this gives (0, sd(I1−I0)), (10,
        /// sd(I2−I1)) and (20, 0).
        /// </summary>
        private void CalcIntensityProfireOfDifImageStDev(IntensityProfire ip, Dictionary<int, ImageStackProjection> imageStack, Channel ch)
        {
            var images = imageStack[ch.Number].Values.ToList();
            if (images.Count is 0) { return; }

            if (images.Count is 1)
            {
                ip.Add(new Point((double)images[0].Description.PositionZ, 0));
                return;
            }

            for (var i = 0; i < images.Count - 1; i++)
            {
                var I1 = images[i].Data;
                var I2 = images[i + 1].Data;
                // The pixel count is taken from the first image of the pair, so the second must
                // have at least as many pixels.
                var n = I1.Length;
                var dif = 0.0;
                var difSq = 0.0;
                for (var j = 0; j < I1.Length; j++)
                {
                    var d = (double)I2[j] - (double)I1[j];
                    dif += d;
                    difSq += d * d;
                }
                var mean = dif / n;
                // With one pixel the factor is 0, so the variance becomes 0 instead of a division
                // by zero.
                var factor = (n - 1) is 0 ? 0 : 1.0 / (n - 1);
                // Sample variance from running sums: (Σd²/n − mean²)·n/(n−1). For differences 1
                // and 3: mean 2, 10/2 − 4 = 1, times 2/1 gives 2, so the standard deviation is
                // about 1.414.
                var variance = ((difSq / n) - (mean * mean)) * n * factor;
                // Rounding in the subtraction can leave a tiny negative variance; it is clamped to
                // 0 before the square root.
                var stddev = variance < 0 ? 0 : System.Math.Sqrt(variance);
                ip.Add(new Point((double)images[i].Description.PositionZ, stddev));
            }
            if (images.Count > 1)
            {
                ip.Add(new Point((double)images[images.Count - 1].Description.PositionZ, 0));
            }
        }

        #region BackgroundWorker_DoWork

        /// <summary>
        /// Removes both subscriptions added in Execute_Main, so each run adds and removes exactly
        /// one pair, then wakes a batch caller waiting on the handle, if one is set.
        /// </summary>
        void PreviewWorker_Completed(object sender, EventArgs e)
        {
            Worker.Completed -= PreviewWorker_Completed;
            Worker.StopCompleted -= PreviewWorker_Completed;
            if (this.WaitHandleForBatch != null)
            {
                this.WaitHandleForBatch.Set();
            }
        }


        public void BackgourndWorker_RunWorkerCompleted(int actionIndex)
        {
            // Clears this command's callbacks from the shared sequencer so a later run started by
            // other code does not call back into it.
            Worker.Work = null;
            Worker.CompletedWork = null;
            AnalyzeImageStack();
            ZRangeViewModel.ZProfileViewModel.Redraw();

            // Must come after AnalyzeImageStack, which looks up the stack through the search
            // channel that this call replaces.
            RestoreMeasurementSetting();
        }

        private void RestoreMeasurementSetting()
        {
            // Writes back the snapshot from SetupTheMeasurementSetting; if that method never ran,
            // these fields still hold their defaults.
            this.ImagingProtocolProvider.SelectedChannel = previousSelectedChannel;
            this.MeasurementSetting.SelectedWell.IsEnabled = previous_MeasurementSetting_SelectedWell_IsEnabled;
            this.MeasurementSetting.TimelapsSetting.Iteration = prevTimelapsCondition_Iteration;

            ZRangeViewModel.Range_um = previousZRange;
            ZRangeViewModel.SetNumberOfSlicesFromSampleSearch(previousNSlices);
            ZRangeViewModel.SetCenterAbs_um(prevCenterAbs_um);
            ZRangeViewModel.DoesLensRangeLimit = previousDoesLensRangeLimit;
        }
        #endregion BackgroundWorker

        #region IF内包している変数群

        public bool IsAfAbailable { get; set; }
        public bool previousDoesLensRangeLimit { get; set; }

        #endregion IF 内包している変数群

        /// <summary>
        /// The snapshot from SetupTheMeasurementSetting, valid only between that call and
        /// RestoreMeasurementSetting.
        /// </summary>
        private Channel previousSelectedChannel;
        private decimal previousZRange;
        private decimal prevCenterAbs_um = 0;
        private int previousNSlices;
        private bool previous_MeasurementSetting_SelectedWell_IsEnabled;
        private int prevTimelapsCondition_Iteration;
        /// <summary>
        /// Built in Execute_Main from OneArea and the Z range source, and executed on the sequencer
        /// by BackgourndWorker_DoWork_OneClicAcquision.
        /// </summary>
        private ActionComponent actSequence;
    }
}
