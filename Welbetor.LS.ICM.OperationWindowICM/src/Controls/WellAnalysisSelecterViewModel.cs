/*
 * Drives a well-plate control in viewer mode that marks which wells may be chosen for analysis and
 * which well is current. The constructor creates the WellPlateViewModel, which every setter and
 * handler then uses. Assigning MeasurementViewModel, CurrentMeasurementContextViewModel and
 * MeasurementPreviewData subscribes to their events. Those events rebuild the plate, recompute
 * ListEnabledWells, or recompute the visibility and enabled flags of the selector options. Both
 * MeasurementViewModel and CurrentMeasurementContextViewModel must be set before a status change
 * arrives, and ViewerViewModel must be set before a well click is handled, since those paths
 * dereference them with the null-forgiving operator.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

using ModelViewModels = Welbetor.LS.ICM.Model.ViewModels;
using MeasurementPrevirewData = Welbetor.LS.ICM.Model.ViewModels.MeasurementPrevirewData;
using System.Collections.Generic;
using System.ComponentModel;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class WellAnalysisSelecterViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts with an empty handler so the setters can raise the event without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };
        
        private WellPlateViewModel wellPlateViewModel;
        public WellPlateViewModel WellPlateViewModel
        {
            get => wellPlateViewModel;
            set => wellPlateViewModel = value;
        }

        /// <summary>
        /// Read from MainViewModel.Current on every access rather than cached.
        /// </summary>
        public MainCommands MainCommands => MainViewModel.Current.MainCommands;

        private bool draggMode;
        /// <summary>
        /// Mirrors the flag into WellPlateViewModel.CanDragg and raises a change notification on
        /// every set, even when the value is unchanged.
        /// </summary>
        public bool DraggMode
        {
            get
            {
                return draggMode;
            }
            set
            {                
                draggMode = value; 
                if (draggMode)
                {
                    WellPlateViewModel.CanDragg = true;
                } else
                {
                    WellPlateViewModel.CanDragg = false;
                }
                           
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(DraggMode)));
            }
        }

        private bool canBigWellPlate;
        public bool CanBigWellPlate
        {
            get
            {
                return canBigWellPlate;
            }
            set
            {
                canBigWellPlate = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(CanBigWellPlate)));
            }
        }

        private Visibility visibility;
        public Visibility Visibility
        {
            get
            {
                return visibility;
            }
            set
            {
                visibility = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(Visibility)));
            }
        }


        private MeasurementViewModel? measurementViewModel = null;
        /// <summary>
        /// The setter forwards the instance to the plate and subscribes to its status changes, so
        /// each measurement status change runs MeasurementStatusAndProtcolStatusChanged.
        /// </summary>
        public MeasurementViewModel? MeasurementViewModel
        {
            get => measurementViewModel;
            set
            {
                measurementViewModel = value;
                WellPlateViewModel.MeasurementViewModel = measurementViewModel;

                measurementViewModel.MeasurementStatusChanged += measurementViewModel_MeasurementStatusChanged;
            }
        }        
        
        private bool isEnableWellPlateControl;
        public bool IsEnabledWellPlateControl
        {
            get
            {
                return isEnableWellPlateControl;
            }
            set
            {
                isEnableWellPlateControl = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsEnabledWellPlateControl)));
            }
        }

        private bool isEnableWellSelectorOption;

        public bool IsEnableWellSelectorOption
        {
            get { return isEnableWellSelectorOption; }
            set
            {
                isEnableWellSelectorOption = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsEnableWellSelectorOption)));
            }
        }

        private Visibility visibility_SelectorOption;

        public Visibility Visibility_SelectorOption
        {
            get { return visibility_SelectorOption; }
            set
            {
                visibility_SelectorOption = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(Visibility_SelectorOption)));
            }
        }


        private ImagingProtocol? measurementSetting = null;
        /// <summary>
        /// While the current protocol status is Draft, the getter returns the protocol held by
        /// MeasurementViewModel instead of the stored value. In other states it returns the last
        /// assigned value, and the setter also forwards that value to the plate.
        /// </summary>
        public ImagingProtocol MeasurementSetting
        {
            get
            {      
                if (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Draft)
                {
                    return MeasurementViewModel!.SourceMesurementSettingArias.Target.Imaging.Protocol;
                }
                return measurementSetting!;
            }
            set
            {
                measurementSetting = value;
                WellPlateViewModel!.MeasurementSetting = value;
            }
        }

        private ModelViewModels.MeasurementContextViewModel? currentMeasurementContextViewModel = null;        
        /// <summary>
        /// Forwards to the plate and, for a non-null value, subscribes to container selection,
        /// which rebuilds the plate, and to protocol status changes, which recompute the selector
        /// state.
        /// </summary>
        public ModelViewModels.MeasurementContextViewModel? CurrentMeasurementContextViewModel
        {
            get => currentMeasurementContextViewModel;
            set
            {
                currentMeasurementContextViewModel = value;
                WellPlateViewModel!.MeasurementContextViewModel = currentMeasurementContextViewModel;
                if (currentMeasurementContextViewModel != null)
                {
                    currentMeasurementContextViewModel.SampleContainerSelected += measurementContextViewModel_SampleContainerSelected;
                    currentMeasurementContextViewModel.ProtocolStatus.SatusChanged += measurementContextViewModel_ProtcolStatusChanged;
                }
            }
        }

        private MeasurementPrevirewData? measurementPreviewData = null;
        /// <summary>
        /// Subscribes to live image updates, which choose the enabled wells in
        /// measurementPreviewData_LiveImageUpdated.
        /// </summary>
        public MeasurementPrevirewData? MeasurementPreviewData
        {
            get => measurementPreviewData;
            set
            {
                measurementPreviewData = value;

                measurementPreviewData.LiveImageUpdated += measurementPreviewData_LiveImageUpdated;
            }
        }


        private List<Well> listEnabledWells = new List<Well>();

        /// <summary>
        /// Setting first clears CanChangedAnalysis and IsAnalysis on every plate button. It then
        /// clears IsAnalysis on each listed well and re-enables only the button whose
        /// CommandParameter equals that well's Number. Example: wells numbered 3 and 7 leave only
        /// buttons 3 and 7 changeable. Null leaves every button unchangeable.
        /// </summary>
        public List<Well>? ListEnabledWells
        {
            get { return listEnabledWells; }
            set {
                if (WellPlateViewModel != null && WellPlateViewModel.WellBtnViewModels != null)
                {
                    foreach (WellBtnViewModel vm in WellPlateViewModel.WellBtnViewModels)
                    {
                        vm.CanChangedAnalysis = false;
                        vm.IsAnalysis = false;
                    }
                }
                
                listEnabledWells = value;
                // A non-null list needs WellPlateViewModel and its buttons to exist, because the
                // matching loop reads them directly.
                if (value != null)
                {
                    foreach(Well well in ListEnabledWells)
                    {
                        well.IsAnalysis = false;
                        foreach(WellBtnViewModel vm in WellPlateViewModel.WellBtnViewModels)
                        {
                            if (vm.CommandParameter == well.Number)
                            {
                                vm.CanChangedAnalysis = true;
                                break;
                            }
                        }
                    }
                }

                PropertyChanged(this, new PropertyChangedEventArgs(nameof(ListEnabledWells)));
            }
        }

        /// <summary>
        /// A null container is ignored; otherwise the plate is rebuilt for the selected container
        /// with the selector options hidden, since this path passes isPastViewer as false.
        /// </summary>
        private void measurementContextViewModel_SampleContainerSelected(ModelViewModels.MeasurementContextViewModel sender, SampleContainer sampleContainer)
        {
            if (sampleContainer == null)
            {
                return;
            }

            var attachmentProvider = sender?.AttachmentProvider;
            Initialize(attachmentProvider, sampleContainer, false);
        }        
        
        /// <summary>
        /// Chooses the enabled wells from the protocol and recording mode. A single-well protocol
        /// uses the cursor's current well, and TimeLapse or Endpoint use every enabled well.
        /// Z_Stack uses every enabled well only in multi-well map mode, and any other case uses
        /// just the protocol's CurrentWell. Example: three enabled wells give all three in
        /// TimeLapse, but only one in Z_Stack outside multi-well map mode.
        /// </summary>
        private void measurementPreviewData_LiveImageUpdated(object sender, Model.Models.ImageUpdateEventArg e)
        {
            List<Well> wells;
            if (MeasurementSetting.Wells.Count == 1)
            {
                wells = new List<Well>();
                wells.Add(e.FootPrintCursor.CurrentWell);
                ListEnabledWells = wells;
                return;
            }

            if (MeasurementViewModel!.RecordingMode == ERecordingMode.TimeLapse || MeasurementViewModel!.RecordingMode == ERecordingMode.Endpoint)
            {
                ListEnabledWells = MeasurementSetting.EnabledWells;
                return;
            }
            if (MeasurementViewModel!.RecordingMode == ERecordingMode.Z_Stack && CurrentMeasurementContextViewModel!.IsMultiWellMapMode)
            {
                ListEnabledWells = MeasurementSetting.EnabledWells;
                return;
            }
            wells = new List<Well>();
            wells.Add(MeasurementSetting.CurrentWell);
            ListEnabledWells = wells;
        }

        /// <summary>
        /// Must be set before a well is clicked or a status event with typed arguments arrives,
        /// because both paths dereference it.
        /// </summary>
        public ViewerViewModel ViewerViewModel { get; set; }

        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e) =>
            MeasurementStatusAndProtcolStatusChanged(e);

        private void measurementContextViewModel_ProtcolStatusChanged(object sender, EventArgs e) =>
            MeasurementStatusAndProtcolStatusChanged(e);

        /// <summary>
        /// Creates the plate in viewer mode and gives it ChangeAnalysisFlag as its analysis-flag
        /// callback.
        /// </summary>
        public WellAnalysisSelecterViewModel()
        {
            WellPlateViewModel = new WellPlateViewModel();
            WellPlateViewModel.WellPlateMode = WellPlateMode.Viewer;
            WellPlateViewModel.ChangeAnalysisFlagFunc = ChangeAnalysisFlag;
        }

        /// <summary>
        /// Flips the flag through the DraggMode property, so the plate's CanDragg and the change
        /// notification follow.
        /// </summary>
        private void DraggModeChanged()
        {
            if (draggMode) { DraggMode = false; } else { DraggMode = true; }
        }

        private bool ChangeAnalysisFlag(WellBtnViewModel bLVM)
        {
            return false;
        }


        private ICommand? allSelectCommand;

        /// <summary>
        /// Created once on first access; it marks every well for analysis and can run only while
        /// IsEnableWellSelectorOption is true.
        /// </summary>
        public ICommand AllSelectCommand
        {
            get
            {
                if (allSelectCommand == null)
                {
                    allSelectCommand = new DelegateCommand(() =>
                    {
                        WellPlateViewModel.AllSelectIsAnalyze();
                    },
                        () =>
                        {
                            return IsEnableWellSelectorOption;
                        });
                }
                return allSelectCommand;
            }
        }


        private ICommand? clearCommand;

        /// <summary>
        /// Created once on first access; it clears the analysis marks on the plate under the same
        /// IsEnableWellSelectorOption condition.
        /// </summary>
        public ICommand ClearCommand
        {
            get
            {
                if (clearCommand == null)
                {
                    clearCommand = new DelegateCommand(() =>
                    {
                        WellPlateViewModel.ResetIsAnalyze();
                    },
                        () =>
                        {
                            return IsEnableWellSelectorOption;
                        });
                }
                return clearCommand;
            }
        }

        private DelegateCommand<int>? wellIndexChangedCommand;

        /// <summary>
        /// Passed to the plate in Initialize, so a click on a well button sends that well's number
        /// here; it can always execute.
        /// </summary>
        public ICommand WellIndexChangedCommand
        {
            get
            {
                if (wellIndexChangedCommand == null)
                {
                    wellIndexChangedCommand = new DelegateCommand<int>(WellIndexChangedCommandExecute,
                        (parameter) =>
                        {
                            return true;
                        });
                }
                return wellIndexChangedCommand;
            }
        }

        private void WellIndexChangedCommandExecute(int parameter)
        {
            int wellIndex = parameter;
            WellIndexChangedCommand_Executed(wellIndex);
        }

        /// <summary>
        /// The button last highlighted by WellUISelected, un-highlighted at the start of the next
        /// call.
        /// </summary>
        WellBtnViewModel? currentButtonList;
        /// <summary>
        /// Clears the enabled wells before rebuilding, so the old buttons lose their flags. It then
        /// rebuilds the plate for the container with WellIndexChangedCommand as the button command
        /// and clears IsAnalysis on every new button. The selector options are shown only for a
        /// past viewer.
        /// </summary>
        public void Initialize(AttachmentProvider? attchment, SampleContainer sampleContainer, bool isPastViewer)
        {
            ListEnabledWells = null;
            WellPlateViewModel!.MakeControl_SelectMeasuremetnWell_SampleContainerSelected(sampleContainer, WellIndexChangedCommand, WellPlateMode.Viewer, attchment);

            foreach (WellBtnViewModel vm in WellPlateViewModel.WellBtnViewModels)
            {
                vm.IsAnalysis = false;
            }

            if (isPastViewer)
            {
                Visibility_SelectorOption = Visibility.Visible;
            }
            else
            {
                Visibility_SelectorOption = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Converts a well number into its 1-based position in ListEnabledWells. Example: with
        /// enabled wells 4, 9 and 12, clicking well 9 sets W_Current to 2. A number not in the
        /// list, or a null list, changes nothing. When the main view model's protocol status is
        /// History, the past map viewer is also updated with the well number.
        /// </summary>
        public void WellIndexChangedCommand_Executed(int wellIndex)
        {
            if (ListEnabledWells == null) { return; }
            for (int i = 0; i < ListEnabledWells.Count; i++)
            {
                if (ListEnabledWells[i].Number == wellIndex)
                {
                    ViewerViewModel!.W_Current = (i + 1);
                    if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.History)
                    {
                        MainViewModel.Current.PastMapViewerViewModel.MapUpdate(wellIndex);                        
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// wellIndex is 1-based into WellBtnViewModels, so 5 highlights the button at index 4. The
        /// previous highlight is removed first, so 0 or a value past the count leaves no button
        /// highlighted.
        /// </summary>
        public void WellUISelected(int wellIndex)
        {
            if (currentButtonList != null)
            {
                currentButtonList.IsCurrentSelected = false;
            }

            if (wellIndex > 0 && WellPlateViewModel!.WellBtnViewModels.Count >= wellIndex)
            {
                currentButtonList = WellPlateViewModel.WellBtnViewModels[wellIndex - 1];
                currentButtonList.IsCurrentSelected = true;
            }
        }

        /// <summary>
        /// Anything other than a measurement-status change argument, including null, counts as a
        /// recording start. With typed arguments, the previous and new status decide it through
        /// CheckRecordingStatus. The enabled wells are cleared only when the measurement is
        /// Recording and this check holds.
        /// </summary>
        public void MeasurementStatusAndProtcolStatusChanged(EventArgs? e = null)
        {
            var arg = e as Model.Primitive.SatusChangedEventArg<EMeasurementStatus>;
            var isMeasurementStartWakeup = arg == null || ViewerViewModel!.StatusNoticeViewModel.CheckRecordingStatus(arg.PreviousValue, arg.NewValue);
            if ((measurementViewModel!.MeasurementStatus == EMeasurementStatus.Recording) && isMeasurementStartWakeup)
            {
                ListEnabledWells = null;
            }

            // Options are shown for an Endpoint draft or a History protocol; in every other case
            // the analysis marks are reset before the options are hidden.
            if ((measurementViewModel!.ProtocolStatus == EProtocolStatus.Draft && CurrentMeasurementContextViewModel!.RecordingMode.Status == ERecordingMode.Endpoint)
                || measurementViewModel!.ProtocolStatus == EProtocolStatus.History)
            {
                Visibility_SelectorOption = Visibility.Visible;
            }
            else
            {
                WellPlateViewModel!.ResetIsAnalyze();
                Visibility_SelectorOption = Visibility.Hidden;
            }

            // The options' commands are enabled only in those same two cases while the measurement
            // is also Idle.
            if ((measurementViewModel!.ProtocolStatus == EProtocolStatus.Draft
                && measurementViewModel!.MeasurementStatus == EMeasurementStatus.Idle
                && CurrentMeasurementContextViewModel!.RecordingMode.Status == ERecordingMode.Endpoint)
                || (measurementViewModel!.ProtocolStatus == EProtocolStatus.History
                && measurementViewModel!.MeasurementStatus == EMeasurementStatus.Idle))
            {
                IsEnableWellSelectorOption = true;
            }
            else
            {
                IsEnableWellSelectorOption = false;
            }

            if (measurementViewModel!.MeasurementStatus.IsIdleOrPaused())
            {
                IsEnabledWellPlateControl = true;
            }
            else
            {
                IsEnabledWellPlateControl = false;
            }

            // Setting the field to true and then toggling makes every call end with DraggMode
            // false, CanDragg false and a DraggMode change notification.
            draggMode = true;
            DraggModeChanged();
        }        
        
        /// <summary>
        /// Clears the enabled wells and then recomputes the selector state with no event argument.
        /// That argument counts as a recording start, so the wells are cleared again while
        /// Recording.
        /// </summary>
        public void ResetAnalysisStatus()
        {
            ListEnabledWells = null;
            MeasurementStatusAndProtcolStatusChanged();
        }
    }
}
