/*
 * Gathers the window's operation commands and drives a recording's status from start to exit. Each
 * command object is built lazily by its property getter and most are put in one list whose
 * CanExecute is refreshed whenever measurement, equipment, loader, interlock, recording-mode, lens
 * or setting events fire. The class also owns the preview, timelapse, live-recording and analysis
 * workers, creates each on first read, and turns their events into measurement status values,
 * while the status Entry handlers lock or unlock the door. A finished or stopped recording passes
 * through ExitRecording, a BackgroundWorker that writes result files,
 * ExitRecordingAfterResultFile, optional post-processing, and finally
 * ExitRecordingAfterPostproces, which sets idle. MeasurementContextViewModel,
 * MeasurementViewModel, ImageAcquisition, Experiment and DeviceManager must be assigned before the
 * workers or commands that read them are first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.CoreEngine.Controller;
using Welbetor.LS.ICM.CoreEngine.ModalPane;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker.R104;
using Welbetor.LS.ICM.CoreEngine.Progress;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.DBManager.DomainOrClass;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.FrameWorkService.Message;
using Welbetor.LS.ICM.GlovalResource;
using Welbetor.LS.ICM.Log;
using Welbetor.LS.ICM.Model.Analysis;
using Welbetor.LS.ICM.Model.Analysis.View;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Correction;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Models.ModelData.ModelExceptions;
using Welbetor.LS.ICM.OperationWindowICM.ModalPaneWindow;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>ヘッダーバーにある操作ボタンの制御（仮）</summary>
    public class MainCommands : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Starts true, so every getter that checks this flag builds its command the first time it
        /// is read.
        /// </summary>
        bool autoInitialization = true;

        /// <summary>
        /// Commands refreshed together by the status and lens handlers below. A command joins only
        /// when its getter first builds it, so one that has never been read is not refreshed.
        /// </summary>
        List<ICanExecutUpdate> updateableCommands =  new List<ICanExecutUpdate>();

        MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// Assigning subscribes this class's status handlers to the new object through
        /// MeasurementContextViewModelUpdated, which dereferences it, so the value must not be
        /// null.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set
            {
                measurementContextViewModel = value;
                MeasurementContextViewModelUpdated(value);
            }
        }

        MeasurementViewModel measurementViewModel;
        /// <summary>
        /// Assigning subscribes the lens-changed and setting-reloaded handlers to the new object,
        /// so the value must not be null.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            set
            {
                measurementViewModel = value;
                MeasurementViewModelUpdated(value);
            }
        }

        /// <summary>
        /// Supplies the equipment, setting and post-process providers used when result files are
        /// written and post-processing runs at recording exit.
        /// </summary>
        public AppModel AppModel { get; set; }

        /// <summary>
        /// Read by the timepoint, exit and sequencer-selection code for the current measurement,
        /// its protocol and its folder path.
        /// </summary>
        public Experiment Experiment { get; set; }

        /// <summary>
        /// Resolved on every read through MeasurementViewModel, so it throws while
        /// MeasurementViewModel is unset. Exit and live timepoint counting read timelapse settings
        /// from it.
        /// </summary>
        public ImagingProtocol MeasurementSetting {
            get
            {
                return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;
            }
        }
        public EquipmentConfiguration EquipmentConfiguration { get; set; }

        /// <summary>
        /// Holds the preview channel image stacks that are cleared when Rec mode is left.
        /// </summary>
        public MeasurementPrevirewData MeasurementPrevirewData { get; set; }

        /// <summary>
        /// Its revolver model supplies the current objective lens and the lens-changed event used
        /// by several command getters.
        /// </summary>
        public IDeviceManageable DeviceManager { get; set; }

        /// <summary>
        /// Every worker getter copies WaitTaskCompletion from this object, and ExitRecording
        /// switches off its deliverer, so it must be set before any worker is first read.
        /// </summary>
        public Model.Models.R104.ImageAcquisition ImageAcquisition { get; set; }

        /// <summary>アクションリスト操作クラス</summary>
        public ActionListMaker ActionListMaker { get; set; }

        public AnalysisListMaker AnalysisListMaker { get; set; }

        /// <summary>
        /// When false, a getter that checks this flag hands back whatever its field already holds
        /// instead of building a command.
        /// </summary>
        public bool AutoInitialization
        {
            get { return autoInitialization; }
            set { autoInitialization = value; }
        }

        /// <summary>
        /// Every command getter that registers for refresh calls this once, on the first build of
        /// its command.
        /// </summary>
        internal void AppendUpdateableCommands(ICanExecutUpdate command)
        {
            // The command list is changed only on the UI thread. Calls from other threads are
            // marshalled with a blocking Invoke.
            if (System.Threading.Thread.CurrentThread != System.Windows.Application.Current.Dispatcher.Thread)
            {
                // The work is wrapped so the same helper runs on the UI thread.
                Action act = delegate()
                {
                    AppendUpdateableCommands_(command);
                };
                // Invoke waits for the UI thread, so the command is in the list by the time the
                // getter that called this returns it.
                Application.Current.Dispatcher.Invoke(act);
                return;
            }

            AppendUpdateableCommands_(command);  
        }

        /// <summary>
        /// Runs only on the UI thread, which is why the list itself needs no further guarding here.
        /// </summary>
        private void AppendUpdateableCommands_(ICanExecutUpdate command)
        {
            // Each command is added at most once, so it is notified once per status change.
            if (!updateableCommands.Contains(command))
            {
                updateableCommands.Add(command);
            }
        }

        /// <summary>
        /// Wires every status source of the context to this class. Most sources only refresh
        /// commands, while state Entry and Exit events drive the door lock and the preview data.
        /// </summary>
        void MeasurementContextViewModelUpdated(MeasurementContextViewModel newValue)
        {
            // These handlers call RaiseCanExecuteChanged on whatever thread raises the status
            // change, without marshalling.
            newValue.MeasurementStatus.SatusChanged += MeasurementStatus_SatusChanged;
            newValue.EcquipmentStatus.SatusChanged += EquipmentStatus_StatusChanged;
            newValue.AttachmentLoadingStatus.SatusChanged += AttachmentLoadingtStatus_StatusChanged;
            newValue.InterlockStatus.SatusChanged += InterlockStatus_StatusChanged;
            // Unlike the other four, the operation mode handler does not refresh commands. It only
            // clears stored Z bottoms.
            newValue.OperationMode.SatusChanged += OperationMode_StatusChanged;

            //30278306
            newValue.SampleContainerSelected += measurementContext_SampleContainerSelected;

            // DIO-0276 MeasurementStatus.Exitの不備に対処するため、Idle.Entry/Exitを追加
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.idle).Entry += Idle_Entry;
            // The idle Exit subscription is kept even though its handler does nothing.
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.idle).Exit += Idle_Exit;
            // the end of DIO-0276
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.recording).Entry += Recording_Entry;
            // Entering recording locks the door, while entering idle or paused unlocks it, each
            // under the same guard in its handler.
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.recording).Exit += Recording_Exit;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.paused).Entry += Paused_Entry;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.paused).Exit += Paused_Exit;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.recordingIdle).Entry += RecordingIdle_Entry;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.recordingIdle).Exit += RecordingIdle_Exit;
            // These two apply only when a tube pump is mounted, which is the case the state
            // handlers leave alone.
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.loaderOpen).Entry += LoaderOpen_Entry;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.loaderOpen).Exit += LoaderOpen_Exit;
            // Only Rec mode's Exit is hooked. Entering Rec or leaving other modes does not touch
            // the preview data.
            newValue.RecordingMode.GetStatusObject(ERecordingMode.Rec).Exit += RecordingMode_Rec_Exit;

            // Recording-mode changes are refreshed through UpdateCommnads, so a change raised on a
            // background thread is refreshed on the UI thread.
            newValue.RecordingMode.SatusChanged += RecordingMode_SatusChanged;
        }

        /// <summary>
        /// This is the only status handler that goes through UpdateCommnads instead of refreshing
        /// on the raising thread.
        /// </summary>
        void RecordingMode_SatusChanged(object sender, SatusChangedEventArg<ERecordingMode> e)
        {
            UpdateCommnads();
        }

        /// <summary>
        /// Selecting a sample container changes what several commands accept, so all registered
        /// commands are refreshed.
        /// </summary>
        void measurementContext_SampleContainerSelected(object sender, EventArgs e)
        {
            updateableCommands.ForEach((command) => command.RaiseCanExecuteChanged());
        }

        /// <summary>
        /// Both lens-changed events go to one handler, so a lens change raised through either
        /// refreshes all commands once per event.
        /// </summary>
        void MeasurementViewModelUpdated(MeasurementViewModel newValue)
        {
            newValue.CurrentObjectiveLensChanged += newValue_CurrentObjectiveLensChanged;
            newValue.CurrentObjectiveLensChanged2 += newValue_CurrentObjectiveLensChanged;
            newValue.MeasurementSettingReloadedCompleted += newValue_MeasurementSettingReloaded;
        }

        /// <summary>
        /// A reloaded measurement setting can change every command's enabling, so all are
        /// refreshed.
        /// </summary>
        void newValue_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            updateableCommands.ForEach((command) => command.RaiseCanExecuteChanged());
        }

        void newValue_CurrentObjectiveLensChanged(object sender, EventArgs e)
        {
            updateableCommands.ForEach((command) => command.RaiseCanExecuteChanged());
        }

        /// <summary>
        /// Any measurement status change, including each step set by the worker handlers below,
        /// refreshes all registered commands.
        /// </summary>
        void MeasurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            updateableCommands.ForEach((command) => command.RaiseCanExecuteChanged());
        }

        void EquipmentStatus_StatusChanged(object sender, SatusChangedEventArg<EEcquipmentStatus> e)
        {
            updateableCommands.ForEach((command) => command.RaiseCanExecuteChanged());
        }

        void AttachmentLoadingtStatus_StatusChanged(object sender, SatusChangedEventArg<EChamjberLoadingStatus> e)
        {
            updateableCommands.ForEach((command) => command.RaiseCanExecuteChanged());
        }

        void InterlockStatus_StatusChanged(object sender, SatusChangedEventArg<EInterlockStatus> e)
        {
            updateableCommands.ForEach((command) => command.RaiseCanExecuteChanged());
        }

        /// <summary>
        /// Experiment must be set when the mode becomes SingleTimePoint, since its current protocol
        /// is read here.
        /// </summary>
        void OperationMode_StatusChanged(object sender, SatusChangedEventArg<EOperationMode> e)
        {
            // Switching to SingleTimePoint clears the Z bottom stored for each area.
            if (e.NewValue == EOperationMode.SingleTimePoint)
            {
                Experiment.CurrentProtocol.Imaging.Protocol.Wells.ResetZBottomInArea();
            }
        }

        /// <summary>
        /// Refreshes CanExecute for every registered command. Other code can call it to force a
        /// refresh from any thread.
        /// </summary>
        public void UpdateCommnads()
        {
            Action action = () =>
                {
                    updateableCommands.ForEach((command) => command.RaiseCanExecuteChanged());
                };

           // Only background threads are marshalled. A foreground non-UI thread runs the
           // notification directly.
           if (Application.Current != null && Thread.CurrentThread.IsBackground)
           {
               // Invoke blocks the calling background thread until the UI thread has refreshed the
               // commands.
               Application.Current.Dispatcher.Invoke(action);
           }
           else
           {
               // Also taken when there is no WPF application object, so the refresh then runs on
               // the caller's thread.
               action();
           }
        }

        #region システムロック

        /// <summary>
        /// Leaving Rec mode clears the preview channel image stacks.
        /// </summary>
        void RecordingMode_Rec_Exit(object sender, EventArgs e)
        {
            // MeasurementPrevirewData must be assigned by the time Rec mode is left.
            MeasurementPrevirewData.ClearChannelImageStacks();
        }

        /// <summary>
        /// With a water-supplied chambered plate loaded, the door is unlocked while the loader is
        /// open and locked again when it closes.
        /// </summary>
        void LoaderOpen_Entry(object seder, EventArgs e)
        {
            // The pump check reads the temperature device's accessor each time, so it reflects the
            // device as it is now.
            if (IsChamberedWellPlateWithWaterSupplyLoaded)
            {
                SetDoorLocked.Execute(false);
            }   
        }

        void LoaderOpen_Exit(object sender, EventArgs e)
        {
            if (IsChamberedWellPlateWithWaterSupplyLoaded)
            {
                // Closing the loader restores the lock that LoaderOpen_Entry released, but only in
                // the same pump-mounted case.
                SetDoorLocked.Execute(true);
            }

            // The temperature controller is set again after the loader closes, but only on
            // configurations with a temperature control unit.
            if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsTemperatureControlUnit)
            {
                // Runs on every loader close on such configurations, whether or not a pump is
                // mounted.
                MainViewModel.Current.EquipmentStatusViewModel.SetTemperatureController();
            }
        }

        /// <summary>
        /// Unlocks the door on entering idle. With a pump mounted the lock is left to the loader
        /// handlers instead.
        /// </summary>
        private void Idle_Entry(object sender, EventArgs e)
        {
            // TemperatureControllerがインストされていない構成の場合は動作しないようガード
            // ChamberLidLockが正常に開始されていないシステムでも動作しないようガード
            // 撮像プロトコルでチャンバードミクロタイタープレートを指定していない場合は動作しないようガード
            // DeviceStateにIDLEを設定した一連のプロセスの流れの中で行う
            if(this.SetDoorLocked.CanExecute(null) == true)
            {
                // A mounted pump skips the unlock here, so the loader handlers alone decide the
                // lock in that case.
                if (IsChamberedWellPlateWithWaterSupplyLoaded == false)
                {
                    this.SetDoorLocked.Execute(false);
                }
            }
        }
        /// <summary>
        /// Leaving idle does nothing; the lock for the next state is set by that state's Entry
        /// handler.
        /// </summary>
        private void Idle_Exit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Locks the door on entering recording, under the same guard as idle and paused.
        /// </summary>
        private void Recording_Entry(object sender, EventArgs e)
        {
            // TemperatureControllerがインストされていない構成の場合は動作しないようガード
            // ChamberLidLockが正常に開始されていないシステムでも動作しないようガード
            // 撮像プロトコルでチャンバードミクロタイタープレートを指定していない場合は動作しないようガード
            // DeviceStateにRECORDINGを設定した一連のプロセスの流れの中で行う
            if (this.SetDoorLocked.CanExecute(null) == true)
            {
                if (IsChamberedWellPlateWithWaterSupplyLoaded == false)
                {
                    // true locks the door for the whole recording, until idle or paused unlocks
                    // it.
                    this.SetDoorLocked.Execute(true);
                }
            }
        }
        private void Recording_Exit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Pausing unlocks the door as idle does, and in Rec mode also re-selects the current well.
        /// </summary>
        private void Paused_Entry(object sender, EventArgs e)
        {
            // TemperatureControllerがインストされていない構成の場合は動作しないようガード
            // ChamberLidLockが正常に開始されていないシステムでも動作しないようガード
            // 撮像プロトコルでチャンバードミクロタイタープレートを指定していない場合は動作しないようガード
            // DeviceStateにRECORDINGPAUSEを設定した一連のプロセスの流れの中で行う
            if (this.SetDoorLocked.CanExecute(null) == true)
            {
                if (IsChamberedWellPlateWithWaterSupplyLoaded == false)
                {
                    this.SetDoorLocked.Execute(false);
                }
            }

            // Pausing in Rec mode selects the current well in the well plate view again.
            if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
            {
                // MeasurementViewModel.CurrentWell must be non-null here, since its number is read
                // directly.
                int currentw = MainViewModel.Current.MeasurementViewModel.CurrentWell.Number;
                // Passing the same well number again makes the well plate view take it as the
                // current well.
                MainViewModel.Current.WellSelecterViewModel.WellPlateViewModel.CurrentWellChangedExcute(currentw);
            }
        }

        /// <summary>
        /// Leaving paused needs no action; resuming sets recording through the worker's Resumed
        /// handler.
        /// </summary>
        private void Paused_Exit(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// RecordingIdle is reached between timepoints through timelapseWorker_NextTimeWaiting;
        /// entering and leaving it need no door or view change.
        /// </summary>
        private void RecordingIdle_Entry(object sender, EventArgs e)
        {

        }
        private void RecordingIdle_Exit(object sender, EventArgs e)
        {

        }
        #endregion
        #region 各種コマンド
        /// <summary>
        /// This reads whether a tube pump is mounted. A mounted pump is what this class treats as a
        /// water-supplied chambered plate.
        /// </summary>
        public bool IsChamberedWellPlateWithWaterSupplyLoaded
        {
            get
            {
                // Read anew on each call, and the door handlers read it on every state Entry.
                return MainViewModel.Current.EquipmentStatusViewModel.ISITemperature.GetAccessor().IsTubePumpMounted;
            }
        }

        /// <summary>
        /// The worker is created and subscribed on first read. Its events drive the measurement
        /// status through stopping, analyzing and idle.
        /// </summary>
        public AnalysisWorker AnalysisWorker
        {
            // Handlers are attached once, when the worker is created, so repeated reads never
            // subscribe twice.
            get
            {
                if (analysisWorker == null)
                {
                    analysisWorker = new AnalysisWorker();
                    analysisWorker.Completed += new EventHandler(AnalysisWorker_Completed);
                    analysisWorker.Processing += new EventHandler(AnalysisWorker_Processing);
                    analysisWorker.Stop += AnalysisWorker_Stop;
                    analysisWorker.StopCompleted += AnalysisWorker_StopCompleted;
                }

                return analysisWorker;
            }
        }

        /// <summary>
        /// A requested stop shows stopping until StopCompleted sets idle.
        /// </summary>
        void AnalysisWorker_Stop(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.stopping;
        }

        void AnalysisWorker_StopCompleted(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.idle;
        }

        /// <summary>
        /// Analysis in progress is shown as analyzing; both Completed and StopCompleted return to
        /// idle.
        /// </summary>
        void AnalysisWorker_Processing(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.analyzing;
        }

        void AnalysisWorker_Completed(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.idle;
        }

        AnalysisWorker analysisWorker;

        PreviewWorker previewWorker;
        /// <summary>
        /// Private, reached only through MeasurementSequencer and GetMeasurementSequencer.
        /// </summary>
        private PreviewWorker PreviewWorker
        {
            get
            {
                if (previewWorker == null)
                {
                    previewWorker = new PreviewWorker();
                    previewWorker.Completed += new EventHandler(PreviewWorker_Completed);
                    previewWorker.Processing += new EventHandler(PreviewWorker_Processing);
                    previewWorker.Stop += new EventHandler(PreviewWorker_Stop);
                    // A finished stop uses the same handler as completion, so both restore the
                    // saved status.
                    previewWorker.StopCompleted += PreviewWorker_Completed;
                    // The preview, timelapse and live workers all block on the same acquisition
                    // task wait.
                    previewWorker.BlockingWork = ImageAcquisition.WaitTaskCompletion;
                }

                return previewWorker;
            }
        }

        //30727008
        //SingleAcqからプレビューを起動した場合、SingleAcq終了時にm_MeasurementStatusがIdleに戻ってしまうため、
        //SingleAcq実行前のStatusを記憶して終了時にStatusを復元する。
        public EMeasurementStatus MeasurementStatusPrevRecording;

        /// <summary>
        /// The stopping state lasts until StopCompleted runs PreviewWorker_Completed.
        /// </summary>
        void PreviewWorker_Stop(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.stopping;
        }

        void PreviewWorker_Processing(object sender, EventArgs e)
        {
            // The status from before the preview is saved here and restored in
            // PreviewWorker_Completed. A preview started while paused then returns to paused
            // instead of idle.
            MeasurementStatusPrevRecording = MeasurementContextViewModel.MeasurementStatus.Status;

            // Preview runs show as recording, so commands that need idle or paused stay disabled
            // while it runs.
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.recording;
            // The footprint cursor's current T becomes the last timepoint when the preview starts.
            MeasurementContextViewModel.LastTimePoint = MeasurementContextViewModel.FootPrintCursor.T;
        }

        /// <summary>
        /// This also handles a finished stop, so a stopped preview restores the status the same
        /// way.
        /// </summary>
        void PreviewWorker_Completed(object sender, EventArgs e)
        {
            //30727008
            if (MeasurementStatusPrevRecording == EMeasurementStatus.paused)
            {
                // A preview started from paused returns to paused; every other earlier status
                // returns to idle.
                MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.paused;
            }
            else
            {
                MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.idle;
            }

            // The viewer rereads the database so the frames just acquired become visible.
            MainViewModel.Current.ViewerViewModel.DataBaseAccess();
        }

        TimeLapseWorker timelapseWorker;
        /// <summary>
        /// Created on first read like the other workers. Its events carry the timelapse through
        /// recording, paused, recordingIdle and the exit sequence.
        /// </summary>
        private TimeLapseWorker TimelapseWorker
        {
            get
            {
                if (timelapseWorker == null)
                {
                    timelapseWorker = new TimeLapseWorker();
                    timelapseWorker.Completed += timelapseWorker_Completed;
                    timelapseWorker.Paused += timelapseWorker_Paused;
                    timelapseWorker.Resumed += timelapseWorker_Resumed;
                    timelapseWorker.Processing += timelapseWorker_Processing;
                    timelapseWorker.TimePointCountUp += timelapseWorker_TimePointCountUp;
                    timelapseWorker.JobFailed += timelapseWorker_JobFailed;
                    timelapseWorker.NextTimeWaiting += timelapseWorker_NextTimeWaiting;
                    // Stopping and completing both end in timelapseWorker_Completed, so
                    // ExitRecording runs on either path.
                    timelapseWorker.StopCompleted += timelapseWorker_Completed;
                    timelapseWorker.BlockingWork = ImageAcquisition.WaitTaskCompletion;
                }

                return timelapseWorker;
            }
        }

        /// <summary>
        /// The C, Z and F positions of the footprint cursor are reset so the next attempt starts
        /// from the first channel, slice and field. T is left alone, so the timepoint count is
        /// kept.
        /// </summary>
        void timelapseWorker_JobFailed(object sender, JobFailEventArgs e)
        {
            MeasurementContextViewModel.FootPrintCursor.C = 0;
            MeasurementContextViewModel.FootPrintCursor.Z = 0;
            MeasurementContextViewModel.FootPrintCursor.F = 0;

            // The raw exception message is the default alarm text and is replaced only for a
            // defined device alarm code.
            string text = e.InternalException.Message;
            // Device command errors whose code is a defined AlarmDefines value get the formatted
            // alarm message and action. Undefined codes keep the raw exception message. Both are
            // reported under ClosedRecording.
            if (e.InternalException is RemoteDeviceBaseCommandException)
            {
                // Result holds the device's error code and the received data that caused it.
                RemoteDeviceBaseCommandException commandEx = e.InternalException as RemoteDeviceBaseCommandException;

                if (Enum.IsDefined(typeof(AlarmDefines), commandEx.Result.ErrorCode))
                {
                    // The cast is taken only after IsDefined has confirmed the code is an
                    // AlarmDefines member.
                    AlarmDefines define = (AlarmDefines)commandEx.Result.ErrorCode;
                    AlarmInfo info = Provider.Current.GetAlarmInfo(define);
                    AlarmBase alarmBase = new AlarmBase() { Info = info, CausedCommand = commandEx.Result.ReceivedData };
                    // The text becomes the causing command, " : ", the arranged message, a new
                    // line, then the arranged action.
                    text = alarmBase.CausedCommand + " : " + alarmBase.ArengedMessage + System.Environment.NewLine + alarmBase.ArengedAction;
                }
                // Device command failures are always reported as ClosedRecording, whether the code
                // was defined or not.
                Provider.Current.RaiseAlarm(EAlarmKind.action, AlarmDefines.ClosedRecording, false, null, null, null, null, text);
            }
            else if (e.InternalException is RiseErrorException)
            {
                RiseErrorException ex = (e.InternalException as RiseErrorException);
                // This kind of exception carries its own alarm level, code, message arguments,
                // action arguments and causing command, which are passed through with the third
                // argument true.
                Provider.Current.RaiseAlarm(ex.AlarmLevel, ex.AlarmCode, true, null, null, ex.MsgArgs, ex.ActArgs, ex.CauseCommand);
            }
            else
            {
                // Any other exception is reported as ClosedRecording with its raw message.
                Provider.Current.RaiseAlarm(EAlarmKind.action, AlarmDefines.ClosedRecording, false, null, null, null, null, text);
            }

            // The automatic retry dialog is offered only for a single-timepoint style run, that
            // is, not MultiTimePoint and fewer than 2 total timepoints.
            if (MeasurementContextViewModel.OperationMode.Status != EOperationMode.MultiTimePoint
                && MeasurementContextViewModel.TotalTimePoint < 2)
            {
                // Only the timelapse worker offers the retry dialog, even though the live worker
                // shares this handler.
                if (sender is TimeLapseWorker)
                {
                    // Only a completed countdown arms the retry. The handler then waits for the
                    // status to return to idle before starting a new recording.
                    Action<bool, bool, Exception> action = (isCompleted, isAborted, ex) =>
                        {
                            if (isCompleted)
                            {
                                MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                                    timelapseWorker_retryCoHandler;

                            }
                        };
                    // The countdown dialog runs for 180 seconds before its callback reports
                    // completion.
                    MeasurementRetryCounter message = new MeasurementRetryCounter()
                        {
                            TimeSetting_sec = 180
                        };
                    // The callback receives whether the countdown completed, whether it was
                    // aborted, and any exception; only the completed case arms the retry.
                    message.ShowDialog(action);
                }
            }

            // A timelapse failure counts as a forced, exception exit only at the last timepoint. A
            // live recording failure always does.
            if (sender is TimeLapseWorker &&
                    MeasurementContextViewModel.TotalTimePoint == MeasurementContextViewModel.LastTimePoint)
            {
                // At the last timepoint all three flags are set, so ExitRecording will count the
                // recording as incomplete.
                MeasurementContextViewModel.HasStopedRecording = true;
                MeasurementContextViewModel.HasForcedRecordingExit = true;
                MeasurementContextViewModel.HasExceptionExit = true;
            }
            else if (sender is LiveRecordingWorker)
            {
                // A live recording has no timepoint check, so every failure marks it stopped,
                // forced and exception-ended.
                MeasurementContextViewModel.HasStopedRecording = true;
                MeasurementContextViewModel.HasForcedRecordingExit = true;
                MeasurementContextViewModel.HasExceptionExit = true;
            }

            // The connection port is reopened after every failure. Any error from reopening it is
            // ignored so the failure handling above is not interrupted.
            try
            {
                // Reopening the port follows the alarm and the flag updates, so those happen even
                // if the port cannot be reopened.
                MainViewModel.Current.ConnectionManagerViewModel.Source.PortOpen();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on every measurement status change until the status reaches idle. The handler is
        /// then always removed, even if starting the recording throws, so a retry is attempted at
        /// most once per armed failure.
        /// </summary>
        void timelapseWorker_retryCoHandler(object sender, EventArgs e)
        {
            // Status changes from other senders, or to statuses other than idle, leave the handler
            // subscribed for the next change.
            if (sender is StatusManager<EMeasurementStatus> &&  
                (sender as StatusManager<EMeasurementStatus>).Status == EMeasurementStatus.idle)
            {
                try
                {
                    // If StartRecording cannot execute at that moment, no retry starts, but the
                    // finally block still unsubscribes.
                    if (MainViewModel.Current.MainCommands.StartRecording.CanExecute(null))
                    {
                        // The parameter marks this start as a retry.
                        MainViewModel.Current.MainCommands.StartRecording.Execute("Retry Measurement");
                    }
                }
                finally
                {
                    // Removing the handler here keeps one armed failure from starting more than
                    // one recording.
                    MeasurementContextViewModel.MeasurementStatus.SatusChanged -= timelapseWorker_retryCoHandler;
                }
            }
        }

        /// <summary>
        /// Each finished timepoint advances T and records it as the last timepoint. Free disk space
        /// is then checked for one more timepoint before the next one runs.
        /// </summary>
        void timelapseWorker_TimePointCountUp(object sender, EventArgs e)
        {
           //30366749-12-14
            MeasurementContextViewModel.FootPrintCursor.IncT();
            // For example, T of 3 becomes 4 and LastTimePoint becomes 4.
            MeasurementContextViewModel.LastTimePoint = MeasurementContextViewModel.FootPrintCursor.T;

            Experiment exp = Experiment;
            // The storage check uses the imaging protocol of the current measurement, not the
            // window's editing protocol.
            var protocol = Experiment.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol;
            // Only one further timepoint is checked, not the remaining run.
            int timepoint = 1;

            double necessaryDiskFree;
            double dickFreeAtExperimenet;
            // The two outputs give the space needed for the checked timepoints and the space free
            // on the experiment's drive, both used in the message.
            if (EstimateIndexCalculater.IsEnoughStorageFree(protocol, exp, timepoint, out necessaryDiskFree, out dickFreeAtExperimenet) == false)
            {
                // Item1 is the image count of one timepoint; multiplied by 1 it stays the same
                // count.
                int imagescount = EstimateIndexCalculater.GetImagesCountAndSizePer1Time(protocol).Item1 * timepoint;
                // The drive name is the path root without backslashes. For example, a folder on
                // D:\ shows as "D:".
                string driveName = Path.GetPathRoot(exp.ExperimentFolderPath).Trim(new char[] {'\\'});
                // The two parts of the formatted free space are joined before "B" in the message.
                Tuple<String, String> tempDisk = SIValue.GetFormedText(dickFreeAtExperimenet);
                // For example, a D: drive gives "(D:) " followed by the formatted free space and
                // "B.".
                string zanryoDisk = string.Format("({0}) {1}{2}B.", driveName, tempDisk.Item1, tempDisk.Item2);

                // The header line comes first, then the resource text that explains the shortage.
                string header = "Recording Paused. " + System.Environment.NewLine + GlovalResource.Properties.Resources.NotEnoughDiskFreeToTimeLap;

                Tuple<String, String> tempTimeLap = SIValue.GetFormedText(necessaryDiskFree);
                // "#,#" adds thousands separators, so 12000 images show as "12,000". Zero gives an
                // empty string with this format.
                string totalImages = string.Format("Total Images: {0:#,#} ({1}{2}B)  /  Disk Free: {3}", imagescount, tempTimeLap.Item1, tempTimeLap.Item2, zanryoDisk);
                // The margin is the reserve reported by the calculator for the experiment's
                // folder, shown in the same formatted way.
                Tuple<String, String> tempMargin = SIValue.GetFormedText(EstimateIndexCalculater.GetMargin(exp.ExperimentFolderPath));
                string margin = "(margin " + tempMargin.Item1 + tempMargin.Item2 + "B)";
                string text = header + System.Environment.NewLine + totalImages + System.Environment.NewLine + margin;
                // The callback ignores the result, since the dialog only has an OK button.
                var dlgmsg = new DialogMessage(this, text, (r) => { });
                dlgmsg.Caption = "Strage Check";
                dlgmsg.Button = MessageBoxButton.OK;
	            dlgmsg.Icon = MessageBoxImage.Exclamation;
                // The message is sent through the MVVM Light messenger, and the view that receives
                // DialogMessage shows it.
                MessengerInstance.Send(dlgmsg);

                // The same text is written to the operation log so the pause reason is recorded.
                Provider.Current.WriteLog(new OperationLog { Information = text });
                // Pause and stop run on a pool thread so this event handler returns first. Pausing
                // before stopping puts the status into the paused state, which keeps the GUI
                // usable while the stop runs.
                Task.Run(
                    () =>
                        {
                            // Yields the pool thread once before the commands run.
                            Thread.Sleep(0);//念のため
                            PauseNowCommand.Execute("DiskFreeCaution");//GUIを触れるようにMeasurementStatusをRecordingPause化
                            stopRecording.Execute("DiskFreeCaution");
                        }
                    ); 
            }
            else
            {
                // When space is enough, the status goes back to recording and a memory report is
                // logged for every timepoint.
                MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.recording;
                // Each timepoint with enough space writes a memory report to the trace log.
                string log = MemoryDiagnostics.CollectMemoryInfo();
                Provider.Current.WriteLog(new TraceLog { Information = log, ClassName = GetType().ToString(), MethodName = "TimePointCountUp" });
            }
        }

        /// <summary>
        /// The timelapse worker's Processing event does nothing; recording is set on each timepoint
        /// count and on resume.
        /// </summary>
        void timelapseWorker_Processing(object sender, EventArgs e)
        {
        }

        void timelapseWorker_Resumed(object sender, EventArgs e)
        {
            // Shared by the timelapse and live workers, so resuming either shows recording.
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.recording;
        }

        void timelapseWorker_Paused(object sender, EventArgs e)
        {
            // Shared by both workers as well; the live worker also calls
            // liveRecordingWorker_Paused, which does nothing.
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.paused;
        }

        /// <summary>
        /// The timelapse and live workers both use this handler for normal completion and for a
        /// finished stop.
        /// </summary>
        void timelapseWorker_Completed(object sender, EventArgs e)
        {
            // The status bar's timelapse timer is turned off before the exit sequence starts.
            MainViewModel.Current.StatusNoticeViewModel.SetTimelapsTimerStatus(false);

            // ExitRecording returns after queuing the file writing; idle is set later by
            // ExitRecordingAfterPostproces.
            ExitRecording();
        }

        /// <summary>
        /// Added alongside timelapseWorker_Paused for the live worker; it performs nothing.
        /// </summary>
        void liveRecordingWorker_Paused(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Analysis errors pause and then stop the recording. The alarm shows the inner exception's
        /// message when there is one.
        /// </summary>
        public void  ImageDelivererForAnalysis_ErrorOccurredImageAnalyzer(Exception e)
        {
            // Pause runs before stop, both with a null parameter.
            PauseRecording.Execute(null);
            StopRecording.Execute(null);
            // Errors wrapped by the analyzer show the inner message; unwrapped ones show their
            // own.
            string text = e.InnerException != null ? e.InnerException.Message : e.Message;
            // Reported as a control alarm with the ImageAnalysisException code.
            Provider.Current.RaiseAlarm(EAlarmKind.control, AlarmDefines.ImageAnalysisException, false, null, null, null, null, text);
        }
        //生計測・露光後計測判定は計測中に行う。前回はExitRecording()で行っていた。
        private void ExitRecording()
        {
            // The current measurement is captured once and passed through the background worker to
            // the later steps.
            Measurement measurement = Experiment.CurrentMeasurement;
            var imagingProtocol = measurement.Protocol;
            MeasurementProtocol measurementProtocol = measurement.Protocol.MeasurementProtocol;

            // Delivery to analysis and to the image writer is shut off before the end time is
            // stamped, so no more images are taken into this measurement.
            ImageAcquisition.Deliverer.IsDelivarableToAnalysis = false;
            // The end time is stamped only after both deliveries have been turned off.
            ImageAcquisition.Deliverer.IsDelivarableToImageWriter = false;
            MeasurementContextViewModel.Source.MeasurementEndTime = DateTime.Now;

            // The total is overwritten with the selected iteration count, not the number of
            // timepoints actually taken.
            MeasurementContextViewModel.TotalTimePoint = MeasurementSetting.TimelapsSetting.SelectedIteration;
            // The recording counts as complete only when none of the forced-exit, stopped or
            // exception flags is set. .Value throws if any of them is still null here.
            var isComplete = !MeasurementContextViewModel.HasForcedRecordingExit.Value &&
                        !MeasurementContextViewModel.HasStopedRecording.Value &&
                        !MeasurementContextViewModel.HasExceptionExit.Value;
            // HasCompleted later picks "Completed" or "Stop Completed" in the status bar and
            // whether post-processing runs.
            MeasurementContextViewModel.HasCompleted = isComplete;
            // The magnification in use at exit is copied into the context with the other
            // end-of-recording values.
            MeasurementContextViewModel.CurrentMagnificationRatio = MeasurementViewModel.CurrentMagnificationRatio;

            // Analysis result: an unhandled analysis abort or an exception exit gives error. An
            // analysis that did not complete gives warning. Otherwise it is success.
            if (measurementProtocol.AnalysisProtocol != null && measurementProtocol.AnalysisProtocol.DoAnalyze)
            {
                // The analysis error handler is removed here. No further analysis errors reach it
                // after the recording has ended.
                ImageAcquisition.Deliverer.ImageDelivererForAnalysis.ErrorOccurredImageAnalyzer -= ImageDelivererForAnalysis_ErrorOccurredImageAnalyzer;

                // The analysis end time is the measurement end time, since analysis stops with
                // delivery.
                MeasurementContextViewModel.Source.AnalysisEndTime = MeasurementContextViewModel.Source.MeasurementEndTime;
                // Analysis counts as completed exactly when the recording did.
                MeasurementContextViewModel.Source.HasAnalysisCompleted = MeasurementContextViewModel.HasCompleted;
                // success is kept only if neither check below changes it.
                EMeasurementResult result = EMeasurementResult.success;
                if (ImageAcquisition.Deliverer.ImageDelivererForAnalysis.UnhandledAbortFlag
                    || MeasurementContextViewModel.HasExceptionExit.Value)
                {
                    // For example, a live failure sets HasExceptionExit, so the analysis result is
                    // error even if the analyzer did not abort.
                    result = EMeasurementResult.error;
                }
                else if (!MeasurementContextViewModel.Source.HasAnalysisCompleted.Value)
                {
                    // A recording stopped by the user without an exception falls here and gives
                    // warning.
                    result = EMeasurementResult.warning;
                }

                MeasurementContextViewModel.AnalysisResult = result;
            }

            // The recording folder lies inside the experiment folder under the measurement's
            // folder name.
            var recordingFolderPath = Path.Combine(Experiment.ExperimentFolderPath, measurement.RecordingItems.FolderName);
            // With a container selected, the flag stays false and the two attachments stay null,
            // so nothing is restored afterwards.
            bool fixFlag = false;
            Attachment fixAttachment = null;
            AdditionalAttachment fixAdditionalAttachment = null;
            // With no sample container selected, the current attachments are cloned and the set
            // used for this recording is read back from its saved data. fixFlag tells
            // ExitRecordingAfterPostproces to restore the clones.
            if (MeasurementContextViewModel.SelectedSampleContainer == null)
            {
                // The clones keep the attachments that were in place, so they can be put back
                // after the recorded ones were used for saving.
                fixAttachment = MeasurementContextViewModel.AttachmentProvider.Attachment.Clone() as Attachment;
                // The additional attachment is optional; a null one stays null in the saved set.
                fixAdditionalAttachment = MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment != null
                        ? MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment.Clone() as AdditionalAttachment
                        : null;
                fixFlag = true;

                // Reads the protocol saved in the recording folder to get back the attachment,
                // additional attachment and container actually used.
                var resetValue = GetMeasurementedAttachmentAndContainer(recordingFolderPath);
                // Item3 is the container, and Item1 and Item2 are the attachments.
                MeasurementContextViewModel.Source.SelectedSampleContainer = resetValue.Item3;
                // The recorded attachments are put in place before the result files are written on
                // the background worker.
                MeasurementContextViewModel.AttachmentProvider.SetAttachment(resetValue.Item1, resetValue.Item2);
            }

            // Result files are written off the UI thread. The completion callback receives the
            // same argument array back through e.Result.
            BackgroundWorker worker = new BackgroundWorker();
            // A new worker is made for each exit and released in its completion handler.
            worker.DoWork += Woker_DoWork;
            // BackgroundWorker raises RunWorkerCompleted through the synchronization context
            // captured when RunWorkerAsync is called.
            worker.RunWorkerCompleted += Woker_RunWorkerCompleted;
            // Element order is measurement, folder path, isComplete, fixFlag, attachment,
            // additional attachment. Woker_RunWorkerCompleted reads them by these indexes.
            worker.RunWorkerAsync(new object[] { measurement, recordingFolderPath, isComplete, fixFlag, fixAttachment, fixAdditionalAttachment });
        }

        private void Woker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Index 0 is the measurement placed first by ExitRecording.
            Measurement measurement = (e.Argument as object[])[0] as Measurement;
            // A fresh writer is used for each exit.
            MeasurementResultsWriter writer = new MeasurementResultsWriter();
            // Measurement-end files use the experiment, the measurement, both providers and the
            // acquisition object.
            writer.SaveFilesOfMeasurementEnd(Experiment, measurement, AppModel.EquipmentProvider, AppModel.SettingProvider, ImageAcquisition);
            // Analysis-end files are saved after measurement-end files, using the status as it
            // stands at that moment.
            writer.SaveFilesOfAnalysisEnd(Experiment.ExperimentFolderPath, measurement, AppModel.SettingProvider, MeasurementContextViewModel.MeasurementStatus.Status);
            // Passing the arguments through lets the completion handler rebuild the values
            // captured in ExitRecording.
            e.Result = e.Argument;

            // If anything in the save created a dispatcher on this pool thread, it is shut down so
            // it does not stay attached to the thread.
            System.Windows.Threading.Dispatcher dispatcher = System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);
            // FromThread returns null when no dispatcher was created on this thread, so nothing
            // happens then.
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
            {
                dispatcher.InvokeShutdown();
            }
        }

        /// <summary>
        /// The handlers are removed before the worker is disposed, so nothing keeps the finished
        /// worker alive. If DoWork threw, e.Result throws here instead.
        /// </summary>
        private void Woker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The same array built in ExitRecording comes back here through the worker's result.
            object[] args = e.Result as object[];
            Measurement measurement = args[0] as Measurement;
            string measurementPath = (string)args[1];
            // The completion flag computed in ExitRecording before the files were written.
            bool hasCompleted = (bool)args[2];
            // When true, the attachment clones at indexes 4 and 5 are restored at the end.
            bool fixFlag = (bool)args[3];
            Attachment fixAttachment = args[4] as Attachment;
            AdditionalAttachment fixAdditionalAttachment = args[5] as AdditionalAttachment;

            // The sender is the worker that ExitRecording created for this exit.
            BackgroundWorker worker = sender as BackgroundWorker;
            worker.DoWork -= Woker_DoWork;
            worker.RunWorkerCompleted -= Woker_RunWorkerCompleted;
            // Disposing ends this worker's part; nothing else holds it.
            worker.Dispose();

            // Continues the exit with the unpacked values.
            ExitRecordingAfterResultFile(measurementPath, measurement, hasCompleted, fixFlag, fixAttachment, fixAdditionalAttachment);
        }

        private void ExitRecordingAfterResultFile(string measurementPath, Measurement measurement, bool hasCompleted, bool fixFlag, Attachment fixAttachment, AdditionalAttachment fixAdditionalAttachment)
        {
            // The experiment description and measurement folder list are refreshed so the new
            // measurement appears.
            MainViewModel.Current.ExperimentViewModel.ResetDescription();
            Experiment.LookUpMeasurementFolder();
            // The viewer's Z image type follows the image file settings of the measurement just
            // recorded.
            SaveImageFileInfo imageFileInfo = measurement.Protocol.MeasurementProtocol.ImagingProtocol.ImageFileInfo;
            MainViewModel.Current.ViewerViewModel.UpdateViewZImageType(imageFileInfo);

            // HasCompleted was set in ExitRecording and is non-null here.
            string status = MeasurementContextViewModel.HasCompleted.Value ? "Completed" : "Stop Completed";
            // Only the status text is set; the other arguments are null.
            MainViewModel.Current.StatusNoticeViewModel.SetStatusValue(null, status, null, null, null);

            // The recording exit is logged before the measurement log is closed.
            Provider.Current.WriteLog(new OperationLog { Information = "Recording Exit", });
            Provider.Current.CloseMeasurementLog();

            // Post-processing is switched to work before it is started.
            Model.Models.AppModel.CurrentInstance.PostprocessProvider.ChangeCVPPStatus(CVPPMode.work);

            // Post-processing runs only for a complete recording. Its callback finishes the exit.
            // Otherwise the exit finishes at once.
            if (hasCompleted)
            {
                // The callback closes the exit only after post-processing has finished.
                Action action = new Action(() =>
                {
                    ExitRecordingAfterPostproces(fixFlag, fixAttachment, fixAdditionalAttachment);
                });
                // Post-processing runs the measurement's post-process list on its recording
                // folder.
                AppModel.PostprocessProvider.ExecPostprocess(measurementPath, measurement.Protocol.MeasurementProtocol.PostProcessList, action);
                return;
            }

            // Incomplete recordings skip post-processing and close the exit at once.
            ExitRecordingAfterPostproces(fixFlag, fixAttachment, fixAdditionalAttachment);
        }

        private void ExitRecordingAfterPostproces(bool fixFlag, Attachment fixAttachment, AdditionalAttachment fixAdditionalAttachment)
        {
            // The attachments and the null container that were in place before the recording are
            // put back. This covers the case where ExitRecording swapped in the recorded ones.
            if (fixFlag == true)
            {
                // The container goes back to null, which was the state that set the flag in
                // ExitRecording.
                MeasurementContextViewModel.Source.SelectedSampleContainer = null;
                // The clones made in ExitRecording are put back in place.
                MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.SetAttachment(fixAttachment, fixAdditionalAttachment);
            }

            // Idle is set only after post-processing, so commands that require idle stay disabled
            // until then.
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.idle;

            // The viewer rereads the database now that the files and post-processing are done.
            MainViewModel.Current.ViewerViewModel.DataBaseAccess();

            // The start command is told that the recording exit has finished.
            StartRecording.OnExitRecordingEvent();
        }

        void timelapseWorker_NextTimeWaiting(object sender, NextTimeWaitingEventArgs e)
        {
            // Between timepoints the status is recordingIdle; the next count-up or resume sets
            // recording again.
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.recordingIdle;
        }

        /// <summary>
        /// Rebuilds the attachment, additional attachment and container from the protocol saved in
        /// a measurement folder.
        /// </summary>
        Tuple<Attachment, AdditionalAttachment, SampleContainer> GetMeasurementedAttachmentAndContainer(string measurementPath)
        {
            string notUse = null;
            // The second output of the read is not used here.
            MeasurementProtocol protocol = ProtocolProvider.ReadProtocolFromMeasurementData(measurementPath, null, out notUse);
            AttachmentsInformation attach = MainViewModel.Current.EquipmentProvider.AttachmentsInformation;
            ContainersInformation containers = MainViewModel.Current.EquipmentProvider.ContainersInformation;

            // Paths in the saved protocol are resolved against the folder that holds the
            // measurement folder.
            var parentFolderPath = Path.GetDirectoryName(measurementPath);
            // The attachment path must be present; only the additional attachment path may be
            // null.
            var attch = attach.GetAttachment(protocol.MeasurementTarget.AttachmentPath, parentFolderPath);
            AdditionalAttachment addAttach = null;
            // With no additional attachment path, Item2 of the result is null.
            if (protocol.MeasurementTarget.AdditionalAttachmentPath != null)
            {
                addAttach = attach.GetAdditionalAttachment(protocol.MeasurementTarget.AdditionalAttachmentPath, parentFolderPath);
            }
            // The container is resolved in the same way against the parent folder.
            SampleContainer container = containers.GetSampleContainer(protocol.MeasurementTarget.ContainerPath, parentFolderPath);
            return new Tuple<Attachment, AdditionalAttachment, SampleContainer>(attch, addAttach, container);
        }

        private LiveRecordingWorker liveRecordingWorker;
        /// <summary>
        /// Created on first read. Its events share the timelapse handlers for completion, pausing,
        /// resuming, failure and stop.
        /// </summary>
        private LiveRecordingWorker LiveRecordingWorker
        {
            get
            {
                if (liveRecordingWorker == null)
                {
                    
                    liveRecordingWorker = new LiveRecordingWorker();
                    liveRecordingWorker.Completed += new EventHandler(timelapseWorker_Completed);
                    liveRecordingWorker.Paused += new EventHandler(timelapseWorker_Paused);
                    // Reading the property inside its own getter returns the field assigned just
                    // above, so nothing is created twice.
                    LiveRecordingWorker.Paused += new EventHandler(liveRecordingWorker_Paused);
                    liveRecordingWorker.Resumed += timelapseWorker_Resumed;
                    liveRecordingWorker.Processing += liveRecordingWorker_Processing;
                    liveRecordingWorker.TimePointCountUp += liveRecordingWorker_TimePointCountUp;
                    // Live failures go through the same alarm and flag logic, with the live branch
                    // marking the forced exit.
                    liveRecordingWorker.JobFailed += new EventHandler<JobFailEventArgs>(timelapseWorker_JobFailed);
                    // A finished stop also runs the exit sequence through
                    // timelapseWorker_Completed.
                    liveRecordingWorker.StopCompleted += timelapseWorker_Completed;
                    liveRecordingWorker.BlockingWork = ImageAcquisition.WaitTaskCompletion;
                    // The callback-based blocking work uses the same acquisition wait as the plain
                    // one.
                    liveRecordingWorker.BlockingWorkWithCallbackEvent = ImageAcquisition.WaitTaskCompletion;
                }

                return liveRecordingWorker;
            }
        }

        /// <summary>
        /// Each live run sets recording as soon as it starts processing.
        /// </summary>
        void liveRecordingWorker_Processing(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.recording;
        }

        /// <summary>
        /// Advances the timepoint for the live worker. Select types other than Manual and Auto
        /// leave T and the last timepoint unchanged.
        /// </summary>
        void liveRecordingWorker_TimePointCountUp(object sender, EventArgs e)
        {
            var timelapseSelectType = MeasurementSetting.TimelapsSetting.TimelapseSelectType;
            switch (timelapseSelectType)
            {
                case ETimelapseSelectType.Manual:
                    {
                        MeasurementContextViewModel.FootPrintCursor.IncT();

                        // Manual mode sets the last timepoint to the new T, as the timelapse
                        // handler does.
                        MeasurementContextViewModel.LastTimePoint = MeasurementContextViewModel.FootPrintCursor.T;
                    }
                    break;
                case ETimelapseSelectType.Auto:
                    {
                        MeasurementContextViewModel.FootPrintCursor.IncT();

                        int num = MeasurementContextViewModel.FootPrintCursor.T;
                        if (MeasurementContextViewModel.LastTimePoint.HasValue)
                        {
                            // Auto mode never lowers the last timepoint. For example, with
                            // LastTimePoint 5 and T becoming 3, it stays 5.
                            num = Math.Max(MeasurementContextViewModel.LastTimePoint.Value, num);
                        }
                        MeasurementContextViewModel.LastTimePoint = num;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the one worker whose exact runtime type equals the given type. Single throws if
        /// none match. Asking for a base type or an interface never matches, because only exact
        /// types are compared.
        /// </summary>
        public IRecordable GetMeasurementSequencer(Type name)
        {
            // Reading these three properties creates each worker and subscribes its handlers, even
            // when only one of them is wanted.
            return
                new List<IRecordable>() { TimelapseWorker, LiveRecordingWorker, PreviewWorker }
                .Where(
                rec =>
                rec.GetType() == name
                ).Single();
        }

        /// <summary>
        /// Recomputed on each read from the recording mode and the current protocol, so it can
        /// change between reads.
        /// </summary>
        public IRecordable MeasurementSequencer
        {
            get
            {

                // Preview is used whenever the recording mode is not Rec, so neither the protocol
                // nor the live conditions are looked at in that case.
                if (MeasurementContextViewModel.RecordingMode.Status != ERecordingMode.Rec)
                {
                    return this.PreviewWorker;
                }

                // Rec mode decides from the current imaging protocol of the experiment.
                ImagingProtocol protocol = Experiment.CurrentImagingProtocol;

                // A select type other than Manual or Auto keeps this false and gives the timelapse
                // worker.
                bool isLiveCondition = false;
                switch (protocol.TimelapsSetting.TimelapseSelectType)
                {
                    case ETimelapseSelectType.Manual:
                        {
                            // With manual timelapse, the live path is possible only with zero
                            // interval, no timelapse events and exactly one field. Any one of
                            // these failing sends the recording to the timelapse worker.
                            isLiveCondition =
                                    protocol.TimelapsSetting.Interval == TimeSpan.FromSeconds(0) &&
                                    protocol.TimelapsSetting.TimelapsEventList.Count == 0 &&
                                    StartRecording.TotalFieldCount == 1;
                        }
                        break;
                    case ETimelapseSelectType.Auto:
                        {
                            // Auto timelapse starts as a live candidate. The checks below can
                            // still take that away.
                            isLiveCondition = true;
                        }
                        break;

                }
                // The enabled channels are computed for each area only to count them.
                IEnumerable<Channel> enabledChannels = null;
                if (isLiveCondition)
                {
                    AppProvider appProvider = Model.Models.AppModel.CurrentInstance.SettingProvider;
                    EquipmentProvider epProvider = Model.Models.AppModel.CurrentInstance.EquipmentProvider;
                    // Manual mode reaches the default branch below.
                    switch (protocol.TimelapsSetting.TimelapseSelectType)
                    {
                        case ETimelapseSelectType.Auto:
                            {
                                // In Auto mode, a protocol that analyses images during recording
                                // cannot use the live worker.
                                isLiveCondition &= !Experiment.CurrentProtocol.Analysis.Source.AnalysisProtocol.DoAnalyze;
                            }
                            break;
                        default:
                            {
                                // Only when an autofocus unit is fitted does enabled autofocus
                                // rule out the live path. Soft focus rules it out on every
                                // configuration.
                                if (epProvider.OptionUnits.IsAutoFocusUnit)
                                {
                                    // With the unit fitted, either autofocus or soft focus enabled
                                    // removes the live path.
                                    isLiveCondition &=
                                            protocol.FocusSetting.IsAutoFocusEnabled == false
                                            && protocol.FocusSetting.IsSoftFocusEnabled == false;
                                }
                                else
                                {
                                    // Without the unit, the autofocus setting is not looked at at
                                    // all.
                                    isLiveCondition &=
                                            protocol.FocusSetting.IsSoftFocusEnabled == false;
                                }
                                break;
                            }
                    }

                    // Every area of every enabled well must have exactly one enabled channel and
                    // one Z slice. A single area with two channels or a Z stack sends the whole
                    // recording to the timelapse worker.
                    foreach (var well in protocol.EnabledWells)
                    {
                        // Reset for each well, so one well's sub item is never carried into the
                        // next.
                        MeasurementSettingSubItem subitem = null;
                        // In well-keyed mode the sub item is looked up once per well and reused
                        // for all its areas. In area-keyed mode it is replaced for each area.
                        if (protocol.SubItemKeyMode == ESubItemKeyMode.Well)
                        {
                            // The well's own sub item, which may be null.
                            subitem = protocol.GetSubItemByWell(well);
                        }

                        // When all wells share one setting, the shared areas are walked for each
                        // enabled well instead of the well's own areas.
                        foreach (var area in protocol.Wells.UsesSameSettingParWell ? protocol.Wells.SameSetting.Areas : well.Areas)
                        {
                            // In area-keyed mode each area gets its own lookup; in well-keyed mode
                            // the well's sub item is kept.
                            subitem = protocol.SubItemKeyMode == ESubItemKeyMode.Area ? protocol.GetSubItemByArea(area) : subitem;

                            // With no sub item, the protocol-wide channel list and Z setting
                            // apply.
                            enabledChannels =
                            (subitem == null ? protocol.ChannelList : subitem.Channels)
                                .Where(ch => ch.IsEnabled);
                            // For example, an area with channels 1 and 3 enabled counts 2 and
                            // removes the live path for the whole recording.
                            isLiveCondition &= enabledChannels.Count() == 1;

                            // Slices come from the same source as the channels for this area.
                            int slices = subitem == null ? protocol.ZSetting.Slices : subitem.ZSetting.Slices;
                            isLiveCondition &= slices == 1;
                        }
                    }
                }
                // If the protocol has no enabled wells, the loops never run, so a candidate that
                // passed the checks above still gets the live worker.
                if (isLiveCondition)
                {
                    // Returning the property creates the live worker and subscribes its handlers
                    // if this is its first read.
                    return LiveRecordingWorker;
                }
                else
                {
                    // Every case that failed a check above is recorded by the timelapse worker.
                    return TimelapseWorker;
                }
            }
        }
        /// <summary>
        /// Acquisition settings are reset before the sequencer is chosen. The live worker's
        /// delegates and indexes are rebuilt only when the protocol selects the live path.
        /// </summary>
        public void InitializeSequencer()
        {
            // Called before recording starts, so the acquisition holds no settings from the
            // previous run.
            ImageAcquisition.ResetSequentialAcquisitionSetting();
            // MeasurementSequencer is evaluated here and again inside the property, so the
            // protocol must not change in between.
            if (MeasurementSequencer is LiveRecordingWorker)
            {
                // These defaults cover manual mode. Auto mode overwrites CancelRequestEnabled and
                // ForceReset in SetLiveRecordingWorkerProperty.
                LiveRecordingWorker.CancelRequestEnabled = () => true;
                // The well and field indexes collect the positions already visited in this
                // recording. They must start empty, or IsLastPosition would report the last
                // position too early.
                LiveRecordingWorker.WellIndex.Clear();
                // Both indexes are dictionaries keyed by the number, so a visited number is
                // counted once.
                LiveRecordingWorker.FieldIndex.Clear();
                // In manual mode the progress count is never forced.
                LiveRecordingWorker.ForceReset = (int jobcount) => { };

                ImagingProtocol protocol = Experiment.CurrentImagingProtocol;
                // The protocol is read again here for the live worker's settings.
                SetLiveRecordingWorkerProperty(protocol);
            }
        }
        /// <summary>
        /// Connects ImageAcquisition to the live worker for one recording. It must run after the
        /// live worker exists, since it reads its backing field at the end.
        /// </summary>
        private void SetLiveRecordingWorkerProperty(ImagingProtocol mes)
        {
            // Handlers from a previous recording are removed first, so a repeated call never
            // leaves two subscriptions. Removing a handler that was never added has no effect.
            ImageAcquisition.BeginAcqireFieldImage -= LiveRecordingWorker.RestartMeasurement;
            // Both removals run in every mode, so a manual run after an auto run leaves these
            // events unhooked.
            ImageAcquisition.EndAcquireFieldImage -= LiveRecordingWorker.BlockingWorkForFastTimelapse;  

            // Manual timelapse uses the WithSlight acquisition mode. Auto timelapse uses
            // AsFastAsPossible.
            ImageAcquisition.AcquisitionMode =
                    mes.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Manual ?
                        EAcquisitionMode.WithSlight :
                        EAcquisitionMode.AsFastAsPossible;

            // These delegates hand the acquisition's decisions about the next timepoint over to
            // the live worker.
            ImageAcquisition.CanNextAcquisitionExecuteFunc = (b) => { return LiveRecordingWorker.CanNextTimeLapExecute(b); };
            // The acquisition asks the worker whether another timepoint may run and then runs it
            // through the worker.
            ImageAcquisition.ExecuteNextAcquisition = (b, c) => { LiveRecordingWorker.RunNextTimeLap(b, c); };
            // The acquisition asks the worker whether enough has been acquired for a given value.
            ImageAcquisition.IsEnoughToAcquireed = (t) => LiveRecordingWorker.IsEnoughToAcquireed(t);
            // Each acquired position adds its well and field number to the indexes once. Their
            // counts are compared with the cursor's W_Count and F_Count in IsLastPosition.
            ImageAcquisition.SetFootPrintCursor = (f) =>
            {

                // For example, a cursor at well 2 and field 5 adds key 2 to the well index and key
                // 5 to the field index, each only if missing.
                int wNumber = f.W;
                int fNumber = f.F;
                if (!LiveRecordingWorker.WellIndex.ContainsKey(wNumber))
                {
                    LiveRecordingWorker.WellIndex.Add(wNumber, wNumber);
                }
                if (!LiveRecordingWorker.FieldIndex.ContainsKey(fNumber))
                {
                    LiveRecordingWorker.FieldIndex.Add(fNumber, fNumber);
                }
                // The image is forced to refresh whenever a pause is forced. In manual mode this
                // is whatever PauseForced the worker already holds.
                f.IsForceImageUpdate = LiveRecordingWorker.PauseForced();
            };

            // Only Auto mode hooks the field-image begin and end events. In manual mode they stay
            // unhooked after the removals above.
            if (mes.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Auto)
            {
                // Each field acquisition start lets the live worker restart the measurement.
                ImageAcquisition.BeginAcqireFieldImage += LiveRecordingWorker.RestartMeasurement;

                // Each field acquisition end runs the worker's blocking step for fast timelapse.
                ImageAcquisition.EndAcquireFieldImage += LiveRecordingWorker.BlockingWorkForFastTimelapse;

                // A cancel is requested only when HasForcedRecordingExit is explicitly true. A
                // null value counts as false.
                LiveRecordingWorker.CancelRequestEnabled = () =>
                {
                    bool isCancelRequested = false;
                    var hasForcedRecordingExit = MeasurementContextViewModel.HasForcedRecordingExit;
                    if (hasForcedRecordingExit.HasValue && hasForcedRecordingExit == true)
                    {
                        isCancelRequested = true;
                    }
                    return isCancelRequested;
                };

                // Same test as CancelRequestEnabled, so a forced exit both requests a cancel and
                // forces the image update.
                LiveRecordingWorker.PauseForced = () =>
                {
                    bool isCancelRequested = false;
                    var hasForcedRecordingExit = MeasurementContextViewModel.HasForcedRecordingExit;
                    if (hasForcedRecordingExit.HasValue && hasForcedRecordingExit == true)
                    {
                        isCancelRequested = true;
                    }
                    return isCancelRequested;
                };

                // A forced exit makes the current position count as the last one, so the worker
                // can finish the cycle. Otherwise the last position is reached once as many
                // distinct wells and fields have been seen as the cursor holds. For example, with
                // W_Count 2 and F_Count 3 it is reached after wells 1 and 2 and three field
                // numbers have each appeared.
                LiveRecordingWorker.IsLastPosition = () =>
                {
                    // Starts false and is set by one of the two branches below.
                    bool isLastMeasurementPosition = false;
                    {
                        var hasForcedRecordingExit = MeasurementContextViewModel.HasForcedRecordingExit;
                        if (hasForcedRecordingExit.HasValue && hasForcedRecordingExit == true)
                        {
                            isLastMeasurementPosition = true;
                        }
                        else
                        {
                            FootPrintCursor footprint = MeasurementContextViewModel.FootPrintCursor;
                            // Values.Count is the number of distinct numbers seen, since each key
                            // was added once.
                            isLastMeasurementPosition = LiveRecordingWorker.WellIndex.Values.Count == footprint.W_Count
                                   && LiveRecordingWorker.FieldIndex.Values.Count == footprint.F_Count;
                        }
                    }
                    return isLastMeasurementPosition;
                };

               // The progress view's completed job count is overwritten with the count the worker
               // reports.
               LiveRecordingWorker.ForceReset = (int jobcount) =>
                {
                    //30278468
                    MainViewModel.Current.StatusNoticeViewModel.ProgressControlViewModel.CompletedJobCount = jobcount;
                };
            }

            // This uses the backing field. The LiveRecordingWorker property read above has already
            // created it.
            liveRecordingWorker.TimelapseSelectType = mes.TimelapsSetting.TimelapseSelectType;
        }

        /// <summary>
        /// Backing fields for the lazily built commands. Each stays null until its getter runs with
        /// AutoInitialization true.
        /// </summary>
        ProtcolTargetChangeCommand protcolTargetChangeCommand;
        AutoPreviewModeChangeCommand autoPreviewModeChange;
        ChangeObjectiveLensCommand changeObjectiveLens;
        OpenLoaderCommand openLoaderCommand;
        CloseLoaderCommand closeLoaderCommand;
        InitializeDeviceCommand initializeDevice;
        LiveStartCommand liveStart;
        LiveStopCommand liveStop;
        StartRecordingCommand startRecording;
        StartPreRecordingAcquisionCommand startPreRecording;
        StopPreRecordingCommand stopPreRecording;
        StartMapAcquisionCommand startMapAcquision;
        StopMapAcquisionCommand stopMapAcquision;
        StartCurrentAreaAcquisionCommand startCurrentAreaAquision;
        StopCurrentAreaAcquisionCommand stopCurrentAreaAcquision;
        StartSnapSingleAcquisionCommand startSnapSingleAcquisionCommand;
        StartOneClickAcquisionCommand startOneClickAcquision;
        StopOneClickAcquisionCommand stopOneClickAcquision;
        AutoFocusExecCommand autoFocusExec;
        MeasureCoverGlassThicknessCommand measureCoverGlassThicknessCommand;
        PauseRecordingCommand pauseRecording;
        PauseNowCommand pauseNowCommand;
        StopRecordingCommand stopRecording;
        StartExcitationCommand startExcitation;
        StopExcitationCommand stopExcitation;
        SetLaserEnhancementCommand setLaserEnhancementCommand;
        SetPinholediskSpeedCommand setPinholediskSpeedCommand;
        SelectPinholeDiskCommand selectPinholeDiskCommand;
        SetPreparedSlideAttachmentCommand setPreparedSlideAttachmentCommand;
        SetDoorLockedCommand setDoorLockedCommand;
        SampleZSearchCommand sampleZSearchCommand;
        RegistSampleContainerCommand registSampleContainerCommand;
        SaveAsSampleContainerCommand saveAsSampleContainerCommand;
        RemoveSampleContainerCommand removeSampleContainerCommand;
        StartSingleObjectAnalysisCommand startSingleObjectAnalysisCommand;
        /// <summary>
        /// The single-object and one-field stops are separate instances of the same type, each made
        /// with its own analysis mode.
        /// </summary>
        StopAnalysisCommand stopSingleObjectAnalysisCommand;
        StartSingleObjectMethodPreviewCommand startSingleObjectMethodPreviewCommand;
        StartOneFieldAnalysisCommand startOneFieldAnalysisCommand;
        StopAnalysisCommand stopOneFieldAnalysisCommand;
        StartPreAnalysisCommand startPreAnalysisCommand;
        StartPastAnalysisCommand startPastAnalysisCommand;
        StopPreAnalysisCommand stopPreAnalysisCommand;
        StopPastAnalysisCommand stopPastAnalysisCommand;

        /// <summary>
        /// This command is not added to the refresh list, so status events do not refresh its
        /// CanExecute.
        /// </summary>
        public ProtcolTargetChangeCommand ProtcolTargetChangeCommand
        {
            get
            {
                // With AutoInitialization false, this getter and the other guarded ones return
                // null until their field is set elsewhere.
                if (autoInitialization && protcolTargetChangeCommand == null)
                {
                    protcolTargetChangeCommand = new ProtcolTargetChangeCommand();
                }

                return protcolTargetChangeCommand;
            }
        }


        public AutoPreviewModeChangeCommand AutoPreviewModeChange
        {
            get
            {
                if (autoInitialization && autoPreviewModeChange == null)
                {
                    autoPreviewModeChange = new AutoPreviewModeChangeCommand();

                    // Registering makes the status and lens events refresh this command.
                    AppendUpdateableCommands(autoPreviewModeChange);
                }

                return autoPreviewModeChange;
            }
        }

        /// <summary>
        /// Also used by the oil and lens maintenance windows to move the lens and return it.
        /// </summary>
        public ChangeObjectiveLensCommand ChangeObjectiveLens
        {
            get
            {
                if (autoInitialization && changeObjectiveLens == null)
                {
                    changeObjectiveLens = new ChangeObjectiveLensCommand();

                    AppendUpdateableCommands(changeObjectiveLens);
                }

                return changeObjectiveLens;
            }
        }

        /// <summary>ステージを開けるURVコマンドを発行・実行する</summary>
        public OpenLoaderCommand OpenLoaderCommand
        {
            get
            {
                if (autoInitialization && openLoaderCommand == null)
                {
                    openLoaderCommand = new OpenLoaderCommand();

                    // The lambda captures the field, which is non-null by the time a loader status
                    // change can raise it.
                    AppendUpdateableCommands(openLoaderCommand);
                    // Loader status changes also refresh this command, on top of the general
                    // status refresh.
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (sender,args) =>
                        {
                            openLoaderCommand.RaiseCanExecuteChanged();
                        };
                }
                
                return openLoaderCommand;
            }
        }

        /// <summary>ステージを閉じるURVコマンドを発行・実行する</summary>
        public CloseLoaderCommand CloseLoaderCommand
        {
            get
            {
                if (autoInitialization && closeLoaderCommand == null)
                {
                    closeLoaderCommand = new CloseLoaderCommand();
                    
                    AppendUpdateableCommands(closeLoaderCommand);
                    // Subscribed once with the command, like the open loader command.
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (sender, args) =>
                    {
                        closeLoaderCommand.RaiseCanExecuteChanged();
                    };
                }

                return closeLoaderCommand;
            }
        }

        public InitializeDeviceCommand InitializeDevice
        {
            get
            {
                if (autoInitialization && initializeDevice == null)
                {
                    // Registered like the others, so its enabling follows every status change.
                    initializeDevice = new InitializeDeviceCommand();
                    AppendUpdateableCommands(initializeDevice);
                }

                return initializeDevice;
            }
        }

        public LiveStartCommand LiveStart
        {
            get
            {
                if (autoInitialization && liveStart == null)
                {
                    liveStart = new LiveStartCommand();

                    AppendUpdateableCommands(liveStart);
                }

                return liveStart;
            }
        }

        public LiveStopCommand LiveStop
        {
            get
            {
                if (autoInitialization && liveStop == null)
                {
                    liveStop = new LiveStopCommand();

                    AppendUpdateableCommands(liveStop);
                }

                return liveStop;
            }
        }

        public StartRecordingCommand StartRecording
        {
            get
            {
                if (autoInitialization && startRecording == null)
                {
                    // The command sends its dialog messages through this class's messenger instead
                    // of its own.
                    startRecording = new StartRecordingCommand()
                    {
                        RaiseDialogMessage = (dlgmsg) =>
                        {
                            // The messenger delivers the message to the view that shows dialogs.
                            MessengerInstance.Send(dlgmsg);
                        }
                    };

                    // The retry handler and ExitRecordingAfterPostproces reach this same instance
                    // through the property.
                    AppendUpdateableCommands(startRecording);
                }

                return startRecording;
            }
        }

        public StartPreRecordingAcquisionCommand StartPreRecording
        {
            get
            {
                if (autoInitialization && startPreRecording == null)
                {
                    startPreRecording = new StartPreRecordingAcquisionCommand();

                    AppendUpdateableCommands(startPreRecording);
                }

                return startPreRecording;
            }
        }

        public StopPreRecordingCommand StopPreRecording
        {
            get
            {
                if (autoInitialization && stopPreRecording == null)
                {
                    stopPreRecording = new StopPreRecordingCommand();

                    AppendUpdateableCommands(stopPreRecording);
                }

                return stopPreRecording;
            }
        }

        public StartMapAcquisionCommand StartMapAcquision
        {
            get
            {
                if (autoInitialization && startMapAcquision == null)
                {
                    startMapAcquision = new StartMapAcquisionCommand();

                    AppendUpdateableCommands(startMapAcquision);
                }

                return startMapAcquision;
            }
        }

        public StopMapAcquisionCommand StopMapAcquision
        {
            get
            {
                if (autoInitialization && stopMapAcquision == null)
                {
                    stopMapAcquision = new StopMapAcquisionCommand();

                    AppendUpdateableCommands(stopMapAcquision);
                }

                return stopMapAcquision;
            }
        }

        public StartCurrentAreaAcquisionCommand StartCurrentAreaAquision
        {
            get
            {
                if (autoInitialization && startCurrentAreaAquision == null)
                {
                    startCurrentAreaAquision = new StartCurrentAreaAcquisionCommand();

                    AppendUpdateableCommands(startCurrentAreaAquision);
                }

                return startCurrentAreaAquision;
            }
        }

        public StopCurrentAreaAcquisionCommand StopCurrentAreaAcquision
        {
            get
            {
                if (autoInitialization && stopCurrentAreaAcquision == null)
                {
                    stopCurrentAreaAcquision = new StopCurrentAreaAcquisionCommand();

                    AppendUpdateableCommands(stopCurrentAreaAcquision);
                }

                return stopCurrentAreaAcquision;
            }
        }

        /// <summary>単視野取得コマンドを取得する</summary>
        public StartSnapSingleAcquisionCommand StartSnapSingleAcquisionCommand
        {
            get
            {
                if (autoInitialization && startSnapSingleAcquisionCommand == null)
                {
                    startSnapSingleAcquisionCommand = new StartSnapSingleAcquisionCommand();

                    AppendUpdateableCommands(startSnapSingleAcquisionCommand);
                }

                return startSnapSingleAcquisionCommand;
            }
        }

        /// <summary>One Click Acq 開始コマンドを取得する。</summary>
        public StartOneClickAcquisionCommand StartOneClickAcquision
        {
            get
            {
                if (autoInitialization && startOneClickAcquision == null)
                {
                    startOneClickAcquision = new StartOneClickAcquisionCommand();

                    AppendUpdateableCommands(startOneClickAcquision);
                }

                return startOneClickAcquision;
            }
        }

        /// <summary>One Click Acq 停止コマンドを取得する。</summary>
        public StopOneClickAcquisionCommand StopOneClickAcquision
        {
            get
            {
                if (autoInitialization && stopOneClickAcquision == null)
                {
                    stopOneClickAcquision = new StopOneClickAcquisionCommand();

                    AppendUpdateableCommands(stopOneClickAcquision);
                }

                return stopOneClickAcquision;
            }
        }

        public AutoFocusExecCommand AutoFocusExec
        {
            get
            {
                if (autoInitialization && autoFocusExec == null)
                {
                    // The command gets the context view model current at creation; a later context
                    // assignment does not update it.
                    autoFocusExec = new AutoFocusExecCommand() { MeasurementContextViewModel = MeasurementContextViewModel };

                    // Reading the property inside its getter returns the field just set, since it
                    // is no longer null.
                    AppendUpdateableCommands(AutoFocusExec);

                    // DeviceManager must be set before the first read, since its revolver event is
                    // subscribed here.
                    DeviceManager.MSRevolverModel.CurrentObjectiveLensChanged += (sender, args) =>
                        {
                            autoFocusExec.RaiseCanExecuteChanged();
                        };
                }

                return autoFocusExec;
            }
        }

        public MeasureCoverGlassThicknessCommand MeasureCoverGlassThicknessCommand
        {
            get
            {
                if (autoInitialization && measureCoverGlassThicknessCommand == null)
                {
                    // Both view models are copied in at creation.
                    measureCoverGlassThicknessCommand = new MeasureCoverGlassThicknessCommand() 
                    {
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        MeasurementViewModel = MeasurementViewModel
                    };

                    AppendUpdateableCommands(measureCoverGlassThicknessCommand);
                }

                return measureCoverGlassThicknessCommand;
            }
        }

        public PauseRecordingCommand PauseRecording
        {
            get
            {
                if (autoInitialization && pauseRecording == null)
                {
                    // ImageDelivererForAnalysis_ErrorOccurredImageAnalyzer runs this command to
                    // pause before stopping.
                    pauseRecording = new PauseRecordingCommand();

                    AppendUpdateableCommands(pauseRecording);
                }

                return pauseRecording;
            }
        }

        public PauseNowCommand PauseNowCommand
        {
            get
            {
                if (autoInitialization && pauseNowCommand == null)
                {
                    // The storage check pauses through this command from a pool thread before
                    // stopping.
                    pauseNowCommand = new PauseNowCommand();

                    AppendUpdateableCommands(pauseNowCommand);
                }

                return pauseNowCommand;
            }
        }

        public StopRecordingCommand StopRecording
        {
            get
            {
                if (autoInitialization && stopRecording == null)
                {
                    stopRecording = new StopRecordingCommand();

                    AppendUpdateableCommands(stopRecording);
                }

                return stopRecording;
            }
        }

        public StartExcitationCommand StartExcitation
        {
            get
            {
                if (autoInitialization && startExcitation == null)
                {
                    startExcitation = new StartExcitationCommand();

                    AppendUpdateableCommands(startExcitation);
                }

                return startExcitation;
            }
        }

        /// <summary>
        /// Exposes the stop excitation command under the name StopBeamCombiner.
        /// </summary>
        public StopExcitationCommand StopBeamCombiner
        {
            get
            {
                if (autoInitialization && stopExcitation == null)
                {
                    stopExcitation = new StopExcitationCommand();

                    AppendUpdateableCommands(stopExcitation);
                }

                return stopExcitation;
            }
        }

        public SetLaserEnhancementCommand SetLaserEnhancement
        {
            get
            {
                if (autoInitialization && setLaserEnhancementCommand == null)
                {
                    setLaserEnhancementCommand = new SetLaserEnhancementCommand();

                    AppendUpdateableCommands(setLaserEnhancementCommand);
                }

                return setLaserEnhancementCommand;
            }
        }

        public SetPinholediskSpeedCommand SetPinholediskSpeed
        {
            get
            {
                if (autoInitialization && setPinholediskSpeedCommand == null)
                {
                    setPinholediskSpeedCommand = new SetPinholediskSpeedCommand();

                    AppendUpdateableCommands(setPinholediskSpeedCommand);
                }

                return setPinholediskSpeedCommand;
            }
        }

      

        public SelectPinholeDiskCommand SelectPinholeDiskCommand
        {
            get
            {
                if (autoInitialization && selectPinholeDiskCommand == null)
                {
                    selectPinholeDiskCommand = new SelectPinholeDiskCommand();

                    AppendUpdateableCommands(selectPinholeDiskCommand);
                }

                return selectPinholeDiskCommand;
            }
        }

        public SetPreparedSlideAttachmentCommand SetPreparedSlideAttachment
        {
            get
            {
                if (autoInitialization && setPreparedSlideAttachmentCommand == null)
                {
                    setPreparedSlideAttachmentCommand = new SetPreparedSlideAttachmentCommand();

                    AppendUpdateableCommands(setPreparedSlideAttachmentCommand);
                }

                return setPreparedSlideAttachmentCommand;
            }
        }

        /// <summary>
        /// The status Entry handlers read this property, so it is built at the first of them if no
        /// one read it earlier.
        /// </summary>
        public SetDoorLockedCommand SetDoorLocked
        {
            get
            {
                if (autoInitialization && setDoorLockedCommand == null)
                {
                    setDoorLockedCommand = new SetDoorLockedCommand();

                    AppendUpdateableCommands(setDoorLockedCommand);
                }

                return setDoorLockedCommand;
            }
        }

        private DelegateCommand<string> showOilSettingWindow;
        /// <summary>
        /// Built only when AutoInitialization is true; the refresh comes from its own two
        /// subscriptions, not the shared list.
        /// </summary>
        public ICommand ShowOilSettingWindowCommand
        {
            get
            {
                if (autoInitialization && showOilSettingWindow == null)
                {
                    // Oil setting is enabled only while idle with a lens that is not dry.
                    showOilSettingWindow = new DelegateCommand<string>(ShowOilSettingWindowCommand_Execute,
                        (prm) => { return MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.idle && DeviceManager.MSRevolverModel.CurrentObjectiveLens != null && DeviceManager.MSRevolverModel.CurrentObjectiveLens.Immersion != EImmersion.Dry; }
                        );
                    // Each status change re-evaluates the idle and lens condition.
                    MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                        {
                            showOilSettingWindow.RaiseCanExecuteChanged();
                        };

                    // A lens change can switch between dry and immersion lenses, so the condition
                    // is re-evaluated.
                    DeviceManager.MSRevolverModel.CurrentObjectiveLensChanged += (sender, arg) =>
                        {
                            showOilSettingWindow.RaiseCanExecuteChanged();
                        };
                }

                return showOilSettingWindow;
            }
        }

        /// <summary>
        /// The objective moves to the oil position while the dialog is open and returns after it
        /// closes. ShowDialog blocks until then.
        /// </summary>
        public void ShowOilSettingWindowCommand_Execute(string parameter)
        {
            // The lens is moved before the window opens.
            ChangeObjectiveLens.Execute(ChangeObjectiveLensCommand.ParamStrOilPos);

            OilSettingWindow window = new OilSettingWindow();
            // ShowDialog blocks this command until the user closes the window.
            window.ShowDialog();
            
            // Runs only after the dialog has closed.
            ChangeObjectiveLens.Execute(ChangeObjectiveLensCommand.ParamStrOilPosReturn);
        }

        private DelegateCommand<string> showLensMaintenanceWindow;
        public ICommand ShowLensMaintenanceWindowCommand
        {
            get
            {
                // Unlike the other guarded getters, this one does not check autoInitialization.
                if (showLensMaintenanceWindow == null)
                {
                    // Requires idle and a known lens, but unlike the oil window accepts a dry
                    // lens.
                    showLensMaintenanceWindow = new DelegateCommand<string>(ShowLensMaintenanceWindowCommand_Execute,
                        (prm) => 
                        {
                            return MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.idle && 
                                   DeviceManager.MSRevolverModel.CurrentObjectiveLens != null; 
                        }
                        );
                    
                    // Refreshed on status changes, and on lens changes below.
                    MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                    {
                        showLensMaintenanceWindow.RaiseCanExecuteChanged();
                    };

                    DeviceManager.MSRevolverModel.CurrentObjectiveLensChanged += (sender, arg) =>
                    {
                        showLensMaintenanceWindow.RaiseCanExecuteChanged();
                    };
                }

                return showLensMaintenanceWindow;
            }
        }

        public void ShowLensMaintenanceWindowCommand_Execute(string parameter)
        {
            // The lens moves to the oil position for maintenance as it does for oil setting.
            ChangeObjectiveLens.Execute(ChangeObjectiveLensCommand.ParamStrOilPos);

            // The lens is read after moving to the oil position. The enabling condition requires
            // it to be non-null.
            ObjectiveLens objlens = MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens;

            LensMaintenanceWindow window = new LensMaintenanceWindow();
            // The name is the magnification, "x ", then the immersion value's name.
            LensMaintenanceViewModel viewModel = new LensMaintenanceViewModel() 
            {
                LensMainteMode = ELensMainteMode.Maintenance,
                LensName = objlens.Magnification + "x " + objlens.Immersion,
                Message = GlovalResource.Properties.Resources.LENS_MAINTENANCE_MSG1,
                ToDo = GlovalResource.Properties.Resources.LENS_MAINTENANCE_MSG2,
            };
            
            window.DataContext = viewModel;
            // Blocks until the maintenance window closes.
            window.ShowDialog();
            
            // Returns the lens after the window has closed.
            ChangeObjectiveLens.Execute(ChangeObjectiveLensCommand.ParamStrOilPosReturn);
        }

        public SampleZSearchCommand SampleZSearchCommand
        {
            get
            {
                if (autoInitialization && sampleZSearchCommand == null)
                {
                    // The command receives the two view models and the setting areas from
                    // MeasurementViewModel at creation.
                    sampleZSearchCommand = new SampleZSearchCommand()
                    {
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = MeasurementViewModel
                    };

                    AppendUpdateableCommands(sampleZSearchCommand);
                }

                return sampleZSearchCommand;
            }
        }


        /// <summary>
        /// Copies the Z center found by the sample Z search into the Z range.
        /// </summary>
        DelegateCommand setCenterCommand;
        public ICommand SetSampleZSearchedCenterCommand
        {
            get
            {
                if (autoInitialization && setCenterCommand == null)
                {
                    setCenterCommand =
                    new DelegateCommand(() =>
                    {
                        // The center position is converted to decimal for the absolute center in
                        // micrometres.
                        MainViewModel.Current.ZRangeViewModel.CenterAbs_um =
                            (decimal)MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZCenter.ZPosition_um;
                    },
                    () =>
                    {
                        // Enabled exactly when the sample Z search command is.
                        return MainViewModel.Current.MainCommands.SampleZSearchCommand.CanExecute(null);
                    });
                    // Refreshed only on measurement status changes, not through the shared list.
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                    {
                        setCenterCommand.RaiseCanExecuteChanged();
                    };
                }

 
                return setCenterCommand;
            }
        }

        public ICommand RegistSampleContainer
        {
            get
            {
                if (autoInitialization && registSampleContainerCommand == null)
                {
                    // The three sample container commands are registered for the shared refresh.
                    registSampleContainerCommand = new RegistSampleContainerCommand();

                    AppendUpdateableCommands(registSampleContainerCommand);
                }

                return registSampleContainerCommand;
            }
        }

        public ICommand SaveAsSampleContainerCommand
        {
            get
            {
                if (autoInitialization && saveAsSampleContainerCommand == null)
                {
                    saveAsSampleContainerCommand = new SaveAsSampleContainerCommand();

                    AppendUpdateableCommands(saveAsSampleContainerCommand);
                }

                return saveAsSampleContainerCommand;
            }
        }

        public ICommand RemoveSampleContainerCommand
        {
            get
            {
                if (autoInitialization && removeSampleContainerCommand == null)
                {
                    removeSampleContainerCommand = new RemoveSampleContainerCommand();

                    AppendUpdateableCommands(removeSampleContainerCommand);
                }

                return removeSampleContainerCommand;
            }
        }

        /// <summary>単一物体解析実行コマンドを生成する。</summary>
        public StartSingleObjectAnalysisCommand StartSingleObjectAnalysisCommand
        {
            get
            {
                if (autoInitialization && startSingleObjectAnalysisCommand == null)
                {
                    startSingleObjectAnalysisCommand = new StartSingleObjectAnalysisCommand();

                    AppendUpdateableCommands(startSingleObjectAnalysisCommand);
                }

                return startSingleObjectAnalysisCommand;
            }
        }

        /// <summary>単一物体解析中止コマンドを生成する。</summary>
        public StopAnalysisCommand StopSingleObjectAnalysisCommand
        {
            get
            {
                if (autoInitialization && stopSingleObjectAnalysisCommand == null)
                {
                    // Stops manual single-object analysis.
                    stopSingleObjectAnalysisCommand = new StopAnalysisCommand(EAnalysisMode.ManualSingle);

                    AppendUpdateableCommands(stopSingleObjectAnalysisCommand);
                }

                return stopSingleObjectAnalysisCommand;
            }
        }

        public StartSingleObjectMethodPreviewCommand StartSingleObjectMethodPreviewCommand
        {
            get
            {
                if (autoInitialization && startSingleObjectMethodPreviewCommand == null)
                {
                    // Not registered, so its CanExecute is not refreshed by the status events.
                    startSingleObjectMethodPreviewCommand = new StartSingleObjectMethodPreviewCommand();
                }

                return startSingleObjectMethodPreviewCommand;
            }
        }

        /// <summary>1視野解析実行コマンドを生成する。</summary>
        public StartOneFieldAnalysisCommand StartOneFieldAnalysisCommand
        {
            get
            {
                if (autoInitialization && startOneFieldAnalysisCommand == null)
                {
                    startOneFieldAnalysisCommand = new StartOneFieldAnalysisCommand();

                    AppendUpdateableCommands(startOneFieldAnalysisCommand);
                }

                return startOneFieldAnalysisCommand;
            }
        }

        /// <summary>1視野解析中止コマンドを生成する。</summary>
        public StopAnalysisCommand StopOneFieldAnalysisCommand
        {
            get
            {
                if (autoInitialization && stopOneFieldAnalysisCommand == null)
                {
                    // Stops manual one-field analysis, as a separate instance from the
                    // single-object stop.
                    stopOneFieldAnalysisCommand = new StopAnalysisCommand(EAnalysisMode.ManualField);

                    AppendUpdateableCommands(stopOneFieldAnalysisCommand);
                }

                return stopOneFieldAnalysisCommand;
            }
        }

        /// <summary>解析ツールでプレ解析を実行するためのコマンド</summary>
        public StartPreAnalysisCommand StartPreAnalysisCommand
        {
            get            {
                if (autoInitialization && startPreAnalysisCommand == null)
                {
                    startPreAnalysisCommand = new StartPreAnalysisCommand();

                    AppendUpdateableCommands(startPreAnalysisCommand);
                }

                return startPreAnalysisCommand;
            }
        }

        /// <summary>解析ツールでポスト解析を実行するためのコマンド</summary>
        public StartPastAnalysisCommand StartPastAnalysisCommand
        {
            get
            {
                if (autoInitialization && startPastAnalysisCommand == null)
                {
                    startPastAnalysisCommand = new StartPastAnalysisCommand();

                    AppendUpdateableCommands(startPastAnalysisCommand);
                }

                return startPastAnalysisCommand;
            }
        }

        /// <summary>解析ツールでプレ解析を実行するためのコマンドを中止する</summary>
        public StopPreAnalysisCommand StopPreAnalysisCommand
        {
            get
            {
                if (autoInitialization && stopPreAnalysisCommand == null)
                {
                    stopPreAnalysisCommand = new StopPreAnalysisCommand();

                    AppendUpdateableCommands(stopPreAnalysisCommand);
                }

                return stopPreAnalysisCommand;
            }
        }

        /// <summary>解析ツールでポスト解析を実行するためのコマンドを中止する</summary>
        public StopPastAnalysisCommand StopPastAnalysisCommand
        {
            get
            {
                if (autoInitialization && stopPastAnalysisCommand == null)
                {
                    stopPastAnalysisCommand = new StopPastAnalysisCommand();

                    AppendUpdateableCommands(stopPastAnalysisCommand);
                }
                return stopPastAnalysisCommand;
            }
        }

        DelegateCommand<object> makeCSVComannd;
        MakeCSVCommandModel makeCSVCommandModel;
        /// <summary>
        /// Built without checking AutoInitialization. The command model receives the analysis data
        /// export view model.
        /// </summary>
        public ICommand MakeCSVCommand
        {
            get
            {
                if (makeCSVComannd == null)
                {
                    makeCSVCommandModel = new MakeCSVCommandModel()
                    {
                        AnalysisDataExportViewModel = MainViewModel.Current.AnalysisDataExportViewModel,
                    };
                    makeCSVComannd = new DelegateCommand<object>(
                        makeCSVCommandModel.Execute,
                        makeCSVCommandModel.CanExecute);
                }
                return makeCSVComannd;
            }
        }

        DelegateCommand<object> makeFCSCommand;
        MakeFCSCommandModel makeFCSCommandModel;
        /// <summary>
        /// Built the same way as the CSV export, with the same view model.
        /// </summary>
        public ICommand MakeFCSCommand
        {
            get
            {
                if (makeFCSCommand == null)
                {
                    makeFCSCommandModel = new MakeFCSCommandModel()
                    {
                        AnalysisDataExportViewModel = MainViewModel.Current.AnalysisDataExportViewModel,
                    };
                    makeFCSCommand = new DelegateCommand<object>(
                        makeFCSCommandModel.Execute,
                        makeFCSCommandModel.CanExecute);
                }
                return makeFCSCommand;
            }
        }

        DelegateCommand<object> makeICECommand;
        MakeICECommandModel makeICECommandModel;
        /// <summary>
        /// The ICE model receives the same export view model as its FeatureTableViewModel.
        /// </summary>
        public ICommand MakeICECommand
        {
            get
            {
                if (makeICECommand == null)
                {
                    makeICECommandModel = new MakeICECommandModel()
                    {
                        FeatureTableViewModel = MainViewModel.Current.AnalysisDataExportViewModel
                    };
                    makeICECommand = new DelegateCommand<object>(
                        makeICECommandModel.Execute,
                        makeICECommandModel.CanExecute);
                }
                return makeICECommand;
            }
        }

        RelayCommand<string> resetMeasurementStatusCommand;
        ResetMeasurementStatusCommand resetMeasurementStatusCommandBase;
        /// <summary>
        /// Wraps the command object's Execute and CanExecute in an MVVM Light RelayCommand typed
        /// for a string parameter.
        /// </summary>
        public ICommand ResetMeasurementStatusCommand
        {
            get
            {
                if (resetMeasurementStatusCommand == null)
                {
                    resetMeasurementStatusCommandBase = new ResetMeasurementStatusCommand();
                    resetMeasurementStatusCommand = new RelayCommand<string>(
                        resetMeasurementStatusCommandBase.Execute,
                        resetMeasurementStatusCommandBase.CanExecute);
                }
                return resetMeasurementStatusCommand;
            }
        }

        RelayCommand<bool> resetAnalysisStatusCommand;
        ResetAnalysisStatusCommand resetAnalysisStatusCommandBase;
        /// <summary>
        /// Same wrapping with a bool parameter.
        /// </summary>
        public ICommand ResetAnalysisStatusCommand
        {
            get
            {
                if (resetAnalysisStatusCommand == null)
                {
                    resetAnalysisStatusCommandBase = new ResetAnalysisStatusCommand();
                    resetAnalysisStatusCommand = new RelayCommand<bool>(
                        resetAnalysisStatusCommandBase.Execute,
                        resetAnalysisStatusCommandBase.CanExecute);
                }
                return resetAnalysisStatusCommand;
            }
        }

        RelayCommand<StitchParameter> updateStitchParameterCommand;
        UpdateStitchParameterCommand updateStitchParameterCommandBase;
        /// <summary>
        /// Same wrapping with a StitchParameter parameter.
        /// </summary>
        public ICommand UpdateStitchParameterCommand
        {
            get
            {
                if (updateStitchParameterCommand == null)
                {
                    updateStitchParameterCommandBase = new UpdateStitchParameterCommand();
                    updateStitchParameterCommand = new RelayCommand<StitchParameter>(
                        updateStitchParameterCommandBase.Execute,
                        updateStitchParameterCommandBase.CanExecute);
                }
                return updateStitchParameterCommand;
            }
        }

        #region ObservationView
        RelayCommand<decimal> moveZPositionCommand;
        public ICommand MoveZPositionCommand
        {
            get
            {
                if (autoInitialization && moveZPositionCommand == null)
                {
                    // Moves Z relative to its current position by the given decimal amount.
                    moveZPositionCommand = new RelayCommand<decimal>(
                        (val) =>
                        {
                            MainViewModel.Current.ZRangeViewModel.MoveRel(val);
                        },
                        (val) =>
                        {
                            // Enabling is decided by the Z range view model.
                            return MainViewModel.Current.ZRangeViewModel.MoveRelCanExeCute();
                        }
                    );
                }

                return moveZPositionCommand;
            }
        }


        RelayCommand<int> snapAcqWithChannelSelectCommand;
        public ICommand SnapAcqWithChannelSelectCommand
        {
            get
            {
                if (autoInitialization && snapAcqWithChannelSelectCommand == null)
                {
                    // The integer parameter is the channel number to acquire with.
                    snapAcqWithChannelSelectCommand = new RelayCommand<int>(
                        (chNo) =>
                        {
                            // Channel 0 acquires at the same place in colour. Any other number
                            // first selects that channel and acquires at the center only if the
                            // selection succeeds.
                            if (chNo == 0)
                            {
                                StartOneClickAcquision.Execute("SamePlaceColor");
                            }
                            else
                            {
                                // A failed selection skips the acquisition without notice.
                                var ok = MainViewModel.Current.ChannelAcquisitionSettingViewModel.SelectChannelFromIndex(chNo);
                                if (ok)
                                {
                                    StartOneClickAcquision.Execute("Center");
                                }
                            }
                        },
                        (chNo) =>
                        {
                            // Enabling is always checked against a center acquisition, whatever
                            // channel is given.
                            return StartOneClickAcquision.CanExecute("Center");
                        }
                    );
                }

                return snapAcqWithChannelSelectCommand;
            }
        }

        RelayCommand<object> fieldMoveAcqCommand;
        public ICommand FieldMoveAcqCommand
        {
            get
            {
                if (autoInitialization && fieldMoveAcqCommand == null)
                {
                    // The direction parameter is passed through unchanged to the one-click
                    // acquisition.
                    fieldMoveAcqCommand = new RelayCommand<object>(
                        (direction) =>
                        {
                            StartOneClickAcquision.Execute(direction);
                        },
                        (direction) =>
                        {
                            // Enabling depends on the same direction value that would be executed.
                            return StartOneClickAcquision.CanExecute(direction);
                        }
                    );
                }

                return fieldMoveAcqCommand;
            }
        }
        #endregion
        #endregion

        #region Show License Agreement Command
        /// <summary>
        /// Defaults to a no-op until a display action is assigned, so the command never calls null.
        /// </summary>
        Action showLicenseAgreementAct = () => { };

        /// <summary>
        /// Built on first read of ShowLicenseAgreementCommand.
        /// </summary>
        RelayCommand showLicenseAgreementCommand;

        /// <summary>
        /// 使用許諾表示メソッドを設定する
        /// </summary>
        public Action ShowLicenseAgreementAct
        {
            get
            {
                return this.showLicenseAgreementAct;
            }
            set
            {
                // Assigning null replaces the no-op default, and executing the command would then
                // throw.
                this.showLicenseAgreementAct = value;
            }
        }

        /// <summary>
        /// 使用許諾表示コマンドを返す
        /// </summary>
        public ICommand ShowLicenseAgreementCommand
        {
            get
            {
                // Enabled only while the measurement status is idle.
                if (this.autoInitialization && this.showLicenseAgreementCommand == null)
                {
                    this.showLicenseAgreementCommand = new RelayCommand(
                        () =>
                        {
                            // Runs the assigned action through ShowLicenseAgreementCommand_Excute.
                            this.ShowLicenseAgreementCommand_Excute();
                        },
                        () =>
                        {
                            return MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.idle;
                        }
                    );
                }

                return this.showLicenseAgreementCommand;
            }
        }

        /// <summary>
        /// 使用許諾表示コマンドを実行する
        /// </summary>
        private void ShowLicenseAgreementCommand_Excute()
        {
            // CanExecute is checked again because the status may have left idle since the button
            // was last enabled.
            if (this.showLicenseAgreementCommand.CanExecute(null))
            {
                // 使用許諾情報ボタンがクリックされたら使用許諾情報ウィンドウを表示する
                this.ShowLicenseAgreementAct();
            }
        }
        #endregion
    }
}
