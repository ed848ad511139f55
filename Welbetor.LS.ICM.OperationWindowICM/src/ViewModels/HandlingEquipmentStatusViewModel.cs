/*
 * Drives the status panel for the handling unit's environment hardware: the CO2 gas mixer and flow
 * controller, the water supplier, the waste container, Peltier cooling and the collection
 * attachments on the sample rack. Callers run QueryEnvironmentStatus, which executes the query
 * list built by SetEnvironmentQuery, and QueryEquipmentStatus, which reads the rack attachments.
 * Each query reads device sensors through the IHandlingDeviceFunctions cast of Device and toggles
 * warning-visibility properties backed by SCDeviceInfo settings. CO2 readings and control state
 * are shared with the Companion view model, and commands are built lazily and re-check CanExecute
 * whenever measurement or equipment status changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Converters;
using Welbetor.LS.ICM.Util.Extensions;
using Base = Welbetor.LS.ICM.Model.ViewModels;
using System.ComponentModel;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Implements ITrashCanStatus through the waste-count and waste-state members below; the SC
    /// overrides fix the incubator type and hide the CO2 concentration control.
    /// </summary>
    public class HandlingEquipmentStatusViewModel : EquipmentStatusViewModelBase, ITrashCanStatus
    {
        #region Variable

        #region Incubator setting

        /// <summary>
        /// Incubator setting
        /// </summary>
        public override string LabelText { get; set; } = "Collection";
        public override ECoverType IncubatorType { get => ECoverType.SC; }
        /// <summary>
        /// The other equipment status view model, set once in the constructor; CO2 queries write
        /// the shared gas mixer reading into it, and fall back to its value when this side isn't
        /// controlling CO2.
        /// </summary>
        public override EquipmentStatusViewModelBase Companion { get; }

        public override bool IsCO2ConcentrationControlVisible => false;

        /// <summary>
        /// Opens solenoid valve Container1 for any positive flow and closes it otherwise; the
        /// amount itself isn't sent, so 0.5 and 20 both just open the valve, while 0 or a negative
        /// value closes it.
        /// </summary>
        public override void TakeInCO2ToLoader(decimal flow)
        {
            ((IHandlingDeviceFunctions)Device).SolenoidValve.SetPosition(SolenoidValveCh.Container1, ToOnOff(flow > 0));
        }

        #endregion

        #region Gas mixer warning module

        /// <summary>
        /// Each warning group below wraps one SCDeviceInfo WarningDisplay setting: the Visible
        /// property is its Value and Caption/Description are its attribute texts; every setter
        /// writes through to the setting item and raises PropertyChanged for the bound view.
        /// </summary>
        public BoolSettingItemBase GasMixerWarning => SCDeviceInfo.GasMixerInfo.WarningDisplay;

        public bool GasMixerWarningVisible
        {
            get => GasMixerWarning.Value;
            set
            {
                GasMixerWarning.Value = value;
                RaisePropertyChanged(nameof(GasMixerWarningVisible));
            }
        }

        /// <summary>
        /// At the time of warning display, display warning content.
        /// </summary>
        public string GasMixerWarningCaption
        {
            get => GasMixerWarning.Attribute.Caption;
            set
            {
                GasMixerWarning.Attribute.Caption = value;
                RaisePropertyChanged(nameof(GasMixerWarningCaption));
            }
        }

        public string GasMixerWarningDescription
        {
            get => GasMixerWarning.Attribute.Description;
            set
            {
                GasMixerWarning.Attribute.Description = value;
                RaisePropertyChanged(nameof(GasMixerWarningDescription));
            }
        }

        #endregion

        #region WasteDisposalContainer warning module

        /// <summary>
        /// Besides direct assignment, this warning's visibility is recomputed from
        /// WasteStateIsWarning whenever WasteCount or the private waste device state is assigned.
        /// </summary>
        public BoolSettingItemBase WasteDisposalContainerWarning => SCDeviceInfo.WasteDisposalContainerInfo.WarningDisplay;
                
        public bool WasteDisposalContainerWarningVisible
        {
            get => WasteDisposalContainerWarning.Value;
            set
            {
                WasteDisposalContainerWarning.Value = value;
                RaisePropertyChanged(nameof(WasteDisposalContainerWarningVisible));
            }
        }

        public string WasteDisposalContainerWarningCaption
        {
            get => WasteDisposalContainerWarning.Attribute.Caption;
            set
            {
                WasteDisposalContainerWarning.Attribute.Caption = value;
                RaisePropertyChanged(nameof(WasteDisposalContainerWarningCaption));
            }
        }

        public string WasteDisposalContainerWarningDescription
        {
            get => WasteDisposalContainerWarning.Attribute.Description;
            set
            {
                WasteDisposalContainerWarning.Attribute.Description = value;
                RaisePropertyChanged(nameof(WasteDisposalContainerWarningDescription));
            }
        }

        #endregion

        #region WaterSupplier warning module

        /// <summary>
        /// Driven by QueryWaterSupplier from the water flow controller's air-bubble detection, and
        /// hidden whenever neither this side nor the companion has humidity control on.
        /// </summary>
        public BoolSettingItemBase WaterSupplierWarning => SCDeviceInfo.WaterSupplierInfo.WarningDisplay;

        public bool WaterSupplierWarningVisible
        {
            get => WaterSupplierWarning.Value;
            set
            {
                WaterSupplierWarning.Value = value;
                RaisePropertyChanged(nameof(WaterSupplierWarningVisible));
            }
        }

        public string WaterSupplierWarningCaption
        {
            get => WaterSupplierWarning.Attribute.Caption;
            set
            {
                WaterSupplierWarning.Attribute.Caption = value;
                RaisePropertyChanged(nameof(WaterSupplierWarningCaption));
            }
        }

        public string WaterSupplierWarningDescription
        {
            get => WaterSupplierWarning.Attribute.Description;
            set
            {
                WaterSupplierWarning.Attribute.Description = value;
                RaisePropertyChanged(nameof(WaterSupplierWarningDescription));
            }
        }

        #endregion

        #region Peltier control system infomation

        /// <summary>
        /// Shown by QueryPeltierControlSystemInfo when the Peltier controller reports a fault, a
        /// cooling fan reports AbnormalEnd, the air-flow read fails or the averaged air flow falls
        /// under the configured limit.
        /// </summary>
        public BoolSettingItemBase PeltierControlSystemWarning => SCDeviceInfo.PeltierControlSystemInfo.WarningDisplay;

        public bool PeltierControlSystemWarningVisible
        {
            get => PeltierControlSystemWarning.Value;
            set
            {
                PeltierControlSystemWarning.Value = value;
                RaisePropertyChanged(nameof(PeltierControlSystemWarningVisible));
            }
        }

        public string PeltierControlSystemWarningCaption
        {
            get => PeltierControlSystemWarning.Attribute.Caption;
            set
            {
                PeltierControlSystemWarning.Attribute.Caption = value;
                RaisePropertyChanged(nameof(PeltierControlSystemWarningCaption));
            }
        }

        public string PeltierControlSystemWarningDescription
        {
            get => PeltierControlSystemWarning.Attribute.Description;
            set
            {
                PeltierControlSystemWarning.Attribute.Description = value;
                RaisePropertyChanged(nameof(PeltierControlSystemWarningDescription));
            }
        }

        #endregion

        #region Trash can module

        /// <summary>
        /// Count of disposed items kept in SCDeviceInfo; every assignment, including a reset to 0
        /// by the reset command or by QueryWasteDisposalContainer, re-evaluates the container
        /// warning and calls SaveSCDeviceInfo.
        /// </summary>
        public int WasteCount
        {
            get => SCDeviceInfo.WasteDisposalContainerInfo.WasteCount;
            set
            {
                SCDeviceInfo.WasteDisposalContainerInfo.WasteCount = value;
                RaisePropertyChanged("WasteCount");
                WasteDisposalContainerWarningVisible = WasteStateIsWarning;
                SaveSCDeviceInfo();
            }
        }
        /// <summary>
        /// True when the stored Warning flag is set or the sensors report the box missing or full;
        /// other state bits, such as the interlock bit, don't raise this warning.
        /// </summary>
        public bool WasteStateIsWarning => SCDeviceInfo.WasteDisposalContainerInfo.Warning || WasteDeviceState.HasFlag(EWasteDeviceState.BoxNotExists) || WasteDeviceState.HasFlag(EWasteDeviceState.BoxFull);
        /// <summary>
        /// Error also covers any non-Safety device state, so the interlock bit alone makes this
        /// true while WasteStateIsWarning can stay false.
        /// </summary>
        public bool WasteStateIsError => SCDeviceInfo.WasteDisposalContainerInfo.Error || WasteDeviceStateIsError;

        /// <summary>
        /// Get state waste disposal
        /// </summary>
        public bool WasteDeviceStateIsError => WasteDeviceState != EWasteDeviceState.Safety;

        /// <summary>
        /// Last waste state built by QueryWasteDisposalContainer; the setter keeps
        /// WasteDisposalContainerWarningVisible in step with it on each assignment.
        /// </summary>
        private EWasteDeviceState WasteDeviceState
        {
            get => _wasteDeviceState;
            set
            {
                _wasteDeviceState = value;
                WasteDisposalContainerWarningVisible = WasteStateIsWarning;
            }
        }
        private EWasteDeviceState _wasteDeviceState;
        public BoolSettingItemBase WasteDisposalContainerDisplay
            => SCDeviceInfo.WasteDisposalContainerInfo.Display;
        public bool WasteDisposalContainerDisplayVisible
        {
            get => WasteDisposalContainerDisplay.Value;
            set
            {
                WasteDisposalContainerDisplay.Value = value;
                RaisePropertyChanged(nameof(WasteDisposalContainerDisplayVisible));
            }
        }

        /// <summary>
        /// Default is nullable here; a null Default reads as false.
        /// </summary>
        public bool WasteDisposalContainerDisplayEnable
        {
            get => WasteDisposalContainerDisplay.Default.GetValueOrDefault();
            set
            {
                WasteDisposalContainerDisplay.Default = value;
                RaisePropertyChanged(nameof(WasteDisposalContainerDisplayEnable));
            }
        }

        public string WasteDisposalContainerDisplayCaption
        {
            get => WasteDisposalContainerDisplay.Attribute.Caption;
            set
            {
                WasteDisposalContainerDisplay.Attribute.Caption = value;
                RaisePropertyChanged(nameof(WasteDisposalContainerDisplayCaption));
            }
        }

        public int MaxWasteCount => SCDeviceInfo.WasteDisposalContainerInfo.MaxWasteCount;

        /// <summary>
        /// Bit flags combined by QueryWasteDisposalContainer. Safety is 0, no bit set. NowTrashing
        /// (0b1100) is MaintenanceDoorOpened plus BoxNotExists, so HasFlag(NowTrashing) holds only
        /// when both of those bits are set; BoxError (0b11000) likewise covers BoxNotExists plus
        /// BoxFull.
        /// </summary>
        [Flags]
        private enum EWasteDeviceState
        {
            Safety = 0b0000,
            MachineInterlocked = 0b0010,
            MaintenanceDoorOpened = 0b0100,
            BoxNotExists = 0b1000,
            BoxFull = 0b10000,
            BoxError = 0b11000,
            NowTrashing = 0b1100,
        }

        #endregion

        /// <summary>
        /// convert to decimal to string.
        /// </summary>
        private readonly DecimalToStringConverter NAConverterDecimal =
                        new() { DecimalPlace = 1, NAString = "-.-" };

        #endregion

        #region CO2 controll

        /// <summary>
        /// Actions run in list order by QueryEnvironmentStatus; the list is rebuilt by
        /// SetEnvironmentQuery.
        /// </summary>
        private readonly List<System.Action> environmentStatusQueryItems = new List<System.Action>();
        /// <summary>
        /// Time of the last gas mixer reset; starting at construction time means QueryGasMixer's
        /// first status check also waits RetryResetWaitSeconds.
        /// </summary>
        private DateTimeOffset gasMixerResetSeconds = DateTimeOffset.Now;
        /// <summary>
        /// Subscriptions are made only when the application model exists. A change of the
        /// collection attachment loading status re-applies the environment controller setting; the
        /// door handler is removed before it is added so this instance's handler is never
        /// registered twice.
        /// </summary>
        public HandlingEquipmentStatusViewModel(EquipmentStatus equipmentStatus, EquipmentStatusViewModel companion)
        {
            model = equipmentStatus;
            Companion = companion;

            if (MainViewModel.Current.AppModel != null)
            {
                MainViewModel.Current.MeasurementContextViewModel.CollectionAttachmentLoadingStatus
                            .SatusChanged +=
                                    (_, _) => UpdateEnvironmentControllerSetting();
                MainViewModel
                    .Current
                    .MeasurementContextViewModel
                    .SampleRackDoorPositionChanged -= MeasurementContextViewModel_DoorPositionChanged;

                MainViewModel
                    .Current
                    .MeasurementContextViewModel
                    .SampleRackDoorPositionChanged += MeasurementContextViewModel_DoorPositionChanged;
            }
        }

        /// <summary>
        /// Created on first get; at that point it also subscribes to measurement and equipment
        /// status changes so the bound UI re-queries CanExecute whenever either status changes.
        /// </summary>
        public override RelayCommand<string> SwitchCO2ControlCommand
        {
            get
            {
                if (switchCO2ControlCommand is null)
                {
                    switchCO2ControlCommand = new DelegateCommand<string>(
                        SwitchCO2ControlCommand_Execute,
                        SwitchCO2ControlCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged   += (_, _) => switchCO2ControlCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged    += (_, _) => switchCO2ControlCommand.RaiseCanExecuteChanged();
                }
                return switchCO2ControlCommand;
            }
        }
        public RelayCommand<string> switchCO2ControlCommand;
        /// <summary>
        /// Besides answering CanExecute, this raises change notifications for the enabled/disabled
        /// UI flags each time it is queried, keeping them aligned with CanControlGasMixer.
        /// </summary>
        public bool SwitchCO2ControlCommand_CanExecute(string parameter)
        {
            RaisePropertyChanged(nameof(IsCO2CtrlUIEnabled));
            RaisePropertyChanged(nameof(IsCO2CtrlUIDisabled));
            return CanControlGasMixer;
        }
        /// <summary>
        /// Logs the parameter as a trace and then calls SetCO2ControllerWithTryCatch; the parameter
        /// plays no other part.
        /// </summary>
        public void SwitchCO2ControlCommand_Execute(string parameter)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog
            {
                ClassName = GetType().ToString(),
                MethodName = MethodBase.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            SetCO2ControllerWithTryCatch();
        }
        public override RelayCommand<string> SwitchFlowControlCommand
        {
            get
            {
                if (switchFlowControlCommand is null)
                {
                    switchFlowControlCommand = new DelegateCommand<string>(
                        SwitchFlowControlCommand_Execute,
                        SwitchFlowControlCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged   += (_, _) => switchFlowControlCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged    += (_, _) => switchFlowControlCommand.RaiseCanExecuteChanged();
                }
                return switchFlowControlCommand;
            }
        }
        public RelayCommand<string> switchFlowControlCommand;
        public bool SwitchFlowControlCommand_CanExecute(string parameter)
        {
            RaisePropertyChanged(nameof(IsFlowCtrlUIEnabled));
            RaisePropertyChanged(nameof(IsFlowCtrlUIDisabled));
            return CanControlGasMixer;
        }
        /// <summary>
        /// Same flow as the CO2 switch: log the parameter, then call SetCO2ControllerWithTryCatch.
        /// </summary>
        public void SwitchFlowControlCommand_Execute(string parameter)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog
            {
                ClassName = GetType().ToString(),
                MethodName = MethodBase.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            SetCO2ControllerWithTryCatch();
        }

        public override RelayCommand<object> SetCO2GasflowCommand
        {
            get
            {
                if (setCO2GasflowCommand is null)
                {
                    setCO2GasflowCommand = new (
                            SetCO2GasflowCommand_Execute,
                            SetCO2GasflowCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged   += (_, _) => setCO2GasflowCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged    += (_, _) => setCO2GasflowCommand.RaiseCanExecuteChanged();
                }
                return setCO2GasflowCommand;
            }
        }
        public RelayCommand<object> setCO2GasflowCommand;
        /// <summary>
        /// Gas flow edits need a controllable gas mixer, the CO2 control option unit installed, and
        /// the flow field in edit mode.
        /// </summary>
        public bool SetCO2GasflowCommand_CanExecute(object parameter)
        {
            return CanControlGasMixer &&
                   MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit &&
                   EditableCO2Gasflow;
        }
        /// <summary>
        /// The parameter must be a boxed decimal, since unboxing any other type throws
        /// InvalidCastException. The new flow is sent with the current enable state and
        /// concentration before it is stored as the setting, then edit mode ends.
        /// </summary>
        public void SetCO2GasflowCommand_Execute(object parameter)
        {
            var gasflow = (decimal)parameter;
            
            FrameWorkService.Provider.Current.WriteLog(new TraceLog
            {
                ClassName = GetType().ToString(),
                MethodName = MethodBase.GetCurrentMethod().Name,
                Information = gasflow.ToString(),
            });
            
            SetCO2Controller(IsCO2ControlEnabled.Value, SettingCO2Concentration_percent, gasflow);
            SettingCO2Gasflow_mlPerMin = gasflow;
            EditableCO2Gasflow = false;

        }
        public override RelayCommand<object> SetCO2ConcentrationCommand
        {
            get
            {
                if (setCO2ConcentrationCommand is null)
                {
                    setCO2ConcentrationCommand = new (
                            SetCO2ConcentrationCommand_Execute,
                            SetCO2ConcentrationCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged   += (_, _) => setCO2ConcentrationCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged    += (_, _) => setCO2ConcentrationCommand.RaiseCanExecuteChanged();
                }
                return setCO2ConcentrationCommand;
            }
        }
        public RelayCommand<object> setCO2ConcentrationCommand;

        public bool SetCO2ConcentrationCommand_CanExecute(object parameter)
        {
            return CanControlGasMixer && IsCO2CtrlMountedAndEnabled && EditableCO2Concentration;
        }
        /// <summary>
        /// Mirrors the gas flow command: the new concentration goes to the controller together with
        /// the stored flow, then becomes the setting and edit mode closes; the same boxed-decimal
        /// requirement applies.
        /// </summary>
        public void SetCO2ConcentrationCommand_Execute(object parameter)
        {
            var concentration = (decimal)parameter;
            
            FrameWorkService.Provider.Current.WriteLog(new TraceLog
            {
                ClassName = GetType().ToString(),
                MethodName = MethodBase.GetCurrentMethod().Name,
                Information = concentration.ToString(),
            });
            
            SetCO2Controller(IsCO2ControlEnabled.Value, concentration, SettingCO2Gasflow_mlPerMin);
            SettingCO2Concentration_percent = concentration;
            EditableCO2Concentration = false;
        }

        /// <summary>
        /// Built once from the stage incubator and the boost parameters; the factory is told
        /// whether MachineType differs from the enum's default value.
        /// </summary>
        public ICO2ConcentrationBooster Co2ConcentrationBooster
        {
            get
            {
                if (co2ConcentrationBooster is null)
                {
                    var factory =
                        new Co2ConcentrationBoosterFactory
                        {
                            IStageIncubator = MainViewModel.Current.DeviceManager.DeviceStageIncubator,
                            Parameter = MainViewModel.Current.AppModel.SettingProvider.CompatibleCV1000.Co2ConcentrationBoostParameter
                        };
                    co2ConcentrationBooster =
                        factory.CreateBooster(MainViewModel.Current.EquipmentProvider.MachineType != default(EMachineType));
                }
                return co2ConcentrationBooster;
            }
        }

        private ICO2ConcentrationBooster co2ConcentrationBooster;

        #endregion

        #region WasteCountReset save Restration
        RelayCommand _disposedTipCountResetCommand;
        /// <summary>
        /// Resets the count through the WasteCount setter, so the warning re-check and
        /// SaveSCDeviceInfo run too; enabled only while IsIdleOrPauseAndConnected.
        /// </summary>
        public RelayCommand DisposedTipCountResetCommand
        {
            get
            {
                _disposedTipCountResetCommand = _disposedTipCountResetCommand ??
                                                new(() =>
                                                    {
                                                        WasteCount = 0;
                                                    },
                                                    () =>{ return IsIdleOrPauseAndConnected; });

                return _disposedTipCountResetCommand;
            }
        }
        #endregion

        /// <summary>
        /// Moves the dispenser to the filter-replace position, shows the replacement instructions,
        /// then waits for the command's own conditions to hold again before returning to the
        /// observation position.
        /// </summary>
        public RelayCommand FilterReplaceCommand
        {
            get
            {
                _filterReplaceCommand ??=
                    new RelayCommand(() =>
                        {
                            DeviceAccessor.MoveOnPosition(DispenserXPosition.FilterReplace, DispenserYPosition.FilterReplace);
                            MainViewModel.Current.ShowMessageBox(
                                $"{Resources.MSG_EquipmentStatusH_FilterReplaceMSG1}{Environment.NewLine}" +
                                $"{Resources.MSG_EquipmentStatusH_FilterReplaceMSG2}{Environment.NewLine}" +
                                $"{Resources.MSG_EquipmentStatusH_FilterReplaceMSG3}{Environment.NewLine}" +
                                $"{Resources.MSG_EquipmentStatusH_FilterReplaceMSG4}{Environment.NewLine}" +
                                $"{Resources.MSG_EquipmentStatusH_FilterReplaceMSG5}{Environment.NewLine}" +
                                $"{Resources.MSG_EquipmentStatusH_FilterReplaceMSG6}",
                                Resources.MSG_EquipmentStatusH_FilterReplace,
                                MessageBoxButton.OKCancel,
                                MessageBoxImage.Information,
                                MessageBoxResult.Cancel,
                                true);
                            bool returnToObserbation = true;
                            // Loops while the command can't run: each pass raises the interlock
                            // alarm with Retry and Cancel. Cancel ends the loop and leaves the
                            // dispenser at the filter position; Retry checks the conditions again,
                            // so the alarm repeats until all of them hold, for example while the
                            // interlock status is still Cleared.
                            while (!FilterReplaceCommand.CanExecute(null) & returnToObserbation)
                            {
                                FrameWorkService
                                    .Provider
                                    .Current
                                    .RaiseAlarm(AlarmDefines.CCVErrorManager_E_Interlocked,
                                                true,
                                                new[]
                                                {
                                                    EDialogButton.Retry,
                                                    EDialogButton.Cancel
                                                },
                                                (button) =>
                                                {
                                                        returnToObserbation = button == EDialogButton.Retry;
                                                });
                            }
                            if (returnToObserbation) 
                            { 
                                DeviceAccessor.MoveOnObservationPosition();
                            }
                        },
                        () =>
                        {
                            // Requires a connected device, an idle or initial measurement, a
                            // CQ-series machine and an interlock status other than Cleared.
                            return MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected
                                && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial()
                                && MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status != EInterlockStatus.Cleared
                                && MainViewModel.Current.EquipmentProvider.MachineType.IsCQSeries();
                        });

                return _filterReplaceCommand;
            }
        }

        RelayCommand _filterReplaceCommand;
        /// <summary>
        /// Handler that refreshes IsSCUnitEnabled whenever protocol status changes.
        /// </summary>
        public void ProtocolStatus_Changed(object sender, EventArgs args)
        {
            RaisePropertyChanged(nameof(IsSCUnitEnabled));
        }

        /// <summary>
        /// Runs every registered query in list order; the list is empty, so nothing runs, when
        /// SetEnvironmentQuery found no SC unit.
        /// </summary>
        internal void QueryEnvironmentStatus() { environmentStatusQueryItems.ForEach((act) => act.Invoke()); }
        /// <summary>
        /// Attachment reads are skipped while handling or while a protocol is in progress.
        /// </summary>
        internal void QueryEquipmentStatus()
        {
            if (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Handling ||
                MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Progress) { return; }
            ReadCollectionAttachmentStatus();
        }

        /// <summary>
        /// Reads the rack ID sensors and resolves them to attachment definitions. An additional
        /// attachment at the FB position replaces the block tray and standard sample space reads.
        /// Any exception is logged and reported as no attachment with a failure message, which
        /// marks the chamber Unloaded.
        /// </summary>
        private void ReadCollectionAttachmentStatus()
        {
            try
            {
                string warningMessage = string.Empty;
                var equipmentInformation = MainViewModel.Current.EquipmentProvider.AttachmentsInformation;
                var additionalId = Convert.ToDecimal(((IHandlingDeviceFunctions)Device).Attchment.GetSampleRackType(SampleRackType.FBPosition));
                // The rack reports an additional attachment's ID as a number (0: none), written with
                // six digits as the stage's additional attachments are.
                var additional = additionalId == 0 ? null : equipmentInformation.GeAdditionalAttachmentListFromID($"{additionalId:000000}");

                CollectionAttachment block = null;
                if (additional is null)
                {
                    var blockId = Convert.ToDecimal(((IHandlingDeviceFunctions)Device).Attchment.GetSampleRackType(SampleRackType.BlockSpace));
                    block = equipmentInformation.GetCollectionAttachment(blockId, CollectionAttachmentType.BlockTray);
                }
                CollectionAttachment attachment = null;
                if (additional is null)
                {
                    var standardId = Convert.ToDecimal(((IHandlingDeviceFunctions)Device).Attchment.GetSampleRackType(SampleRackType.NormalSpace));
                    attachment = equipmentInformation.GetCollectionAttachment(standardId, CollectionAttachmentType.SampleSpace);
                }
                CollectionAttachment optional = null;
                // Example: a standard attachment with two usable container types triggers the
                // MicroSpace read; one type, no list, or no standard attachment leaves optional
                // null.
                if ((attachment?.UsableContainerTypeList?.Count ?? 0) > 1)
                {
                    var microId = Convert.ToDecimal(((IHandlingDeviceFunctions)Device).Attchment.GetSampleRackType(SampleRackType.MicroSpace));
                    optional = equipmentInformation.GetCollectionAttachment(microId, CollectionAttachmentType.MicroTray);
                }

                SetCollectionAttachment(attachment, additional, optional, block, warningMessage);
            }
            catch(Exception ex)
            {
                FrameWorkService.Provider.Current.WriteLog(new HandledException() { InnerException = ex });
                SetCollectionAttachment(null, null, null, null, "Fialed to load attachment.");
            }
        }

        /// <summary>
        /// Applies a newly read attachment set only when something differs from the provider's
        /// current one. A change in the main, additional or block attachment clears the selected
        /// sample container and updates the environment controller; a change of the micro tray
        /// alone only updates the provider and loading status.
        /// </summary>
        private void SetCollectionAttachment(
            CollectionAttachment attachment,
            AdditionalAttachment additional,
            CollectionAttachment optional,
            CollectionAttachment block,
            string warningMessage)
        {
            var viewModel = MainViewModel.Current.MeasurementContextViewModel;
            var provider = viewModel.CollectionAttachmentProvider;
            bool IsSame =
                provider.Attachment == attachment && provider.AdditionalAttachment == additional && provider.BlockAttachment == block;
            bool IsSameMicro = provider.OptionalAttachment == optional;
            if (IsSame && IsSameMicro)
            {
                return;
            }

            if (!IsSame)
            {
                viewModel.SelectedCollectionSampleContainer = null;
            }
            provider.SetAttachment(attachment, additional, optional, block, warningMessage);
            // Unloaded only when all four are null; a status change also fires the constructor's
            // handler, which calls UpdateEnvironmentControllerSetting.
            viewModel.CollectionAttachmentLoadingStatus.Status =
                    attachment is null && additional is null && optional is null && block is null ?
                    EChamjberLoadingStatus.Unloaded :
                    EChamjberLoadingStatus.Loaded;

            if (!IsSame) UpdateEnvironmentController(attachment);
        }


        /// <summary>
        /// Runs synchronously on the UI dispatcher: sets the ISI temperature with fixed type
        /// values, re-applies the environment controller setting and reapplies chamber control.
        /// </summary>
        private void UpdateEnvironmentController(CollectionAttachment attachment)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                int isiStageType = 1;
                int isiFanType = 1;
                SetISITemperature(isiStageType, isiFanType);
                UpdateEnvironmentControllerSetting();
                SetChamberControl(null);
            });
        }

        /// <summary>
        /// Rebuilds the query list from scratch, so repeated calls never duplicate entries. Order
        /// matters: QueryCO2Concentration runs before QueryGasMixer, which compares the reading
        /// just stored against the setting.
        /// </summary>
        internal void SetEnvironmentQuery()
        {
            environmentStatusQueryItems.Clear();
            if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsSCUnit)
            {
                environmentStatusQueryItems.Add(QueryChamberTemperature);
                environmentStatusQueryItems.Add(QueryCO2Concentration);
                environmentStatusQueryItems.Add(QueryGasMixer);
                environmentStatusQueryItems.Add(QueryWaterSupplier);
                environmentStatusQueryItems.Add(QueryWasteDisposalContainer);
                environmentStatusQueryItems.Add(QueryPeltierControlSystemInfo);
            }
        }

        /// <summary>
        /// Take in the online measurement status display and check the CO2 concentration by wagering.
        /// </summary>
        private void QueryCO2Concentration()
        {
            // Without an open gas mixer port nothing is read and the previous values remain.
            if (!((IHandlingDeviceFunctions)Device).GasMixer.IsOpen) { return; }
            decimal concentration = GetGasMixerCO2();
            // The single gas mixer reading goes to each view model only while that side controls
            // CO2; the other side gets null.
            CurrentCO2Concentration_percent =
                        IsCO2Controlled ?
                        concentration :
                        null;
            Companion.CurrentCO2Concentration_percent =
                        Companion.IsCO2Controlled ?
                        concentration :
                        null;
            var currentConcentration =
                    CurrentCO2Concentration_percent ?? Companion.CurrentCO2Concentration_percent;
            // The log shows the first non-null value with one decimal place, or -.- when both are
            // null.
            var debugConcentration = NAConverterDecimal.Convert(currentConcentration, null, null, null);
            FrameWorkService.Provider.Current.WriteLog(new OperationLog
            {
                Information = $"CO2 : {debugConcentration}"
            });
        }

        /// <summary>
        /// Check the compliance
        /// </summary>
        private void QueryGasMixer()
        {
            // With CO2 control off on both sides the warning is cleared and the retry count reset,
            // except when both already show stability Error, in which case everything is left
            // unchanged.
            if (!(IsCO2Controlled || Companion.IsCO2Controlled))
            {
                if (CO2Stability == CO2Stability.Error && Companion.CO2Stability == CO2Stability.Error)
                { return; }
                gasMixerResetCount = 0;
                GasMixerWarningVisible = false;
                return;
            }
            // A closed gas mixer port marks all CO2 stability as Error and shows the warning.
            if (!((IHandlingDeviceFunctions)Device).GasMixer.IsOpen)
            {
                SetAllCO2StabilityError();
                GasMixerWarningVisible = true;
                return;
            }

            var nowTime = DateTimeOffset.Now;
            var remainSeconds = nowTime.Subtract(gasMixerResetSeconds);
            var retryWaitSeconds = SCDeviceInfo.GasMixerInfo.RetryResetWaitSeconds;
            // Checks pause for RetryResetWaitSeconds after the last reset. Example: with 30
            // configured, a reset 12 seconds ago returns early, one 31 seconds ago lets the check
            // proceed.
            if (remainSeconds.TotalSeconds < retryWaitSeconds) { return; }
            // Status strings from the three gas mixer channels and the flow controller; any value
            // other than "0" counts as a fault.
            var statuses = new[]
            {
                ((IHandlingDeviceFunctions)Device).GasMixer.GetGasMixerStatus(GasMixerControllerCh.Ch1),
                ((IHandlingDeviceFunctions)Device).GasMixer.GetGasMixerStatus(GasMixerControllerCh.Ch2),
                ((IHandlingDeviceFunctions)Device).GasMixer.GetGasMixerStatus(GasMixerControllerCh.Ch3),
                ((IHandlingDeviceFunctions)Device).FlowController.GetGasMixerStatus(GasMixerControllerCh.Ch1),
            };
            if (statuses.Any(x => x != "0"))
            {
                // Each fault is first answered by re-sending the controller settings, up to
                // RetryResetCount times. Example: with a count of 2, the first two faulty checks
                // reset and restart the wait; the third turns the pump off, sets flow to 0 and
                // shows the warning. The counter returns to 0 only after a fault-free check or
                // when control is off.
                if (gasMixerResetCount < SCDeviceInfo.GasMixerInfo.RetryResetCount)
                {
                    SetCO2Controller();
                    ++gasMixerResetCount;
                    gasMixerResetSeconds = DateTimeOffset.Now;
                    GasMixerWarningVisible = false;
                }
                else
                {
                    // Pump OFF, Flow controller output min
                    ((IHandlingDeviceFunctions)Device).GasMixer.SetCO2Pump(OnOff.Off);
                    ((IHandlingDeviceFunctions)Device).FlowController.SetFlow(GasMixerFlowCh.Ch1, 0f);
                    SetAllCO2StabilityError();
                    GasMixerWarningVisible = true;
                }
                return;
            }
            // A null reading makes the comparison below false, so it takes the else branch and
            // clears the low-concentration timer.
            var carbonDioxideConcentration = CurrentCO2Concentration_percent ?? Companion.CurrentCO2Concentration_percent;
            decimal settingTemperature = SettingCO2Concentration_percent;
            if (carbonDioxideConcentration < settingTemperature)
            {
                // Low concentration must last longer than ConcentrationDecreaseDetectionSeconds
                // before the warning shows; the first low reading only starts the timer and still
                // falls through to clear it. Example: with 60 configured, 61 seconds of low
                // readings show the warning; one reading at or above the setting resets the timer.
                if (gasMixerConcentrationDecreaseDetactionStartTime is null)
                {
                    gasMixerConcentrationDecreaseDetactionStartTime = DateTimeOffset.Now;
                }
                else if (SCDeviceInfo.GasMixerInfo.ConcentrationDecreaseDetectionSeconds <
                    DateTimeOffset.Now.Subtract(gasMixerConcentrationDecreaseDetactionStartTime.Value).TotalSeconds)
                {
                    GasMixerWarningVisible = true;
                    return;
                }
            }
            else
            {
                gasMixerConcentrationDecreaseDetactionStartTime = null;
            }

            gasMixerResetCount = 0;
            GasMixerWarningVisible = false;
        }
        /// <summary>
        /// Retry counter for gas mixer resets, start of the current low-concentration run (null
        /// when none), and a count of abnormal Peltier checks used to space out its log.
        /// </summary>
        private int gasMixerResetCount;
        private DateTimeOffset? gasMixerConcentrationDecreaseDetactionStartTime;
        private int peltierAbnormalStatusCount;

        /// <summary>
        /// Make the necessary measures for humidified week.
        /// </summary>
        private void QueryWaterSupplier()
        {
            // Leakage and bubble checks are skipped when neither side has humidity control on.
            if (!IsHumidityControlOn && !Companion.IsHumidityControlOn)
            {
                WaterSupplierWarningVisible = false;
                return;
            }

            // With the leakage alarm option on, an active DS11 sensor raises a caution alarm and
            // skips the bubble check for this pass, leaving the warning as it was.
            if (SCDeviceInfo.WaterSupplierInfo.ShowLiquidLeakageAlarm &&
                    ((IHandlingDeviceFunctions)Device).Utility.
                        GetDigitalSensorStatus(DigitalSensorID.DS11).ToBool())
            {
                FrameWorkService
                    .Provider
                    .Current
                    .RaiseAlarm(
                        EAlarmKind.Caution, AlarmDefines.PFA_AL_2005, true);
                return;
            }

            WaterFlowController.UpdateAirBubbles();
            WaterSupplierWarningVisible = WaterFlowController.IsAirBubblesWarning;

            // Air bubbles found while the water flow controller is idle open the pump-up control
            // UI.
            if (WaterSupplierWarningVisible && WaterFlowController.IsIdle)
            {
                ShowControlUIPumpUp(null);
            }
        }

        /// <summary>
        /// Make warning currently waste processing apparatus does not exist.
        /// </summary>
        private void QueryWasteDisposalContainer()
        {
            // Three sensor reads become flags: box missing (DS6), interlock status Cleared, and
            // DS15, which counts only when the interlock status is Cleared.
            bool WasteContainerNotExists = ((IHandlingDeviceFunctions)Device).Utility.GetDigitalSensorStatus(DigitalSensorID.DS6).ToBool();
            bool InterlockClosed =
                    MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared;
            bool MaintenanceDoorOpened
                    = InterlockClosed && ((IHandlingDeviceFunctions)Device).Utility.GetDigitalSensorStatus(DigitalSensorID.DS15).ToBool();
            WasteDeviceState =
                EWasteDeviceState.Safety
                    .Turn(EWasteDeviceState.BoxNotExists, WasteContainerNotExists)
                    .Turn(EWasteDeviceState.MachineInterlocked, InterlockClosed)
                    .Turn(EWasteDeviceState.MaintenanceDoorOpened, MaintenanceDoorOpened);
            // NowTrashing needs both BoxNotExists and MaintenanceDoorOpened, meaning the box is
            // out while DS15 is on; the count is then reset, and the guard runs the setter and its
            // save only when the count is not already 0.
            if (WasteDeviceState.HasFlag(EWasteDeviceState.NowTrashing))
            {
                if (WasteCount == 0) { return; }
                WasteCount = 0;
                return;
            }
            // Any other set bit stops here, so the full sensor DS7 is read only in the Safety
            // state; its result may add BoxFull, which WasteStateIsWarning then reports.
            if (WasteDeviceStateIsError) { return; }
            bool WasteContainerFull = ((IHandlingDeviceFunctions)Device).Utility.GetDigitalSensorStatus(DigitalSensorID.DS7).ToBool();
            WasteDeviceState = WasteDeviceState.Turn(EWasteDeviceState.BoxFull, WasteContainerFull);
        }

        /// <summary>
        /// Check the peltier the current controller status to figure intended.
        /// </summary>
        private void QueryPeltierControlSystemInfo()
        {
            // With temperature control off nothing is checked and the warning is hidden. Otherwise
            // checks run in order and the first failing one shows the warning: Peltier controller
            // state, fan channels 5 and 6, then the air-flow average.
            if (!IsTemperatureControlEnabled.Value)
            {
                PeltierControlSystemWarningVisible = false;
                return;
            }
            if (GetPeltierControllerWarning())
            {
                PeltierControlSystemWarningVisible = true;
                return;
            }
            if (new[] {
                ((IHandlingDeviceFunctions)Device).CoolingFan.GetStatus(CoolingFanCh.Ch5),
                ((IHandlingDeviceFunctions)Device).CoolingFan.GetStatus(CoolingFanCh.Ch6)
            }.Any(x=>x == CoolingFanStatus.AbnormalEnd))
            {
                PeltierControlSystemWarningVisible = true;
                return;
            }
            // airFlowsHistory's Capacity is the averaging window; a Capacity of 0 turns the
            // air-flow check off.
            if (airFlowsHistory.Capacity == 0)
            {
                PeltierControlSystemWarningVisible = false;
                return;
            }

            // At a full window the oldest sample is dropped before the new one is added, so Count
            // never exceeds Capacity.
            if (airFlowsHistory.Capacity == airFlowsHistory.Count)
            {
                airFlowsHistory.RemoveAt(0);
            }
            // A failed sensor read counts as a fault and shows the warning.
            try
            {
                airFlowsHistory.Add(((IHandlingDeviceFunctions)Device).Utility.GetAnalogSensorStatus(AnalogSensorID.AS1));
            }
            catch
            {
                PeltierControlSystemWarningVisible = true;
                return;
            }

            // No verdict until the window is full. Example with Capacity 5: the first four samples
            // after start leave the warning hidden.
            if (airFlowsHistory.Capacity != airFlowsHistory.Count)
            {
                PeltierControlSystemWarningVisible = false;
                return;
            }
            // Example: samples 3, 3, 3, 3, 2 average 2.8; with FanLowerWindSpeedLimits 3 the
            // warning shows, with 2.5 it stays hidden.
            var isExceededLowerLimit = airFlowsHistory.Average()
                    < (float)SCDeviceInfo.PeltierControlSystemInfo.FanLowerWindSpeedLimits;
            PeltierControlSystemWarningVisible = isExceededLowerLimit;
        }
        /// <summary>
        /// Returns true for a fault, and conduction Off is always one. Otherwise the state is
        /// normal only when the auto-control reading equals currentAutoControl and either auto
        /// control is off or the status is not HeatSinkOverheating; with the default true, that
        /// means auto control on and no overheating. A normal result resets the counter.
        /// </summary>
        private bool GetPeltierControllerWarning(bool currentAutoControl = true)
        {
            var peltierController = ((IHandlingDeviceFunctions)Device).PeltierController;
            bool isAutoControl = peltierController.GetAutoControl().ToBool();
            PeltierStatus status = peltierController.GetStatus();
            if (peltierController.GetConduction() == OnOff.Off)
            {
                return true;
            }
            if (isAutoControl == currentAutoControl && (!isAutoControl || status != PeltierStatus.HeatSinkOverheating))
            {
                peltierAbnormalStatusCount = 0;
                return false;
            }
            // Each abnormal result counts up; every tenth one writes a trace and restarts the
            // count, so a lasting fault is logged once per ten checks.
            ++peltierAbnormalStatusCount;
            if (peltierAbnormalStatusCount % 10 == 0)
            {
                FrameWorkService.Provider.Current.WriteLog(new TraceLog
                {
                    Information = "Peltier is Interlocked."
                });
                peltierAbnormalStatusCount = 0;
            }
            return true;
        }
        /// <summary>
        /// Re-applies chamber control with a null argument, the same call made after a main
        /// attachment change.
        /// </summary>
        public void SetEnvironmentSetting()
        {
            SetChamberControl(null);
        }
    }
}
