/*
 * Connects the measurement screens to three shared sources: the protocol alias that holds the
 * imaging settings, the measurement context that holds the status machines, and the equipment
 * provider that holds the lens configuration. The constructor stores the alias, subscribes to the
 * context's status events and builds the sorted lens list, so the properties below expect all
 * three to be non-null. Status changes come back through the handlers, which raise PropertyChanged
 * for the derived flags and re-fire this class's own events. Choosing a lens, an area or a well
 * writes the choice into the imaging protocol, clears or updates the selection flags on the item
 * view models, and may switch the physical lens through MainViewModel.Current commands. The
 * GetObject overloads give other components the current settings or selection, taken from the
 * protocol or from the view models held here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Each GetObject overload ignores both of its arguments; the first one only picks the
    /// overload, and the result is always the current protocol object or the current selection.
    /// </summary>
    public class MeasurementViewModel : GalaSoft.MvvmLight.ViewModelBase,
        ITargetObjectProvider<ZSetting>,
        ITargetObjectProvider<TimelapsSetting>,
        ITargetObjectProvider<AreaViewModel>,
        ITargetObjectProvider<WellBtnViewModel>,
        ITargetObjectProvider<SaveImageFileInfo>,
        ITargetObjectProvider<FocusSetting>
    {
        /// <summary>
        /// Set when UpdateCurrentWell runs while SuspendCurrentWellChangedEvent is true, and
        /// cleared when CurrentWellChanged is actually raised;
        /// MeasurementContextViewModelStatusChanged replays the deferred update once the status is
        /// Idle again.
        /// </summary>
        private bool isDirtyCurrentWell = false;

        private AliasObject<ProtocolProvider> sourceMesurementSettingArias;
        private MeasurementContextViewModel sourceMeasurementContextViewModel;
        private EquipmentProvider sourceEquipmentProvider;

        #region property(for UI binding)
        /// <summary>
        /// Every event starts with a do-nothing handler, so the class raises events by calling them
        /// directly, with no null check, even when nobody has subscribed.
        /// </summary>
        public event EventHandler MeasurementStatusChanged = DummyHandler;
        public event EventHandler CurrentObjectiveLensChanged = DummyHandler;
        public event EventHandler CurrentObjectiveLensChanged2 = DummyHandler;
        public event EventHandler CurrentObjectiveLensChangeCompleted = DummyHandler;
        public event EventHandler CalibRatioChanged = DummyHandler;
        public event EventHandler MeasurementSettingReloaded = DummyHandler;
        public event EventHandler MeasurementSettingReloadedCompleted = DummyHandler;
        public event EventHandler SaveMapRecStarted = DummyHandler;

        public event EventHandler OneAreaChanged = DummyHandler;
        public event EventHandler CurrentAreaChanged = DummyHandler;
        public event EventHandler ChannelRegisted = DummyHandler;
        public event EventHandler AreaSubItemChanged = DummyHandler;
        public event EventHandler WellSubItemChanged = DummyHandler;
        public event EventHandler CurrentWellChanged = DummyHandler;
        public event EventHandler SubItemKeyModeChanged = DummyHandler;
        public event EventHandler EcquipmentStatusChanged = (sender, arg) => { };

        /// <summary>
        /// Holds the areas picked with shift-click; SetCurrentArea and NonSelectedCurrentArea
        /// change this list in place, so its setter runs only when a whole new list is assigned.
        /// </summary>
        private List<AreaViewModel> currentSelectedAreaViewModels = new List<AreaViewModel>();

        public AliasObject<ProtocolProvider> SourceMesurementSettingArias
        {
            get { return this.sourceMesurementSettingArias; }
            // Raises no PropertyChanged; the dependent properties read through Target each time,
            // so they see a new alias on their next read.
            set { this.sourceMesurementSettingArias = value; }
        }

        public MeasurementContextViewModel SourceMeasurementContextViewModel
        {
            get { return this.sourceMeasurementContextViewModel; }
            // The value must be non-null. Handlers are only ever added here, so each assignment
            // adds one more subscription to the six status sources.
            set
            {
                this.sourceMeasurementContextViewModel = value;
                this.sourceMeasurementContextViewModel.MeasurementStatus.SatusChanged
                    += new EventHandler<SatusChangedEventArg<EMeasurementStatus>>(this.MeasurementStatus_Changed);
                this.sourceMeasurementContextViewModel.EcquipmentStatus.SatusChanged
                    += new EventHandler<SatusChangedEventArg<EEcquipmentStatus>>(this.EcquipmentStatus_Changed);
                this.sourceMeasurementContextViewModel.RecordingMode.SatusChanged
                    += new EventHandler<SatusChangedEventArg<ERecordingMode>>(this.RecordingMode_Changed);

                this.sourceMeasurementContextViewModel.ProtocolStatus.SatusChanged
                    += new EventHandler<SatusChangedEventArg<EProtocolStatus>>(this.ProtocolStatus_Changed);
                this.sourceMeasurementContextViewModel.ProtocolOperationMode.SatusChanged
                    += new EventHandler<SatusChangedEventArg<EProtocolOperationMode>>(this.ProtocolOperationMode_SatusChanged);
                this.sourceMeasurementContextViewModel.HandlingProtocolStatus.SatusChanged
                    += new EventHandler<SatusChangedEventArg<EHandlingProtocolStatus>>(this.HandlingProtocolStatus_Changed);
            }
        }

        /// <summary>
        /// Rebuilds ObjectiveLenses from the configuration each time; CurrentObjectiveLens is not
        /// reset, so it can still point at a view model from the previous list.
        /// </summary>
        public EquipmentProvider SourceEquipmentProvider
        {
            get { return this.sourceEquipmentProvider; }
            set
            {
                this.sourceEquipmentProvider = value;

                this.ObjectiveLenses = new ObservableCollection<ObjectiveLensViewModel>();
                // Sort order: immersion by its enum number, then short lenses before long ones
                // (false sorts before true), then magnification, then revolver position; for
                // example, a 4x and a 10x dry short lens come out as 4x, 10x.
                foreach (var lens in this.sourceEquipmentProvider.Config.ObjectiveLenses.OrderBy(lens => (int)lens.Immersion)
                                                                                       .ThenBy(lens => lens.IsLongLens)
                                                                                       .ThenBy(lens => lens.Magnification)
                                                                                       .ThenBy(lens => lens.RevolverPosition))
                {
                    this.ObjectiveLenses.Add(new ObjectiveLensViewModel() { Source = lens });
                }
            }
        }

        public StackMode StackMode
        {
            get
            {
                return this.SourceMeasurementContextViewModel.StackMode;
            }
            set
            {
                this.SourceMeasurementContextViewModel.StackMode = value;
                // StackMode lives in the measurement context, so a reload there must be followed
                // by OnMeasurementSettingReloaded to refresh the binding.
                this.RaisePropertyChanged("StackMode");
            }
        }

        public EPriorityMode PriorityMode
        {
            get
            {
                return this.SourceMesurementSettingArias.Target.Imaging.Protocol.ImagingOption.PriorityMode;
            }
            set
            {
                this.SourceMesurementSettingArias.Target.Imaging.Protocol.ImagingOption.PriorityMode = value;
                this.RaisePropertyChanged("PriorityMode");

                // Only AutoFocus has a side effect: every channel's Z offset is set to zero, and
                // the acquisition setting is then rebuilt from that channel list and saved.
                if (value == EPriorityMode.AutoFocus)
                {
                    this.SourceMesurementSettingArias.Target.Imaging.Protocol.ChannelList.ForEach(ch =>
                    {
                        ch.ZParameter.ZOffset = 0.0m;
                     });

                    // The window object is built only to reach its view model; nothing here shows
                    // it on screen.
                    var window = new SimultaneousSettingWindow();
                    window.ViewModel.AcqSetting.RegenerateSetting(this.SourceMesurementSettingArias.Target.Imaging.Protocol.ChannelList);
                    window.ViewModel.SaveAcquisitionSetting();
                }
            }
        }

        public EEcquipmentStatus EcquipmentStatus
        {
            // Read-only; the UI is told about changes because EcquipmentStatus_Changed raises
            // PropertyChanged for this name.
            get { return this.SourceMeasurementContextViewModel.EcquipmentStatus.Status; }
        }

        public EMeasurementStatus MeasurementStatus
        {
            get { return this.SourceMeasurementContextViewModel.MeasurementStatus.Status; }
        }
        /// <summary>
        /// ProtocolStatus, ProtocolOperationModeStatus and HandlingProtocolStatus are re-announced
        /// together by UpdateProtocolAndHandlingStatus, while RecordingMode is re-announced by
        /// RecordingMode_Changed.
        /// </summary>
        public EProtocolStatus ProtocolStatus
        {
            get { return this.SourceMeasurementContextViewModel.ProtocolStatus.Status; }
        }
        public EProtocolOperationMode ProtocolOperationModeStatus
        {
            get { return this.SourceMeasurementContextViewModel.ProtocolOperationMode.Status; }
        }
        public EHandlingProtocolStatus HandlingProtocolStatus
        {
            get { return this.SourceMeasurementContextViewModel.HandlingProtocolStatus.Status; }
        }
        public ERecordingMode RecordingMode
        {
            get { return this.sourceMeasurementContextViewModel.RecordingMode.Status; }
        }

        public bool AutoPreviewMode
        {
            get
            {
                // Stored in the context's preview data, so the flag is shared with everything else
                // that reads that context.
                return this.SourceMeasurementContextViewModel.MeasurementPrevirewData.AutoPreviewMode;
            }
            set
            {
                this.SourceMeasurementContextViewModel.MeasurementPrevirewData.AutoPreviewMode = value;
                this.RaisePropertyChanged("AutoPreviewMode");
            }
        }

        public bool IsAutoFocusMoundedAndEnabled
        {
            get
            {
                // True only when the auto-focus unit is fitted and the protocol's focus setting
                // enables it; no PropertyChanged is raised for this name in this class, so
                // bindings refresh only when the UI reads it again.
                return this.sourceEquipmentProvider.OptionUnits.IsAutoFocusUnit &&
                       this.SourceMesurementSettingArias.Target.Imaging.Protocol.FocusSetting.IsAutoFocusEnabled;
            }
        }

        public bool IsAutoFocusMounded
        {
            get
            {
                return this.sourceEquipmentProvider.OptionUnits.IsAutoFocusUnit;
            }
        }

        public ObservableCollection<ObjectiveLensViewModel> ObjectiveLenses
        {
            get { return this.objectiveLenses; }
            set
            {
                this.objectiveLenses = value;
                this.RaisePropertyChanged("ObjectiveLenses");
            }
        }

        public ObjectiveLensViewModel CurrentObjectiveLens
        {
            get
            {
                return this.currentObjectiveLens;
            }
            // Runs its whole sequence on every assignment, and that includes assigning the lens
            // that is already current.
            set
            {
                // 同じ値の場合を抑制したい場合は呼出側で抑制すること
                // MsSettingViewModel#ReloadMeasurementSetting() で時間を浪費する可能性あり。
                var oldObjectiveLens = this.currentObjectiveLens;
                // The previous lens is captured first so that the private SelectObjectiveLens
                // overload can compare the old and new view models.
                this.currentObjectiveLens = value;

                // The protocol keeps the underlying ObjectiveLens, or null when the selection is
                // cleared; this is written before the device switch below runs.
                this.SourceMesurementSettingArias.Target.Imaging.SelectedObjectiveLens = this.currentObjectiveLens != null ? this.currentObjectiveLens.Source : null;

                // Clears the area selection, which also sets CurrentArea to null and raises
                // CurrentAreaChanged.
                this.NonSelectedCurrentArea();

                // 現在のレンズからチャンネル設定に集約した方がいいが…
                this.CurrentMagnificationRatio = this.GetLensMagnificationRatio();

                MainViewModel.Current.ViewerViewModel.ResetModels();
                // May switch the physical lens, and on the UI thread it does so behind a progress
                // dialog before the notifications below are raised.
                this.SelectObjectiveLens(oldObjectiveLens, this.currentObjectiveLens);
                this.RaisePropertyChanged("CurrentObjectiveLens");
                this.RaisePropertyChanged("IsIdleLensAndSampleContainerSelected");

                // Any lens change sets the recording mode back to Undetermined before the two
                // change events fire.
                this.SourceMeasurementContextViewModel.RecordingMode.Status = ERecordingMode.Undetermined;
                this.CurrentObjectiveLensChanged(this, EventArgs.Empty);
                this.CurrentObjectiveLensChanged2(this, EventArgs.Empty);
            }
        }

        public LensMagnificationCoefficient CurrentMagnificationRatio { get; set; }

        public Action<string, double> GetOneArea { get; set; }
        /// <summary>
        /// SetCurrentArea rewrites this area's first field so that it sits on the chosen area's
        /// start point.
        /// </summary>
        public Area OneArea
        {
            get
            {
                return this.SourceMesurementSettingArias.Target.Imaging.Protocol.OneArea;
            }
        }
        public Area BroadRangePreviewArea
        {
            get { return this.broadRangePreviewArea; }
            set { this.broadRangePreviewArea = value; }
        }

        /// <summary>
        /// Setting null is allowed; the protocol value, the PropertyChanged notification and
        /// CurrentAreaChanged are all still applied.
        /// </summary>
        public Area CurrentArea
        {
            get
            {
                return this.SourceMesurementSettingArias.Target.Imaging.Protocol.CurrentArea;
            }
            set
            {
                this.SourceMesurementSettingArias.Target.Imaging.Protocol.CurrentArea = value;
                this.RaisePropertyChanged("CurrentArea");
                this.CurrentAreaChanged(this, EventArgs.Empty);
            }
        }

        public List<AreaViewModel> CurrentSelectedAreaViewModels
        {
            get { return this.currentSelectedAreaViewModels; }
            // Clears IsSelect on the old items before setting it on the new ones, so an item that
            // is in both lists ends up selected; a null value throws in the second loop.
            set
            {
                foreach (var areaVM in this.currentSelectedAreaViewModels)
                {
                    areaVM.IsSelect = false;
                }

                this.currentSelectedAreaViewModels = value;

                foreach (var areaVM in this.currentSelectedAreaViewModels)
                {
                    areaVM.IsSelect = true;
                }
            }
        }

        public AreaViewModel CurrentAreaViewModel
        {
            get { return this.currentAreaViewModel; }
            // Assigning null clears CurrentArea as well. The previous view model's IsSelect is
            // left unchanged, so callers clear it themselves, as SetCurrentArea and
            // NonSelectedCurrentArea do.
            set
            {
                if (value == null)
                {
                    this.currentAreaViewModel = null;
                    this.CurrentArea = null;
                }
                else
                {
                    this.currentAreaViewModel = value;//each AreaViewModel is singleton
                    this.currentAreaViewModel.IsSelect = true;
                    this.CurrentArea = value.Area;
                }

                // Runs for both null and non-null values so that the start-current-area command
                // re-checks whether it can run.
                MainViewModel.Current.MainCommands.StartCurrentAreaAquision.RaiseCanExecuteChanged();
            }
        }

        public Well CurrentWell
        {
            get
            {
                return this.SourceMesurementSettingArias.Target.Imaging.Protocol.CurrentWell;
            }
            // Only CurrentWellViewModel writes this, which keeps the protocol's well in step with
            // the highlighted well button.
            private set
            {
                this.SourceMesurementSettingArias.Target.Imaging.Protocol.CurrentWell = value;
            }
        }

        public WellBtnViewModel CurrentWellViewModel
        {
            get { return this.currentWellViewModel; }
            // The value must be non-null, because IsCurrentSelected is set on it directly; the
            // protocol is then updated and UpdateCurrentWell either raises CurrentWellChanged or
            // defers it.
            set
            {
                if (this.currentWellViewModel != null)
                {
                    this.currentWellViewModel.IsCurrentSelected = false;
                }

                this.currentWellViewModel = value;
                this.currentWellViewModel.IsCurrentSelected = true;

                this.CurrentWell = this.CurrentWellViewModel.Well;

                this.UpdateCurrentWell();
            }
        }
        #endregion

        #region property(computed)
        public bool IsConnected
        {
            get { return this.SourceMeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected; }
        }
        public bool IsRecording
        {
            get
            {
                // Paused counts as recording here and also counts in IsIdleOrPause, so both flags
                // are true while paused.
                return (this.MeasurementStatus == EMeasurementStatus.Recording)
                    || (this.MeasurementStatus == EMeasurementStatus.RecordingIdle)
                    || (this.MeasurementStatus == EMeasurementStatus.Paused);
            }
        }
        public bool IsIdle
        {
            get { return this.MeasurementStatus == EMeasurementStatus.Idle; }
        }

        public bool IsIdleAndConnected
        {
            get { return this.MeasurementStatus == EMeasurementStatus.Idle && this.SourceMeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected; }
        }

        /// <summary>
        /// 'Idle or Paused'を返します。Pausedと非接続の状態も含まれますので、メソッドの使用時にご注意下さい。
        /// </summary>
        public bool IsIdleOrPause
        {
            get { return this.MeasurementStatus.IsIdleOrPaused(); }
        }

        public bool IsIdleOrPausedOrRecordingIdle
        {
            get { return this.MeasurementStatus.IsIdleOrPausedOrRecordingIdle(); }
        }

        public bool IsIdleOrPauseAndConnected
        {
            get
            {
                return this.MeasurementStatus.IsIdleOrPaused()
                    && this.SourceMeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected;
            }
        }

        public bool IsIdleOrPauseOrSamplingAndConnected
        {
            get
            {
                return this.MeasurementStatus.IsIdleOrPausedOrSampling()
                    && this.SourceMeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected;
            }
        }

        /// <summary>
        /// Only SampleContainerSelected and SampleHolderChanged re-announce this when the container
        /// changes, because this class does not watch the container itself.
        /// </summary>
        public bool IsIdleLensAndSampleContainerSelected
        {
            get
            {
                return this.MeasurementStatus == EMeasurementStatus.Idle
                    && this.SourceMeasurementContextViewModel.SelectedSampleContainer != null
                    && this.CurrentObjectiveLens != null;
            }
        }

        public bool IsEnabledOnIdleAndPauseAndPreview
        {
            get
            {
                // Example: Recording with RecordingLive gives true; Recording in any other
                // recording mode gives false; Idle or Paused gives true once both a container and
                // a lens are selected.
                return this.SourceMeasurementContextViewModel.SelectedSampleContainer != null
                       && this.CurrentObjectiveLens != null
                       && (this.SourceMeasurementContextViewModel.MeasurementStatus.Status.IsIdleOrPaused()
                           || (this.SourceMeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Recording
                               && this.SourceMeasurementContextViewModel.RecordingMode.Status == ERecordingMode.RecordingLive));
            }
        }

        public bool IsPauseWaiting
        {
            get { return this.MeasurementStatus == EMeasurementStatus.Paused; }
        }

        public bool IsRecordingIdle
        {
            get { return this.MeasurementStatus == EMeasurementStatus.RecordingIdle; }
        }
        public bool IsIdleAndConnectedAndNormalOperation
        {
            get { return this.IsIdleAndConnected && this.ProtocolOperationModeStatus == EProtocolOperationMode.Normal; }
        }
        public bool IsIdleAndConnectedAndTargetSearchOperation
        {
            get { return this.IsIdleAndConnected && this.ProtocolOperationModeStatus == EProtocolOperationMode.TargetSearch; }
        }
        /// <summary>
        /// Normal mode counts at any status and connection; TargetSearch counts only when the
        /// status is Idle and the equipment is connected.
        /// </summary>
        public bool IsNormalOrIsTargetSearchAndIdle
        {
            get { return (this.ProtocolOperationModeStatus == EProtocolOperationMode.Normal || this.IsIdleAndConnectedAndTargetSearchOperation); }
        }

        /// <summary>
        /// While true, UpdateCurrentWell still raises PropertyChanged but holds back
        /// CurrentWellChanged and marks the well as dirty.
        /// </summary>
        public bool SuspendCurrentWellChangedEvent
        {
            get
            {
                return this.suspendCurrentWellChangedEvent;
            }
            set
            {
                this.suspendCurrentWellChangedEvent = value;
            }
        }

        public string MeasurementModeName
        {
            get
            {
                // CQ and SS both require ProtocolStatus Idle, so they can never match while the
                // status is HDD; for HDD the name is the enum member name, and any other state
                // gives an empty string.
                if (this.IsCQ)
                {
                    return MainViewModel.Current.MenuCommands.MeasurementMode;
                }

                if (this.IsSS)
                {
                    return "SS";
                }

                if (this.IsHDD)
                {
                    return EProtocolStatus.HDD.ToString();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// IsCQ, IsSS and IsHDD are re-announced by UpdateProtocolAndHandlingStatus, not by the
        /// measurement-status handler.
        /// </summary>
        public bool IsCQ
        {
            get
            {
                return this.ProtocolStatus == EProtocolStatus.Idle
                    && this.HandlingProtocolStatus == EHandlingProtocolStatus.CQ;
            }
        }

        public bool IsSS
        {
            get
            {
                return this.ProtocolStatus == EProtocolStatus.Idle
                    && this.HandlingProtocolStatus == EHandlingProtocolStatus.SS;
            }
        }

        public bool IsHDD
        {
            get
            {
                return this.ProtocolStatus == EProtocolStatus.HDD;
            }
        }

        /// <summary>
        /// プロトタイプ筐体かどうかを返します
        /// </summary>
        public bool IsPrototypeMachine
        {
            // An Unknown handling machine type is treated as a prototype.
            get { return (this.SourceEquipmentProvider.HandlingMachineType == EHandlingMachineType.Unknown); }
        }

        #endregion

        /// <summary>
        /// The alias is assigned to the field without notification before the two setters run, so
        /// the context subscriptions and the lens list are built at construction; a null context or
        /// equipment provider throws.
        /// </summary>
        public MeasurementViewModel(AliasObject<ProtocolProvider> sourceMesurementSetting,
                                    MeasurementContextViewModel measurementContextViewModel,
                                    EquipmentProvider equipmentProvider)
        {
            this.sourceMesurementSettingArias = sourceMesurementSetting;
            this.SourceMeasurementContextViewModel = measurementContextViewModel;
            this.SourceEquipmentProvider = equipmentProvider;
        }

        /// <summary>
        /// Shared no-op target used to initialise the events, which lets the class raise them
        /// without null checks.
        /// </summary>
        private static void DummyHandler(object obj, EventArgs e) { }

        #region event handler
        /// <summary>
        /// The order matters: the property notification, then this class's event, then the derived
        /// flags and any deferred well update.
        /// </summary>
        private void EcquipmentStatus_Changed(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("EcquipmentStatus");
            this.EcquipmentStatusChanged(this, EventArgs.Empty);
            this.MeasurementContextViewModelStatusChanged();
        }

        /// <summary>
        /// Unlike the other handlers, this one passes the original event arguments on to
        /// MeasurementStatusChanged subscribers.
        /// </summary>
        private void MeasurementStatus_Changed(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("MeasurementStatus");

            if (this.MeasurementStatusChanged != null)
            {
                this.MeasurementStatusChanged(this, e);
            }

            this.MeasurementContextViewModelStatusChanged();
        }

        private void RecordingMode_Changed(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("RecordingMode");
        }

        /// <summary>
        /// All three protocol-related status sources lead to the same refresh, which also resets
        /// the main window's view items.
        /// </summary>
        private void ProtocolStatus_Changed(object sender, EventArgs e)
        {
            this.UpdateProtocolAndHandlingStatus();
        }

        private void ProtocolOperationMode_SatusChanged(object sender, SatusChangedEventArg<EProtocolOperationMode> e)
        {

            this.UpdateProtocolAndHandlingStatus();
        }

        private void HandlingProtocolStatus_Changed(object sender, EventArgs e)
        {
            this.UpdateProtocolAndHandlingStatus();
        }

        /// <summary>
        /// Public hook for other view models to call when a container is chosen, because that
        /// change reaches this class only through this call.
        /// </summary>
        public void SampleContainerSelected()
        {
            this.RaisePropertyChanged("IsIdleLensAndSampleContainerSelected");
        }

        public void SampleHolderChanged()
        {
            this.RaisePropertyChanged("IsIdleLensAndSampleContainerSelected");
        }

        #endregion

        #region method
        /// <summary>
        /// Raises every derived flag that depends on measurement or equipment status; if a well
        /// change was deferred, it is replayed the first time the status is Idle.
        /// </summary>
        private void MeasurementContextViewModelStatusChanged()
        {
            this.RaisePropertyChanged("IsRecording");
            this.RaisePropertyChanged("IsIdle");
            this.RaisePropertyChanged("IsIdleAndConnected");
            this.RaisePropertyChanged("IsIdleOrPause");
            this.RaisePropertyChanged("IsIdleOrPauseAndConnected");
            this.RaisePropertyChanged("IsIdleOrPauseOrSamplingAndConnected");
            this.RaisePropertyChanged("IsIdleLensAndSampleContainerSelected");
            this.RaisePropertyChanged("IsEnabledOnIdleAndPauseAndPreview");
            this.RaisePropertyChanged("IsPauseWaiting");
            this.RaisePropertyChanged("IsIdleAndConnectedAndNormalOperation");
            this.RaisePropertyChanged("IsIdleAndConnectedAndTargetSearchOperation");
            this.RaisePropertyChanged("IsNormalOrIsTargetSearchAndIdle");

            if (this.isDirtyCurrentWell && this.MeasurementStatus == EMeasurementStatus.Idle)
            {
                this.UpdateCurrentWell();
            }
        }

        /// <summary>
        /// Resets the main view items and tab items before re-announcing the protocol flags, so
        /// bindings read the new values against freshly built views.
        /// </summary>
        public void UpdateProtocolAndHandlingStatus()
        {
            MainViewModel.Current.ResetViewItems();
            MainViewModel.Current.RaiseTabItemsPropertyChanged();

            this.RaisePropertyChanged("ProtocolStatus");
            this.RaisePropertyChanged("ProtocolOperationModeStatus");
            this.RaisePropertyChanged("HandlingProtocolStatus");
            this.RaisePropertyChanged("IsCQ");
            this.RaisePropertyChanged("IsSS");
            this.RaisePropertyChanged("IsHDD");
            this.RaisePropertyChanged("IsIdleAndConnectedAndNormalOperation");
            this.RaisePropertyChanged("IsIdleAndConnectedAndTargetSearchOperation");
        }

        /// <summary>
        /// The field argument is not used: the result is false when no lens is selected and true
        /// otherwise.
        /// </summary>
        public bool IsInZRange(Field field)
        {
            if (this.CurrentObjectiveLens == null)
            {
                // 対物レンズが未選択の状態は考慮外
                return false;
            }

            // この時点ではmeasurementSetting.Protocol.ZSave.IsValid()==falseなので何もできない
            return true;
        }

        public void CallCalibRatioChanged()
        {
            // The camera UI length is recalculated before the event fires, so subscribers read
            // sizes that use the new ratio.
            MainViewModel.Current.MapUISizeModel.Calc_CameraUILength();
            this.CalibRatioChanged(this, EventArgs.Empty);
        }

        public LensMagnificationCoefficient GetLensMagnificationRatio()
        {
            // The selected channel must be non-null, and its ObjectiveIndex must be a valid index
            // into ObjectiveList, or this line throws.
            Channel channel = this.sourceMesurementSettingArias.Target.Imaging.SelectedChannel;
            ObjectiveLens objectiveLen = this.sourceMesurementSettingArias.Target.Imaging.Protocol.ObjectiveList[channel.ObjectiveIndex];

            // An empty ObjectiveList slot becomes an empty id and name, and that pair is then
            // passed to the calibration lookup.
            string objectiveLenId = objectiveLen != null ? objectiveLen.ID : string.Empty;
            string objectiveLenName = objectiveLen != null ? objectiveLen.ProductInformation.Name : string.Empty;

            // uiサイズ変換はここから呼出しているのであてにできない
            LensMagnificationCoefficient lensMagnificationCoefficient = this.SourceEquipmentProvider.ObjectiveLensCalibrationList.GetMagnificationRatio(objectiveLenId, objectiveLenName);

            // 互換性維持のためMeasurementContextにも同じオブジェクトを設定
            this.SourceMeasurementContextViewModel.CurrentMagnificationRatio = lensMagnificationCoefficient;

            return lensMagnificationCoefficient;
        }

        /// <summary>
        /// レンズプロトコルの順序に従ってレンズを選択する(UI操作でなくプログラムからレンズ選択を行う場合はこのメソッドを呼び出してください)
        /// </summary>
        /// <param name="lens"></param>
        /// <param name="suppressMessageWindow">MessageWindow表示を抑制する場合はtrueを指定</param>
        /// <returns>CurrentMeasurement.Protocol.ObjectiveListが存在しないなどの場合はfalse。</returns>
        public bool SelectObjectiveLens(ObjectiveLens lens, bool suppressMessageWindow = true)
        {
            // Matches on product name, magnification and immersion; SingleOrDefault throws if two
            // configured lenses share all three, and a null lens throws as well.
            var match = this.ObjectiveLenses.SingleOrDefault(lns =>
                lns.Source.ProductInformation.Name == lens.ProductInformation.Name &&
                lns.Source.Magnification == lens.Magnification &&
                lns.Source.Immersion == lens.Immersion);

            if (match != null)
            {
                // The message-window flag is changed only for the duration of the lens assignment;
                // the finally block puts the old value back even if the setter throws.
                var origSuppressMessageWindow = MainViewModel.Current.SuppressMessageWindow;
                MainViewModel.Current.SuppressMessageWindow = suppressMessageWindow;
                try
                {
                    // レンズはチャンネルで管理していない無さそうなのでチャンネル切り替えすらいらない模様
                    this.CurrentObjectiveLens = match;
                }
                finally
                {
                    MainViewModel.Current.SuppressMessageWindow = origSuppressMessageWindow;
                }
                // Returns false only when no configured lens matches; the ObjectiveList is not
                // checked here.
                return true;
            }
            else
            {
                return false;
            }
        }

        public void UpdateObjectiveLensSelection(ObjectiveLens lens)
        {
            // Matches on revolver position only and leaves message suppression as it is; if
            // nothing matches, the selection stays unchanged.
            var match = this.ObjectiveLenses.SingleOrDefault(lns => lns.Source.RevolverPosition == lens.RevolverPosition);
            if (match != null)
            {
                this.CurrentObjectiveLens = match;
            }
        }

        /// <summary>
        /// Sub-item channels are rebuilt and ChannelRegisted is raised first, so
        /// MeasurementSettingReloaded and the final Completed event both see the refreshed
        /// channels.
        /// </summary>
        public void OnMeasurementSettingReloaded()
        {
            // vmの再構成が必要なイベント
            this.OnChannelRegisted(null, EventArgs.Empty);
            this.MeasurementSettingReloaded(this, EventArgs.Empty);

            //PriorityMode と　StackMode はTabUIでバインドされてないので更新
            this.RaisePropertyChanged("PriorityMode");
            this.RaisePropertyChanged("StackMode");

            this.MeasurementSettingReloadedCompleted(this, EventArgs.Empty);
        }
        #endregion

        #region Private members

        private Area broadRangePreviewArea;
        private ObjectiveLensViewModel currentObjectiveLens;
        private ObservableCollection<ObjectiveLensViewModel> objectiveLenses;
        private AreaViewModel currentAreaViewModel;
        private WellBtnViewModel currentWellViewModel;
        /// <summary>
        /// Backing field for SuspendCurrentWellChangedEvent; because it is public, writing it
        /// directly has the same effect as using the property.
        /// </summary>
        public bool suspendCurrentWellChangedEvent;

        /// <summary>
        /// The flat-field cache is reset on every call, even when no lens switch follows.
        /// </summary>
        private void SelectObjectiveLens(ObjectiveLensViewModel oldVM, ObjectiveLensViewModel newVM)
        {
            MainViewModel.Current.AppModel.Experiment.CurrentMeasurement.FlatFieldCorrector.ResetCache();

            if (MainViewModel.Current.MainCommands.ChangeObjectiveLens.CanExecute(null))
            {
                // Compares by reference, so re-selecting the same view model does not trigger a
                // device switch.
                if (newVM != null && oldVM != newVM)//レンズの変更が必要な時のみ下記を処理
                {
                    // 装置側で既に同じレンズが選択されている場合は切り替え不要
                    if (newVM.Source.RevolverPosition != MainViewModel.Current.DeviceManager.MSRevolverModel?.CurrentObjectiveLens?.RevolverPosition)
                    {
                        // On a background thread the command runs directly; on any other thread it
                        // runs inside the dialog helper with the lens-changing message.
                        if (Thread.CurrentThread.IsBackground)
                        {
                            // The command gets no parameter; the new lens was already written to
                            // Imaging.SelectedObjectiveLens by the CurrentObjectiveLens setter
                            // before this point.
                            MainViewModel.Current.MainCommands.ChangeObjectiveLens.Execute(null);
                        }
                        else
                        {
                            Action act = () =>
                            {
                                MainViewModel.Current.MainCommands.ChangeObjectiveLens.Execute(null);
                            };
                            //Wait
                            MainViewModel.Current.RunActionWithDialogMessage(act, Resources.MSG_MeasurementViewModel_ChangingLens, true);
                        }
                    }
                }
            }
        }


        #endregion

        /// <summary>
        /// Refreshes the device-current flag on each lens view model; the baseline measurement, the
        /// container notification and the completion event happen only when the reported lens is
        /// non-null.
        /// </summary>
        public void ObjectiveLensSelectCompleted(ObjectiveLens objectiveLens)
        {
            foreach (var v in this.ObjectiveLenses)
            {
                v.Update_IsDeviceCurrent();
            }

            if (objectiveLens != null)
            {
                //ベースライン測定
                if (MainViewModel.Current.MeasureAFBottomOffsetOnSampleCenterCommand.CanExecute(null))
                {
                    // The baseline measurement runs with the bottom detect type, and the container's
                    // previous type is put back afterwards.
                    var oldDetectType = MainViewModel.Current.SampleContainerImfomationViewModel.SelectedSampleContainer.LaserAFDetectType;
                    MainViewModel.Current.SampleContainerImfomationViewModel.SelectedSampleContainer.LaserAFDetectType = LaserAFDetectType.Bottom;
                    MainViewModel.Current.MeasureAFBottomOffsetOnSampleCenterCommand.Execute(null);
                    MainViewModel.Current.SampleContainerImfomationViewModel.SelectedSampleContainer.LaserAFDetectType = oldDetectType;
                }
                MainViewModel.Current.SampleContainerImfomationViewModel.ObjectiveLensChanged();
                this.CurrentObjectiveLensChangeCompleted(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// Callers use this after editing OneArea in place, because the area object itself raises
        /// nothing.
        /// </summary>
        public void UpdateOneArea()
        {
            this.OneAreaChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-announces the current area without changing it, for callers that have edited the
        /// area's contents.
        /// </summary>
        public void UpdateCurrentArea()
        {
            //Normalだけ現在サポートしている
            this.RaisePropertyChanged("CurrentArea");
            this.CurrentAreaChanged(this, EventArgs.Empty);
        }


        /// <summary>
        /// Ignored unless the status is Idle or Paused. A shift-click toggles one area in or out of
        /// the multi-selection, and a plain click replaces the whole selection with one area.
        /// </summary>
        public void SetCurrentArea(AreaViewModel areaViewModel, bool isPressedShift, bool isCurrentAreaMoveableToStartField)
        {
            if (!this.IsIdleOrPause)
            {
                // ユーザー操作で実行されます。画面構成による実害はありません。
                return;
            }

            if (isPressedShift)
            {
                // Example: areas A and B are selected and B is shift-clicked again; the list
                // becomes [A], the current area becomes null, and OneArea is therefore not moved.
                if (areaViewModel.IsSelect)
                {
                    this.CurrentSelectedAreaViewModels.Remove(areaViewModel);
                    areaViewModel.IsSelect = false;

                    this.CurrentAreaViewModel = null;//currentAreaViewModelの再設定必要
                }
                else
                {
                    this.CurrentSelectedAreaViewModels.Add(areaViewModel);

                    // The add branch sets no IsSelect itself; the CurrentAreaViewModel setter
                    // marks the area as selected.
                    this.CurrentAreaViewModel = areaViewModel;//カレントのAreaViewModelを保存
                }
            }
            else
            {
                //前に選択したAreaViewModelをすべて解放する必要がある
                foreach (var vm in MainViewModel.Current.MapViewModel.RecSetViewModel.CurrentAreaViewModels)
                {
                    vm.IsSelect = false;
                }

                this.CurrentSelectedAreaViewModels.Clear();
                this.CurrentSelectedAreaViewModels.Add(areaViewModel);

                this.CurrentAreaViewModel = areaViewModel;
            }

            //両方ともがnullではないことの判定
            if (this.CurrentAreaViewModel != null & isCurrentAreaMoveableToStartField)
            {
                //getoneareaを上書きする前に獲得
                Field FirstField = this.CurrentAreaViewModel.Area.Fields[0];//Field in ZoomUI(um)
                // Both the chosen area and OneArea must have at least one field, since each is
                // read at index 0.
                System.Windows.Point FirstFieldUi = MainViewModel.Current.MapUISizeModel.Calc_um_To_UI(FirstField.X, FirstField.Y, 1.0m);//Point in ZoomUI

                //現在保存sample中のstartfield確保
                Field fieldZoomUm = MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0];//Field in ZoomUI(um)

                //displayUItodata
                MainViewModel.Current.MapUISizeModel.Calc_UI_To_um(ref fieldZoomUm, FirstFieldUi);//uiのzoomの値をユーザにわかりやすい解像度
                MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0] = fieldZoomUm;//one area を実際にセット


                MainViewModel.Current.MeasurementViewModel.UpdateOneArea();
            }

        }

        /// <summary>
        /// Safe to call with nothing selected. Clearing CurrentAreaViewModel also sets CurrentArea
        /// to null, so the last block matters only when an area was set without a view model.
        /// </summary>
        public void NonSelectedCurrentArea()
        {
            if (CurrentSelectedAreaViewModels != null)
            {
                foreach (var areaVM in CurrentSelectedAreaViewModels)
                {
                    areaVM.IsSelect = false;
                }

                CurrentSelectedAreaViewModels.Clear();
            }

            if (CurrentAreaViewModel != null)
            {
                CurrentAreaViewModel.IsSelect = false;
                CurrentAreaViewModel = null;
            }

            if (CurrentArea != null)
            {
                CurrentArea = null;
            }
        }

        /// <summary>
        /// Each sub item's channel list is replaced with a Clone of every protocol channel instead
        /// of the channel itself; the sender is passed on unchanged, and it is null when this is
        /// called from OnMeasurementSettingReloaded.
        /// </summary>
        public void OnChannelRegisted(object sender, EventArgs arg)
        {
            var imagingProtocol = this.sourceMesurementSettingArias.Target.Imaging.Protocol;

            // If there are no sub items, the channel copy is skipped and only the event is raised.
            if (imagingProtocol.MeasurementSettingSubItems != null)
            {
                foreach (MeasurementSettingSubItem subItem in imagingProtocol.MeasurementSettingSubItems)
                {
                    subItem.Channels.Clear();

                    foreach (Channel channel in imagingProtocol.ChannelList)
                    {
                        subItem.Channels.Add((Channel)channel.Clone());
                    }
                }
            }

            this.ChannelRegisted(sender, arg);
        }

        /// <summary>
        /// The order is: drop the recording mode, reset the viewer, re-initialise well information
        /// only while the analysis mode is Undetermined, rebuild the analysis protocol and status,
        /// copy channels into the sub items, and finally make every command re-check CanExecute.
        /// </summary>
        internal void ChannelSettingWindow_RegistChannel(object sender, EventArgs arg)
        {
            //ChannelSettingと排他のため
            MainViewModel.Current.MeasurementContextViewModel.RecordingMode.Status = ERecordingMode.Undetermined;

            //ModelSettingとチャンネルSettingの情報があわないので、ここで更新をする。

            MainViewModel.Current.ViewerViewModel.ResetModels();
            if (MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status == EAnalysisMode.Undetermined)
            {
                MainViewModel.Current.WellTableViewModel.InitializeWellInformation();
            }

            this.sourceMesurementSettingArias.Target.UpdateAnalysisProtocol(this.sourceMesurementSettingArias.Target.Analysis.AnalysisProtocol); // チャンネル番号を含んだ集計条件 (InitAnalysisResult, UpdateRowLabel, UpdateColLabel, UpdateExportList)
            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
            MainViewModel.Current.WellAnalysisSelecterViewModel.ResetAnalysisStatus();
            this.OnChannelRegisted(sender, arg);

            MainViewModel.Current.MainCommands.ForceControlToCallCanExecute();
        }

        internal void AcquisitionSettingWindow_RegistChannel(object sender, EventArgs arg)
        {
            // The sender must be a SimultaneousSettingViewModel; any other sender turns into null
            // and throws on AcqSetting.
            MainViewModel.Current.ChannelAcquisitionSettingViewModel.UpdateAcquisitionSetting((sender as SimultaneousSettingViewModel).AcqSetting);
        }

        #region subitem


        /// <summary>
        /// Gives every selected area the same sub-item view model; a null view model or one with no
        /// Source removes the area's mapping. AreaSubItemChanged fires once per area, and not at
        /// all when nothing is selected.
        /// </summary>
        public void SetSubItemViewModel(SubItemViewModel subItemVM)
        {
            if (this.CurrentSelectedAreaViewModels != null)
            {
                foreach (var areaVM in this.CurrentSelectedAreaViewModels)
                {
                    areaVM.SubItemViewModel = subItemVM;
                    if (subItemVM != null && subItemVM.Source != null)
                    {
                        this.AddAreaSubItemDic(areaVM.Area, subItemVM.Source);
                    }
                    else
                    {
                        this.RemoveAreaSubItemDic(areaVM.Area);
                    }
                }
            }
        }

        public MeasurementSettingSubItem GetCurrentSubItem()
        {
            return this.SourceMesurementSettingArias.Target.Imaging.Protocol.GetCurrentSubItem();
        }

        /// <summary>
        /// Unlike the area variants below, the well variants raise no event here.
        /// </summary>
        public void AddWellSubItemDic(Well well, MeasurementSettingSubItem subItem)
        {
            this.SourceMesurementSettingArias.Target.Imaging.Protocol.AddWellSubItem(well, subItem);
        }

        public void RemoveWellSubItemDic(Well well)
        {
            this.SourceMesurementSettingArias.Target.Imaging.Protocol.RemoveWellSubItem(well);
        }

        /// <summary>
        /// Each add or remove of an area mapping raises AreaSubItemChanged right away.
        /// </summary>
        public void AddAreaSubItemDic(Area area, MeasurementSettingSubItem subItem)
        {
            this.SourceMesurementSettingArias.Target.Imaging.Protocol.AddAreaSubItem(area, subItem);
            this.AreaSubItemChanged(this, System.EventArgs.Empty);
        }

        public void RemoveAreaSubItemDic(Area area)
        {
            this.SourceMesurementSettingArias.Target.Imaging.Protocol.RemoveAreaSubItem(area);
            this.AreaSubItemChanged(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// PropertyChanged for CurrentWell is always raised; only the CurrentWellChanged event can
        /// be deferred, and the dirty flag records that it was.
        /// </summary>
        public void UpdateCurrentWell()
        {
            this.RaisePropertyChanged("CurrentWell");

            if (!this.SuspendCurrentWellChangedEvent)
            {
                this.isDirtyCurrentWell = false;
                this.CurrentWellChanged(this, System.EventArgs.Empty);
            }
            else
            {
                this.isDirtyCurrentWell = true;
            }
        }

        public void UpdateSubItemKey()
        {
            this.SubItemKeyModeChanged(this, System.EventArgs.Empty);
        }

        #endregion

        #region ITargetObjectProvider<ZSetting>

        public ZSetting GetObject(ZSetting type, object indicator)
        {
            ImagingProtocol imagingProtocol = this.SourceMesurementSettingArias.Target.Imaging.Protocol;
            MeasurementSettingSubItem subItem = imagingProtocol.GetCurrentSubItem();
            // A current sub item overrides the protocol-wide Z setting; without one, the
            // protocol's own setting is returned.
            return subItem == null ? imagingProtocol.ZSetting : subItem.ZSetting;
        }
        #endregion

        #region ITargetObjectProvider<TimelapsSetting>

        public TimelapsSetting GetObject(TimelapsSetting type, object indicator)
        {
            return this.SourceMesurementSettingArias.Target.Imaging.Protocol.TimelapsSetting;
        }
        #endregion

        #region ITargetObjectProvider<Well>

        /// <summary>
        /// Returns the current well only when it has its own sub-item entry; otherwise it returns
        /// null, which also covers having no current well.
        /// </summary>
        public Well GetSubItemSpecializedWell()
        {
            ImagingProtocol measurementProvider = this.SourceMesurementSettingArias.Target.Imaging.Protocol;

            var currentWell = measurementProvider.CurrentWell;

            if (currentWell != null && measurementProvider.WellSubItemDic.ContainsKey(currentWell))
            {
                return currentWell;
            }

            return null;
        }
        #endregion

        #region ITargetObjectProvider<Area>

        /// <summary>
        /// Same rule as the well version: the current area is returned only when it has its own
        /// sub-item entry.
        /// </summary>
        public Area GetSubItemSpecializedArea()
        {
            ImagingProtocol measurementProvider = this.SourceMesurementSettingArias.Target.Imaging.Protocol;
            var currentArea = measurementProvider.CurrentArea;

            if (currentArea != null && measurementProvider.AreaSubItemDic.ContainsKey(currentArea))
            {
                return currentArea;
            }

            return null;
        }
        /// <summary>
        /// Returns whatever is currently selected, which may be null.
        /// </summary>
        public AreaViewModel GetObject(AreaViewModel type, object indicator)
        {
            return this.CurrentAreaViewModel;
        }
        public WellBtnViewModel GetObject(WellBtnViewModel type, object indicator)
        {
            return this.CurrentWellViewModel;
        }
        #endregion

        #region ITargetObjectProvider<SaveImageFileInfo>

        public SaveImageFileInfo GetObject(SaveImageFileInfo type, object indicator)
        {
            return this.SourceMesurementSettingArias.Target.Imaging.Protocol.ImageFileInfo;
        }

        public FocusSetting GetObject(FocusSetting type, object indicator)
        {
            return this.SourceMesurementSettingArias.Target.Imaging.Protocol.FocusSetting;
        }



        #endregion

        /// <summary>
        /// Returns true at once for any lens that is not a corrected water-immersion lens. A
        /// current lens must be selected, because this reads it through MainViewModel.Current
        /// without a null check.
        /// </summary>
        public bool CheckWaterImmersionLensPreparation()
        {
            bool chk = true;

            // 水浸対物レンズが選択された場合
            if (MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Immersion == ImmersionType.Water && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.IsCorrectWIL)
            {
                // クリーニング中の場合
                if (MainViewModel.Current.EquipmentStatusViewModel.IsCleanUp || MainViewModel.Current.EquipmentStatusViewModel.IsWaterSupply)
                {
                    chk = false;
                    var cleanUpDialog = new WaterImeersionLensCleanUpDialog();
                    cleanUpDialog.Owner = System.Windows.Application.Current.MainWindow;
                    cleanUpDialog.ShowDialog();
                }
                else
                {
                    // 給水可能状態でない場合
                    if (MainViewModel.Current.MeasurementContextViewModel.WaterImmersionLensStatus.Status != WILCondition.CanFill)
                    {
                        MainViewModel.Current.EquipmentStatusViewModel.SetWaterImmersionWaterSupplyCommand_Execute("START");

                        UIThreadUtil.ExecInSTAThread(new Action(() =>
                        {
                            var prepareDialog = new PrepareWaterImmersionLensDialog();
                            prepareDialog.Owner = System.Windows.Application.Current.MainWindow;
                            prepareDialog.ShowDialog();
                            // chk is read right after the call, so this relies on ExecInSTAThread
                            // having run the dialog before it returns.
                            chk = prepareDialog.DialogResult.Value;
                        }), null, true);
                        if (chk == false)
                        {
                            MainViewModel.Current.EquipmentStatusViewModel.SetWaterImmersionWaterSupplyCommand_Execute("STOP");
                        }
                    }
                }
            }
            return chk;
        }
      
        /// <summary>
        /// Dry lenses and water lenses without IsCorrectWIL follow the system setting; corrected
        /// water lenses and every other immersion type always give false. A current lens is
        /// required.
        /// </summary>
        public bool OptimalLensRestrictionForContainerAF
        {
            get
            {
                if (
                    (this.CurrentObjectiveLens.Immersion != ImmersionType.Dry) &&
                    (this.CurrentObjectiveLens.Immersion != ImmersionType.Water ||
                        this.CurrentObjectiveLens.IsCorrectWIL))
                    return false;

                return MainViewModel.Current.SystemSetting.OtherSystemParameters.OptimalLensRestrictionForContainerAF;
            }
        }
    }
}
