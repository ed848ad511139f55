/*
 * Runs a one-shot Z search over a sample and turns the acquired slices into an intensity-versus-Z
 * profile. Execute saves the Z range, the selected channel, the well enable flag and the timelapse
 * iteration, then swaps in search conditions and a single-slice channel built from SF parameters.
 * It then builds an action sequence and starts the measurement sequencer. The sequencer runs that
 * sequence through its Work delegate, and its CompletedWork callback fills the profile, redraws it
 * and writes the saved values back. The saved fields are shared between setup and restore, so
 * SetupTheMeasurementSetting must run before RestoreMeasurementSetting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
#pragma warning disable 1591

    /// <summary>
    /// Exposes the search as a bindable ICommand; RaiseCanExecuteChanged lets callers ask bound
    /// controls to query CanExecute again.
    /// </summary>
    public class SampleZSearchCommand : ICommand, ICanExecutUpdate
    {
        #region field
        /// <summary>
        /// Slice count for the search, copied from ZProfileViewModel on each Execute and passed to
        /// SetNumberOfSlicesFromSampleSearch.
        /// </summary>
        private int serchSlices;
        private decimal sfSerchBeginPos;
        /// <summary>
        /// Starts at 1000 um but is overwritten from ZProfileViewModel.SearchingRange on each
        /// Execute.
        /// </summary>
        private decimal searchingRange = 1000;//[um]
        private decimal sfExcitationPower_pct = 15;
        private int sfExpTime_ms = 10;
        private int sfBinNo = 4;
        private int sfGain_pct = 66;
        /// <summary>
        /// The previous* and prev* fields hold the user's settings from SetupTheMeasurementSetting
        /// until RestoreMeasurementSetting writes them back.
        /// </summary>
        private Channel previousSelectedChannel;
        private decimal previousZRange;
        private decimal prevCenterAbs_um;
        private int previousNSlices;
        private bool previous_MeasurementSetting_SelectedWell_IsEnabled;
        private int prevTimelapsCondition_Iteration;
        //ActionList
        private ActionComponent actSequence;
        #endregion

        #region propaty
        /// <summary>
        /// The three view-model properties can only be set from outside; CanExecute and Execute
        /// dereference them, so they must be assigned first.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel { private get; set; }
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }
        public Welbetor.LS.ICM.OperationWindowICM.ViewModels.MeasurementViewModel MeasurementViewModel { private get; set; }

        public decimal SearchingRange { get => searchingRange; set => searchingRange = value; }

        public int SearchingSlices { get => serchSlices; set => serchSlices = value; }

        public decimal SfSerchBeginPos { get => sfSerchBeginPos; set => sfSerchBeginPos = value; }

        public decimal SfExcitationPower_pct { get => sfExcitationPower_pct; set => sfExcitationPower_pct = value; }

        public int SfExpTime_ms { get => sfExpTime_ms; set => sfExpTime_ms = value; }

        public int SfBinNo { get => sfBinNo; set => sfBinNo = value; }

        public int SfGain_pct { get => sfGain_pct; set => sfGain_pct = value; }
        /// <summary>
        /// These accessors are evaluated on every use, so restore writes to whatever target
        /// MeasurementSettingArias points at by then.
        /// </summary>
        private ImagingProtocolProvider ImagingProtocolProvider => MeasurementSettingArias.Target.Imaging;
        private ImagingProtocol MeasurementSetting => ImagingProtocolProvider.Protocol;
        private Experiment currentExperiment => AppModel.CurrentInstance.Experiment;
        private EquipmentProvider currentEquipmentProvider => AppModel.CurrentInstance.EquipmentProvider;
        private CoreEngine.ThreadWorker.IRecordable Worker => MainViewModel.Current.MainCommands.MeasurementSequencer;
        private ZRangeViewModel ZRangeViewModel => MainViewModel.Current.ZRangeViewModel;

        /// <summary>
        /// Optional; when assigned, PreviewWorker_Completed sets it so a batch caller can block
        /// until the search ends.
        /// </summary>
        public AutoResetEvent WaitHandleForBatch { get; set; }
        #endregion
        /// <summary>
        /// Returns true only when measurement is idle, equipment is ready, the interlock is idle,
        /// and a sample container and an objective lens are chosen.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            var ret = ((MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle) &&
                (MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Ready) &&
                (MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Idle) &&
                (null != MeasurementContextViewModel.SelectedSampleContainer) &&
                null != MeasurementViewModel.CurrentObjectiveLens);
            // This check reads MainViewModel.Current's protocol, not MeasurementSettingArias, and
            // overrides every other condition.
            if (MainViewModel.Current.MeasurementSetting.Protocol.IsAllWellIgnored)
            {
                return false;
            }
            return ret;
        }

        /// <summary>
        /// Starting with an empty delegate lets RaiseCanExecuteChanged invoke the event without a
        /// null check.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, arg) => { };

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// Task #171372 対物AF制御の対応
        /// 1) AFが使用可能な対物レンズが選択されている時は、AF可能STGを使用するので、
        /// レンジオーバーリミットをOn(真)にして、測定する。
        /// </summary>
        public void Execute(object parameter)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter ?? "").ToString(),
            });

            // Plotting and the range and center set buttons are turned off while the search runs.
            MainViewModel.Current.MeasurementContextViewModel.MeasurementStartedTime = DateTime.Now;
            ZRangeViewModel.ZProfileViewModel.IsPlotDataEnabled =
            ZRangeViewModel.ZProfileViewModel.IsRangeSetButtonEnabled =
            ZRangeViewModel.ZProfileViewModel.IsCenterSetButtonEnabled = false;

            // These are copied before setup because SetupTheMeasurementSetting reads
            // SearchingRange, SearchingSlices and IsAfAbailable.
            SearchingRange = ZRangeViewModel.ZProfileViewModel.SearchingRange;
            SearchingSlices = ZRangeViewModel.ZProfileViewModel.SearchingSlices;
            IsAfAbailable = MainViewModel.Current.ZRangeViewModel.IsAfAbailable;

            // Returning here happens before any setting is changed, so nothing needs restoring.
            if (currentExperiment.IsMeasurementFolderReady(true) == false)
            {
                return;
            }

            MeasurementContextViewModel.RecordingMode.Status = ERecordingMode.OneClickAcquision;

            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(false);

            // Runs before the action list is built, so the sequence is made from the search range,
            // slice count and SF channel.
            SetupTheMeasurementSetting();              //測定条件の設定

            MeasurementContextViewModel.MeasurementPrevirewData.ClearChannelImageStacks();

            // The cursor covers one well, channel, time point and field; the Z count comes from
            // NumberOfSlices, which setup has just set from SearchingSlices.
            MeasurementContextViewModel.FootPrintCursor.W_Count =
            MeasurementContextViewModel.FootPrintCursor.C_Count =
            MeasurementContextViewModel.FootPrintCursor.T_Count =
            MeasurementContextViewModel.FootPrintCursor.F_Count = 1;
            MeasurementContextViewModel.FootPrintCursor.Z_Count = ZRangeViewModel.NumberOfSlices;
            MeasurementContextViewModel.FootPrintCursor.InitToFirst();

            MainViewModel.Current.ViewerViewModel.ResetModels();

            MainViewModel.Current.ThumbnailChartViewModel1.UpdateColumnList();
            MainViewModel.Current.ThumbnailChartViewModel2.UpdateColumnList();
            MainViewModel.Current.ThumbnailChartViewModel3.UpdateColumnList();
            MainViewModel.Current.FeatureTableViewModel.ResetData();
            MainViewModel.Current.WellTableViewModel.InitializeWellInformation();

            //ActionListの本体
            this.actSequence = MainViewModel.Current.ActionListMaker.MakeSequenceSampleSearch(MeasurementSetting.OneArea, this.ZRangeViewModel.Source); //従来のActionListMaker

            MainViewModel.Current.MainCommands.InitializeSequencer();  //測定シーケンサの初期化

            // Handlers are attached before StartMeasurement; Completed and StopCompleted are added
            // on each Execute and removed again in PreviewWorker_Completed.
            Worker.Work = BackgourndWorker_DoWork_OneClicAcquision;
            Worker.Completed += PreviewWorker_Completed;
            Worker.StopCompleted += PreviewWorker_Completed;
            Worker.CompletedWork = BackgourndWorker_RunWorkerCompleted;

            Worker.StartMeasurement();
        }

        /// <summary>
        /// Saves the current Z and protocol values, then swaps in the search conditions.
        /// </summary>
        private void SetupTheMeasurementSetting() //測定条件の設定
        {
            //現行値を保存
            prevCenterAbs_um = ZRangeViewModel.CenterAbs_um;
            previousZRange = ZRangeViewModel.Range_um;
            previousNSlices = ZRangeViewModel.NumberOfSlices;
            // The lens range limit follows AF availability, so an AF-capable objective searches
            // with the limit on.
            previousDoesLensRangeLimit = ZRangeViewModel.DoesLensRangeLimit;
            // レンジオーバーリミットを、AF可能対物レンズかどうかで決める。
            ZRangeViewModel.DoesLensRangeLimit = IsAfAbailable;

            //サンプルサーチ条件をセット
            ZRangeViewModel.Range_um = SearchingRange;
            ZRangeViewModel.SetNumberOfSlicesFromSampleSearch(SearchingSlices);

            //SF条件を作る
            Channel sfCh = (Channel)this.ImagingProtocolProvider.SelectedChannel.Clone();
            // Edits go to the clone, and the original reference is kept in previousSelectedChannel
            // for restore.
            sfCh.IsEnabled = true;
            sfCh.ZParameter.ZStackMode = EChannelZStackMode.OneSlice;
            // SingleOrDefault gives null when no SF parameter matches the channel method and
            // throws when more than one matches.
            SFMethodParameter param = (from p in AppModel.CurrentInstance.Experiment.CurrentImagingProtocol.FocusSetting.SFParameter where p.Method == sfCh.Method select p).SingleOrDefault();
            if (null == param)
            {
                var binnings = sfCh.CameraSetting.Camera.IProperty.AvailableBinnings;
                var sfDefaultParams = currentEquipmentProvider.MachineType == EMachineType.ICM ? SFParameter.GenDefault_ICM(binnings) : SFParameter.GenDefault_CV1000();
                // First throws if the machine defaults also lack this method.
                param = (from p in sfDefaultParams where p.Method == sfCh.Method select p).First();
            }
            sfCh.CameraSetting.Binning = param.Binning;
            // Gain is copied by value or by index and text depending on the camera gain type; any
            // other type throws before the channel is swapped in.
            if (sfCh.CameraSetting.Gain.Type == ECameraGainType.Value)
            {
                sfCh.CameraSetting.Gain.Value = param.Gain.Value;
            }
            else if (sfCh.CameraSetting.Gain.Type == ECameraGainType.Index)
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

            // The clone becomes the selected channel for the whole run; AnalyzeImageStack later
            // looks up images by its number.
            previousSelectedChannel = this.ImagingProtocolProvider.SelectedChannel;
            this.ImagingProtocolProvider.SelectedChannel = sfCh;

            //ウェルとタイムラプスの現行値を保存
            previous_MeasurementSetting_SelectedWell_IsEnabled = MeasurementSetting.SelectedWell.IsEnabled;
            // The selected well is forced on and the timelapse is cut to one iteration, so the
            // sequence acquires a single pass.
            MeasurementSetting.SelectedWell.IsEnabled = true;
            prevTimelapsCondition_Iteration = MeasurementSetting.TimelapsSetting.Iteration;
            MeasurementSetting.TimelapsSetting.Iteration = 1;
        }

        /// <summary>
        /// Runs as the sequencer's Work delegate; a failure is logged as a handled exception and
        /// then thrown on to the worker.
        /// </summary>
        private void BackgourndWorker_DoWork_OneClicAcquision()
        {
            try
            {
                this.actSequence.Exec();
            }

            catch (Exception ex)
            {
                FrameWorkService.Provider.Current.WriteLog(
                new HandledException()
                    { Information = "Error has occurred on Sample Z Search." });

                throw ex;
            }
        }

        /// <summary>
        /// Clears the profile, then fills it from the selected channel's image stack; if that
        /// channel has no entry, the profile stays empty.
        /// </summary>
        private void AnalyzeImageStack()
        {
            IntensityProfire ip = ZRangeViewModel.ZProfileViewModel.IntensityProfire;
            ip.Clear();
            Dictionary<int, ImageStackProjection> imageStack = MeasurementContextViewModel.MeasurementPrevirewData.ChannelImageStacks;
            if (imageStack.ContainsKey(this.ImagingProtocolProvider.SelectedChannel.Number))
            {
                Channel ch = ImagingProtocolProvider.SelectedChannel;
                // Confocus channels are scored by differences between neighbouring slices, and
                // other methods by each slice's own standard deviation.
                if (ch.Method == MethodType.Confocus)
                {
                    CalcIntensityProfireOfDifImageStDev(ip, imageStack, ch);
                }
                else
                {
                    CalcIntensityProfireOfStDev(ip, imageStack, ch);
                }
            }
        }

        private void CalcIntensityProfireOfStDev(IntensityProfire ip, Dictionary<int, ImageStackProjection> imageStack, Channel ch)
        {
            // Each point is (slice Z, standard deviation of the slice pixels), in the order the
            // dictionary yields the images.
            var pnts = from img in imageStack[ch.Number].Values.ToList()
                       let mma = MaxMinAveStdv.GetMaxMinAveStdv(img.data) // 計算時間長い
                       select new { MaxMinAveStdv = mma, ZPos = img.Description.PositionZ }; // これ以外遅いので
            foreach (var mmas in pnts.ToList())
            {
                ip.Add(new Point((double)mmas.ZPos, mmas.MaxMinAveStdv.StDv));
            }
        }

        /// <summary>
        /// Scores each slice by the sample standard deviation of its pixelwise difference from the
        /// next slice. For slices at Z 0, 10 and 20, it adds (0, sd(s1-s0)), (10, sd(s2-s1)) and
        /// (20, 0).
        /// </summary>
        private void CalcIntensityProfireOfDifImageStDev(IntensityProfire ip, Dictionary<int, ImageStackProjection> imageStack, Channel ch)
        {
            var lst = imageStack[ch.Number].Values.ToList();
            if (lst.Count == 0)
            {
                return;        // 0 NO OPERTION
            }
            if (lst.Count == 1)       //  1  0 one point only
            {
                ip.Add(new Point((double)lst[0].Description.PositionZ, 0));
                return;
            }
            // N slices give N-1 difference points; the last slice gets 0 after the loop.
            for (int i = 0; i < lst.Count - 1; i++)    // (N-1) 
            {
                var ss0 = lst[i].Data;
                var ss1 = lst[i + 1].Data;
                int leng = ss0.Length;

                double date = 0;
                double dateSq = 0;

                for (var j = 0; j < ss0.Length; j++)
                {
                    double d = (double)ss1[j] - ss0[j];
                    date += d;
                    dateSq += d * d;
                }
                double average = date / leng;
                double stdFactor = (leng - 1) == 0 ? 0.0 : 1.0 / (leng - 1);
                // This equals (sum of squares minus n times the squared mean) divided by n-1, the
                // sample variance. With one pixel, stdFactor is 0, so the variance is 0.
                double varidance = ((dateSq / leng - average * average) * leng * stdFactor);
                // Rounding can make the variance slightly negative, so it is clamped to 0 before
                // the square root.
                double stdv = varidance < 0 ? 0 : Math.Sqrt(varidance);
                ip.Add(new Point((double)lst[i].Description.PositionZ, stdv));
            }
            // Count is at least 2 here, because the earlier branches returned.
            if (lst.Count > 1)      // 1 N + 1
            {
                ip.Add(new Point((double)lst[lst.Count - 1].Description.PositionZ, 0));
            }
        }

        /// <summary>
        /// Handles both Completed and StopCompleted and unsubscribes from both, so repeated runs do
        /// not stack handlers.
        /// </summary>
        private void PreviewWorker_Completed(object sender, EventArgs e)
        {
            Worker.Completed -= PreviewWorker_Completed;
            Worker.StopCompleted -= PreviewWorker_Completed;

            if (WaitHandleForBatch != null)
            {
                WaitHandleForBatch.Set();
            }
        }

        /// <summary>
        /// Called through CompletedWork; it clears both delegates so a later run must assign them
        /// again.
        /// </summary>
        public void BackgourndWorker_RunWorkerCompleted(int actionIndex)
        {
            Worker.Work = null;
            Worker.CompletedWork = null;
            // Analysis must come before restore, because it reads SelectedChannel, which is still
            // the SF clone at this point.
            AnalyzeImageStack();
            ZRangeViewModel.ZProfileViewModel.Redraw();
            RestoreMeasurementSetting();
        }

        /// <summary>
        /// Writes back the values saved by SetupTheMeasurementSetting. Range and slice count go
        /// back first, then the center, then the lens range limit.
        /// </summary>
        private void RestoreMeasurementSetting()
        {
            this.ImagingProtocolProvider.SelectedChannel = previousSelectedChannel;
            MeasurementSetting.SelectedWell.IsEnabled = previous_MeasurementSetting_SelectedWell_IsEnabled;
            MeasurementSetting.TimelapsSetting.Iteration = prevTimelapsCondition_Iteration;
            ZRangeViewModel.Range_um = previousZRange;
            ZRangeViewModel.SetNumberOfSlicesFromSampleSearch(previousNSlices);
            ZRangeViewModel.SetCenterAbs_um(prevCenterAbs_um);
            ZRangeViewModel.DoesLensRangeLimit = previousDoesLensRangeLimit;
        }

        /// <summary>
        /// AFレンズ使用可能かどうか
        /// </summary>
        public bool IsAfAbailable { get; set; }

        /// <summary>
        /// Holds the lens range limit from before the search so RestoreMeasurementSetting can put
        /// it back.
        /// </summary>
        public bool previousDoesLensRangeLimit { get; set; }
    }
}
#pragma warning restore 1591
