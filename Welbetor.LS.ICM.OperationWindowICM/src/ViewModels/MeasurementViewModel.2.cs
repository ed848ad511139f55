/*
 * Exposes the imaging protocol, measurement context statuses and equipment objective lenses to the
 * UI as bindable properties, and turns user selections of lens, areas, wells and sub items into
 * writes on the protocol held by the alias object. Status changes reach it through handlers that
 * the context setter subscribes. Those handlers re-raise derived Is… flags and may release a
 * current-well notification that was held back while SuspendCurrentWellChangedEvent was true. Many
 * steps also reach the application-wide MainViewModel.Current to reset viewers, recompute UI sizes
 * or run commands. The GetObject overloads serve the ITargetObjectProvider interfaces by returning
 * sub-objects of the same protocol.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using GalaSoft.MvvmLight;

using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using System;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class MeasurementViewModel : ViewModelBase,
        ITargetObjectProvider<ZSetting>,
        ITargetObjectProvider<TimelapsSetting>,
        ITargetObjectProvider<AreaViewModel>,
        ITargetObjectProvider<WellBtnViewModel>,
        ITargetObjectProvider<SaveImageFileInfo>,
        ITargetObjectProvider<FocusSetting>
    {
        /// <summary>
        /// Every event starts with a no-op handler, so the direct Invoke and call sites in this
        /// class need no null check even when nothing else has subscribed.
        /// </summary>
        public event System.EventHandler MeasurementStatusChanged = DummyHandler;
        public event System.EventHandler CurrentObjectiveLensChanged = DummyHandler;
        public event System.EventHandler CurrentObjectiveLensChanged2 = DummyHandler;
        public event System.EventHandler CurrentObjectiveLensChangeCompleted = DummyHandler;
        public event System.EventHandler CalibRatioChanged = DummyHandler;
        public event System.EventHandler MeasurementSettingReloaded = DummyHandler;
        public event System.EventHandler MeasurementSettingReloadedCompleted = DummyHandler;
        public event System.EventHandler SaveMapRecStarted = DummyHandler;
        public event System.EventHandler EcquipmentStatusChanged = (sender, arg) => { };
        public event System.EventHandler OneAreaChanged = DummyHandler;
        public event System.EventHandler CurrentAreaChanged = DummyHandler;
        public event System.EventHandler ChannelRegisted = DummyHandler;
        public event System.EventHandler AreaSubItemChanged = DummyHandler;
        public event System.EventHandler WellSubItemChanged = DummyHandler;
        public event System.EventHandler CurrentWellChanged = DummyHandler;
        public event System.EventHandler SubItemKeyModeChanged = DummyHandler;

        /// <summary>
        /// Set when UpdateCurrentWell runs while SuspendCurrentWellChangedEvent is true, and
        /// cleared when CurrentWellChanged is actually raised;
        /// MeasurementContextViewModelStatusChanged checks it to send the held notification once
        /// the status is back to Idle.
        /// </summary>
        private bool isDirtyCurrentWell = false;
        private AliasObject<ProtocolProvider> sourceMesurementSettingArias;
        private MeasurementContextViewModel sourceMeasurementContextViewModel;
        private EquipmentProvider sourceEquipmentProvider;

        private ObjectiveLensViewModel currentObjectiveLens;
        private Area broadRangePreviewArea;
        private AreaViewModel currentAreaViewModel;
        private WellBtnViewModel currentWellViewModel;
        /// <summary>
        /// Same field that the SuspendCurrentWellChangedEvent property reads and writes, so either
        /// one controls whether well changes are deferred.
        /// </summary>
        public bool suspendCurrentWellChangedEvent = false;

        /// <summary>
        /// Areas in the current multi-selection; the setter, SetCurrentArea and
        /// NonSelectedCurrentArea keep each member's IsSelect flag true while it is in the list.
        /// </summary>
        List<AreaViewModel> currentSelectedAreaViewModels = new List<AreaViewModel>();

        public MeasurementViewModel(AliasObject<ProtocolProvider> sourceMesurementSetting, MeasurementContextViewModel measurementContextViewModel, EquipmentProvider equipmentProvider)
        {
            // The alias is stored before the other two setters run, and their side effects rely on
            // the context and equipment objects being non-null.
            this.sourceMesurementSettingArias = sourceMesurementSetting;
            this.SourceMeasurementContextViewModel = measurementContextViewModel;
            this.SourceEquipmentProvider = equipmentProvider;
        }

        public AliasObject<ProtocolProvider> SourceMesurementSettingArias
        {
            get { return this.sourceMesurementSettingArias; }
            set { this.sourceMesurementSettingArias = value; }
        }

        public MeasurementContextViewModel SourceMeasurementContextViewModel
        {
            get { return this.sourceMeasurementContextViewModel; }
            set
            {
                this.sourceMeasurementContextViewModel = value;
                // Subscribing to the four status sources is what drives the property-change
                // notifications for the pass-through status properties and the derived Is… flags.
                this.sourceMeasurementContextViewModel.MeasurementStatus.SatusChanged += MeasurementStatus_Changed;
                this.sourceMeasurementContextViewModel.EcquipmentStatus.SatusChanged += EcquipmentStatus_Changed;
                this.sourceMeasurementContextViewModel.RecordingMode.SatusChanged += RecordingMode_Changed;
                this.sourceMeasurementContextViewModel.ProtocolStatus.SatusChanged += ProtocolStatus_Changed;
            }
        }

        public EquipmentProvider SourceEquipmentProvider
        {
            get { return this.sourceEquipmentProvider; }
            set
            {
                this.sourceEquipmentProvider = value;

                // Builds a new collection with one view model per configured lens, in
                // configuration order; SelectObjectiveLens and UpdateObjectiveLensSelection search
                // this collection, so lenses not in the config can never become current.
                this.ObjectiveLenses = new ObservableCollection<ObjectiveLensViewModel>();
                foreach (ObjectiveLens lens in this.sourceEquipmentProvider.Config.ObjectiveLenses)
                {
                    this.ObjectiveLenses.Add(new ObjectiveLensViewModel() { Source = lens });
                }
            }
        }

        public StackMode StackMode
        {
            // Stored on the measurement context rather than on the protocol, and notified again by
            // OnMeasurementSettingReloaded.
            get { return this.SourceMeasurementContextViewModel.StackMode; }
            set
            {
                this.SourceMeasurementContextViewModel.StackMode = value;
                RaisePropertyChanged("StackMode");
            }
        }
        public EPriorityMode PriorityMode
        {
            // Stored in the protocol's imaging option, so reloading the protocol changes it
            // without a setter call; OnMeasurementSettingReloaded raises the notification for that
            // case.
            get { return this.SourceMesurementSettingArias.Target.Imaging.Protocol.ImagingOption.PriorityMode; }
            set
            {
                SourceMesurementSettingArias.Target.Imaging.Protocol.ImagingOption.PriorityMode = value;
                RaisePropertyChanged("PriorityMode");
            }
        }

        /// <summary>
        /// Read-only pass-throughs; their change notifications come from the status handlers
        /// subscribed in the context setter, not from setters here.
        /// </summary>
        public EEcquipmentStatus EcquipmentStatus { get { return this.SourceMeasurementContextViewModel.EcquipmentStatus.Status; }}
        public EMeasurementStatus MeasurementStatus { get { return this.SourceMeasurementContextViewModel.MeasurementStatus.Status; } }
        public EProtocolStatus ProtocolStatus { get { return this.SourceMeasurementContextViewModel.ProtocolStatus.Status; } }
        public ERecordingMode RecordingMode { get { return sourceMeasurementContextViewModel.RecordingMode.Status; } }


        public bool AutoPreviewMode { get { return this.SourceMeasurementContextViewModel.MeasurementPrevirewData.AutoPreviewMode; } set { this.SourceMeasurementContextViewModel.MeasurementPrevirewData.AutoPreviewMode = value; RaisePropertyChanged("AutoPreviewMode"); } }

        /// <summary>
        /// True only when the autofocus unit is mounted and the protocol has autofocus enabled; no
        /// property change is raised for it in this class.
        /// </summary>
        public bool IsAutoFocusMoundedAndEnabled { get { return this.sourceEquipmentProvider.OptionUnits.IsAutoFocusUnit && this.SourceMesurementSettingArias.Target.Imaging.Protocol.FocusSetting.IsAutoFocusEnabled; } }
        public bool IsAutoFocusMounded { get { return this.sourceEquipmentProvider.OptionUnits.IsAutoFocusUnit; } }

        public ObservableCollection<ObjectiveLensViewModel> ObjectiveLenses { get; set; }

        public ObjectiveLensViewModel CurrentObjectiveLens
        {
            get { return this.currentObjectiveLens; }
            set
            {
                // The value must not be null, because the next line reads its Source.
                this.currentObjectiveLens = value;
                // The steps run in a fixed order: the protocol's selected lens is written, the
                // area selection is cleared, the magnification is looked up again, and the viewer
                // models are reset. Only after that are the notifications and the two change
                // events raised, so listeners see the new lens state.
                this.SourceMesurementSettingArias.Target.Imaging.SelectedObjectiveLens = this.currentObjectiveLens.Source;
                //対物変更時は、選択範囲解除
                NonSelectedCurrentArea();
                // GetLensMagnificationRatio also writes the result to the context's
                // CurrentMagnificationRatio, so both copies stay equal after a lens change.
                this.CurrentMagnificationRatio = this.GetLensMagnificationRatio();
                MainViewModel.Current.ViewerViewModel.ResetModels();
                RaisePropertyChanged("CurrentObjectiveLens");
                // Both flags test CurrentObjectiveLens != null, so they must be re-notified
                // whenever the lens changes.
                RaisePropertyChanged("IsIdleLensAndSampleContainerSelected");
                RaisePropertyChanged("IsEnabledOnIdleAndPauseAndPreview");

                //UIモードを１回にして、再取込ボタンを状態と同じになるようにさせる
                SourceMeasurementContextViewModel.RecordingMode.Status = ERecordingMode.Settings;

                // Raised only after every update above and the switch of RecordingMode to
                // Settings, so handlers observe the final state.
                CurrentObjectiveLensChanged.Invoke(this, EventArgs.Empty);
                CurrentObjectiveLensChanged2.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Set by the CurrentObjectiveLens setter; assignment raises no property change.
        /// </summary>
        public LensMagnificationCoefficient CurrentMagnificationRatio { get; set; }
        public Action<string, double> GetOneArea { get; set; }

        /// <summary>
        /// Read straight from the protocol on each access, so it follows protocol reloads without a
        /// stored copy.
        /// </summary>
        public Area OneArea { get { return SourceMesurementSettingArias.Target.Imaging.Protocol.OneArea; } }

        /// <summary>
        /// Plain stored value, not part of the protocol, with no change notification.
        /// </summary>
        public Area BroadRangePreviewArea
        {
            get
            {
                return broadRangePreviewArea;
            }

            set
            {
                broadRangePreviewArea = value;
            }
        }

        public Area CurrentArea
        {
            get
            {
                // The current area lives in the protocol, so GetSubItemSpecializedArea and the
                // protocol's sub-item lookups see the same value.
                return this.SourceMesurementSettingArias.Target.Imaging.Protocol.CurrentArea;
            }
            set
            {
                this.SourceMesurementSettingArias.Target.Imaging.Protocol.CurrentArea = value;
                // The setter raises the property change and then CurrentAreaChanged;
                // UpdateCurrentArea raises the same pair without assigning.
                RaisePropertyChanged("CurrentArea");

                CurrentAreaChanged.Invoke(this, EventArgs.Empty);
            }
        }

        // Shift押しながらで複数選択するときに使用
        public List<AreaViewModel> CurrentSelectedAreaViewModels
        {
            get { return this.currentSelectedAreaViewModels; }
            // The old members are deselected before the new list is stored and its members
            // selected. With old {A,B} and new {B,C}, A ends false, and B goes false then true,
            // while C becomes true. A null value throws in the second loop.
            set
            {
                // LastSelectedAreasのIsSelectをfalseにする
                foreach (AreaViewModel lastSelectedArea in this.currentSelectedAreaViewModels)
                {
                    lastSelectedArea.IsSelect = false;
                }
                // Modelに代入
                this.currentSelectedAreaViewModels = value;
                // CurrentSelectedAreasのIsSelectをtrueにする
                foreach (AreaViewModel CurrentSelectedArea in this.currentSelectedAreaViewModels)
                {
                    CurrentSelectedArea.IsSelect = true;
                }

            }
        }

        public AreaViewModel CurrentAreaViewModel
        {
            get
            {
                return this.currentAreaViewModel;
            }
            // Neither branch clears IsSelect on the previously current view model; SetCurrentArea
            // and NonSelectedCurrentArea do that before calling here.
            set
            {
                // 未選択
                if (value == null)
                {
                    this.currentAreaViewModel = null;
                    // Going through the CurrentArea setter clears the protocol value and raises
                    // CurrentAreaChanged.
                    this.CurrentArea = null;
                }
                // 選択
                else
                {
                    this.currentAreaViewModel = value;
                    this.currentAreaViewModel.IsSelect = true;

                    // Assigning through the CurrentArea setter also raises CurrentAreaChanged, so
                    // the protocol's current area always follows the selected view model.
                    CurrentArea = value.Area;
                }
                // Runs in both branches so the start-current-area command re-evaluates whether it
                // can run with or without a current area.
                MainViewModel.Current.MainCommands.StartCurrentAreaAquision.RaiseCanExecuteChanged();
            }
        }

        public Well CurrentWell
        {
            get { return SourceMesurementSettingArias.Target.Imaging.Protocol.CurrentWell; }
            // Private: only the CurrentWellViewModel setter changes the current well, which keeps
            // the view model and the protocol in step.
            private set { SourceMesurementSettingArias.Target.Imaging.Protocol.CurrentWell = value; }
        }

        public WellBtnViewModel CurrentWellViewModel
        {
            get { return this.currentWellViewModel; }

            set
            {
                // The first assignment has no previous view model, so the old one is cleared only
                // when present; the new value must not be null because its flag is set next.
                if (this.currentWellViewModel != null)
                {
                    this.currentWellViewModel.IsCurrentSelected = false;
                }
                this.currentWellViewModel = value;
                this.currentWellViewModel.IsCurrentSelected = true;

                this.CurrentWell = this.CurrentWellViewModel.Well;

                // Raises the CurrentWell property change at once, but CurrentWellChanged may be
                // deferred while suspended.
                UpdateCurrentWell();
            }
        }

        /// <summary>
        /// Counts Measuring, TMeasuring and Pausing as recording, but not Pause, which
        /// IsIdleOrPause treats as an idle-like state.
        /// </summary>
        public bool IsRecording { get { return this.MeasurementStatus == EMeasurementStatus.Measuring || this.MeasurementStatus == EMeasurementStatus.TMeasuring || this.MeasurementStatus == EMeasurementStatus.Pausing; } }
        public bool IsIdle { get { return this.MeasurementStatus == EMeasurementStatus.Idle; } }
        /// <summary>
        /// Connected means the equipment status is Initialized; any other equipment status makes
        /// the flag false even when Idle.
        /// </summary>
        public bool IsIdleAndConnected { get { return this.MeasurementStatus == EMeasurementStatus.Idle && this.SourceMeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Initialized; } }
        public bool IsIdleOrPause { get { return this.MeasurementStatus == EMeasurementStatus.Idle || this.MeasurementStatus == EMeasurementStatus.Pause; } }
        public bool IsIdleOrPauseAndConnected { get { return (this.MeasurementStatus == EMeasurementStatus.Idle || this.MeasurementStatus == EMeasurementStatus.Pause) && this.SourceMeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Initialized; } }
        /// <summary>
        /// Depends on the measurement status, the selected sample container and the lens, which is
        /// why the status handlers, SampleContainerSelected, SampleHolderChanged and the lens
        /// setter all re-raise it.
        /// </summary>
        public bool IsIdleLensAndSampleContainerSelected { get { return this.MeasurementStatus == EMeasurementStatus.Idle && this.SourceMeasurementContextViewModel.SelectedSampleContainer != null && this.CurrentObjectiveLens != null; } }
        /// <summary>
        /// Requires a container and a lens, and then one of three states: Idle, Pause, or Measuring
        /// in Preview recording mode. For example, Measuring with RecordingMode Settings gives
        /// false.
        /// </summary>
        public bool IsEnabledOnIdleAndPauseAndPreview { get { return  this.SourceMeasurementContextViewModel.SelectedSampleContainer != null && this.CurrentObjectiveLens != null &&
                (                                              (this.SourceMeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle) 
                                                              || (this.SourceMeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Pause) 
                                                              || (this.SourceMeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Measuring && this.SourceMeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Preview)
                ); } }

        /// <summary>
        /// Pausing is the transitional state before Pause, so this is true only while a pause
        /// request is still pending.
        /// </summary>
        public bool IsPauseWaiting { get => MeasurementStatus == EMeasurementStatus.Pausing; }

        public bool SuspendCurrentWellChangedEvent
        {
            get
            {
                return this.suspendCurrentWellChangedEvent;
            }
            set
            {
                // While true, UpdateCurrentWell marks the well dirty instead of raising
                // CurrentWellChanged.
                this.suspendCurrentWellChangedEvent = value;
            }
        }

        #region メソッド
        /// <summary>
        /// Shared no-op target for the event initialisers.
        /// </summary>
        private static void DummyHandler(object obj, System.EventArgs e) { }

        // Equipmentが変化した
        private void EcquipmentStatus_Changed(object sender, EventArgs e)
        {
            // Notifies the pass-through property first, then raises the class event, and finally
            // refreshes the derived flags that include the equipment status.
            this.RaisePropertyChanged("EcquipmentStatus");
            this.EcquipmentStatusChanged(this, EventArgs.Empty);
            this.MeasurementContextViewModelStatusChanged();
        }
        // モードが変化した
        private void MeasurementStatus_Changed(object sender, EventArgs e)
        {
            // Forwards the original event arguments, unlike the other re-raised events, which pass
            // EventArgs.Empty.
            this.RaisePropertyChanged("MeasurementStatus");
            this.MeasurementStatusChanged(this, e);

            this.MeasurementContextViewModelStatusChanged();
        }

        /// <summary>
        /// Only the pass-through property is re-notified on a recording-mode change.
        /// </summary>
        private void RecordingMode_Changed(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("RecordingMode");
        }

        private void ProtocolStatus_Changed(object sender, EventArgs e)
        {
            this.UpdateProtocolStatus();
        }

        /// <summary>
        /// Both this and SampleHolderChanged only re-notify the flag that depends on
        /// SelectedSampleContainer; callers invoke them after the context's container changes.
        /// </summary>
        public void SampleContainerSelected()
        {
            this.RaisePropertyChanged("IsIdleLensAndSampleContainerSelected");
        }

        public void SampleHolderChanged()
        {
            this.RaisePropertyChanged("IsIdleLensAndSampleContainerSelected");
        }

        // MeasurementContextViewModel.MeasurementStatusが変化した時に行う通知
        private void MeasurementContextViewModelStatusChanged()
        {
            // Each name raised here is a derived flag that reads MeasurementStatus or
            // EcquipmentStatus, so bound controls re-query them after any status change.
            this.RaisePropertyChanged("IsIdle");
            this.RaisePropertyChanged("IsIdleAndConnected");
            this.RaisePropertyChanged("IsIdleOrPause");
            this.RaisePropertyChanged("IsIdleOrPauseAndConnected");
            this.RaisePropertyChanged("IsIdleLensAndSampleContainerSelected");
            this.RaisePropertyChanged("IsEnabledOnIdleAndPreview");
            this.RaisePropertyChanged("IsEnabledOnIdleAndPauseAndPreview");
            this.RaisePropertyChanged("IsPauseWaiting");
            // Releases a held current-well notification when the status returns to Idle. If
            // suspension is still on at that moment, UpdateCurrentWell marks the well dirty again
            // and keeps waiting.
            if((this.isDirtyCurrentWell == true) && (this.MeasurementStatus == EMeasurementStatus.Idle))
            {
                UpdateCurrentWell();
            }
        }

        public void UpdateProtocolStatus()
        {
            // Viewer models are reset before ProtocolStatus is notified.
            MainViewModel.Current.ViewerViewModel.ResetModels();
            this.RaisePropertyChanged("ProtocolStatus");
        }

        public bool IsInZRange(Field field)
        {
            // The field argument is not consulted; the result is true whenever any lens is
            // selected.
            return CurrentObjectiveLens != null;
        }

        public void CallCalibRatioChanged()
        {
            // The camera UI length is recomputed before CalibRatioChanged is raised, so handlers
            // run after the new sizes exist.
            MainViewModel.Current.MapUISizeModel.Calc_CameraUILength();

            CalibRatioChanged(this, EventArgs.Empty);
        }

        public LensMagnificationCoefficient GetLensMagnificationRatio()
        {
            // The lens is found through the selected channel's ObjectiveIndex into the protocol's
            // ObjectiveList, not through CurrentObjectiveLens; an ObjectiveIndex of 1 picks the
            // second entry.
            Channel channel = this.sourceMesurementSettingArias.Target.Imaging.SelectedChannel;

            ObjectiveLens objectiveLens = this.sourceMesurementSettingArias.Target.Imaging.Protocol.ObjectiveList[channel.ObjectiveIndex];

            string lensID = objectiveLens.ID;
            string lensName = objectiveLens.ProductInformation.Name;

            // The calibration lookup is keyed by both lens ID and product name, and its result is
            // stored on the context before being returned.
            LensMagnificationCoefficient magnificationRatio = this.SourceEquipmentProvider.ObjectiveLensCalibrationList.GetMagnificationRatio(lensID, lensName);

            this.SourceMeasurementContextViewModel.CurrentMagnificationRatio = magnificationRatio;

            return magnificationRatio;
        }

        public bool SelectObjectiveLens(ObjectiveLens lens)
        {
            // A lens matches on product name, magnification and immersion together.
            // SingleOrDefault throws if more than one view model matches, and returns null when
            // none does.
            ObjectiveLensViewModel target = this.ObjectiveLenses.SingleOrDefault(lns =>
                lns.Source.ProductInformation.Name == lens.ProductInformation.Name &&
                lns.Source.Magnification == lens.Magnification &&
                lns.Source.Immersion == lens.Immersion);

            if (target != null)
            {
                // The full lens setter runs first, with selection clearing, magnification lookup
                // and events, and then the change command is executed with no CanExecute check.
                this.CurrentObjectiveLens = target;
                MainViewModel.Current.MainCommands.ChangeObjectiveLens.Execute(null);
                return true;
            }

            // With no match, nothing changes and the caller gets false.
            return false;
        }

        public void UpdateObjectiveLensSelection(ObjectiveLens lens)
        {
            // Matches only on revolver position and runs no command, so it only changes which view
            // model is current; no match leaves the current lens unchanged.
            ObjectiveLensViewModel target = this.ObjectiveLenses.SingleOrDefault(lns =>
                lns.Source.RevolverPosition == lens.RevolverPosition);
            if (target != null)
            {
                this.CurrentObjectiveLens = target;
            }
        }

        public void OnMeasurementSettingReloaded()
        {
            //GroupSubItemのSubItemのChannelをリセットする
            OnChannelRegisted(null, EventArgs.Empty);

            MeasurementSettingReloaded(this, EventArgs.Empty);

            //再描画が必要なもの
            this.RaisePropertyChanged("PriorityMode");
            this.RaisePropertyChanged("StackMode");

            // Raised last, after the PriorityMode and StackMode notifications, so listeners can
            // rely on every earlier step being done.
            MeasurementSettingReloadedCompleted(this, EventArgs.Empty);
        }

        public void ObjectiveLensSelectCompleted(ObjectiveLens objectiveLens)
        {
            // Every lens view model refreshes its device-current flag, even when objectiveLens is
            // null.
            foreach (ObjectiveLensViewModel lens in this.ObjectiveLenses)
            {
                lens.Update_IsDeviceCurrent();
            }

            if (objectiveLens != null)
            {
                // The AF bottom-offset measurement runs only if its command allows it now; the
                // container information update and the completion event follow either way.
                if (MainViewModel.Current.MeasureAFBottomOffsetOnSampleCenterCommand.CanExecute(null) == true)
                {
                    MainViewModel.Current.MeasureAFBottomOffsetOnSampleCenterCommand.Execute(null);
                }
                MainViewModel.Current.SampleContainerImfomationViewModel.ObjectiveLensChanged();
                CurrentObjectiveLensChangeCompleted.Invoke(this, EventArgs.Empty);
            }
        }

        public void UpdateOneArea()
        {
            // Raises only the event, with no property change, so the OneArea binding is not
            // re-queried by this call.
            OneAreaChanged(this, EventArgs.Empty);
        }

        public void UpdateCurrentArea()
        {
            // Re-announces the current area without assigning it, for callers that changed the
            // area's contents in place.
            RaisePropertyChanged("CurrentArea");
            CurrentAreaChanged.Invoke(this, EventArgs.Empty);
        }

        public void SetCurrentArea(AreaViewModel areaViewModel, bool isPressedShift, bool isCurrentAreaMoveableToStartField)
        {
            // Selection changes are ignored while measuring or pausing; only Idle and Pause accept
            // them.
            if (!IsIdleOrPause) return;


            if (isPressedShift)
            {
                if (areaViewModel.IsSelect)
                {
                    // A shift-click on a selected area removes it and leaves no current area, even
                    // if other areas stay selected. From {A,B}, shift-clicking B gives {A} with a
                    // null current, while shift-clicking C gives {A,C} with C current.
                    this.CurrentSelectedAreaViewModels.Remove(areaViewModel);
                    areaViewModel.IsSelect = false;
                    //shiftで全解除したときはnull
                    this.CurrentAreaViewModel = null;
                }
                else
                {
                    this.CurrentSelectedAreaViewModels.Add(areaViewModel);
                    this.CurrentAreaViewModel = areaViewModel;
                }
            }
            else
            {
                // A plain click deselects every area in the record-set view model, not only those
                // in the selection list, before making this area the only selected one.
                foreach (AreaViewModel lastSelectedArea in MainViewModel.Current.MapViewModel.RecSetViewModel.CurrentAreaViewModels)
                {
                    lastSelectedArea.IsSelect = false;
                }
                this.CurrentSelectedAreaViewModels.Clear();
                this.CurrentSelectedAreaViewModels.Add(areaViewModel);
                this.CurrentAreaViewModel = areaViewModel;
            }

            // Runs only when a current area remains and the caller asks for it, so a
            // shift-deselect that leaves the current area null skips the move.
            if (this.CurrentAreaViewModel != null & isCurrentAreaMoveableToStartField == true)
            {
                // １  カレントエリアの先頭Fieldのum座標をUI座標に変換する
                Field startField = this.CurrentAreaViewModel.Area.Fields[0];
                // The current area must have at least one field; its first field's micrometre
                // position is converted to UI coordinates.
                Point uiPoint = MainViewModel.Current.MapUISizeModel.Calc_um_To_UI(startField.X, startField.Y);
   
                // ２ OneAreaの先頭Fieldをその位置に移動して、OneAreaの変更を通知する
                Field onAreaField = MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0];
                // The UI point is converted back to micrometres into the OneArea's first field
                // through the ref parameter, so OneArea must also have at least one field.
                MainViewModel.Current.MapUISizeModel.Calc_UI_To_um(ref onAreaField, uiPoint); // (X, Y)

                // The updated field is stored back at index 0, and UpdateOneArea then raises
                // OneAreaChanged for listeners.
                MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0] = onAreaField;
                MainViewModel.Current.MeasurementViewModel.UpdateOneArea();
            }

        }

        public void NonSelectedCurrentArea()
        {
            //選択解除する
            if (this.CurrentSelectedAreaViewModels != null)
            {
                // All selected areas are cleared first, then the current area view model, and
                // finally the protocol's CurrentArea.
                foreach (AreaViewModel lastSelectedArea in this.CurrentSelectedAreaViewModels)
                {
                    lastSelectedArea.IsSelect = false;
                }
                this.CurrentSelectedAreaViewModels.Clear();
            }
            if (this.CurrentAreaViewModel != null)
            {
                this.CurrentAreaViewModel.IsSelect = false;
                // The CurrentAreaViewModel setter also nulls CurrentArea and raises
                // CurrentAreaChanged.
                this.CurrentAreaViewModel = null;
            }
            if (this.CurrentArea != null)
            {
                // Covers a CurrentArea that was set without a current view model, so the protocol
                // ends with no current area either way.
                this.CurrentArea = null;
            }
        }




        public void OnChannelRegisted(object sender, EventArgs arg)
        {
            ImagingProtocol measurementProtocol = this.sourceMesurementSettingArias.Target.Imaging.Protocol;
            if (measurementProtocol.MeasurementSettingSubItems != null)
            {
                // Each sub item's channel list is replaced by Clone() results of the protocol's
                // ChannelList, in the same order, so a sub item never holds the protocol's own
                // Channel objects.
                foreach (MeasurementSettingSubItem item in measurementProtocol.MeasurementSettingSubItems)
                {
                    item.Channels.Clear();
                    foreach (Channel channel in measurementProtocol.ChannelList as List<Channel>)
                    {
                        item.Channels.Add(channel.Clone() as Channel);
                    }
                }
            }
            // Raised even when the protocol has no sub items.
            this.ChannelRegisted(sender, arg);
        }

        internal void ChannelSettingWindow_RegistChannel(object sender, EventArgs arg)
        {
            // 測定パラメーター画面がChannelリストをアップデートする通知を出した場所
            // チャンネルを登録したら、環境取込ボタンから再取込ボタンに変わるように１回に戻す。
            MainViewModel.Current.MeasurementContextViewModel.RecordingMode.Status = ERecordingMode.Settings;

            // Registering a channel resets the viewer. In SingleMeasurement analysis mode it also
            // re-initialises the well table.
            MainViewModel.Current.ViewerViewModel.ResetModels();
            // チャンネルを登録したらWellTableの内容を初期化。
            if (MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status == EAnalysisMode.SingleMeasurement)
            {
                MainViewModel.Current.WellTableViewModel.InitializeWellInformation();
            }
            //チャンネルを登録するとアナリシスサンプルの情報を消す。
            this.sourceMesurementSettingArias.Target.UpdateAnalysisProtocol(this.sourceMesurementSettingArias.Target.Analysis.AnalysisProtocol);

            // Analysis status is reset through both the command and the well analysis selector
            // before the channels are re-copied into the sub items.
            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
            MainViewModel.Current.WellAnalysisSelecterViewModel.ResetAnalysisStatus();
            this.OnChannelRegisted(sender, arg);
        }

        public void SetSubItemViewModel(SubItemViewModel subItemVM)
        {
            if (this.CurrentSelectedAreaViewModels != null)
            {
                // Each selected area gets the sub-item view model; a non-null view model with a
                // non-null Source registers the mapping, and anything else removes it. Each Add or
                // Remove raises AreaSubItemChanged, so three selected areas raise it three times,
                // while an empty selection raises nothing.
                foreach (AreaViewModel item in this.CurrentSelectedAreaViewModels)
                {
                    item.SubItemViewModel = subItemVM;
                    if (subItemVM != null && subItemVM.Source != null )
                    {
                        AddAreaSubItemDic(item.Area, subItemVM.Source);
                    }
                    else
                    {
                        RemoveAreaSubItemDic(item.Area);
                    }
                }
            }
        }

        public MeasurementSettingSubItem GetCurrentSubItem()
        {
            // Protocol-level lookup; GetObject for ZSetting uses it to choose between sub-item and
            // protocol settings.
            return SourceMesurementSettingArias.Target.Imaging.Protocol.GetCurrentSubItem();
        }

        public void AddWellSubItemDic(Well well, MeasurementSettingSubItem subItem)
        {
            // The well mapping methods raise no event, unlike the area ones, which raise
            // AreaSubItemChanged.
            this.SourceMesurementSettingArias.Target.Imaging.Protocol.AddWellSubItem(well, subItem);
        }

        public void RemoveWellSubItemDic(Well well)
        {
            this.SourceMesurementSettingArias.Target.Imaging.Protocol.RemoveWellSubItem(well);
        }

        public void AddAreaSubItemDic(Area area, MeasurementSettingSubItem subItem)
        {
            // The event is raised after the protocol's dictionary changes, so handlers can read
            // the new mapping.
            this.SourceMesurementSettingArias.Target.Imaging.Protocol.AddAreaSubItem(area, subItem);
            this.AreaSubItemChanged(this, EventArgs.Empty);
        }

        public void RemoveAreaSubItemDic(Area area)
        {
            this.SourceMesurementSettingArias.Target.Imaging.Protocol.RemoveAreaSubItem(area);
            this.AreaSubItemChanged(this, EventArgs.Empty);
        }

        public void UpdateCurrentWell()
        {
            // The property change is raised immediately in every case; only CurrentWellChanged can
            // be deferred.
            this.RaisePropertyChanged("CurrentWell");

            //Trueの場合はChangeイベントを保留し、Idleに戻った時に改めて通知する。
            if (this.SuspendCurrentWellChangedEvent == false)
            {
                // Cleared before raising, so a handler that triggers another status change does
                // not resend the same notification.
                isDirtyCurrentWell = false;
                this.CurrentWellChanged(this, EventArgs.Empty);
            }
            else
            {
                // Kept until a status change finds the measurement Idle and suspension off.
                isDirtyCurrentWell = true;
            }
        }

        public void UpdateSubItemKey()
        {
            // Raises only the event; no state is changed.
            this.SubItemKeyModeChanged(this, EventArgs.Empty);
        }
        #endregion

        #region GetObject
        public ZSetting GetObject(ZSetting type, object indicator)
        {
            ImagingProtocol protocol = this.SourceMesurementSettingArias.Target.Imaging.Protocol;
            // The type and indicator parameters only select the overload. If a current sub item
            // exists its ZSetting is returned, otherwise the protocol-wide one.
            MeasurementSettingSubItem measurementSettingSubItem = protocol.GetCurrentSubItem();

            if (measurementSettingSubItem == null)
            {
                return protocol.ZSetting;
            }
            else
            {
                return measurementSettingSubItem.ZSetting;
            }
        }

        public TimelapsSetting GetObject(TimelapsSetting type, object indicator)
        {
            // Always the protocol-wide timelapse setting; sub items are not consulted.
            return this.SourceMesurementSettingArias.Target.Imaging.Protocol.TimelapsSetting;
        }

        public Well GetSubItemSpecializedWell()
        {
            ImagingProtocol protocol = this.SourceMesurementSettingArias.Target.Imaging.Protocol;
            Well currentWell = protocol.CurrentWell;

            if (currentWell != null)
            {
                // Returns the current well only if it has its own sub-item entry, and null when
                // there is no current well or no entry.
                if (protocol.WellSubItemDic.ContainsKey(currentWell) == true)
                {
                    return currentWell;
                }
            }

            return null;
        }

        public Area GetSubItemSpecializedArea()
        {
            ImagingProtocol protocol = this.SourceMesurementSettingArias.Target.Imaging.Protocol;
            Area currentArea = protocol.CurrentArea;

            if (currentArea != null)
            {
                // Same rule for the current area: non-null only when AreaSubItemDic has an entry
                // for it.
                if (protocol.AreaSubItemDic.ContainsKey(currentArea) == true)
                {
                    return currentArea;
                }
            }

            return null;
        }

        public AreaViewModel GetObject(AreaViewModel type, object indicator)
        {
            // May be null when no area is selected.
            return this.CurrentAreaViewModel;
        }

        public WellBtnViewModel GetObject(WellBtnViewModel type, object indicator)
        {
            // Null until CurrentWellViewModel is first assigned.
            return this.CurrentWellViewModel;
        }

        // 取得済画像パスとファイル名取得自動反映用
        public SaveImageFileInfo GetObject(SaveImageFileInfo type, object indicator)
        {
            // Returns the protocol's own ImageFileInfo object.
            return this.SourceMesurementSettingArias.Target.Imaging.Protocol.ImageFileInfo;
        }

        public FocusSetting GetObject(FocusSetting type, object indicator)
        {
            // Always the protocol-wide focus setting, even when a sub item is current.
            return this.SourceMesurementSettingArias.Target.Imaging.Protocol.FocusSetting;
        }
        #endregion
    }
}
