/*
 * View model for a well-plate selector that runs the plate in viewer mode and decides which well
 * buttons may be toggled for analysis. Assigning MeasurementViewModel,
 * CurrentMeasurementContextViewModel and MeasurementPreviewData subscribes to their events. A
 * sample-container selection rebuilds the buttons through Initialize, live image updates reset
 * ListEnabledWells, and measurement or protocol status changes recompute visibility, enablement
 * and drag state. The WellPlateViewModel is created in the constructor, and the other setters push
 * their values into it. ViewerViewModel must be assigned before a well click or a
 * measurement-status change arrives, because both dereference it.
 */
using Microsoft.Practices.ServiceLocation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class WellAnalysisSelecterViewModel:INotifyPropertyChanged
    {
        WellPlateViewModel wellPlateViewModel;
        public WellPlateViewModel WellPlateViewModel
        {
            get { return wellPlateViewModel; }
            set { wellPlateViewModel = value; }
        }

        /// <summary>
        /// Read through to the application-wide MainViewModel on every get; this class keeps no
        /// copy.
        /// </summary>
        public Welbetor.LS.ICM.OperationWindowICM.Commands.MainCommands MainCommands
        {
            get { return MainViewModel.Current.MainCommands; }
        }

        bool draggMode;
        /// <summary>
        /// The value is mirrored into WellPlateViewModel.CanDragg, and PropertyChanged is raised on
        /// every set, even when the value is unchanged.
        /// </summary>
        public bool DraggMode
        {
            get { return draggMode; }
            set
            {
                draggMode = value;
                if (draggMode)
                {
                    WellPlateViewModel.CanDragg = true;
                }
                else
                {
                    WellPlateViewModel.CanDragg = false;
                }
                PropertyChanged(this, new PropertyChangedEventArgs("DraggMode"));

            }
        }

       
        bool canBigWellPlate;
        public bool CanBigWellPlate
        {
            get { return canBigWellPlate; }
            set
            {
                canBigWellPlate = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CanBigWellPlate"));
            }
        }

     System.Windows.Visibility visibility;
        public System.Windows.Visibility Visibility
        {
            get { return visibility; }
            set
            {
                visibility = value;
                PropertyChanged(this, new PropertyChangedEventArgs("Visibility"));
            }
        }
        Welbetor.LS.ICM.OperationWindowICM.ViewModels.MeasurementViewModel measurementViewModel;
        /// <summary>
        /// Assigning forwards the instance to the well plate and subscribes to its status changes;
        /// the value must not be null because the subscription dereferences it.
        /// </summary>
        public Welbetor.LS.ICM.OperationWindowICM.ViewModels.MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            set
            {
                measurementViewModel = value;
                WellPlateViewModel.MeasurementViewModel = measurementViewModel;
                measurementViewModel.MeasurementStatusChanged += new EventHandler(measurementViewModel_MeasurementStatusChanged);
            }
        }
        bool isEnableWellPlateControl;
        /// <summary>
        /// Set by MeasurementStatusAndProtcolStatusChanged: true only while the measurement is
        /// Stopped or Paused.
        /// </summary>
        public bool IsEnabledWellPlateControl
        {
            get
            {
               return isEnableWellPlateControl;
            }
            set
            {
                isEnableWellPlateControl = value;
                PropertyChanged(this, new PropertyChangedEventArgs("IsEnabledWellPlateControl"));
            }
        }

        bool isEnableWellSelectorOption;
        /// <summary>
        /// Also gates CanExecute of AllSelectCommand and ClearCommand.
        /// </summary>
        public bool IsEnableWellSelectorOption
        {
            get { return isEnableWellSelectorOption; }
            set
            {
                isEnableWellSelectorOption = value;
                PropertyChanged(this, new PropertyChangedEventArgs("IsEnableWellSelectorOption"));
            }
        }

       System.Windows.Visibility visibility_SelectorOption;
        public System.Windows.Visibility Visibility_SelectorOption
        {
            get { return visibility_SelectorOption; }
            set
            {
                visibility_SelectorOption = value;
                PropertyChanged(this, new PropertyChangedEventArgs("Visibility_SelectorOption"));
            }
        }

        ImagingProtocol measurementSetting;
        /// <summary>
        /// The getter ignores the stored value whenever no protocol is loaded (NoProtocol) and
        /// instead returns the protocol of the measurement view model's source settings. A value
        /// that was set can therefore differ from the value read back. Both
        /// MainViewModel.Current.MeasurementContextViewModel and measurementViewModel must be
        /// available.
        /// </summary>
        public ImagingProtocol MeasurementSetting {
            get
            {
                return MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.NoProtocol ? measurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol : this.measurementSetting;
            }
            set
            {
                this.measurementSetting = value;
                WellPlateViewModel.MeasurementSetting = value;
            }
        }

        MeasurementContextViewModel currentMeasurementContextViewModel;
        /// <summary>
        /// Null may be assigned; it is forwarded to the well plate, but no events are subscribed
        /// then.
        /// </summary>
        public MeasurementContextViewModel CurrentMeasurementContextViewModel
        {
            get { return currentMeasurementContextViewModel; }
            set {
                currentMeasurementContextViewModel = value;
                WellPlateViewModel.MeasurementContextViewModel = currentMeasurementContextViewModel;
                
                if (currentMeasurementContextViewModel != null)
                {
                    currentMeasurementContextViewModel.SampleContainerSelected += new EventHandler(measurementContextViewModel_SampleContainerSelected);
                    currentMeasurementContextViewModel.ProtocolStatus.SatusChanged += new EventHandler<SatusChangedEventArg<EProtocolStatus>>(measurementContextViewModel_ProtcolStatusChanged);
                }
            }
        }

        MeasurementPrevirewData measurementPreviewData;
        public MeasurementPrevirewData MeasurementPreviewData
        {
            get {
                return measurementPreviewData;
            }
            set
            {
                measurementPreviewData = value;
                measurementPreviewData.LiveImageUpdated += new EventHandler<ImageUpdateEventArg>(measurementPreviewData_LiveImageUpdated);
            }
        }

        private List<Well> listEnabledWells = new List<Well>(); 
        /// <summary>
        /// Setting this first disables every button (CanChangedAnalysis and IsAnalysis false). It
        /// then clears IsAnalysis on each listed well and enables the first button whose
        /// CommandParameter equals that well's Number. For example, wells numbered 3 and 5 leave
        /// only buttons 3 and 5 changeable. Null leaves all buttons disabled. A non-null list needs
        /// WellBtnViewModels to exist, because the inner loop has no null check.
        /// </summary>
        public List<Well> ListEnabledWells {
            get
            {
                return listEnabledWells;
            }
            set {
                if (this.WellPlateViewModel != null && this.WellPlateViewModel.WellBtnViewModels != null)
                {
                    foreach (WellBtnViewModel wbvm in this.WellPlateViewModel.WellBtnViewModels)
                    {
                        wbvm.CanChangedAnalysis = false;
                        wbvm.IsAnalysis = false;
                    }
                }
                listEnabledWells = value;
                if (value != null)
                {
                    foreach (Well well in ListEnabledWells)
                    {
                        well.IsAnalysis = false;
                        foreach (WellBtnViewModel vm in this.WellPlateViewModel.WellBtnViewModels)
                        {
                            if (vm.CommandParameter == well.Number)
                            {
                                vm.CanChangedAnalysis = true;
                                break;
                            }
                        }
                    }
                }

                PropertyChanged(this, new PropertyChangedEventArgs("ListEnabledWells"));
            }
        }

        public ViewerViewModel ViewerViewModel { get; set; }
        
        /// <summary>
        /// Starting with an empty handler lets every setter raise the event without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };
        /// <summary>
        /// The plate is created here so the setters above can forward to it immediately. The
        /// analysis-flag callback supplied to it returns false for every button.
        /// </summary>
        public WellAnalysisSelecterViewModel()
        {
            WellPlateViewModel = new WellPlateViewModel();
            WellPlateViewModel.WellPlateMode = WellPlateMode.Viewer;


            WellPlateViewModel.ChangeAnalysisFlagFunc = ChangeAnalysisFlag;
        }

        /// <summary>
        /// If the sender is not a MeasurementContextViewModel, both the container and the provider
        /// are null when passed to Initialize. Passing isPastViewer false hides the selector
        /// option.
        /// </summary>
        void measurementContextViewModel_SampleContainerSelected(object sender, EventArgs e)
        {
            MeasurementContextViewModel vm = sender as MeasurementContextViewModel;
            SampleContainer sc = vm?.SelectedSampleContainer;
            Model.Models.AttachmentProvider wa = vm?.AttachmentProvider;
            this.Initialize(wa, sc, false);
        }

        /// <summary>
        /// With a single-well protocol, the enabled well is the one under the footprint cursor.
        /// Otherwise, the adjustment modes and multi-well map capture enable all of the protocol's
        /// enabled wells, and any other mode enables only its current well. For example, MapCapture
        /// without multi-well map mode gives one well. Each update reassigns the list, which clears
        /// the IsAnalysis marks on those wells and buttons.
        /// </summary>
        void measurementPreviewData_LiveImageUpdated(object sender, ImageUpdateEventArg e)
        {
            if (this.MeasurementSetting.Wells.Count == 1)
            {
                this.ListEnabledWells = new List<Well> { e.FootPrintCursor.CurrentWell };
            }
            else
            {
              if (MeasurementViewModel.RecordingMode == ERecordingMode.CellLocationAdjustment|| MeasurementViewModel.RecordingMode == ERecordingMode.HardwareFocusIndexAdjustment)
                {
                    ListEnabledWells = MeasurementSetting.EnabledWells;
                }
                else if (MeasurementViewModel.RecordingMode == ERecordingMode.MapCapture &&  CurrentMeasurementContextViewModel.IsMultiWellMapMode)
                {
                    //MAP Scan
                    ListEnabledWells = MeasurementSetting.EnabledWells;
                }
                else
                {
                    this.ListEnabledWells = new List<Well> { MeasurementSetting.CurrentWell };
                }

            }
        }

        /// <summary>
        /// Both status events share one handler. Only measurement-status arguments are inspected
        /// there; protocol-status arguments fail the cast and count as a plain refresh.
        /// </summary>
        void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            this.MeasurementStatusAndProtcolStatusChanged(e);
        }

        void measurementContextViewModel_ProtcolStatusChanged(object sender, EventArgs e)
        {
            this.MeasurementStatusAndProtcolStatusChanged(e);
        }

        /// <summary>
        /// Toggling through the property rather than the field keeps CanDragg and PropertyChanged
        /// in step.
        /// </summary>
        private void DraggModeChanged()
        {
            if (draggMode)
            {
                DraggMode = false;
            }
            else
            {
                DraggMode = true;
            }
        }

        private bool ChangeAnalysisFlag(WellBtnViewModel bLVM)
        {
            return false;
        }

        /// <summary>
        /// Each command is created on its first get, and the same instance is returned afterwards.
        /// </summary>
        DelegateCommand allSelectCommand;
        public System.Windows.Input.ICommand AllSelectCommand
        {
            get
            {
                if (allSelectCommand == null)
                {
                    allSelectCommand = new DelegateCommand(AllSelectCommandExecute, AllSelectCommandCanExecute);
                }

                return allSelectCommand;
            }
        }

        DelegateCommand clearCommand;
        public System.Windows.Input.ICommand ClearCommand
        {
            get
            {
                if (clearCommand == null)
                {
                    clearCommand = new DelegateCommand(ClearCommandExecute, ClearCommandCanExecute);
                }

                return clearCommand;
            }
        }

        DelegateCommand<int> wellIndexChangedCommand;
        public System.Windows.Input.ICommand WellIndexChangedCommand
        {
            get
            {
                if (wellIndexChangedCommand == null)
                {
                    wellIndexChangedCommand = new DelegateCommand<int>(WellIndexChangedCommandExecute, WellIndexChangedCommandCanExecute);
                }

                return wellIndexChangedCommand;
            }
        }

        private void WellIndexChangedCommandExecute(int parameter)
        {
            var wellIndexVal = parameter;
            this.WellIndexChangedCommand_Executed(wellIndexVal);
        }

        /// <summary>
        /// Clicks are always accepted; wells that are not enabled are filtered out in
        /// WellIndexChangedCommand_Executed.
        /// </summary>
        private bool WellIndexChangedCommandCanExecute(int parameter)
        {
            return true;
        }


        //Method
        public void Initialize(Welbetor.LS.ICM.Model.Models.AttachmentProvider attchment, SampleContainer sampleContainer, bool isPastViewer)
        {
            // Clearing first disables the buttons of the previous plate before the buttons are
            // rebuilt for the new container, with WellIndexChangedCommand as their click command.
            this.ListEnabledWells = null;

            this.WellPlateViewModel.MakeControl_SelectMeasuremetnWell_SampleContainerSelected(sampleContainer, WellIndexChangedCommand, WellPlateMode.Viewer, attchment);

            foreach (var v in this.WellPlateViewModel.WellBtnViewModels)
            {
                v.IsAnalysis = false;
            }
            // Hidden, unlike Collapsed, keeps the option's layout space.
            if (isPastViewer)
            {
                this.Visibility_SelectorOption = System.Windows.Visibility.Visible;
            }
            else
            {
                this.Visibility_SelectorOption = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Converts a well number into its 1-based position in ListEnabledWells. For example,
        /// enabled wells 2, 7 and 9 with a click on 7 set W_Current to 2. A well that is not
        /// enabled, or a null list, changes nothing. During a Measurement protocol, the map is
        /// updated with the well number, not the position.
        /// </summary>
        public void WellIndexChangedCommand_Executed(int wellIndex)
        {
            if (ListEnabledWells == null)
                return;

            for (int i = 0; i < ListEnabledWells.Count; i++)
            {
                if (ListEnabledWells[i].Number == wellIndex)
                {
                    this.ViewerViewModel.W_Current = i + 1;

                        if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Measurement)
                        {
                            MainViewModel.Current.PastMapViewerViewModel.MapUpdate(wellIndex);
                        }
                    break;
                }
            }
        }
        

        WellBtnViewModel currentButtonList;
        /// <summary>
        /// wellIndex is 1-based. The previous button is always deselected, but a new one is marked
        /// only for 1 through Count. For example, with 96 buttons, 96 selects element 95, while 0
        /// or 97 leaves nothing selected.
        /// </summary>
        public void WellUISelected(int wellIndex)
        {
            if (this.currentButtonList != null)
            {
                this.currentButtonList.IsCurrentSelected = false;
            }
            if (wellIndex > 0 && this.WellPlateViewModel.WellBtnViewModels.Count >= wellIndex)
            {
                this.currentButtonList = this.WellPlateViewModel.WellBtnViewModels[wellIndex - 1];
                this.currentButtonList.IsCurrentSelected = true;
            }

        }

        /// <summary>
        /// The flag is true when no measurement-status argument is given; otherwise it is the
        /// recording-status check of the previous and new values. A running measurement with the
        /// flag set clears the enabled wells.
        /// </summary>
        public void MeasurementStatusAndProtcolStatusChanged(EventArgs e = null)
        {
            var statusObj = e as SatusChangedEventArg<EMeasurementStatus>;
            bool flag = statusObj == null ? true : ViewerViewModel.StatusNoticeViewModel.CheckRecordingStatus(statusObj.PreviousValue, statusObj.NewValue);

            if (measurementViewModel.MeasurementStatus == EMeasurementStatus.Running && flag == true)
            {
                this.ListEnabledWells = null;
            }

            // The selector is shown during a Measurement protocol, or with no protocol in hardware
            // focus index adjustment. In every other case the analysis marks are reset before
            // hiding it.
            if ((measurementViewModel.ProtocolStatus == EProtocolStatus.NoProtocol && this.CurrentMeasurementContextViewModel.RecordingMode.Status == ERecordingMode.HardwareFocusIndexAdjustment)
               || measurementViewModel.ProtocolStatus == EProtocolStatus.Measurement)
            {
                this.Visibility_SelectorOption = System.Windows.Visibility.Visible;
            }
            else
            {
                this.WellPlateViewModel.ResetIsAnalyze();
                this.Visibility_SelectorOption = System.Windows.Visibility.Hidden;
            }

            // The option is enabled under the same conditions as above, but only while the
            // measurement is Stopped. For example, a paused Measurement protocol shows the
            // selector but disables it.
            if ((measurementViewModel.ProtocolStatus == EProtocolStatus.NoProtocol &&
                measurementViewModel.MeasurementStatus == EMeasurementStatus.Stopped 
                && this.CurrentMeasurementContextViewModel.RecordingMode.Status == ERecordingMode.HardwareFocusIndexAdjustment) ||
                (measurementViewModel.ProtocolStatus == EProtocolStatus.Measurement && measurementViewModel.MeasurementStatus == EMeasurementStatus.Stopped))
            {
                this.IsEnableWellSelectorOption = true;
            }
            else
            {
                this.IsEnableWellSelectorOption = false;
            }



            if (measurementViewModel.MeasurementStatus == EMeasurementStatus.Stopped || MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Paused)
            {
                this.IsEnabledWellPlateControl = true;
            }
            else
            {
                this.IsEnabledWellPlateControl = false;
            }

            // Setting the field to true and then toggling always ends with DraggMode false through
            // the property, so each call turns dragging off and raises PropertyChanged.
            this.draggMode = true;
            this.DraggModeChanged();
        }

        /// <summary>
        /// Calling without arguments makes the flag true, so the status rules are re-applied on top
        /// of an emptied list.
        /// </summary>
        public void ResetAnalysisStatus()
        {
            this.ListEnabledWells = null;
            this.MeasurementStatusAndProtcolStatusChanged();
        }

        private void AllSelectCommandExecute()
        {
            // Marking every well for analysis is delegated to the well plate.
            this.WellPlateViewModel.AllSelectIsAnalyze();
        }

        private bool AllSelectCommandCanExecute()
        {
            return IsEnableWellSelectorOption;
        }

        private void ClearCommandExecute()
        {
            // Resetting the analysis marks is delegated to the well plate.
            this.WellPlateViewModel.ResetIsAnalyze();
        }

        private bool ClearCommandCanExecute()
        {
            return IsEnableWellSelectorOption;
        }
    }
}
