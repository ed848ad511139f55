/*
 * Holds the main window's commands and drives the recording state machine that they depend on.
 * Commands are created on first read and most of them are registered in one list, which is told to
 * re-query CanExecute whenever a measurement, equipment, loader, interlock or lens status changes.
 * The preview, time-lapse, live-recording and analysis workers are also created on first read, and
 * their events are turned into EMeasurementStatus values; those status changes in turn lock or
 * unlock the door. The end of a recording runs as a chain: ExitRecording, then a BackgroundWorker
 * that writes the result files, then ExitRecordingAfterResultFile, optional post-processing, and
 * finally ExitRecordingAfterPostproces. MeasurementContextViewModel, MeasurementViewModel,
 * ImageAcquisition and DeviceManager must be assigned before the workers or the commands that use
 * them are first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Function;

using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker.R104;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Commands.StartTargetSearch;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Model.Commands.LoaderCommandTasks;
using Welbetor.LS.ICM.Model.Models.R104;
using System.Windows.Threading;
using Welbetor.LS.ICM.Model.Commands.StartRecording;
using System.Reflection;
using System.Windows.Controls.Primitives;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Derives from ViewModelBase so it can send DialogMessage objects through MessengerInstance.
    /// Most command getters create their command only while AutoInitialization is true, and add it
    /// to updateableCommands so the status handlers below can refresh it. A getter read for the
    /// first time while AutoInitialization is false returns null.
    /// </summary>
    public class MainCommands : ViewModelBase
    {
        /// <summary>
        /// Backing field for the context view model. Besides the public property, the worker
        /// handlers, exit steps and live-recording delegates read it through the property, and
        /// Paused_Entry reads it through this field.
        /// </summary>
        private MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// Backing field for the measurement view model. MeasurementSetting and several command
        /// initializers read through the public property, so they fail if it is still null.
        /// </summary>
        private MeasurementViewModel measurementViewModel;

        /// <summary>
        /// Backing field whose setter keeps exactly one UpdateTargetSearchProtocolEvent
        /// subscription, on the current provider.
        /// </summary>
        private TargetSearchProtocolProvider targetSearchProtocolProvider;
        /// <summary>
        /// Defaults to true. When it is false, the guarded getters below return whatever their
        /// field already holds, which is null for a command that was never created.
        /// </summary>
        private bool autoInitialization = true;

        public AppModel AppModel { get; set; }
        public Experiment Experiment { get; set; }
        /// <summary>
        /// Walks MeasurementViewModel, SourceMesurementSettingArias, Target and Imaging on every
        /// read, so nothing is cached. Reading it before MeasurementViewModel is set throws a
        /// NullReferenceException.
        /// </summary>
        public ImagingProtocol MeasurementSetting { get { return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol; } }
        public EquipmentConfiguration EquipmentConfiguration { get; set; }

        /// <summary>
        /// Assign once with a non-null value. The setter subscribes every status handler on the new
        /// instance and never unsubscribes from the previous one, and a null value throws inside
        /// MeasurementContextViewModelUpdated.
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
        /// <summary>
        /// Like MeasurementContextViewModel, the setter only adds handlers to the new value. It
        /// never detaches them from the old value, and it dereferences the value it is given.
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
        /// Preview image store. Its channel image stacks are cleared when the recording mode leaves
        /// Rec.
        /// </summary>
        public MeasurementPrevirewData MeasurementPrevirewData { get; set; }

        /// <summary>
        /// Device access used by AutoFocusExec, the oil and lens dialogs, and SelfDiagnosisCommand.
        /// These getters subscribe to MSRevolverModel events, so this must be set before they are
        /// first read.
        /// </summary>
        public IDeviceManageable DeviceManager { get; set; }
        /// <summary>
        /// Cast to IDeviceManageable in SaveAFDataToCSV to reach the StageModel, whose
        /// per-coordinate offsets are written to the CSV.
        /// </summary>
        public IExtendedDeviceManageable ExtendedDeviceManager { get; set; }

        /// <summary>
        /// Acquisition engine shared by all recording workers. Each worker getter attaches
        /// ImageAcquisition.WaitTaskCompletion to its BlockingWork event, so this must be set
        /// before any worker is first read.
        /// </summary>
        public Model.Models.R104.ImageAcquisition ImageAcquisition { get; set; }
        
        public ActionListMaker ActionListMaker { get; set; }
        public AnalysisListMaker AnalysisListMaker { get; set; }

        /// <summary>
        /// The setter first detaches the handler from the previous provider and then attaches it to
        /// the new one, so replacing the provider never leaves two subscriptions. Null is accepted
        /// and simply leaves nothing subscribed.
        /// </summary>
        public TargetSearchProtocolProvider TargetSearchProtocolProvider
        {
            get { return targetSearchProtocolProvider; }
            set
            {
                if (targetSearchProtocolProvider != null)
                {
                    targetSearchProtocolProvider.UpdateTargetSearchProtocolEvent -= TargetSearchProtocolProvider_UpdateTargetSearchProtocolEvent;
                }
                targetSearchProtocolProvider = value;
                if (targetSearchProtocolProvider != null)
                {
                    targetSearchProtocolProvider.UpdateTargetSearchProtocolEvent += TargetSearchProtocolProvider_UpdateTargetSearchProtocolEvent;
                }
            }
        }

        public bool AutoInitialization { get => autoInitialization; set => autoInitialization = value; }

        /// <summary>
        /// Commands whose CanExecute is re-queried on status changes. AppendUpdateableCommands_
        /// adds to it on the dispatcher thread and rejects duplicates. The ForEach calls in the
        /// handlers run on whatever thread raised the event.
        /// </summary>
        List<ICanExecutUpdate> updateableCommands = new List<ICanExecutUpdate>();

        /// <summary>
        /// Marshals the add onto the UI dispatcher with a synchronous Invoke, so the list is only
        /// changed on the UI thread and the command is registered by the time this returns. It
        /// assumes Application.Current is not null.
        /// </summary>
        internal void AppendUpdateableCommands(ICanExecutUpdate command)
        {
            if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
            {
                Action action = () => AppendUpdateableCommands_(command);
                Application.Current.Dispatcher.Invoke(action);
            }
            else
            {
                AppendUpdateableCommands_(command);
            }
        }
        /// <summary>
        /// The Contains check keeps each command in the list once, so a second registration of the
        /// same instance does not make it raise CanExecuteChanged twice per refresh.
        /// </summary>
        private void AppendUpdateableCommands_(ICanExecutUpdate command)
        {
            if (!updateableCommands.Contains(command))
            {
                updateableCommands.Add(command);
            }
        }

        /// <summary>
        /// Connects every context status to a handler. Most of them just refresh
        /// updateableCommands; the loading statuses also refresh CleaningCommand; OperationMode
        /// resets Z bottoms; the Entry and Exit hooks of individual EMeasurementStatus values drive
        /// the door lock. The Exit hooks of Idle, Recording, Paused and RecordingIdle are
        /// subscribed but have empty bodies.
        /// </summary>
        private void MeasurementContextViewModelUpdated(MeasurementContextViewModel newValue)
        {
            newValue.MeasurementStatus.SatusChanged += MeasurementStatus_SatusChanged;
            newValue.EcquipmentStatus.SatusChanged += EquipmentStatus_StatusChanged;
            newValue.AttachmentLoadingStatus.SatusChanged += AttachmentLoadingtStatus_StatusChanged;
            newValue.CollectionAttachmentLoadingStatus.SatusChanged += CollectionAttachmentLoadingtStatus_StatusChanged;
            newValue.InterlockStatus.SatusChanged += InterlockStatus_StatusChanged;
            newValue.OperationMode.SatusChanged += OperationMode_StatusChanged;
            newValue.SampleContainerSelected += measurementContext_SampleContainerSelected;

            //EMeasurementStatus
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.Idle).Entry += Idle_Entry;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.Idle).Exit += Idle_Exit;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.Recording).Entry += Recording_Entry;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.Recording).Exit += Recording_Exit;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.Paused).Entry += Paused_Entry;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.Paused).Exit += Paused_Exit;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.RecordingIdle).Entry += RecordingIdle_Entry;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.RecordingIdle).Exit += RecordingIdle_Exit;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.LoaderOpen).Entry += LoaderOpen_Entry;
            newValue.MeasurementStatus.GetStatusObject(EMeasurementStatus.LoaderOpen).Exit += LoaderOpen_Exit;

            // Only leaving Rec is hooked, so the preview image stacks are cleared once per
            // recording session rather than on every mode change.
            newValue.RecordingMode.GetStatusObject(ERecordingMode.Rec).Exit += RecordingMode_Rec_Exit;

            newValue.RecordingMode.SatusChanged += RecordingMode_SatusChanged;
        }
        /// <summary>
        /// Unlike the other status handlers, this one goes through UpdateCommnads, which marshals
        /// to the UI dispatcher when the event arrives on a background thread.
        /// </summary>
        private void RecordingMode_SatusChanged(
           object sender
     , Welbetor.LS.ICM.Model.Primitive.SatusChangedEventArg<Welbetor.LS.ICM.Model.Models.ERecordingMode> e)
        {
            UpdateCommnads();
        }

        /// <summary>
        /// The refresh runs inside Dispatcher.Invoke, so CanExecuteChanged is raised on the UI
        /// thread even when the selection event comes from another thread.
        /// </summary>
        private void measurementContext_SampleContainerSelected(MeasurementContextViewModel sender, SampleContainer sampleContainer)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                updateableCommands.ForEach(command => command.RaiseCanExecuteChanged());
            }
            );
        }

        /// <summary>
        /// Both lens-change events and the settings-reload event lead to the same full refresh of
        /// updateableCommands.
        /// </summary>
        private void MeasurementViewModelUpdated(MeasurementViewModel newValue)
        {
            newValue.CurrentObjectiveLensChanged += newValue_CurrentObjectiveLensChanged;
            newValue.CurrentObjectiveLensChanged2 += newValue_CurrentObjectiveLensChanged;
            newValue.MeasurementSettingReloadedCompleted += newValue_MeasurementSettingReloaded;
        }

        private void newValue_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            updateableCommands.ForEach(command => command.RaiseCanExecuteChanged());
        }

        void newValue_CurrentObjectiveLensChanged(object sender, EventArgs e)
        {
            updateableCommands.ForEach(command => command.RaiseCanExecuteChanged());
        }

        private void MeasurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            updateableCommands.ForEach(command => command.RaiseCanExecuteChanged());
        }
        private void EquipmentStatus_StatusChanged(object sender, SatusChangedEventArg<EEcquipmentStatus> e)
        {
            updateableCommands.ForEach(command => command.RaiseCanExecuteChanged());
        }
        /// <summary>
        /// CleaningCommand is not in updateableCommands, so it has to be refreshed by name here. It
        /// depends on the stage attachment's ID.
        /// </summary>
        private void AttachmentLoadingtStatus_StatusChanged(object sender, SatusChangedEventArg<EChamjberLoadingStatus> e)
        {
            updateableCommands.ForEach(command => command.RaiseCanExecuteChanged());
            CleaningCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Only CleaningCommand depends on the collection attachment, so this handler refreshes
        /// nothing else.
        /// </summary>
        private void CollectionAttachmentLoadingtStatus_StatusChanged(object sender, SatusChangedEventArg<EChamjberLoadingStatus> e)
        {
            CleaningCommand.RaiseCanExecuteChanged();
        }
        private void InterlockStatus_StatusChanged(object sender, SatusChangedEventArg<EInterlockStatus> e)
        {
            updateableCommands.ForEach(command => command.RaiseCanExecuteChanged());
        }
        /// <summary>
        /// Only a change to Manual acts. It clears the Z bottom stored for the areas of the current
        /// protocol's wells; changes to any other mode do nothing here.
        /// </summary>
        private void OperationMode_StatusChanged(object sender, SatusChangedEventArg<EOperationMode> e)
        {
            if (e.NewValue == EOperationMode.Manual)
            {
                Experiment.CurrentProtocol.Imaging.Protocol.Wells.ResetZBottomInArea();
            }
        }


                /// <summary>
                /// Raises CanExecuteChanged on every registered command. A background thread waits
                /// for the work to run on the UI dispatcher. The UI thread, a foreground non-UI
                /// thread, or the case where Application.Current is null runs the refresh inline on
                /// the calling thread.
                /// </summary>
                public void UpdateCommnads()
        {
            Action updateCom = () =>
            {
                updateableCommands.ForEach(command => command.RaiseCanExecuteChanged());
            };
            if (Application.Current != null && System.Threading.Thread.CurrentThread.IsBackground)
            {
                // 同期的にメインスレッドで処理を実行する
                Application.Current.Dispatcher.Invoke(updateCom);
            }
            else
            {
                updateCom();
            }
        }


        /// <summary>
        /// Force ui control to call canExecute method
        /// </summary>
        public void ForceControlToCallCanExecute()
        {
            // Hands UpdateCommnads to ControlUtil as the refresh step, so the same registered list
            // is re-queried.
            ControlUtil.ForceControlToCallCanExecute(UpdateCommnads);
        }

        private void RecordingMode_Rec_Exit(object sender, EventArgs e)
        {
            // Clears the per-channel image stacks, so preview data from the Rec session is not
            // kept once recording mode is left.
            MeasurementPrevirewData.ClearChannelImageStacks();
        }

        /// <summary>
        /// The door is toggled here only when a tube pump is mounted. The Idle, Recording, Paused
        /// and RecordingIdle entry handlers act only when no pump is mounted, so each plate type
        /// has its own lock path.
        /// </summary>
        private void LoaderOpen_Entry(object seder, EventArgs e)
        {
            // Unlock door because of taking out tube pump
            if (IsChamberedWellPlateWithWaterSupplyLoaded)
            {
                SetDoorLocked.Execute(false);
            }
        }
        /// <summary>
        /// On leaving LoaderOpen with a pump mounted, the door is locked again. On an ICM machine
        /// type with a temperature control unit, the temperature controller setting is also
        /// re-applied, whether or not a pump is mounted.
        /// </summary>
        private void LoaderOpen_Exit(object sender, EventArgs e)
        {
            // Lock door because of return tubepump to original place.
            if (IsChamberedWellPlateWithWaterSupplyLoaded)
            {
                SetDoorLocked.Execute(true);
            }
            // CO2 Regulator Status Change
            EquipmentProvider epro = MainViewModel.Current.EquipmentProvider;
            if (epro.Config.MachineType == EMachineType.ICM && epro.OptionUnits.IsTemperatureControlUnit)
            {
                MainViewModel.Current.EquipmentStatusViewModel.SetTemperatureController();
            }
        }
        /// <summary>
        /// Unlocks the door on entering Idle, but only when SetDoorLocked can execute and no tube
        /// pump is mounted. If SetDoorLocked is null, this throws.
        /// </summary>
        private void Idle_Entry(object sender, EventArgs e)
        {
            if (SetDoorLocked.CanExecute(null))
            {
                if (!IsChamberedWellPlateWithWaterSupplyLoaded)
                    SetDoorLocked.Execute(false);
            }
        }
        private void Idle_Exit(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Locks the door for the whole recording when no tube pump is mounted. RecordingIdle_Entry
        /// locks it in the same way between time points.
        /// </summary>
        private void Recording_Entry(object sender, EventArgs e)
        {
            if (SetDoorLocked.CanExecute(null))
            {
                if (!IsChamberedWellPlateWithWaterSupplyLoaded)
                    SetDoorLocked.Execute(true);
            }
        }
        private void Recording_Exit(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Unlocks the door during a pause, so the door can be opened mid-recording. In Rec mode it
        /// also re-selects the current well in the plate view by its number, so the selection shows
        /// where the recording stopped.
        /// </summary>
        private void Paused_Entry(object sender, EventArgs e)
        {
            if (SetDoorLocked.CanExecute(null))
            {
                if (!IsChamberedWellPlateWithWaterSupplyLoaded)
                    SetDoorLocked.Execute(false);
            }
            if (measurementContextViewModel.RecordingMode.Status == ERecordingMode.Rec)
            {
                int cur = MainViewModel.Current.MeasurementViewModel.CurrentWell.Number;
                MainViewModel.Current.WellSelecterViewModel.WellPlateViewModel.CurrentWellChangedExcute(cur);
            }
        }
        private void Paused_Exit(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Entered by timelapseWorker_NextTimeWaiting while the worker waits for the next time
        /// point. The door stays locked, the same as in Recording.
        /// </summary>
        private void RecordingIdle_Entry(object sender, EventArgs e)
        {
            if (SetDoorLocked.CanExecute(null))
            {
                if (!IsChamberedWellPlateWithWaterSupplyLoaded)
                    SetDoorLocked.Execute(true);
            }
        }
        private void RecordingIdle_Exit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Gets a value indicating whether a plate with water tube.
        /// </summary>
        public bool IsChamberedWellPlateWithWaterSupplyLoaded
        {
            // Evaluated on every read from the temperature view model's accessor, so it follows
            // pump mounting without caching. The door-lock handlers branch on it.
            get { return MainViewModel.Current.EquipmentStatusViewModel.ISITemperature.GetAccessor().IsTubePumpMounted; }
        }

        #region ThreadWorker
        /// <summary>
        /// Created on first read with its four events mapped to statuses: Stop goes to Stoping,
        /// Processing to Analyzing, and both Completed and StopCompleted to Idle.
        /// </summary>
        AnalysisWorker analysisWorker;
        public AnalysisWorker AnalysisWorker
        {
            get
            {
                if (analysisWorker == null)
                {
                    analysisWorker = new AnalysisWorker();
                    analysisWorker.Completed += AnalysisWorker_Completed;
                    analysisWorker.Processing += AnalysisWorker_Processing;
                    analysisWorker.Stop += AnalysisWorker_Stop;
                    analysisWorker.StopCompleted += AnalysisWorker_StopCompleted;
                }
                return analysisWorker;
            }
        }

        private void AnalysisWorker_Stop(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Stoping;
        }

        private void AnalysisWorker_StopCompleted(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Idle;
        }

        private void AnalysisWorker_Processing(object sender, EventArgs e)
        {

            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Analyzing;
        }

        private void AnalysisWorker_Completed(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Idle;
        }

        /// <summary>
        /// Created on first read by the PreviewWorker getter.
        /// </summary>
        PreviewWorker previewWorker;
        /// <summary>
        /// Status saved when a preview starts, so PreviewWorker_Completed can return to Paused or
        /// CellSearchPaused instead of Idle.
        /// </summary>
        public EMeasurementStatus MeasurementStatusPrevRecording;

        /// <summary>
        /// Used by MeasurementSequencer whenever the recording mode is not Rec. StopCompleted
        /// shares the Completed handler, so a stopped preview restores the status exactly as a
        /// finished one does.
        /// </summary>
        private PreviewWorker PreviewWorker
        {
            get
            {
                if (previewWorker == null)
                {
                    previewWorker = new PreviewWorker();
                    previewWorker.Completed += PreviewWorker_Completed;
                    previewWorker.Processing += PreviewWorker_Processing;
                    previewWorker.Stop += PreviewWorker_Stop;
                    previewWorker.StopCompleted += PreviewWorker_Completed;
                    previewWorker.BlockingWork += ImageAcquisition.WaitTaskCompletion;
                }
                return previewWorker;
            }
        }

        private void PreviewWorker_Stop(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Stoping;
        }

        /// <summary>
        /// The previous status is recorded before switching to Recording. LastTimePoint is taken
        /// from the cursor's current T.
        /// </summary>
        private void PreviewWorker_Processing(object sender, EventArgs e)
        {
            MeasurementStatusPrevRecording = MeasurementContextViewModel.MeasurementStatus.Status;
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Recording;
            MeasurementContextViewModel.LastTimePoint = MeasurementContextViewModel.FootPrintCursor.T;
        }

        /// <summary>
        /// Restores the status from before the preview. For example, a preview started in Paused
        /// ends back in Paused, and one started in Idle or Recording ends in Idle. The viewer's
        /// database view is refreshed afterwards.
        /// </summary>
        private void PreviewWorker_Completed(object sender, EventArgs e)
        {
            if (MeasurementStatusPrevRecording == EMeasurementStatus.Paused)
            {
                MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Paused;
            }
            else if (MeasurementStatusPrevRecording == EMeasurementStatus.CellSearchPaused)
            {
                MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.CellSearchPaused;
            }
            else
            {
                MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Idle;
            }
            MainViewModel.Current.ViewerViewModel.DataBaseAccess();
        }

        /// <summary>
        /// Created on first read by the TimelapseWorker getter.
        /// </summary>
        TimeLapseWorker timelapseWorker;
        /// <summary>
        /// Completed and StopCompleted both lead into ExitRecording, so the same end-of-recording
        /// chain runs whether the run finishes or is stopped. Stop has no handler here, unlike the
        /// preview and analysis workers.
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
                    timelapseWorker.StopCompleted += timelapseWorker_Completed;
                    timelapseWorker.BlockingWork += ImageAcquisition.WaitTaskCompletion;
                }
                return timelapseWorker;
            }
        }

        /// <summary>
        /// Shared by the time-lapse and live-recording workers. It resets the C, Z and F cursor
        /// indexes to 0 while keeping T, raises an alarm, refreshes the equipment system state, may
        /// offer a retry, marks abnormal exits, and reopens the port.
        /// </summary>
        private void timelapseWorker_JobFailed(object sender, JobFailEventArgs e)
        {
            MeasurementContextViewModel.FootPrintCursor.C = 0;
            MeasurementContextViewModel.FootPrintCursor.Z = 0;
            MeasurementContextViewModel.FootPrintCursor.F = 0;

            // The raw exception message is the default alarm text. It is replaced only for a
            // device command exception whose ErrorCode is a defined AlarmDefines value.
            string msg = e.InternalException.Message;
            if (e.InternalException is RemoteDeviceBaseCommandException)
            {
                var ex = e.InternalException as RemoteDeviceBaseCommandException;
                // For a defined code, the alarm definition formats the text as the received
                // command, then the arranged message, then the arranged action on a new line. The
                // alarm itself is still raised as a Caution WRN_2002.
                if (Enum.IsDefined(typeof(AlarmDefines), ex.Result.ErrorCode))
                {
                    var id = (AlarmDefines)ex.Result.ErrorCode;
                    var info = Provider.Current.GetAlarmInfo(id);
                    AlarmBase alarm = new AlarmBase()
                    {
                        Info = info,
                        CausedCommand = ex.Result.ReceivedData,
                    };
                    msg = alarm.CausedCommand + " : " + alarm.ArengedMessage + Environment.NewLine + alarm.ArengedAction;
                }
                Provider.Current.RaiseAlarm(EAlarmKind.Caution, AlarmDefines.WRN_2002, false, null, null, null, null, msg);
            }
            else if (e.InternalException is RiseErrorException)
            {
                var ex = e.InternalException as RiseErrorException;
                Provider.Current.RaiseAlarm(ex.AlarmLevel, ex.AlarmCode, false, null, null, ex.MsgArgs, ex.ActArgs, ex.CauseCommand);
            }
            else
            {
                Provider.Current.RaiseAlarm(EAlarmKind.Caution, AlarmDefines.WRN_2002, false, null, null, null, null, msg);
            }

            // 異なる接続インタファスの切替後のSystenm State再取得
            //   SystemState.IdleやSystemState.Busyなど正確な状態が認識されていないかもしれないので
            var nSystemState = MainViewModel.Current.ConnectionManagerViewModel.Source.GetSystemStatus(1000);
            MainViewModel.Current.MeasurementContextViewModel.SetEquipmentSystemState(nSystemState);

            // True for every state other than SystemState.NotInitialized, including Busy, so
            // "idle" here means only that the equipment still answers as initialized.
            bool IsSystemIdle = (MainViewModel.Current.MeasurementContextViewModel.EquipmentSystemState.Status == SystemState.NotInitialized) ? false : true;

            // システムがIdle状態の場合は、リトライを促す。
            if (IsSystemIdle && (MeasurementContextViewModel.OperationMode.Status != EOperationMode.LiveRecording)
                    && (MeasurementContextViewModel.TotalTimePoint ?? 100000) < 2 && sender is TimeLapseWorker)
            {
                // When the 180-second countdown dialog completes, the retry handler is attached to
                // the next measurement status change. An aborted dialog attaches nothing.
                Action<bool, bool, Exception> cb = (isCompleted, isAborted, ex) =>
                {
                    if (isCompleted)
                    {
                        MeasurementContextViewModel.MeasurementStatus.SatusChanged += timelapseWorker_retryCoHandler;
                    }
                };

                var retryView = new MeasurementRetryCounter();
                retryView.TimeSetting_sec = 180;
                retryView.ShowDialog(cb);
            }
            // Sets all three exit flags when the equipment is NotInitialized and the failure came
            // from a time-lapse run at its last time point, or on any live-recording failure.
            // UpdateRecordingExitStatus then reports the run as not completed.
            if ((IsSystemIdle == false && sender is TimeLapseWorker
                    && MeasurementContextViewModel.TotalTimePoint == MeasurementContextViewModel.LastTimePoint)
                || sender is LiveRecordingWorker)
            {
                MeasurementContextViewModel.HasStopedRecording = true;
                MeasurementContextViewModel.HasForcedRecordingExit = true;
                MeasurementContextViewModel.HasExceptionExit = true;
            }

            // ポート開ける。
            try { MainViewModel.Current.ConnectionManagerViewModel.Source.PortOpen(); } catch { }


        }

        /// <summary>
        /// One-shot retry. It waits for a status change to Idle and then runs StartRecording with
        /// the parameter "Retry Measurement" if it can execute. The finally block detaches the
        /// handler even when the start throws, and changes to other states leave it attached.
        /// </summary>
        private void timelapseWorker_retryCoHandler(object sender, EventArgs e)
        {
            if (sender is StatusManager<EMeasurementStatus>)
            {
                var mstatus = sender as StatusManager<EMeasurementStatus>;
                if (mstatus.Status == EMeasurementStatus.Idle)
                {
                    try
                    {
                        if (MainViewModel.Current.MainCommands.StartRecording.CanExecute(null))
                            MainViewModel.Current.MainCommands.StartRecording.Execute("Retry Measurement");
                    }
                    finally
                    {
                        MeasurementContextViewModel.MeasurementStatus.SatusChanged -= timelapseWorker_retryCoHandler;
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per finished time point. T is advanced first, so the CSV is saved for T - 1,
        /// the time point that just ended. For example, when T goes from 3 to 4, the CSV for T3 is
        /// written and an interval event with NumberTrigger 4 sets the next interval.
        /// </summary>
        private void timelapseWorker_TimePointCountUp(object sender, EventArgs e)
        {
            MeasurementContextViewModel.FootPrintCursor.IncT();
            MeasurementContextViewModel.LastTimePoint = MeasurementContextViewModel.FootPrintCursor.T;

            //Save AutoFocusData
            SaveAFDataToCSV(MeasurementContextViewModel.FootPrintCursor.T - 1);

            ImagingProtocol protocol = Experiment.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol;
            // An interval-change event of this time point sets the wait before the next one.
            var intervalEvent = protocol.TimelapsSetting.TimelapsEventList.FirstOrDefault(evt => evt.NumberTrigger == MeasurementContextViewModel.FootPrintCursor.T);
            if (intervalEvent != null) TimelapseWorker.Interval = intervalEvent.ChangingInterval;
            // The storage check covers one more time point. When the check fails, the dialog
            // reports the images of that single iteration, the free space and the margin.
            int timeCount = 1;
            if (EstimateIndexCalculater.IsEnoughStorageFree(protocol, Experiment, timeCount, out double checkMi_free, out double checkMi_required) == false)
            {
                var imageCount = EstimateIndexCalculater.GetImagesCountAndSizePer1Time(protocol).Item1 * timeCount;
                // The drive root of the experiment folder, with backslashes trimmed, labels the
                // free-space figure in the message.
                var rootDriveName = Path.GetPathRoot(Experiment.ExperimentFolderPath).Trim('\\');
                var strFree_margin = SIValue.GetFormedText(checkMi_required);
                var diskFreeMarginString = string.Format("({0}) {1}{2}B.", rootDriveName, strFree_margin.Item1, strFree_margin.Item2);
                string caution = "Recording Paused. " + Environment.NewLine + LocalizeResource.Properties.Resources.Global_NotEnoughDiskFreeToTimeLap;

                var strFree = SIValue.GetFormedText(checkMi_free);
                var total = $"Total Images: {imageCount:#,#} ({strFree.Item1}{strFree.Item2}B)  /  Disk Free: {diskFreeMarginString}";

                var strMargin = SIValue.GetFormedText(EstimateIndexCalculater.GetMargin(Experiment.ExperimentFolderPath));

                var message = caution + Environment.NewLine + total + Environment.NewLine + "(margin " + strMargin.Item1 + strMargin.Item2 + "B)";

                // The warning dialog goes out through MessengerInstance with an empty result
                // callback, and the same text is written to the operation log.
                MessengerInstance.Send(new DialogMessage(this, message, (r) => { return; })
                {
                    Caption = "Strage Check",
                    Button = MessageBoxButton.OK,
                    Icon = MessageBoxImage.Warning
                });

                Provider.Current.WriteLog(new OperationLog() { Information = message });

                // Runs on the thread pool, so this handler returns before the pause and stop are
                // executed. Both commands receive "DiskFreeCaution" as their parameter.
                Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(0);
                    PauseNowCommand.Execute("DiskFreeCaution");

                    StopRecording.Execute("DiskFreeCaution");
                });
            }
            else
            {
                // With enough space, the status moves back to Recording from RecordingIdle, set
                // while waiting, and the current memory state is written to the trace log.
                MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Recording;
                string mssg = MemoryDiagnostics.CollectMemoryInfo();
                Provider.Current.WriteLog(new TraceLog() { Information = mssg, ClassName = this.GetType().ToString(), MethodName = "TimePointCountUp" });
            }
        }

        /// <summary>
        /// Empty: a time-lapse run enters Recording through Resumed or TimePointCountUp, not
        /// through Processing.
        /// </summary>
        private void timelapseWorker_Processing(object sender, EventArgs e)
        {
        }

        private void timelapseWorker_Resumed(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Recording;
        }

        private void timelapseWorker_Paused(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Paused;
        }

        /// <summary>
        /// Saves the CSV for the final T, because no further count-up runs for it. It then turns
        /// off the time-lapse timer indicator and starts the exit chain.
        /// </summary>
        private void timelapseWorker_Completed(object sender, EventArgs e)
        {
            SaveAFDataToCSV(MeasurementContextViewModel.FootPrintCursor.T);

            MainViewModel.Current.StatusNoticeViewModel.SetTimelapsTimerStatus(false);
            ExitRecording();
        }

        /// <summary>
        /// Subscribed in addition to timelapseWorker_Paused, so a live-recording pause still
        /// reaches Paused through the shared handler.
        /// </summary>
        private void liveRecordingWorker_Paused(object sender, EventArgs e)
        {
        }




        /// <summary>
        /// Called when the analyzer fails during recording. It pauses and then stops the recording,
        /// and raises an Error alarm WRN_2005 using the inner exception's message when there is
        /// one. ExitRecording detaches it from the analysis deliverer.
        /// </summary>
        public void ImageDelivererForAnalysis_ErrorOccurredImageAnalyzer(Exception e)
        {
            PauseRecording.Execute(null);
            StopRecording.Execute(null);

            var exc = e.InnerException != null ? e.InnerException : e;
            string errorMessage = exc.Message;

            Provider.Current.RaiseAlarm(EAlarmKind.Error, AlarmDefines.WRN_2005, false, null, null, null, null, errorMessage);
        }

        /// <summary>
        /// First step of the exit chain. It stops delivering images, stores end time, total time
        /// points and magnification, computes the completion flag, sets the analysis result,
        /// restores the sample info, may start an automatic simple diagnosis, and then writes
        /// result files on a BackgroundWorker.
        /// </summary>
        private void ExitRecording()
        {
            Measurement messp = Experiment.CurrentMeasurement;
            var msme = messp.Protocol;
            var MPtCV = msme.MeasurementProtocol;

            ImageAcquisition.Deliverer.IsDelivarableToAnalysis = false;
            ImageAcquisition.Deliverer.IsDelivarableToImageWriter = false;
            MeasurementContextViewModel.Source.MeasurementEndTime = DateTime.Now;
            MeasurementContextViewModel.TotalTimePoint = MeasurementSetting.TimelapsSetting.SelectedIteration;
            MeasurementContextViewModel.CurrentMagnificationRatio = MeasurementViewModel.CurrentMagnificationRatio;

            // Must run before the analysis block, which copies HasCompleted, set by this call,
            // into HasAnalysisCompleted.
            var rult = UpdateRecordingExitStatus();

            // Result order: an unhandled abort flag or an exception exit gives UnexpectedAbort;
            // otherwise an unfinished analysis gives SuccessImageAcqusitionWithAnalysisFailure;
            // otherwise Completed. Because HasAnalysisCompleted equals HasCompleted, any forced or
            // stopped exit without an exception lands in the middle case.
            if (MPtCV.AnalysisProtocol != null && MPtCV.AnalysisProtocol.DoAnalyze)
            {
                ImageAcquisition.Deliverer.ImageDelivererForAnalysis.ErrorOccurredImageAnalyzer -= ImageDelivererForAnalysis_ErrorOccurredImageAnalyzer;
                MeasurementContextViewModel.Source.AnalysisEndTime = MeasurementContextViewModel.Source.MeasurementEndTime;
                MeasurementContextViewModel.Source.HasAnalysisCompleted = MeasurementContextViewModel.HasCompleted;

                var result = EMeasurementResult.Completed;
                if (ImageAcquisition.Deliverer.ImageDelivererForAnalysis.UnhandledAbortFlag ||
                    MeasurementContextViewModel.HasExceptionExit.Value)
                {
                    result = EMeasurementResult.UnexpectedAbort;
                }
                else if (!MeasurementContextViewModel.Source.HasAnalysisCompleted.Value)
                {
                    result = EMeasurementResult.SuccessImageAcqusitionWithAnalysisFailure;
                }

                MeasurementContextViewModel.AnalysisResult = result;

            }

            Attachment fixAttachment = null;
            AdditionalAttachment fixAdditionalAttachment = null;

            var measurementPath = Path.Combine(Experiment.ExperimentFolderPath, messp.RecordingItems.FolderName);
            bool fixFlag = CheckAndChangeSampleInfo(measurementPath, ref fixAttachment, ref fixAdditionalAttachment);

            // The automatic simple diagnosis runs only after a completed recording and only if its
            // own check allows it. It is executed synchronously on the UI dispatcher.
            if (rult && MainViewModel.Current.MenuCommands.SimpleDiagnosisCommand.CanExecute_AutoSimpleDiagnosis(null))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainViewModel.Current.MenuCommands.SimpleDiagnosisCommand.Execute(null);
                });
            }

            var bgw = new BackgroundWorker();
            bgw.DoWork += new DoWorkEventHandler(Woker_DoWork);
            bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Woker_RunWorkerCompleted);
            // The six array slots are unpacked by index in Woker_RunWorkerCompleted, so their
            // order must match: measurement, path, completion flag, fix flag, attachment,
            // additional attachment.
            bgw.RunWorkerAsync(new object[] { messp, measurementPath, rult, 
                                                fixFlag, fixAttachment, fixAdditionalAttachment });
        }
        /// <summary>
        /// Acts only when no sample container is selected. It clones the current attachment and
        /// optional additional attachment so they can be restored later, then loads the ones
        /// recorded in the measurement folder. Returns true only if all of this succeeded; any
        /// exception clears both out values and returns false.
        /// </summary>
        private bool CheckAndChangeSampleInfo(string measurementPath, ref Attachment fixAttachment, ref AdditionalAttachment fixAdditionalAttachment)
        {
            bool fixFlag = false;
            if (MeasurementContextViewModel.SelectedSampleContainer == null)
            {
                try
                {
                    // Fix
                    fixAttachment = (Attachment)MeasurementContextViewModel.AttachmentProvider.Attachment.Clone();
                    fixAdditionalAttachment = MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment != null ?
                        (AdditionalAttachment)MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment.Clone() :
                        null;
                    fixFlag = true;

                    // Changed (for log info.)
                    var attachments = GetMeasurementedAttachmentAndContainer(measurementPath);
                    MeasurementContextViewModel.Source.SelectedSampleContainer = attachments.Item3;
                    MeasurementContextViewModel.AttachmentProvider.SetAttachment(attachments.Item1, attachments.Item2);
                }
                catch
                {
                    fixFlag = false;
                    fixAttachment = null;
                    fixAdditionalAttachment = null;
                }
            }
            return fixFlag;

        }

        /// <summary>
        /// Returns true only when the forced-exit, stopped and exception-exit flags are all false,
        /// and stores that value in HasCompleted. A forced stop reported by the current sequencer
        /// sets the first two flags first. The three flags must hold values, because .Value is
        /// read.
        /// </summary>
        private bool UpdateRecordingExitStatus()
        {
            var ForceStoped = MeasurementSequencer.IsStopActionCompositeFunc();
            if (MeasurementSequencer != null && ForceStoped)
            {
                MeasurementContextViewModel.HasForcedRecordingExit = ForceStoped;
                MeasurementContextViewModel.HasStopedRecording = ForceStoped;
            }

            var rult = !MeasurementContextViewModel.HasForcedRecordingExit.Value &&
                !MeasurementContextViewModel.HasStopedRecording.Value &&
                !MeasurementContextViewModel.HasExceptionExit.Value;
            MeasurementContextViewModel.HasCompleted = rult;
            return rult;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Any exception while writing the result files is only
        /// logged, and the finally block always copies the argument array into Result, so the
        /// completion handler can unpack it even after a failure.
        /// </summary>
        private void Woker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Measurement mes = (e.Argument as object[])[0] as Measurement;
                MeasurementResultsWriter writer = new MeasurementResultsWriter();
                writer.SaveFilesOfMeasurementEnd(Experiment, mes, AppModel.EquipmentProvider, AppModel.SettingProvider, this.ImageAcquisition);
                writer.SaveFilesOfAnalysisEnd(Experiment.ExperimentFolderPath, mes, AppModel.SettingProvider, MeasurementContextViewModel.MeasurementStatus.Status);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new TraceLog()
                {
                    Information = ex.ToString(),
                    ClassName = this.GetType().Name,
                    MethodName = MethodBase.GetCurrentMethod().Name
                });
            }
            finally
            {
                e.Result = e.Argument;

                // Dispatcher.FromThread returns null when no dispatcher exists on this thread. If
                // the file writers created one here, it is shut down so it does not stay attached
                // to the pool thread.
                Dispatcher dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
                if (dispatcher != null && !dispatcher.HasShutdownStarted)
                {
                    dispatcher.InvokeShutdown();
                }
            }
        }

        /// <summary>
        /// Unpacks the array that DoWork passed through, in the order ExitRecording built it. It
        /// detaches both handlers and disposes the worker before continuing the exit chain.
        /// </summary>
        private void Woker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            object[] res = e.Result as object[];
            Measurement mes = res[0] as Measurement;
            string rootPath = res[1] as String;
            bool rult2 = (bool)res[2];
            bool fixFlag = (bool)res[3];
            Attachment fixAttachment = res[4] as Attachment;
            AdditionalAttachment fixAdditionalAttachment = res[5] as AdditionalAttachment;

            (sender as BackgroundWorker).DoWork -= Woker_DoWork;
            (sender as BackgroundWorker).RunWorkerCompleted -= Woker_RunWorkerCompleted;
            (sender as BackgroundWorker).Dispose();

            ExitRecordingAfterResultFile(rootPath, mes, rult2, fixFlag, fixAttachment, fixAdditionalAttachment);
        }


        /// <summary>
        /// Runs after the result files are written. It refreshes folder lookup, viewer and status
        /// text, and closes the measurement log. A completed run then starts post-processing with
        /// ExitRecordingAfterPostproces as its completion action; any other run calls that step
        /// directly.
        /// </summary>
        private void ExitRecordingAfterResultFile(string measurementPath, Measurement measurement, bool hasCompleted, bool fixFlag, Attachment fixAttachment, AdditionalAttachment fixAdditionalAttachment)
        {
            if (MainViewModel.Current.MeasurementViewModel.ProtocolOperationModeStatus == EProtocolOperationMode.HandMeasurement)
            {
                MainViewModel.Current.ExperimentViewModel.ResetDescription();
            }

            // 처리시간이 1분 넘어갈 경우 stage로 centering => 다음 FootPrint 이동할 때 센터 기준이 stage  영역 중앙임.
            if (DateTime.Now.Subtract(MainViewModel.Current.MeasurementContextViewModel.MeasurementStartedTime).TotalMinutes > 1)
            {
                StartRecordingCommand.MoveStageCenter();
            }

            // このタイミングでLookUp.
            Experiment.LookUpMeasurementFolder();

            SaveImageFileInfo imageFileInfo = measurement.Protocol.MeasurementProtocol.ImagingProtocol.ImageFileInfo;
            MainViewModel.Current.ViewerViewModel.UpdateViewZImageType(imageFileInfo);


            // The status text uses HasCompleted, which holds the same value as the hasCompleted
            // argument because both come from UpdateRecordingExitStatus.
            string compMessage = MeasurementContextViewModel.HasCompleted.Value ? "Completed" : "Stop Completed";
            MainViewModel.Current.StatusNoticeViewModel.SetStatusValue(
                                            compMessage, null, null, null, null);

            Provider.Current.WriteLog(new OperationLog() { Information = "Recording Exit" });
            Provider.Current.CloseMeasurementLog();
            Model.Models.AppModel.CurrentInstance.PostprocessProvider.ChangeCVPPStatus(CVPPMode.InfomationSummary);

            if (hasCompleted)
            {
                var action = new Action(() =>
                {
                    ExitRecordingAfterPostproces(fixFlag, fixAttachment, fixAdditionalAttachment);
                });

                PostProcessList postProcessList = measurement.Protocol.MeasurementProtocol.PostProcessList;
                AppModel.PostprocessProvider.ExecPostprocess(measurementPath, postProcessList, action);

                #region Update Measurement's Path With CVPPPostProcess Setting
                // Update Measurement's Path with CVPPPostProcess setting.
                var cvpp = (postProcessList != null) ?
                    postProcessList.GetPostProcess(typeof(CVPPPostProcess)).FirstOrDefault() as CVPPPostProcess : null;
                if (cvpp != null && cvpp.IsValid && cvpp.HasMoveAction)
                {
                    measurement.LastMeasurementFolderPath = Path.Combine(cvpp.DestFolder, Experiment.CurrentMeasurement.RecordingItems.FolderName);
                }
                #endregion
                MainViewModel.Current.MainCommands.UpdateCommnads();
            }
            else
            {
                ExitRecordingAfterPostproces(fixFlag, fixAttachment, fixAdditionalAttachment);
            }
        }

        /// <summary>
        /// Last step of the exit chain. It restores the attachments cloned by
        /// CheckAndChangeSampleInfo and clears the container again. It then sets the status
        /// StartRecording chose for the exit, refreshes the database view, and raises the exit
        /// event.
        /// </summary>
        private void ExitRecordingAfterPostproces(bool fixFlag, Attachment fixAttachment, AdditionalAttachment fixAdditionalAttachment)
        {
            if (fixFlag)
            {
                MeasurementContextViewModel.Source.SelectedSampleContainer = null;
                MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.SetAttachment(
                    fixAttachment, fixAdditionalAttachment);
            }
            MeasurementContextViewModel.MeasurementStatus.Status = StartRecording.ExitState;

            MainViewModel.Current.ViewerViewModel.DataBaseAccess();

            StartRecording.OnExitRecordingEvent();
        }

        /// <summary>
        /// Moving to RecordingIdle fires RecordingIdle_Entry, which keeps the door locked while the
        /// worker waits for the next time point.
        /// </summary>
        private void timelapseWorker_NextTimeWaiting(object sender, NextTimeWaitingEventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.RecordingIdle;
        }

        /// <summary>
        /// 測定フォルダにあるProtolファイルから、
        /// 最後に計測したAttachmentおよびSampleContainerのタプル情報の取得
        /// </summary>
        /// <param name="measurementPath">計測結果格納パス</param>
        /// <returns></returns>
        private Tuple<Attachment, AdditionalAttachment, SampleContainer> GetMeasurementedAttachmentAndContainer(string measurementPath)
        {
            string protocolPath;
            var protocol = ProtocolProvider.ReadProtocolFromMeasurementData(measurementPath, null, out protocolPath);
            var ap = MainViewModel.Current.EquipmentProvider.AttachmentsInformation;
            var cp = MainViewModel.Current.EquipmentProvider.ContainersInformation;
            var basePath = Path.GetDirectoryName(measurementPath);

            // The additional attachment stays null when the protocol has no path for it.
            var ch = ap.GetAttachment(protocol.MeasurementTarget.AttachmentPath, basePath);
            AdditionalAttachment ah = null;
            if (protocol.MeasurementTarget.AdditionalAttachmentPath != null)
            {
                ah = ap.GetAdditionalAttachment(protocol.MeasurementTarget.AdditionalAttachmentPath, basePath);
            }
            var ph = cp.GetSampleContainer(protocol.MeasurementTarget.ContainerPath, basePath);

            return new Tuple<Attachment, AdditionalAttachment, SampleContainer>(ch, ah, ph);
        }
        #endregion

        #region LiveRecordingWorker

        /// <summary>
        /// Created on first read by the LiveRecordingWorker getter, and used again directly when
        /// its type is copied in SetLiveRecordingWorkerProperty.
        /// </summary>
        private LiveRecordingWorker liveRecordingWorker;
        /// <summary>
        /// Reuses the time-lapse handlers for completion, pause, resume and failure, so both
        /// workers share the exit chain. Its own Processing and TimePointCountUp handlers replace
        /// the time-lapse ones, it has no NextTimeWaiting handler, and its callback-style blocking
        /// work adds the wait of WaitTaskCompletion.
        /// </summary>
        private LiveRecordingWorker LiveRecordingWorker
        {
            get
            {
                if (this.liveRecordingWorker == null)
                {
                    this.liveRecordingWorker = new LiveRecordingWorker();
                    this.liveRecordingWorker.Completed += this.timelapseWorker_Completed;
                    this.liveRecordingWorker.Paused += this.timelapseWorker_Paused;
                    this.liveRecordingWorker.Paused += this.liveRecordingWorker_Paused;
                    this.liveRecordingWorker.Resumed += this.timelapseWorker_Resumed;
                    this.liveRecordingWorker.Processing += this.liveRecordingWorker_Processing;
                    this.liveRecordingWorker.TimePointCountUp += this.liveRecordingWorker_TimePointCountUp;
                    this.liveRecordingWorker.JobFailed += this.timelapseWorker_JobFailed;
                    this.liveRecordingWorker.StopCompleted += this.timelapseWorker_Completed;
                    this.liveRecordingWorker.BlockingWork += ImageAcquisition.WaitTaskCompletion;
                    this.liveRecordingWorker.BlockingWorkWithCallbackEvent += this.WaitTaskCompletion;
                }
                return this.liveRecordingWorker;
            }
        }

        private void liveRecordingWorker_Processing(object sender, EventArgs e)
        {
            MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Recording;
        }
        /// <summary>
        /// Fast: LastTimePoint follows T. Live: LastTimePoint never decreases; with LastTimePoint 5
        /// and a new T of 3, it stays 5. Any other select type throws NotSupportedException.
        /// </summary>
        private void liveRecordingWorker_TimePointCountUp(object sender, EventArgs e)
        {
            switch (this.MeasurementSetting.TimelapsSetting.TimelapseSelectType)
            {
                case ETimelapseSelectType.Fast:
                    {
                        MeasurementContextViewModel.FootPrintCursor.IncT();
                        MeasurementContextViewModel.LastTimePoint = MeasurementContextViewModel.FootPrintCursor.T;
                    }
                    break;
                case ETimelapseSelectType.Live:
                    {
                        MeasurementContextViewModel.FootPrintCursor.IncT();
                        var final = MeasurementContextViewModel.FootPrintCursor.T;
                        if (MeasurementContextViewModel.LastTimePoint.HasValue)
                            final = Math.Max(MeasurementContextViewModel.LastTimePoint.Value, final);
                        MeasurementContextViewModel.LastTimePoint = final;
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Blocks until the acquisition tasks finish, clears the second status field, then blocks
        /// again for a configured wait. WaitTimeBelowThreshold is both the threshold in seconds and
        /// the short-run wait. With values 2 and 0.5, a 3-second run waits 0.5 s, and a run of 1 s
        /// or exactly 2 s waits 2 s.
        /// </summary>
        public void WaitTaskCompletion(Action<BlockingTaskWorkerCompletionEventArg> postProcess)
        {
            DateTime limit = DateTime.Now;

            ImageAcquisition.WaitTaskCompletion(postProcess);

            var consumptionSeconds = DateTime.Now - limit;
            var status = MainViewModel.Current.StatusNoticeViewModel;
            status.SetStatusValue(null, "", null, null, null);

            SequentialAcquisitionWaitParameter waitParam = MainViewModel.Current.SystemSetting.SequentialAcquisitionParameter.WaitParameter;
            var usedValue = consumptionSeconds.TotalSeconds > (double)waitParam.WaitTimeBelowThreshold ? waitParam.WaitTimeOrAboveThreshold : waitParam.WaitTimeBelowThreshold;
            if (usedValue > 0)
            {
                // The wait is converted to whole milliseconds and blocks the calling thread; a
                // zero or negative value skips it.
                Task.Delay((int)(usedValue * 1000)).Wait();
            }
        }

        /// <summary>
        /// Reading the three worker properties creates any worker that does not exist yet, so
        /// ImageAcquisition must already be set. Single matches by exact type and throws
        /// InvalidOperationException when no worker matches, for example for AnalysisWorker.
        /// </summary>
        public IRecordable GetMeasurementSequencer(Type name)
        {
            List<IRecordable> sequencers = new List<IRecordable>
            {
                TimelapseWorker,
                LiveRecordingWorker,
                PreviewWorker,
            };

            return sequencers.Where(rec => rec.GetType() == name).Single();
        }

        /// <summary>
        /// Re-evaluated on every read from the current mode and protocol. Outside Rec it is
        /// PreviewWorker. In Rec, a Live select type, or a Fast one with zero interval, no interval
        /// events and one field, is a candidate; focus and per-area checks can then reject it in
        /// favor of TimelapseWorker.
        /// </summary>
        public IRecordable MeasurementSequencer
        {
            get
            {
                if (MeasurementContextViewModel.RecordingMode.Status != ERecordingMode.Rec)
                {
                    return PreviewWorker;
                }

                bool isLiveRecording = false;
                ImagingProtocol protocol = this.Experiment.CurrentImagingProtocol;
                switch (protocol.TimelapsSetting.TimelapseSelectType)
                {
                    case ETimelapseSelectType.Fast:
                        isLiveRecording =
                              (protocol.TimelapsSetting.Interval == TimeSpan.FromSeconds(0))
                              && (protocol.TimelapsSetting.TimelapsEventList.Count == 0)
                              && (this.StartRecording.TotalFieldCount == 1)
                              ;
                        break;
                    case ETimelapseSelectType.Live:  // Live Analysis時は固定でLiveRecordingWorkerを使うよ。
                        isLiveRecording = true;
                        break;
                }
                if (isLiveRecording)
                {
                    var s = AppModel.CurrentInstance.SettingProvider;
                    var epro = AppModel.CurrentInstance.EquipmentProvider;

                    // Live type is rejected when analysis is enabled. Otherwise, with an
                    // auto-focus unit, auto or soft focus rejects it, and without one only soft
                    // focus does.
                    if (protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Live)
                    {
                        // Z-hold focus is not doing by LiveRecordingWorker when live analysis.
                        isLiveRecording &= !this.Experiment.CurrentProtocol.Analysis.Source.AnalysisProtocol.DoAnalyze;
                    }
                    else if (epro.OptionUnits.IsAutoFocusUnit)  // MF(AF) system
                    {
                        isLiveRecording &= !protocol.FocusSetting.IsAutoFocusEnabled;
                        isLiveRecording &= !protocol.FocusSetting.IsSoftFocusEnabled;
                    }
                    else
                    {
                        // MF system
                        isLiveRecording &= !protocol.FocusSetting.IsSoftFocusEnabled;
                    }

                    // For each enabled well and area, the sub-item comes from the well in Well key
                    // mode or the area in Area key mode; with no sub-item, protocol-wide settings
                    // apply. Every area needs one acquisition or one enabled channel and one Z
                    // slice. For example, 3 slices in any area selects TimelapseWorker.
                    foreach (var well in protocol.EnabledWells)
                    {
                        MeasurementSettingSubItem subitem = (protocol.SubItemKeyMode == ESubItemKeyMode.Well) ? protocol.GetSubItemByWell(well) : null;
                        foreach (var area in protocol.Wells.UsesSameSettingParWell ? protocol.Wells.SameSetting.Areas : well.Areas)
                        {
                            subitem = (protocol.SubItemKeyMode == ESubItemKeyMode.Area) ? protocol.GetSubItemByArea(area) : subitem;
                            if (subitem == null)
                            {
                                isLiveRecording &= protocol.AcquisitionSetting.AcquisitionList.Count() == 1;
                                isLiveRecording &= protocol.ZSetting.Slices == 1;
                            }
                            else
                            {

                                // チャンネルは1つ
                                isLiveRecording &= subitem.Channels.Count(ch => ch.IsEnabled) == 1;
                                isLiveRecording &= subitem.ZSetting.Slices == 1;
                            }
                        }
                    }
                }

                return isLiveRecording ? LiveRecordingWorker : TimelapseWorker;
            }
        }

        /// <summary>
        /// Resets the sequential acquisition setting on every call. Only when the live worker is
        /// selected does it restore the default delegates (cancel always allowed, no-op
        /// ForceReset), clear the seen-well and seen-field maps, and wire the worker to
        /// ImageAcquisition.
        /// </summary>
        public void InitializeSequencer()
        {
            this.ImageAcquisition.ResetSequentialAcquisitionSetting();

            if (MeasurementSequencer is LiveRecordingWorker)
            {
                this.LiveRecordingWorker.CancelRequestEnabled = () => true;

                this.LiveRecordingWorker.WellIndex.Clear();
                this.LiveRecordingWorker.FieldIndex.Clear();
                this.LiveRecordingWorker.ForceReset = (int jobcount) => { };

                ImagingProtocol protocol = this.Experiment.CurrentImagingProtocol;
                SetLiveRecordingWorkerProperty(protocol);
            }
        }

        /// <summary>
        /// Removing both handlers before adding them keeps a repeated initialization from attaching
        /// them twice. Live acquisition mode is set, and the acquisition engine asks the worker
        /// whether and when to run the next time point.
        /// </summary>
        private void SetLiveRecordingWorkerProperty(ImagingProtocol mes)
        {
            // Releaseエラー対応
            this.ImageAcquisition.BeginAcqireFieldImage -= this.LiveRecordingWorker.RestartMeasurement;
            this.ImageAcquisition.EndAcquireFieldImage -= this.LiveRecordingWorker.BlockingWorkForFastTimelapse;

            this.ImageAcquisition.AcquisitionMode = Model.Models.R104.EAcquisitionMode.Live;
            this.ImageAcquisition.CanNextAcquisitionExecuteFunc = this.LiveRecordingWorker.CanNextTimeLapExecute;
            this.ImageAcquisition.ExecuteNextAcquisition = this.LiveRecordingWorker.RunNextTimeLap;
            this.ImageAcquisition.IsEnoughToAcquireed = this.LiveRecordingWorker.IsEnoughToAcquireed;
            // Records each well and field number the cursor reaches, once each, for
            // IsLastPosition. It also asks for a forced image update whenever PauseForced reports
            // true.
            this.ImageAcquisition.SetFootPrintCursor = (f) =>
                {
                    var well = f.W;
                    var field = f.F;
                    if (!this.LiveRecordingWorker.WellIndex.ContainsKey(well))
                    {
                        this.LiveRecordingWorker.WellIndex.Add(well, well);
                    }
                    if (!this.LiveRecordingWorker.FieldIndex.ContainsKey(field))
                    {
                        this.LiveRecordingWorker.FieldIndex.Add(field, field);
                    }
                    f.IsForceImageUpdate = this.LiveRecordingWorker.PauseForced();
                };
            // Only the Live select type reacts to an event-driven restart, and its cancel, pause
            // and last-position checks follow HasForcedRecordingExit. A null flag compares false
            // with true, so it counts as not forced.
            if (mes.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Live)
            {
                this.ImageAcquisition.BeginAcqireFieldImage += this.LiveRecordingWorker.RestartMeasurement;
                this.ImageAcquisition.EndAcquireFieldImage += this.LiveRecordingWorker.BlockingWorkForFastTimelapse;
                this.LiveRecordingWorker.CancelRequestEnabled = () =>
                {
                    bool r = false;
                    if (this.MeasurementContextViewModel.HasForcedRecordingExit == true)
                    {
                        r = true;
                    }
                    return r;
                };
                this.LiveRecordingWorker.PauseForced = () =>
                {
                    bool r = false;
                    if (this.MeasurementContextViewModel.HasForcedRecordingExit == true)
                    {
                        r = true;
                    }
                    return r;
                };
                // Outside a forced exit, this is true once the number of distinct wells seen
                // equals W_Count and the number of distinct fields equals F_Count. For example,
                // with 2 wells and 3 fields, it becomes true after both wells and field numbers 0,
                // 1 and 2 have been visited.
                this.LiveRecordingWorker.IsLastPosition = () =>
                {
                    bool r = false;
                    if (this.MeasurementContextViewModel.HasForcedRecordingExit == true)
                    {
                        r = true;
                    }
                    else
                    {
                        var fp = this.MeasurementContextViewModel.FootPrintCursor;
                        r = this.LiveRecordingWorker.WellIndex.Values.Count() == fp.W_Count
                            && this.LiveRecordingWorker.FieldIndex.Values.Count() == fp.F_Count;
                    }
                    return r;
                };
                // In Live mode, a forced reset writes the worker's job count into the progress
                // view's completed count.
                this.LiveRecordingWorker.ForceReset = (int jobcount) =>
                    {
                        MainViewModel.Current.StatusNoticeViewModel.ProgressControlViewModel.CompletedJobCount = jobcount;
                    };
            }
            this.liveRecordingWorker.TimelapseSelectType = mes.TimelapsSetting.TimelapseSelectType;
        }

        #endregion

        #region MyRegion

        /// <summary>
        /// A change in the target-search protocol can change which commands are allowed, so every
        /// registered command is re-queried.
        /// </summary>
        private void TargetSearchProtocolProvider_UpdateTargetSearchProtocolEvent()
        {
            ForceControlToCallCanExecute();
        }

        /// <summary>
        /// Writes the stage's per-coordinate offsets for one time point into the measurement's Log
        /// folder. Time points below 1 are skipped, and any failure is only logged. Example name
        /// for T 3, 96 wells and a 20.5 magnification dry lens: T0003_AFDataList_96_20xDry followed
        /// by the LaserAFType name and .csv.
        /// </summary>
        private void SaveAFDataToCSV(int timePoint)
        {
            if (timePoint < 1)
            {
                return;
            }

            try
            {
                //common

                ImagingProtocol protocol = this.Experiment.CurrentMeasurement.Protocol.MeasurementProtocol.ImagingProtocol;

                // The magnification and immersion of the first objective in the protocol's list,
                // with the magnification floored, name the file.
                decimal mag = Math.Floor(protocol.ObjectiveList.First().Magnification);
                ImmersionType immersion = protocol.ObjectiveList.First().Immersion;
                int areaCount = protocol.Wells.Count;

                string afType = protocol.FocusSetting.LaserAFType.ToString();

                string fileName = string.Format("T{0}{1}_{2}_{3}x{4}_{5}.csv", timePoint.ToString("0000"), "_AFDataList"
                                                                  , areaCount, mag, immersion, afType);
                string measurementlogPath = Path.Combine(this.Experiment.CurrentMeasurement.RecordingItemsFolderName
                                         , "Log", fileName);


                StageModel stageModel = (this.ExtendedDeviceManager as IDeviceManageable).StageModel;
                using (FileStream fs = new FileStream(measurementlogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    // Each row writes 0 for UsePrediction and GroupIndex, the stage pulses, and
                    // the observe origin converted from millimetres to pulses.
                    sw.WriteLine("UsePrediction,GroupIndex,StageX_Pulse,StageY_Pulse,ObserveOrignAbs");
                    foreach (var elem in stageModel.CoordAFOffsetDic)
                    {
                        sw.WriteLine(string.Format("0,0,{0},{1},{2}", elem.Value.StageX_Pulse, elem.Value.StageY_Pulse, AFCalcUtil.MmToPulse(elem.Value.ObserveOrignAbs_mm)));
                    }
                }
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new TraceLog()
                {
                    Information = ex.ToString(),
                    ClassName = this.GetType().Name,
                    MethodName = MethodBase.GetCurrentMethod().Name
                });
            }
        }
        #endregion

        #region ProtcolTargetChangeCommand
        ProtcolTargetChangeCommand protcolTargetChangeCommand;
        /// <summary>
        /// Not registered in updateableCommands, so status changes do not refresh its CanExecute
        /// through this class.
        /// </summary>
        public ProtcolTargetChangeCommand ProtcolTargetChangeCommand
        {
            get
            {
                if (AutoInitialization && protcolTargetChangeCommand == null)
                {
                    protcolTargetChangeCommand = new ProtcolTargetChangeCommand();
                }
                return protcolTargetChangeCommand;
            }
        }
        #endregion

        #region HandlingProtcolTargetChangeCommand
        HandlingProtcolTargetChangeCommand handlingProtcolTargetChangeCommand;
        public HandlingProtcolTargetChangeCommand HandlingProtcolTargetChangeCommand
        {
            get
            {
                if (AutoInitialization && handlingProtcolTargetChangeCommand == null)
                {
                    handlingProtcolTargetChangeCommand = new HandlingProtcolTargetChangeCommand();
                }
                return handlingProtcolTargetChangeCommand;
            }
        }
        #endregion

        #region AutoPreviewModeChange
        AutoPreviewModeChangeCommand autoPreviewModeChange;
        /// <summary>
        /// The getters below share one pattern: the first read while AutoInitialization is true
        /// creates the command and registers it, so the status handlers above refresh its
        /// CanExecute.
        /// </summary>
        public AutoPreviewModeChangeCommand AutoPreviewModeChange
        {
            get
            {
                if (AutoInitialization && autoPreviewModeChange == null)
                {
                    autoPreviewModeChange = new AutoPreviewModeChangeCommand();
                    AppendUpdateableCommands(autoPreviewModeChange);
                }
                return autoPreviewModeChange;
            }
        }
        #endregion

        #region ChangeObjectiveLens
        ChangeObjectiveLensCommand changeObjectiveLens;
        public ChangeObjectiveLensCommand ChangeObjectiveLens
        {
            get
            {
                if (AutoInitialization && changeObjectiveLens == null)
                {
                    changeObjectiveLens = new ChangeObjectiveLensCommand();
                    AppendUpdateableCommands(changeObjectiveLens);
                }
                return changeObjectiveLens;
            }
        }
        #endregion

        #region OpenLoaderCommand
        OpenLoaderCommand openLoaderCommand;
        /// <summary>
        /// Also refreshed on every loader status change, which reads MeasurementContextViewModel,
        /// so that must be set before the first read.
        /// </summary>
        public OpenLoaderCommand OpenLoaderCommand
        {
            get
            {
                if (AutoInitialization && openLoaderCommand == null)
                {
                    openLoaderCommand = new OpenLoaderCommand();
                    AppendUpdateableCommands(openLoaderCommand);
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (object sender, SatusChangedEventArg<ELoaderStatus> args) =>
                    {
                        openLoaderCommand.RaiseCanExecuteChanged();
                    };
                }
                return openLoaderCommand;
            }
        }
        #endregion

        #region CloseLoaderCommand
        CloseLoaderCommand closeLoaderCommand;
        /// <summary>
        /// Like OpenLoaderCommand, it gets its own loader-status subscription in addition to the
        /// shared refresh.
        /// </summary>
        public CloseLoaderCommand CloseLoaderCommand
        {
            get
            {
                if (AutoInitialization && closeLoaderCommand == null)
                {
                    closeLoaderCommand = new CloseLoaderCommand();
                    AppendUpdateableCommands(closeLoaderCommand);
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (object sender, SatusChangedEventArg<ELoaderStatus> args) =>
                    {
                        closeLoaderCommand.RaiseCanExecuteChanged();
                    };
                }
                return closeLoaderCommand;
            }
        }
        #endregion

        #region InitializeDevice
        InitializeDeviceCommand initializeDevice;
        public InitializeDeviceCommand InitializeDevice
        {
            get
            {
                if (AutoInitialization && initializeDevice == null)
                {
                    initializeDevice = new InitializeDeviceCommand();
                    AppendUpdateableCommands(initializeDevice);
                }
                return initializeDevice;
            }
        }
        #endregion

        #region LiveStart
        LiveStartCommand liveStart;
        public LiveStartCommand LiveStart
        {
            get
            {
                if (AutoInitialization && liveStart == null)
                {
                    liveStart = new LiveStartCommand();
                    AppendUpdateableCommands(liveStart);
                }
                return liveStart;
            }
        }
        #endregion

        #region LiveStop
        LiveStopCommand liveStop;
        public LiveStopCommand LiveStop
        {
            get
            {
                if (AutoInitialization && liveStop == null)
                {
                    liveStop = new LiveStopCommand();
                    AppendUpdateableCommands(liveStop);
                }
                return liveStop;
            }
        }
        #endregion

        #region StartRecording
        StartRecordingCommand startRecording;
        /// <summary>
        /// Dialog requests from the command are forwarded to MessengerInstance, so the view shows
        /// them the same way as this class's own dialogs. ExitRecordingAfterPostproces reads its
        /// ExitState and raises its exit event.
        /// </summary>
        public StartRecordingCommand StartRecording
        {
            get
            {
                if (AutoInitialization && startRecording == null)
                {
                    startRecording = new StartRecordingCommand()
                    {
                        RaiseDialogMessage = (DialogMessage dlgmsg) => { MessengerInstance.Send(dlgmsg); }
                    };
                    AppendUpdateableCommands(startRecording);
                }
                return startRecording;
            }
        }
        #endregion

        #region StartPreRecording
        StartPreRecordingAcquisionCommand startPreRecording;
        public StartPreRecordingAcquisionCommand StartPreRecording
        {
            get
            {
                if (AutoInitialization && startPreRecording == null)
                {
                    startPreRecording = new StartPreRecordingAcquisionCommand();
                    AppendUpdateableCommands(startPreRecording);
                }
                return startPreRecording;
            }
        }
        #endregion

        #region StartLegacyCellSearch

        StartCellSearchCommand startCellSearch;

        /// <summary>
        /// Receives the context, settings and measurement view models, so they must be set before
        /// the first read. It is refreshed on measurement and loader status changes as well as
        /// through the shared list.
        /// </summary>
        public StartCellSearchCommand StartCellSearch
        {
            get
            {
                if (AutoInitialization && startCellSearch == null)
                {
                    startCellSearch = new StartCellSearchCommand()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel,
                        MeasurementSettingArias = this.MeasurementViewModel.SourceMesurementSettingArias
                        ,
                        MeasurementViewModel = this.MeasurementViewModel
                    };
                    MeasurementContextViewModel.MeasurementStatus.SatusChanged += (object sender, SatusChangedEventArg<EMeasurementStatus> arg) =>
                    {
                        startCellSearch.RaiseCanExecuteChanged();
                    };
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (object sender, SatusChangedEventArg<ELoaderStatus> arg) =>
                    {
                        startCellSearch.RaiseCanExecuteChanged();
                    };
                    AppendUpdateableCommands(startCellSearch);
                }
                return startCellSearch;
            }
        }
        #endregion

        #region StopPreRecording
        StopPreRecordingCommand stopPreRecording;
        public StopPreRecordingCommand StopPreRecording
        {
            get
            {
                if (AutoInitialization && stopPreRecording == null)
                {
                    stopPreRecording = new StopPreRecordingCommand();
                    AppendUpdateableCommands(stopPreRecording);
                }
                return stopPreRecording;
            }
        }
        #endregion

        #region StartMapAcquision
        StartMapAcquisionCommand startMapAcquision;
        public StartMapAcquisionCommand StartMapAcquision
        {
            get
            {
                if (AutoInitialization && startMapAcquision == null)
                {
                    startMapAcquision = new StartMapAcquisionCommand();
                    AppendUpdateableCommands(startMapAcquision);
                }
                return startMapAcquision;
            }
        }
        #endregion

        #region StopMapAcquision
        StopMapAcquisionCommand stopMapAcquision;
        public StopMapAcquisionCommand StopMapAcquision
        {
            get
            {
                if (AutoInitialization && stopMapAcquision == null)
                {
                    stopMapAcquision = new StopMapAcquisionCommand();
                    AppendUpdateableCommands(stopMapAcquision);
                }
                return stopMapAcquision;
            }
        }
        #endregion

        #region StartCurrentAreaAcquisionCommand
        StartCurrentAreaAcquisionCommand startCurrentAreaAquision;
        public StartCurrentAreaAcquisionCommand StartCurrentAreaAquision
        {
            get
            {
                if (AutoInitialization && startCurrentAreaAquision == null)
                {
                    startCurrentAreaAquision = new StartCurrentAreaAcquisionCommand();
                    AppendUpdateableCommands(startCurrentAreaAquision);
                }
                return startCurrentAreaAquision;
            }
        }
        #endregion

        #region StopCurrentAreaAcquisionCommand
        StopCurrentAreaAcquisionCommand stopCurrentAreaAcquision;
        public StopCurrentAreaAcquisionCommand StopCurrentAreaAcquision
        {
            get
            {
                if (AutoInitialization && stopCurrentAreaAcquision == null)
                {
                    stopCurrentAreaAcquision = new StopCurrentAreaAcquisionCommand();
                    AppendUpdateableCommands(stopCurrentAreaAcquision);
                }
                return stopCurrentAreaAcquision;
            }
        }
        #endregion

        #region StartSnapSingleAcquisionCommand
        StartSnapSingleAcquisionCommand startSnapSingleAcquisionCommand;
        public StartSnapSingleAcquisionCommand StartSnapSingleAcquisionCommand
        {
            get
            {
                if (AutoInitialization && startSnapSingleAcquisionCommand == null)
                {
                    startSnapSingleAcquisionCommand = new StartSnapSingleAcquisionCommand();
                    AppendUpdateableCommands(startSnapSingleAcquisionCommand);
                }
                return startSnapSingleAcquisionCommand;
            }
        }
        #endregion

        #region StartOneClickAcquisionCommand
        StartOneClickAcquisionCommand startOneClickAcquision;
        public StartOneClickAcquisionCommand StartOneClickAcquision
        {
            get
            {
                if (AutoInitialization && startOneClickAcquision == null)
                {
                    startOneClickAcquision = new StartOneClickAcquisionCommand();
                    AppendUpdateableCommands(startOneClickAcquision);
                }
                return startOneClickAcquision;
            }
        }
        #endregion

        #region StopOneClickAcquisionCommand
        StopOneClickAcquisionCommand stopOneClickAcquision;
        public StopOneClickAcquisionCommand StopOneClickAcquision
        {
            get
            {
                if (AutoInitialization && stopOneClickAcquision == null)
                {
                    stopOneClickAcquision = new StopOneClickAcquisionCommand();
                    AppendUpdateableCommands(stopOneClickAcquision);
                }
                return stopOneClickAcquision;
            }
        }
        #endregion

        #region AutoFocusExec
        AutoFocusExecCommand autoFocusExec;
        /// <summary>
        /// Registration reads this property again, which returns the field assigned just before.
        /// The command is also refreshed when the revolver's current objective lens changes, so
        /// DeviceManager must be set first.
        /// </summary>
        public AutoFocusExecCommand AutoFocusExec
        {
            get
            {
                if (AutoInitialization && autoFocusExec == null)
                {
                    autoFocusExec = new AutoFocusExecCommand()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel
                    };
                    AppendUpdateableCommands(this.AutoFocusExec);
                    this.DeviceManager.MSRevolverModel.CurrentObjectiveLensChanged += (object sender, EventArgs args) => { autoFocusExec.RaiseCanExecuteChanged(); };
                }
                return autoFocusExec;
            }
        }
        #endregion

        #region MeasureCoverGlassThicknessCommand

        private MeasureCoverGlassThicknessCommand measureCoverGlassThicknessCommand;

        /// <summary>
        /// Receives the context and measurement view models at creation, so both must already be
        /// set.
        /// </summary>
        public MeasureCoverGlassThicknessCommand MeasureCoverGlassThicknessCommand
        {
            get
            {
                if (this.AutoInitialization && this.measureCoverGlassThicknessCommand == null)
                {
                    this.measureCoverGlassThicknessCommand = new MeasureCoverGlassThicknessCommand()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel,
                        MeasurementViewModel = this.MeasurementViewModel
                    };
                    this.AppendUpdateableCommands(this.measureCoverGlassThicknessCommand);
                }
                return this.measureCoverGlassThicknessCommand;
            }
        }

        #endregion

        #region PauseRecording
        PauseRecordingCommand pauseRecording;
        public PauseRecordingCommand PauseRecording
        {
            get
            {
                if (AutoInitialization && pauseRecording == null)
                {
                    pauseRecording = new PauseRecordingCommand();
                    AppendUpdateableCommands(pauseRecording);
                }
                return pauseRecording;
            }
        }
        #endregion

        #region PauseNowCommand
        PauseNowCommand pauseNowCommand;
        public PauseNowCommand PauseNowCommand
        {
            get
            {
                if (AutoInitialization && pauseNowCommand == null)
                {
                    pauseNowCommand = new PauseNowCommand();
                    AppendUpdateableCommands(pauseNowCommand);
                }
                return pauseNowCommand;
            }
        }
        #endregion

        #region StopRecording
        StopRecordingCommand stopRecording;
        public StopRecordingCommand StopRecording
        {
            get
            {
                if (AutoInitialization && stopRecording == null)
                {
                    stopRecording = new StopRecordingCommand();
                    AppendUpdateableCommands(stopRecording);
                }
                return stopRecording;
            }
        }
        #endregion

        #region StartExcitation
        StartExcitationCommand startExcitation;
        public StartExcitationCommand StartExcitation
        {
            get
            {
                if (AutoInitialization && startExcitation == null)
                {
                    startExcitation = new StartExcitationCommand();
                    AppendUpdateableCommands(startExcitation);
                }
                return startExcitation;
            }

        }
        #endregion

        #region StopExcitation
        StopExcitationCommand stopExcitation;
        public StopExcitationCommand StopBeamCombiner
        {
            get
            {
                if (AutoInitialization && stopExcitation == null)
                {
                    stopExcitation = new StopExcitationCommand();
                    AppendUpdateableCommands(stopExcitation);
                }
                return stopExcitation;
            }
        }
        #endregion

        #region SetLaserEnhancement
        SetLaserEnhancementCommand setLaserEnhancementCommand;
        public SetLaserEnhancementCommand SetLaserEnhancement
        {
            get
            {
                if (AutoInitialization && setLaserEnhancementCommand == null)
                {
                    setLaserEnhancementCommand = new SetLaserEnhancementCommand();
                    AppendUpdateableCommands(setLaserEnhancementCommand);
                }
                return setLaserEnhancementCommand;
            }
        }
        #endregion

        #region SetPinholediskSpeedCommand
        SetPinholediskSpeedCommand setPinholediskSpeedCommand;
        public SetPinholediskSpeedCommand SetPinholediskSpeed
        {
            get
            {
                if (AutoInitialization && setPinholediskSpeedCommand == null)
                {
                    setPinholediskSpeedCommand = new SetPinholediskSpeedCommand();
                    AppendUpdateableCommands(setPinholediskSpeedCommand);
                }
                return setPinholediskSpeedCommand;
            }
        }
        #endregion

        #region SelectPinholeDiskCommand
        SelectPinholeDiskCommand selectPinholeDiskCommand;
        public SelectPinholeDiskCommand SelectPinholeDiskCommand
        {
            get
            {
                if (AutoInitialization && selectPinholeDiskCommand == null)
                {
                    selectPinholeDiskCommand = new SelectPinholeDiskCommand();
                    AppendUpdateableCommands(selectPinholeDiskCommand);
                }
                return selectPinholeDiskCommand;
            }
        }
        #endregion

        #region SetPreparedSlideAttachment
        SetPreparedSlideAttachmentCommand setPreparedSlideAttachmentCommand;
        public SetPreparedSlideAttachmentCommand SetPreparedSlideAttachment
        {
            get
            {
                if (AutoInitialization && setPreparedSlideAttachmentCommand == null)
                {
                    setPreparedSlideAttachmentCommand = new SetPreparedSlideAttachmentCommand();
                    AppendUpdateableCommands(setPreparedSlideAttachmentCommand);
                }
                return setPreparedSlideAttachmentCommand;
            }
        }
        #endregion

        #region SetDoorLocked
        SetDoorLockedCommand setDoorLockedCommand;
        /// <summary>
        /// The status entry handlers call SetDoorLocked, so this getter must return a command
        /// whenever those handlers run.
        /// </summary>
        public SetDoorLockedCommand SetDoorLocked
        {
            get
            {
                if (AutoInitialization && setDoorLockedCommand == null)
                {
                    setDoorLockedCommand = new SetDoorLockedCommand();
                    AppendUpdateableCommands(setDoorLockedCommand);
                }
                return setDoorLockedCommand;
            }
        }
        #endregion

        /// <summary>
        /// Enabled only in Idle with a current objective lens that is not Dry. It is refreshed on
        /// measurement status and lens changes.
        /// </summary>
        DelegateCommand<string> showOilSettingWindow;
        public ICommand ShowOilSettingWindowCommand
        {
            get
            {
                if (AutoInitialization && showOilSettingWindow == null)
                {
                    showOilSettingWindow =
                        new DelegateCommand<string>((prm) => ShowOilSettingWindowCommand_Execute(prm),
                        (prm) => this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                                    && this.DeviceManager.MSRevolverModel.CurrentObjectiveLens != null
                                    && this.DeviceManager.MSRevolverModel.CurrentObjectiveLens.Immersion != ImmersionType.Dry
                        );
                    this.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (object sender, SatusChangedEventArg<EMeasurementStatus> arg) => { showOilSettingWindow.RaiseCanExecuteChanged(); };
                    this.DeviceManager.MSRevolverModel.CurrentObjectiveLensChanged += (object sender, EventArgs arg) => { showOilSettingWindow.RaiseCanExecuteChanged(); };
                }
                return showOilSettingWindow;
            }
        }

        /// <summary>
        /// Moves the lens to the oil position, shows the oil settings modally, and returns the lens
        /// only after the dialog closes, because ShowDialog blocks.
        /// </summary>
        public void ShowOilSettingWindowCommand_Execute(string parameter)
        {
            string nowpos = ChangeObjectiveLensCommand.ParamStrOilPos;
            ChangeObjectiveLens.Execute(nowpos);
            OilSettingWindow dialog = new OilSettingWindow();
            dialog.ShowDialog();
            ChangeObjectiveLens.Execute(ChangeObjectiveLensCommand.ParamStrOilPosReturn);
        }

        DelegateCommand<string> showLensMaintenanceWindow;
        /// <summary>
        /// Created even when AutoInitialization is false. It is enabled in Idle whenever a current
        /// objective lens exists, whatever its immersion.
        /// </summary>
        public ICommand ShowLensMaintenanceWindowCommand
        {
            get
            {
                if (showLensMaintenanceWindow == null)
                {
                    showLensMaintenanceWindow =
                        new DelegateCommand<string>((prm) => ShowLensMaintenanceWindowCommand_Execute(prm),
                        (prm) => this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                                    && this.DeviceManager.MSRevolverModel.CurrentObjectiveLens != null);
                    this.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (object sender, SatusChangedEventArg<EMeasurementStatus> arg) => { showLensMaintenanceWindow.RaiseCanExecuteChanged(); };
                    this.DeviceManager.MSRevolverModel.CurrentObjectiveLensChanged += (object sender, EventArgs arg) => { showLensMaintenanceWindow.RaiseCanExecuteChanged(); };
                }
                return showLensMaintenanceWindow;
            }
        }
        /// <summary>
        /// Same move, modal dialog and return sequence as the oil window. The dialog's lens name is
        /// built from the current lens, for example 20x Dry.
        /// </summary>
        public void ShowLensMaintenanceWindowCommand_Execute(string parameter)
        {
            string nowpos = Model.Commands.ChangeObjectiveLensCommand.ParamStrOilPos;
            ChangeObjectiveLens.Execute(nowpos);

            var lens = MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens;
            LensMaintenanceWindow dialog = new LensMaintenanceWindow();
            dialog.DataContext = new LensMaintenanceViewModel()
            {
                LensMainteMode = ELensMainteMode.Maintenance,
                LensName = lens.Magnification.ToString() + "x " + lens.Immersion.ToString(),
                Message = Resources.Global_LENS_MAINTENANCE_MSG1,
                ToDo = Resources.Global_LENS_MAINTENANCE_MSG2
            };
            dialog.ShowDialog();
            ChangeObjectiveLens.Execute(Model.Commands.ChangeObjectiveLensCommand.ParamStrOilPosReturn);
        }

        #region SampleZSearchCommand

        private SampleZSearchCommand sampleZSearchCommand;

        /// <summary>
        /// Receives the context, settings and measurement view models at creation.
        /// SetSampleZSearchedCenterCommand reads its CanExecute.
        /// </summary>
        public SampleZSearchCommand SampleZSearchCommand
        {
            get
            {
                if (this.AutoInitialization && this.sampleZSearchCommand == null)
                {
                    this.sampleZSearchCommand = new SampleZSearchCommand()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel,
                        MeasurementSettingArias = this.MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = this.MeasurementViewModel
                    };
                    this.AppendUpdateableCommands(this.sampleZSearchCommand);
                }
                return sampleZSearchCommand;
            }
        }

        #endregion

        #region SetCenterCommand
        private DelegateCommand setCenterCommand;

        /// <summary>
        /// Sets the absolute Z center from the profile's center position in micrometres and then
        /// starts a preview at the center without waiting. It is enabled only when the profile
        /// allows it and SampleZSearchCommand can execute, and it is refreshed on measurement
        /// status changes only.
        /// </summary>
        public ICommand SetSampleZSearchedCenterCommand
        {
            get
            {
                if (this.AutoInitialization && setCenterCommand == null)
                {
                    setCenterCommand = new DelegateCommand(
                        () =>
                        {
                            decimal zofz_um = (decimal)MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZCenter.ZPosition_um;
                            MainViewModel.Current.ZRangeViewModel.SetCenterAbs_um(zofz_um);
                            MainViewModel.Current.ZRangeViewModel.DoPreviewAcquisitionNoWait(SnapMode.Center);
                        },
                        () =>
                        {
                            return MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.IsCenterSetButtonEnabled &&
                                MainViewModel.Current.MainCommands.SampleZSearchCommand.CanExecute(null);
                        }
                        );
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (object sender, SatusChangedEventArg<EMeasurementStatus> arg) =>
                        {
                            setCenterCommand.RaiseCanExecuteChanged();
                        };
                }
                return setCenterCommand;
            }
        }
        #endregion

        #region RegistSampleContainerCommand
        RegistSampleContainerCommand registSampleContainerCommand;
        public ICommand RegistSampleContainer
        {
            get
            {
                if (AutoInitialization && registSampleContainerCommand == null)
                {
                    registSampleContainerCommand = new RegistSampleContainerCommand();
                    AppendUpdateableCommands(registSampleContainerCommand);
                }
                return registSampleContainerCommand;
            }
        }
        #endregion

        #region SaveAsSampleContainerCommand
        SaveAsSampleContainerCommand saveAsSampleContainerCommand;
        public ICommand SaveAsSampleContainerCommand
        {
            get
            {
                if (AutoInitialization && saveAsSampleContainerCommand == null)
                {
                    saveAsSampleContainerCommand = new SaveAsSampleContainerCommand();
                    AppendUpdateableCommands(saveAsSampleContainerCommand);
                }
                return saveAsSampleContainerCommand;
            }
        }
        #endregion

        #region RemoveSampleContainerCommand
        RemoveSampleContainerCommand removeSampleContainerCommand;
        public ICommand RemoveSampleContainerCommand
        {
            get
            {
                if (AutoInitialization && removeSampleContainerCommand == null)
                {
                    removeSampleContainerCommand = new RemoveSampleContainerCommand();
                    AppendUpdateableCommands(removeSampleContainerCommand);
                }
                return removeSampleContainerCommand;
            }
        }
        #endregion

        #region StartSingleObjectAnalysisCommand
        StartSingleObjectAnalysisCommand startSingleObjectAnalysisCommand;
        public StartSingleObjectAnalysisCommand StartSingleObjectAnalysisCommand
        {
            get
            {
                if (AutoInitialization && startSingleObjectAnalysisCommand == null)
                {
                    startSingleObjectAnalysisCommand = new StartSingleObjectAnalysisCommand();
                    AppendUpdateableCommands(startSingleObjectAnalysisCommand);
                }
                return startSingleObjectAnalysisCommand;
            }
        }
        #endregion

        #region StopSingleObjectAnalysisCommand
        StopAnalysisCommand stopSingleObjectAnalysisCommand;
        public StopAnalysisCommand StopSingleObjectAnalysisCommand
        {
            get
            {
                if (AutoInitialization && stopSingleObjectAnalysisCommand == null)
                {
                    stopSingleObjectAnalysisCommand = new StopAnalysisCommand(analysisMode: EAnalysisMode.SingleObject);
                    AppendUpdateableCommands(stopSingleObjectAnalysisCommand);
                }
                return stopSingleObjectAnalysisCommand;
            }
        }
        #endregion

        #region StartSingleObjectMethodPreviewCommand
        StartSingleObjectMethodPreviewCommand startSingleObjectMethodPreviewCommand;
        /// <summary>
        /// Not registered in updateableCommands, unlike the other analysis commands.
        /// </summary>
        public StartSingleObjectMethodPreviewCommand StartSingleObjectMethodPreviewCommand
        {
            get
            {
                if (AutoInitialization && startSingleObjectMethodPreviewCommand == null)
                {
                    startSingleObjectMethodPreviewCommand = new StartSingleObjectMethodPreviewCommand();
                }
                return startSingleObjectMethodPreviewCommand;
            }
        }
        #endregion

        #region StartOneFieldAnalysisCommand
        StartOneFieldAnalysisCommand startOneFieldAnalysisCommand;
        public StartOneFieldAnalysisCommand StartOneFieldAnalysisCommand
        {
            get
            {
                if (AutoInitialization && startOneFieldAnalysisCommand == null)
                {
                    startOneFieldAnalysisCommand = new StartOneFieldAnalysisCommand();
                    AppendUpdateableCommands(startOneFieldAnalysisCommand);
                }
                return startOneFieldAnalysisCommand;
            }
        }
        #endregion

        #region StopOneFieldAnalysisCommand
        StopAnalysisCommand stopOneFieldAnalysisCommand;
        public StopAnalysisCommand StopOneFieldAnalysisCommand
        {
            get
            {
                if (AutoInitialization && stopOneFieldAnalysisCommand == null)
                {
                    stopOneFieldAnalysisCommand = new StopAnalysisCommand(analysisMode: EAnalysisMode.OneFieldAnalyze);
                    AppendUpdateableCommands(stopOneFieldAnalysisCommand);
                }
                return stopOneFieldAnalysisCommand;
            }
        }
        #endregion

        #region SelfDiagnosisCommand
        SelfDiagnosisCommand selfDiagnosisCommand = null;
        /// <summary>
        /// Created whatever AutoInitialization is, and given the device managers, equipment
        /// configuration and protocol provider from this class and the main view model at that
        /// moment.
        /// </summary>
        public SelfDiagnosisCommand SelfDiagnosisCommand
        {
            get
            {
                if (selfDiagnosisCommand == null)
                {
                    selfDiagnosisCommand = new SelfDiagnosisCommand();
                    selfDiagnosisCommand.DeviceManager = this.DeviceManager;
                    selfDiagnosisCommand.ExtendedDeviceManager = MainViewModel.Current.ExtendedDeviceManager;
                    selfDiagnosisCommand.EquipmentConfiguration = MainViewModel.Current.AppModel.EquipmentProvider.Config;
                    selfDiagnosisCommand.ProtocolProvider = MainViewModel.Current.ProtocolProvider;
                }
                return selfDiagnosisCommand;
            }
        }
        #endregion

        #region StartPreAnalysisCommand
        StartPreAnalysisCommand startPreAnalysisCommand;
        public StartPreAnalysisCommand StartPreAnalysisCommand
        {
            get
            {
                if (AutoInitialization && startPreAnalysisCommand == null)
                {
                    startPreAnalysisCommand = new StartPreAnalysisCommand();
                    AppendUpdateableCommands(startPreAnalysisCommand);
                }
                return startPreAnalysisCommand;
            }
        }
        #endregion

        #region StartPastAnalysisCommand
        StartPastAnalysisCommand startPastAnalysisCommand;
        public StartPastAnalysisCommand StartPastAnalysisCommand
        {
            get
            {
                if (AutoInitialization && startPastAnalysisCommand == null)
                {
                    startPastAnalysisCommand = new StartPastAnalysisCommand();
                    AppendUpdateableCommands(startPastAnalysisCommand);
                }
                return startPastAnalysisCommand;
            }
        }
        #endregion

        #region StopPreAnalysisCommand
        StopPreAnalysisCommand stopPreAnalysisCommand;
        public StopPreAnalysisCommand StopPreAnalysisCommand
        {
            get
            {
                if (AutoInitialization && stopPreAnalysisCommand == null)
                {
                    stopPreAnalysisCommand = new StopPreAnalysisCommand();
                    AppendUpdateableCommands(stopPreAnalysisCommand);
                }
                return stopPreAnalysisCommand;
            }
        }
        #endregion

        #region StopPastAnalysisCommand
        StopPastAnalysisCommand stopPastAnalysisCommand;
        public StopPastAnalysisCommand StopPastAnalysisCommand
        {
            get
            {
                if (AutoInitialization && stopPastAnalysisCommand == null)
                {
                    stopPastAnalysisCommand = new StopPastAnalysisCommand();
                    AppendUpdateableCommands(stopPastAnalysisCommand);
                }
                return stopPastAnalysisCommand;
            }
        }
        #endregion

        #region MakeCSVCommand
        DelegateCommand<object> makeCSVComannd;

        MakeCSVCommandModel makeCSVCommandModel;

        /// <summary>
        /// Created whatever AutoInitialization is, with execution and CanExecute both forwarded to
        /// the model bound to the export view model.
        /// </summary>
        public ICommand MakeCSVCommand
        {
            get
            {
                if (makeCSVComannd == null)
                {
                    makeCSVCommandModel = new MakeCSVCommandModel()
                    {
                        AnalysisDataExportViewModel = MainViewModel.Current.AnalysisDataExportViewModel
                    };

                    makeCSVComannd = new DelegateCommand<object>(makeCSVCommandModel.Execute, makeCSVCommandModel.CanExecute);
                }

                return makeCSVComannd;
            }
        }
        #endregion

        #region ResetMeasurementStatusCommand

        RelayCommand<string> resetMeasurementStatusCommand;

        ResetMeasurementStatusCommand resetMeasurementStatusCommandBase;
        /// <summary>
        /// The wrapper RelayCommand forwards to the command object. Neither the wrapper nor that
        /// object is registered in updateableCommands.
        /// </summary>
        public ICommand ResetMeasurementStatusCommand
        {
            get
            {
                if (resetMeasurementStatusCommand == null)
                {
                    resetMeasurementStatusCommandBase = new ResetMeasurementStatusCommand();
                    resetMeasurementStatusCommand = new RelayCommand<string>(resetMeasurementStatusCommandBase.Execute, resetMeasurementStatusCommandBase.CanExecute);
                }
                return resetMeasurementStatusCommand;
            }
        }
        #endregion

        #region ResetAnalysisStatusCommand

        RelayCommand<bool> resetAnalysisStatusCommand;
        ResetAnalysisStatusCommand resetAnalysisStatusCommandBase;
        public ICommand ResetAnalysisStatusCommand
        {
            get
            {
                if (resetAnalysisStatusCommand == null)
                {
                    resetAnalysisStatusCommandBase = new ResetAnalysisStatusCommand();
                    resetAnalysisStatusCommand = new RelayCommand<bool>(resetAnalysisStatusCommandBase.Execute, resetAnalysisStatusCommandBase.CanExecute);
                }
                return resetAnalysisStatusCommand;
            }
        }

        #endregion

        #region UpdateStitchParameterCommand
        RelayCommand<StitchParameter> updateStitchParameterCommand;

        UpdateStitchParameterCommand updateStitchParameterCommandBase;
        public ICommand UpdateStitchParameterCommand
        {
            get
            {
                if (updateStitchParameterCommand == null)
                {
                    updateStitchParameterCommandBase = new UpdateStitchParameterCommand();
                    updateStitchParameterCommand = new RelayCommand<StitchParameter>(updateStitchParameterCommandBase.Execute, updateStitchParameterCommandBase.CanExecute);
                }
                return updateStitchParameterCommand;
            }
        }
        #endregion

        #region MoveZPositionCommand

        RelayCommand<decimal> moveZPositionCommand;
        /// <summary>
        /// Moves Z by the relative amount passed in; whether it is allowed comes from the Z range
        /// view model.
        /// </summary>
        public ICommand MoveZPositionCommand
        {
            get
            {
                if (AutoInitialization && moveZPositionCommand == null)
                {
                    moveZPositionCommand = new RelayCommand<decimal>(
                        (val) => { MainViewModel.Current.ZRangeViewModel.MoveRel(val); },
                        (val) => { return MainViewModel.Current.ZRangeViewModel.MoveRelCanExeCute(); });
                }
                return moveZPositionCommand;
            }
        }
        #endregion

        #region SnapAcqWithChannelSelectCommand
        RelayCommand<int> snapAcqWithChannelSelectCommand;
        public ICommand SnapAcqWithChannelSelectCommand
        {
            get
            {
                if (AutoInitialization && snapAcqWithChannelSelectCommand == null)
                {
                    // Channel 0 takes a "SamePlaceColor" snap. Any other number first selects that
                    // channel and snaps at "Center" only if the selection succeeded. CanExecute
                    // always checks "Center", whatever channel number is passed.
                    snapAcqWithChannelSelectCommand = new RelayCommand<int>(
                        (chNo) =>
                        {
                            if (chNo == 0)
                            {
                                // Snap (Battle color)
                                StartOneClickAcquision.Execute("SamePlaceColor");
                            }
                            else
                            {
                                if (MainViewModel.Current.ChannelAcquisitionSettingViewModel.SelectChannelFromIndex(chNo) == true)
                                {
                                    StartOneClickAcquision.Execute("Center");
                                }
                            }
                        },
                        (chNo) => { return StartOneClickAcquision.CanExecute("Center"); });
                }
                return snapAcqWithChannelSelectCommand;
            }
        }
        #endregion

        #region FieldMoveAcqCommand
        RelayCommand<object> fieldMoveAcqCommand;
        public ICommand FieldMoveAcqCommand
        {
            get
            {
                if (AutoInitialization && fieldMoveAcqCommand == null)
                {
                    // Passes the direction parameter straight through to the one-click acquisition
                    // for both execution and CanExecute.
                    fieldMoveAcqCommand = new RelayCommand<object>(
                        (direction) => { StartOneClickAcquision.Execute(direction); },
                        (direction) => { return StartOneClickAcquision.CanExecute(direction); });
                }
                return fieldMoveAcqCommand;
            }
        }
        #endregion

        #region ShowLicenseAgreementCommand
        /// <summary>
        /// Defaults to an empty action, so the license command does nothing until a real action is
        /// assigned.
        /// </summary>
        Action showLicenseAgreementAct = () => { };
        public Action ShowLicenseAgreementAct
        {
            get { return showLicenseAgreementAct; }
            set { showLicenseAgreementAct = value; }
        }

        RelayCommand showLicenseAgreementCommand;
        public ICommand ShowLicenseAgreementCommand
        {
            get
            {
                if (AutoInitialization && showLicenseAgreementCommand == null)
                {
                    showLicenseAgreementCommand = new RelayCommand(
                        () => ShowLicenseAgreementCommand_Excute(),
                        () => MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle);
                }
                return showLicenseAgreementCommand;
            }
        }


        /// <summary>
        /// Re-checks Idle before running the action, so a call made after the status changed does
        /// nothing.
        /// </summary>
        private void ShowLicenseAgreementCommand_Excute()
        {
            if (showLicenseAgreementCommand.CanExecute(null))
            {
                ShowLicenseAgreementAct();
            }
        }
        #endregion CommandCommand

        /// <summary>
        /// Adapts an MvvmLight RelayCommand to ICanExecutUpdate, so it can take part in the same
        /// refresh calls as the command classes.
        /// </summary>
        public class UpdatableRelayCommand<T> : RelayCommand<T>, ICanExecutUpdate
        {
            public UpdatableRelayCommand(Action<T> execute) : base(execute) { }
            public UpdatableRelayCommand(Action<T> execute, Func<T, bool> canExecute) : base(execute, canExecute) { }

            void ICanExecutUpdate.RaiseCanExecuteChanged()
            {
                this.RaiseCanExecuteChanged();
            }
        }

        #region CleaningCommand

        UpdatableRelayCommand<object> _cleaningCommand;
        /// <summary>
        /// Created whatever AutoInitialization is and not added to updateableCommands; only the two
        /// loading-status handlers refresh it. Execution ignores any parameter that is not an
        /// IncubatorType.
        /// </summary>
        public UpdatableRelayCommand<object> CleaningCommand
        {
            get
            {
                if (this._cleaningCommand == null)
                {
                    this._cleaningCommand = new UpdatableRelayCommand<object>(
                        parameter =>
                        {
                            if (!(parameter is IncubatorType))
                            {
                                return;
                            }
                            var type = (IncubatorType)parameter;

                            IHandlingDeviceFunctions hf = MainViewModel.Current.CellSamplerViewModel.IHandlingAccessor.Function;
                            var selector = new IncubatorFunctionSelector(hf.StageIncubator, hf.SampleRackUnit, MainViewModel.Current.SystemSetting);
                            // The controller is resolved when the action runs, and a null
                            // controller skips Clean. The action runs with the cleaning message
                            // shown.
                            Action cleaning = () =>
                            {
                                var controller = selector.Get(type);
                                controller?.Clean();
                            };
                            MainViewModel.Current.RunActionWithDialogMessage(cleaning, Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_MainCommands2_NowCleaning, true);
                        },
                        parameter =>
                        {
                            // Enabled only when idle and connected, the sampler view model exists,
                            // and the parameter is an IncubatorType. The stage or collection
                            // additional attachment's ID must equal ID_Cleaning; any other
                            // IncubatorType compares an empty string.
                            if (MainViewModel.Current.MeasurementViewModel.IsIdleAndConnected == false)
                            {
                                return false;
                            }
                            if (MainViewModel.Current.CellSamplerViewModel == null)
                            {
                                return false;
                            }
                            if (!(parameter is IncubatorType))
                            {
                                return false;
                            }
                            var type = (IncubatorType)parameter;

                            string attachmentId = string.Empty;
                            if (type == IncubatorType.Stage)
                            {
                                attachmentId = this.MeasurementContextViewModel?.AttachmentProvider?.AdditionalAttachment?.ID;
                            }
                            else if (type == IncubatorType.Collection)
                            {
                                attachmentId = this.MeasurementContextViewModel?.CollectionAttachmentProvider?.AdditionalAttachment?.ID;
                            }
                            return attachmentId == AdditionalAttachment.ID_Cleaning;
                        });
                }
                return this._cleaningCommand;
            }
        }
        #endregion

        #region StartTargetSearchCommand
        RelayCommand<object> startTargetSearch;
        internal StartTargetSearchCommand startTargetSearchBase;
        public ICommand StartTargetSearch
        {
            get
            {
                if (AutoInitialization && startTargetSearch == null)
                {
                    // The command object is kept in an internal field so other code in the
                    // assembly can reach it; the public property exposes the RelayCommand wrapper.
                    startTargetSearchBase = new StartTargetSearchCommand()
                    {
                        TargetSearchProvider = AppModel.CurrentInstance.TargetSearchMeasurementProvider,
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        PostprocessProvider = AppModel.CurrentInstance.PostprocessProvider,
                    };
                    startTargetSearch = new RelayCommand<object>(startTargetSearchBase.Execute, startTargetSearchBase.CanExecute);
                }
                return startTargetSearch;
            }
        }
        #endregion

        #region PauseTargetSearchCommand
        RelayCommand<object> pauseTargetSearch;
        internal PauseTargetSearchCommand pauseTargetSearchBase;
        public ICommand PauseTargetSearch
        {
            get
            {
                if (AutoInitialization && pauseTargetSearch == null)
                {
                    // Shares MeasurementContextViewModel with the start command, so it must be set
                    // before the first read.
                    pauseTargetSearchBase = new PauseTargetSearchCommand()
                    {
                        MeasurementContextViewModel = MeasurementContextViewModel
                    };
                    pauseTargetSearch = new RelayCommand<object>(pauseTargetSearchBase.Execute, pauseTargetSearchBase.CanExecute);
                }
                return pauseTargetSearch;
            }
        }
        #endregion

        #region StopTargetSearchCommand
        RelayCommand<object> stopTargetSearch;
        internal StopTargetSearchCommand stopTargetSearchBase;
        public ICommand StopTargetSearch
        {
            get
            {
                if (AutoInitialization && stopTargetSearch == null)
                {
                    // Like PauseTargetSearch, the command object is kept internal and the public
                    // property exposes its RelayCommand wrapper.
                    stopTargetSearchBase = new StopTargetSearchCommand()
                    {
                        MeasurementContextViewModel = MeasurementContextViewModel
                    };
                    stopTargetSearch = new RelayCommand<object>(stopTargetSearchBase.Execute, stopTargetSearchBase.CanExecute);
                }
                return stopTargetSearch;
            }
        }
        #endregion
    }
}
