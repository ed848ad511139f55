using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.CaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.CellSamplerToolInterface;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
using OW = Welbetor.LS.ICM.OperationWindowICM;
using OWC = Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;
using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;
using Welbetor.LS.ICM.Devices.DeviceInterface.ICM;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Utility;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Primitive;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EAttachmentType = Welbetor.LS.ICM.Models.ModelData.Schema.EAttachmentType;


namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Incubator of equipment status
    /// </summary>
    public class EquipmentStatusViewModel : EquipmentStatusViewModelBase, IEnvironmentMonitor
    {

        #region public const
        /// <summary>
        /// Placeholder text for a value that cannot be shown. It is public and static so that
        /// bindings and other classes can use the same string.
        /// </summary>
        public static readonly string NA_STRING = "--.-";
        #endregion

        public override string LabelText { get; set; } = "Incubator";

        /// <summary>
        /// Creates the per-camera lists before any camera query runs, because
        /// QueryCameraTemperature writes into them by port number and never adds entries. The
        /// handling view model is created only when a handling equipment status is passed in, so
        /// DataContextOfHandler may be null and is always used through "?.".
        /// </summary>
        public EquipmentStatusViewModel(EquipmentStatus equipmentStatus, EquipmentStatus handlingEquipmentStatus)
        {
            this.modelStatus = new EquipmentStatusShow();
            this.model = equipmentStatus;
            if (MainViewModel.Current.AppModel != null)
            {
                // Each time the attachment loading status changes, the controller settings are
                // pushed again, so loading or unloading an attachment is applied to temperature
                // and gas control without a separate call.
                MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.SatusChanged += (sender, arg) => UpdateEnvironmentControllerSetting();
                // Removing the handler before adding it keeps exactly one subscription of this
                // method on the shared context, even if another instance was built earlier.
                MainViewModel.Current.MeasurementContextViewModel.IncubatorDoorPositionChanged -= MeasurementContextViewModel_DoorPositionChanged;
                MainViewModel.Current.MeasurementContextViewModel.IncubatorDoorPositionChanged += MeasurementContextViewModel_DoorPositionChanged;
                // Stage speed is set up only when an application model exists. Without one,
                // SpeedSettingInfoList stays null and UpdateSpeedSettingInfo returns early.
                InitializeStageSpeed(MainViewModel.Current.AppModel.EquipmentProvider);
            }
            if (handlingEquipmentStatus != null)
            {
                DataContextOfHandler = new HandlingEquipmentStatusViewModel(handlingEquipmentStatus, this);
            }

            CurrentCameraTemperature_degree = new List<decimal>();
            SettingCameraTemperature_degree = new List<decimal>();
            CameraTemperatureStatus = new List<string>();
            cameraTempertureStability_deg = new List<decimal>();
            _isCameraTemperatureSettingVisible = new List<bool>();
            // The lists are sized from the assigned camera list. A port whose Number is above this
            // count would make QueryCameraTemperature index past the end.
            var cameraCount = CameraAssignManager.Current.GetCameraList().Count;
            for (int i = 0; i < cameraCount; i++)
            {
                // Each camera slot starts with -100.0 for both temperatures, NotControlling for
                // its status, a stability band of 0.5 and a hidden setting control. The first
                // camera query replaces all of these.
                CurrentCameraTemperature_degree.Add(-100.0m);
                SettingCameraTemperature_degree.Add(-100.0m);
                CameraTemperatureStatus.Add(ECameraTemperatureStatus.NotControlling.ToString());
                cameraTempertureStability_deg.Add(0.5m);
                _isCameraTemperatureSettingVisible.Add(false);
            }
        }

        #region Water Supplier

        #region Glove Box

        #region Water Supply
        /// <summary>
        /// Time at which the CO2 reading was first seen to be 1.0 point or more away from its
        /// setting. Null means no gap is being timed. QueryGasMixer clears it when the gap closes,
        /// when the warning fires and when control is off or in error.
        /// </summary>
        private DateTimeOffset? gasMixerConcentrationDecreaseDetactionStartTime;
        private bool waterImmersionWarningVisible;

        /// <summary>
        /// Reads and writes through GasMixerWarning, which the base class holds, so the warning
        /// state is shared with whatever else binds to that item.
        /// </summary>
        public bool GasMixerWarningVisible
        {
            get
            {              
                    return GasMixerWarning.Value;
            }
            set
            {
                GasMixerWarning.Value = value;

                this.RaisePropertyChanged("GasMixerWarningVisible");
            }
        }

        /// <summary>
        /// The warning item belongs to the static SCDeviceInfo, so every view model that reads it
        /// sees the same flag.
        /// </summary>
        public BoolSettingItemBase WaterSupplierWarning
        {
            get
            {
                return EquipmentStatusViewModelBase.SCDeviceInfo.WaterSupplierInfo.WarningDisplay;
            }
        }

        /// <summary>
        /// Setting this writes into the shared warning item and then notifies this instance's
        /// bindings only.
        /// </summary>
        public bool WaterSupplierWarningVisible
        {
            get
            {
                return this.WaterSupplierWarning.Value;
            }
            set
            {
                this.WaterSupplierWarning.Value = value;

                this.RaisePropertyChanged("WaterSupplierWarningVisible");
            }
        }

        /// <summary>
        /// The command is built on first access and cached. Executing it logs the parameter and
        /// runs the base class pump-out dialog for this incubation unit.
        /// </summary>
        public override RelayCommand<bool> PumpOutCommand
        {
            get
            {
                _pumpOutCommand = _pumpOutCommand ?? new RelayCommand<bool>(
                    (bool parameter) =>
                    {
                        Provider.Current.WriteLog(new TraceLog()
                        {
                            ClassName = GetType().ToString(),
                            MethodName = MethodInfo.GetCurrentMethod().Name,
                            Information = parameter.ToString()
                        });
                        // A true result from the pump-out dialog shows a follow-up warning message
                        // box over the main window.
                        if (EquipmentStatusViewModelBase.ShowDialogPumpOut(this.IncubationUnit))
                        {
                            MessageBox.Show(Application.Current?.MainWindow,
                                            Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatusBase_PumpOutMSG_2,
                                            Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatusBase_PumpOut,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Warning);
                        }
                    },
                    (bool parameter) =>
                    {
                        // Pump-out is offered only when measurement is idle or paused with the
                        // equipment connected, and only on equipment that has a humidity control
                        // unit.
                        return IsIdleOrPauseAndConnected
                            && MainViewModel.Current.EquipmentProvider.OptionUnits.IsHumidityControlUnit;
                    }
                    );
                return _pumpOutCommand;
            }
        }

        public bool WaterImmersionWarningVisible
        {
            get
            {
                return this.waterImmersionWarningVisible;
            }
            set
            {
                this.waterImmersionWarningVisible = value;
                RaisePropertyChanged("WaterImmersionWarningVisible");
            }
        }
        #endregion Water Supply

        /// <summary>
        /// Runs in each environment round on CQV machines with a CO2 control unit. It decides
        /// whether the gas mixer warning is shown from the CO2 stability state and from how long
        /// the reading has stayed away from its setting.
        /// </summary>
        private void QueryGasMixer()
        {

            // Controlunit Check (CO2 ContorolUnit Mounted ? ) / (CO2 Control is Off?)
            if (this.CO2Stability == Welbetor.LS.ICM.OperationWindowICM.ViewModels.CO2Stability.Uncontrolled || this.CO2Stability == Welbetor.LS.ICM.OperationWindowICM.ViewModels.CO2Stability.Error)
            {
                // Keep the GasMixerWarning
                GasMixerWarningVisible = this.CO2Stability == Welbetor.LS.ICM.OperationWindowICM.ViewModels.CO2Stability.Error;
                // Leaving the stable state drops any running gap timer, so a later gap is timed
                // again from zero.
                this.gasMixerConcentrationDecreaseDetactionStartTime = null;
                return;
            }

            // No return from Commnad.
            // - Continue processing when acquisition is success and acquired value is not "0%".
            // - Set command to stop auto control when acquisition is error.
            // - Update this.GasMixerWarningVisible to process on QueryGasMixer() has done according to the result for current concentration.
            //   (If it has executed setting command to stop auto control, set this.GasMixerWarningVisible to true, simultaneously)
            if (new string[] { "0", }.Any(x => x != "0"))
            {
                EquipmentStatusViewModelBase.ExtDevice.DeviceGasMixer.SetConcentrationAutoCtrlState(OnOff.Off);
                EquipmentStatusViewModelBase.SetAllCO2StabilityError();
                return;
            }

            // Only the Stable state is checked against the setting. Any other stability value
            // returns here and leaves both the warning and the gap timer as they were.
            if (this.CO2Stability == Welbetor.LS.ICM.OperationWindowICM.ViewModels.CO2Stability.Stable)
            {
                if (CurrentCO2Concentration_percent != null)
                {
                    decimal concentrationDecreaseValue = (decimal)1.0;
                    // Example: a setting of 5.0 % and a reading of 3.8 % give a gap of 1.2, which
                    // is at least the 1.0 threshold, so the gap timer starts or keeps running. A
                    // reading of 4.5 % gives 0.5, which falls through and clears the warning.
                    if (concentrationDecreaseValue <= Math.Abs((decimal)(SettingCO2Concentration_percent - CurrentCO2Concentration_percent)))
                    {
                        // The start time is stored only on the first round that sees the gap.
                        // Later rounds measure from that same time.
                        if (gasMixerConcentrationDecreaseDetactionStartTime == null)
                        {
                            gasMixerConcentrationDecreaseDetactionStartTime = DateTimeOffset.Now;
                        }
                        // The warning appears on the first round after the gap has lasted longer
                        // than the configured seconds. Example: with 60 seconds set and a round
                        // every 5 s, it appears on the round after the 60 s mark. The timer is
                        // then cleared, and a new one starts on the next round if the gap
                        // persists.
                        if (MainViewModel.Current.SystemSetting.GasMixerParameter.GasMixerInfo.ConcentrationDecreaseDetectionSeconds <
                            DateTimeOffset.Now.Subtract(gasMixerConcentrationDecreaseDetactionStartTime.Value).TotalSeconds)
                        {
                            GasMixerWarningVisible = true;
                            gasMixerConcentrationDecreaseDetactionStartTime = null;
                        }
                        // While the gap persists the method returns here, so a warning that has
                        // already been raised stays visible until a round finds the reading back
                        // within 1.0.
                        return;
                    }
                }
                // This is reached when the reading is within the threshold or has no value, so a
                // missing reading also clears the warning.
                GasMixerWarningVisible = false;
                gasMixerConcentrationDecreaseDetactionStartTime = null;
                return;
            }
        }

        /// <summary>
        /// Runs in each round on CQV machines with a humidity unit. It keeps
        /// HumidityControlStability in line with the control state, then checks the leak sensor and
        /// the air-bubble detector of the shared water flow controller.
        /// </summary>
        private void QueryWaterSupplier()
        {
            if (!this.IsHumidityControlOn)
            {
                // The pump-out flag is read from the first view model in AllViewModels, so its
                // state applies to every incubator view model. This list must not be empty when
                // humidity control is off.
                if (!EquipmentStatusViewModelBase.AllViewModels.First().PumpOuting)
                {
                    if (this.HumidityControlStability == Welbetor.LS.ICM.OperationWindowICM.ViewModels.HumidityControlStability.Uncontrolled
                        || this.HumidityControlStability == Welbetor.LS.ICM.OperationWindowICM.ViewModels.HumidityControlStability.Stable)
                    {
                        this.HumidityControlStability = Welbetor.LS.ICM.OperationWindowICM.ViewModels.HumidityControlStability.Uncontrolled;
                    }
                }
                else
                {
                    // During pump-out the stability is forced to Suspended whatever its previous
                    // value. When pump-out is not running, only Uncontrolled and Stable become
                    // Uncontrolled; any other state is left as it is.
                    this.HumidityControlStability = Welbetor.LS.ICM.OperationWindowICM.ViewModels.HumidityControlStability.Suspended;
                }

                // With humidity control off, the supplier warning is always cleared and neither
                // the leak sensor nor the bubble detector is read.
                this.WaterSupplierWarningVisible = false;
                return;
            }

            // The leak sensor is consulted only when the leak alarm is configured to be shown.
            if (EquipmentStatusViewModelBase.SCDeviceInfo.WaterSupplierInfo.ShowLiquidLeakageAlarm)
            {
                if (MainViewModel.Current.ExtendedDeviceManager.DeviceSystemUtility.GetDigitalSensorState(DigitalSensor.WaterSupplyLeakSensor) == OnOff.On)
                {
                    // The alarm or log entry happens only on the round where the warning turns on,
                    // so a sensor that stays on does not raise a new alarm every 5 s. If the
                    // warning is already up, the code continues to the bubble check below.
                    if (!this.WaterSupplierWarningVisible)
                    {
                        this.WaterSupplierWarningVisible = true;
                        AirBubbleDetectionDisplayAlarmOrWriteLog("QueryWaterSupplier()");
                        return;
                    }
                }
                else
                {
                    this.WaterSupplierWarningVisible = false;
                }
            }
            // UpdateAirBubbles must run before IsAirBubblesWarning is read, so the flag reflects
            // this round's measurement. The result then replaces the warning flag.
            EquipmentStatusViewModelBase.WaterFlowController.UpdateAirBubbles();
            this.WaterSupplierWarningVisible = EquipmentStatusViewModelBase.WaterFlowController.IsAirBubblesWarning;

            // A bubble warning while the flow controller is idle opens the pump-up control UI.
            // While the controller is busy, only the warning is shown.
            if (this.WaterSupplierWarningVisible && EquipmentStatusViewModelBase.WaterFlowController.IsIdle)
            {
                EquipmentStatusViewModelBase.ShowControlUIPumpUp(null);
            }
            return;
        }

        /// <summary>
        /// Checks the lens leak sensor only when the leak alarm is configured, a water immersion
        /// lens is mounted and its preparation has completed. In every other case the warning keeps
        /// its current value.
        /// </summary>
        private void QueryWaterImmersionLens()
        {
            if (EquipmentStatusViewModelBase.SCDeviceInfo.WaterSupplierInfo.ShowLiquidLeakageAlarm
                && MainViewModel.Current.EquipmentStatusViewModel.IsWaterImmersionLensMounted
                && MainViewModel.Current.MeasurementContextViewModel.WaterImmersionLensStatus.Status == WILCondition.PrepareComplete)
            {
                if (MainViewModel.Current.ExtendedDeviceManager.DeviceSystemUtility.GetDigitalSensorState(DigitalSensor.WIL_LeakSensor) == OnOff.On)
                {
                    // As with the water supplier, the alarm is raised only on the transition to
                    // visible, and the warning clears on a round where the sensor reads off.
                    if (this.WaterImmersionWarningVisible == false)
                    {
                        this.WaterImmersionWarningVisible = true;
                        AirBubbleDetectionDisplayAlarmOrWriteLog("QueryWaterImmersionLens()");
                        return;
                    }
                }
                else
                {
                    this.WaterImmersionWarningVisible = false;
                }
            }
        }

        /// <summary>
        /// During recording or pause, the condition is only written to the trace log so that no
        /// alarm dialog interrupts acquisition. In any other state a caution alarm is raised. The
        /// method name passed in is used only for the log entry.
        /// </summary>
        private void AirBubbleDetectionDisplayAlarmOrWriteLog(string methodName)
        {
            if (MainViewModel.Current.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Recording
                || MainViewModel.Current.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Paused)
            {
                Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().Name, MethodName = methodName, Information = AlarmDefines.WaterSupplierWarning.ToString() });
            }
            else
            {
                Provider.Current.RaiseAlarm(EAlarmKind.Caution, AlarmDefines.WaterSupplierWarning, true);
            }
        }

        /// <summary>
        /// Get the Error ID.
        /// </summary>
        /// <remarks>
        /// Change the function to get only the latest value information. Modification due to change of logging side.
        /// </remarks>
        private void GetLastErrorID()
        {
            // "0" Read information about Chamber.
            MainViewModel.Current.ExtendedDeviceManager.DeviceSystemUtility.GetErrorID(0);

            // "1" Read infomation about Memsens.
            MainViewModel.Current.ExtendedDeviceManager.DeviceSystemUtility.GetErrorID(1);
        }
        #endregion Glove Box

        #endregion Water Supplier

        #region PinholeDisk

        /// <summary>
        /// Reads and writes straight through to the pinhole disk setting of the current measurement
        /// protocol, so a protocol switch changes what this returns without any notification from
        /// here.
        /// </summary>
        public PinholeDisk PinholeDisk
        {
            get
            {
                return MainViewModel.Current.MeasurementSetting.Protocol.PinholeDiskSetting.PinholeDisk;
            }
            set
            {
                MainViewModel.Current.MeasurementSetting.Protocol.PinholeDiskSetting.PinholeDisk = value;
                this.RaisePropertyChanged("PinholeDisk");
            }
        }
        public string pinholeDiskSpeedUnit = "rpm";
        public string PinholeDiskSpeedUnit
        {
            get { return pinholeDiskSpeedUnit; }
            set
            {
                pinholeDiskSpeedUnit = value;
                this.RaisePropertyChanged("PinholeDiskSpeedUnit");
            }
        }

        /// <summary>
        /// Pin hole disk speed
        /// </summary>
        /// <returns></returns>
        public int PinholeDiskSpeed
        {
            // Writing this changes the protocol value only. Sending the speed to the device goes
            // through SetPinholediskSpeed.
            get
            {
                return MainViewModel.Current.MeasurementSetting.Protocol.PinholeDiskSetting.Speed;
            }
            set
            {
                MainViewModel.Current.MeasurementSetting.Protocol.PinholeDiskSetting.Speed = value;
                this.RaisePropertyChanged("PinholeDiskSpeed");
            }
        }

        /// <summary>
        /// Minimum value of Pin hole disk Speed
        /// </summary>
        public int PinholeDiskMinSpeed
        {
            get
            {
                int min = 1500;
                // With no disk selected in the protocol, the limit comes from the first disk in
                // the equipment configuration. First() throws when the configuration lists no
                // disks, and .Value throws when the limit is not set.
                if (PinholeDisk == null)
                {
                    min = MainViewModel.Current.EquipmentProvider.Config.PinholeDisks.First().MinDiskSpeed.Value;
                }
                else
                {
                    min = PinholeDisk.MinDiskSpeed.Value;
                }
                return min;
            }
        }

        /// <summary>
        /// Maximum value of Pin hole disk Speed
        /// </summary>
        public int PinholeDiskMaxSpeed
        {
            get
            {
                // Resolved the same way as the minimum: from the selected disk, or from the first
                // configured disk when none is selected.
                int max = 5100;
                if (PinholeDisk == null)
                {
                    max = MainViewModel.Current.EquipmentProvider.Config.PinholeDisks.First().MaxDiskSpeed.Value;
                }
                else
                {
                    max = PinholeDisk.MaxDiskSpeed.Value;
                }
                return max;
            }
        }

        private RelayCommand<Object> setPinholediskSpeed;
        /// <summary>
        /// Set pin hole disk speed
        /// </summary>
        public virtual RelayCommand<Object> SetPinholediskSpeed
        {
            get
            {
                // The command is created once and delegates both its check and its execution to
                // MainCommands.SetPinholediskSpeed, so enabling rules live in that shared command.
                if (setPinholediskSpeed == null)
                    setPinholediskSpeed = new RelayCommand<Object>(SetPinholediskSpeed_Execute, SetPinholediskSpeed_CanExecute);
                return setPinholediskSpeed;
            }
        }

        protected virtual bool SetPinholediskSpeed_CanExecute(object parameter)
        {
            return MainViewModel.Current.MainCommands.SetPinholediskSpeed.CanExecute(parameter);
        }

        protected virtual void SetPinholediskSpeed_Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = MethodInfo.GetCurrentMethod().Name,
                Information = (parameter ?? string.Empty).ToString()
            });
            // The parameter is logged (as empty when it is null) and then passed unchanged to the
            // shared command.
            MainViewModel.Current.MainCommands.SetPinholediskSpeed.Execute(parameter);
        }
        #endregion

        #region HandleringUnit

        /// <summary>
        /// Set only in the constructor. It is null on equipment without a handling unit, which is
        /// why every use is guarded with "?.".
        /// </summary>
        public HandlingEquipmentStatusViewModel DataContextOfHandler { get; }

        #endregion

        public RelayCommand<object> calibrateLaserCommand;
        public ICommand CalibrateLaserCommand
        {
            get
            {
                if (calibrateLaserCommand == null)
                {
                    calibrateLaserCommand = new RelayCommand<object>(
                        (param) => { CalibrateLaser(); },
                        (param) =>
                        {
                            // The laser list is rebuilt on each CanExecute query. Calibration is
                            // offered only when the equipment is connected, measurement is idle or
                            // initial, the machine is CQ series, an objective lens is selected and
                            // at least one laser is configured. The calibration restore step
                            // relies on that selected lens.
                            var lightsources = MainViewModel.Current.EquipmentProvider.Config.LightSourceList
                                .Where(l => l.ToLightSourceParameter().Type == LightSourceType.Laser);
                            return MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected
                                && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial()
                                && MainViewModel.Current.EquipmentProvider.MachineType.IsCQSeries()
                                && MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens != null
                                && lightsources.Count() > 0;
                        });
                }
                return calibrateLaserCommand;
            }
        }

        /// <summary>
        /// Runs on the UI thread. It asks for confirmation, stops environment monitoring, starts
        /// the calibration on a background thread and then blocks in the modal progress dialog. The
        /// completion callback reports the result and restarts monitoring.
        /// </summary>
        public void CalibrateLaser()
        {
            // show table
            var tableMsg = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatusL_CalibrationMSG;
            var tableMsgImg = MessageBoxImage.Question;
            var tableMsgTitle = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatusL_Calibration;
            var yesOrNo = MessageBox.Show(App.Current.MainWindow
                , tableMsg, tableMsgTitle, MessageBoxButton.YesNo, tableMsgImg);
            // Declining leaves monitoring running, because StopWatchEnvironment is called only
            // after this check.
            if (yesOrNo == MessageBoxResult.No)
            {
                return;
            }

            // Show message.
            CVMessageDialog dlg = new OW.Views.CVMessageDialog()
            {
                Title = tableMsgTitle,
                Message = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatusL_Waiting,
                // Show the btnCancel only.
                Buttons = new EDialogButton[] { EDialogButton.Cancel, },
                Owner = App.Current.MainWindow,
                Topmost = false
            };

            // Process after complete or cancel or catch the exceptions.
            var completedAct = new Action<bool, bool, List<Tuple<string, Exception>>>((isCompleted, isCanceled, exs) =>
            {
                // update logic
                var sb = new StringBuilder();
                // The icon starts as Information, so if the run neither completed, was canceled
                // nor recorded an error, an empty informational box is shown.
                tableMsgImg = MessageBoxImage.Information;
                // Cancel is checked before errors, so a run canceled after some lasers failed
                // reports only the cancellation.
                if (isCanceled)
                {
                    sb.Append(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.EquipmentStatusL_Action_Canceled);
                    tableMsgImg = MessageBoxImage.Information;
                }
                else if (exs.Count() > 0)
                {
                    // get error info
                    sb.AppendLine(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.EquipmentStatusL_Action_Error);
                    sb.AppendLine("[");
                    foreach (var item in exs)
                    {
                        // Each failed laser is listed on its own line as two spaces, its name, a
                        // colon and the exception message.
                        sb.AppendLine("  " + item.Item1 + ": " + item.Item2.Message);
                    }
                    sb.AppendLine("]");
                    sb.AppendLine(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.EquipmentStatusL_Action_ErrorMSG1);
                    sb.AppendLine(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.EquipmentStatusL_Action_ErrorMSG2);
                    sb.Append(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.EquipmentStatusL_Action_ErrorMSG3);
                    tableMsgImg = MessageBoxImage.Error;
                }
                else if (isCompleted)
                {
                    sb.Append(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.EquipmentStatusL_Action_Completed);
                    tableMsgImg = MessageBoxImage.Information;
                }
                // Shown after the progress dialog has closed, with the dialog's title. Monitoring
                // resumes only after the user dismisses this box.
                MessageBox.Show(App.Current.MainWindow,
                    sb.ToString(), tableMsgTitle, MessageBoxButton.OK, tableMsgImg);

                // Resume logic.
                this.StartWatchEnvironment(); // starting monitoring process  

                return;
            });

            // Monitoring stops before any device moves, so the environment queries do not
            // interleave with the revolver, laser and beam commands of the calibration.
            StopWatchEnvironment(); // stopping monitoring process.

            // The async method runs synchronously up to its first await and then returns here. Its
            // continuation, which closes the dialog and calls completedAct, runs later on this UI
            // thread while ShowDialog is pumping messages.
            CalibrateLaserAsync(dlg, completedAct);
            dlg.ShowDialog();
        }

        private object obj = new Object();

        /// <summary>
        /// Guarded by a lock because the dialog callback on the UI thread writes this flag and the
        /// finally block of the async method reads it.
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
        private bool cancelBtnPushed = false;
        /// <summary>
        /// Run calibration of Laser Power Asynchronously.
        /// </summary>
        /// <remarks>
        /// Running on background , while showing progress dialog.
        /// When it done, run process of complete flow.
        /// </remarks>
        private async void CalibrateLaserAsync(CVMessageDialog msgdlg, Action<bool, bool, List<Tuple<string, Exception>>> completedAct)
        {
            // Set only by the background loop, and only when every laser finished without an
            // error. The dialog callback reads it to tell a close caused by completion from a user
            // cancel.
            var isCompleted = false;
            var exceptions = new List<Tuple<string, Exception>>();

            // Prepare for Cancel and Close dialog
            this.CancelBtnPushed = false;
            // The event tells the dialog-close callback that the background work, including
            // restoring the lens and laser settings, has finished. The token source stops the
            // runner and any pending dispatcher call.
            using (var are = new AutoResetEvent(false))
            using (var tsrc = new CancellationTokenSource())
            {
                // define behavior while cancel or close dialog
                msgdlg.ClosedCallbackDelegate = (sender, selectedBtn) =>
                {
                    // Closing after completion skips the cancel branch. The callback still waits
                    // on the event, which the background finally has already set, so the wait
                    // returns at once.
                    if (isCompleted == false)
                    {
                        if (selectedBtn == EDialogButton.Cancel || selectedBtn == EDialogButton.Close) //Close
                        {
                            // A close after an error has been recorded is not counted as a user
                            // cancel, so the result box still lists the errors.
                            if (exceptions.Count == 0) // CB : cancel
                            {
                                this.CancelBtnPushed = true;
                            }
                            tsrc.Cancel(); // Stop Loop Logic , Close dialog , Run Complete process
                        }
                    }
                    // Blocks the UI thread until the background finally calls Set, so the dialog
                    // does not finish closing while the revolver and laser enhancement are still
                    // being restored.
                    are.WaitOne();  // wait for complete process when closed by result of completed
                };

                // prepare for ldg, stopBcCmd and cancellation
                var title = msgdlg.Title;
                var ct = tsrc.Token;
                // Fetched on the UI thread before the background work starts, then used from the
                // worker thread to stop the beam combiner.
                var stopBcCmd = MainViewModel.Current.MainCommands.StopBeamCombiner;

                try
                {
                    // action of loop
                    var taskAct = new Action(() =>
                    {
                        // The selected lens is captured before anything moves, so the finally
                        // block can return the revolver to it.
                        ObjectiveLens currentLens = MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens;
                        try
                        {
                            // prepare for calibration
                            msgdlg.Action = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatusL_Preparing;
                            // The lens object only carries a revolver position. The revolver is
                            // turned to position 7 for calibration without moving Z to its first
                            // position afterwards.
                            var lens = new ObjectiveLens() { RevolverPosition = 7 };
                            this.ChangeRevolverPos(lens.RevolverPosition.Value, false);
                            this.SetLaserEnhance(false);
                            // The beam combiner is stopped for every light source, not only
                            // lasers. A failure for one source is logged and the loop goes on with
                            // the next.
                            foreach (var ls in MainViewModel.Current.EquipmentProvider.Config.LightSourceList)
                            {
                                var index = ls.ToLightSourceParameter().LightSourceIndex;
                                try
                                {
                                    if (stopBcCmd.CanExecute(null))
                                    {
                                        stopBcCmd.Execute(index);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Provider.Current.WriteLog(new HandledException()
                                    {
                                        Information = this.GetType().Name,
                                        InnerException = ex,
                                    });
                                }
                            }

                            // Only light sources of type Laser are calibrated, in configuration
                            // order, each as its own job named from the dialog title and the laser
                            // name.
                            foreach (var ls in MainViewModel.Current.EquipmentProvider.Config
                                .LightSourceList.Where(l => l.ToLightSourceParameter().Type == LightSourceType.Laser))
                            {
                                var jobName = title + " " + ls.Name;
                                var stopWatch = new Stopwatch();
                                Action<int, int> progressChanged = (counter, totalCount) =>
                                {
                                    // Integer percent. Example: counter 3 of totalCount 8 gives
                                    // 300 / 8 = 37, shown as "name: 37%".
                                    msgdlg.Action = ls.Name + ": " + (counter * 100 / totalCount).ToString() + "%";
                                };
                                try
                                {
                                    Provider.Current.WriteLog(new TraceLog() { Information = jobName + " start." });
                                    stopWatch.Restart();
                                    var lightSource = ls as Laser;
                                    var msg = string.Empty;
                                    // The calibrator takes its power limits, averaging count and
                                    // step from the laser's calibration settings and gets the
                                    // shared beam, power monitor and utility devices. It writes
                                    // logs to the calibration log folder and receives the
                                    // cancellation token, so a cancel can interrupt it.
                                    var runner = new LaserPowerCalibrator()
                                    {
                                        WorkingDirectory = FolderUtil.GetCalibrationLogFolder(),
                                        MaxTargetPower_mw = Convert.ToDouble(lightSource.PowerCalibrationSetting.TargetValue),
                                        MaxPower_mw = Convert.ToDouble(lightSource.PowerCalibrationSetting.Max),
                                        MinPower_mw = Convert.ToDouble(lightSource.PowerCalibrationSetting.Min),
                                        AverageCount = lightSource.PowerCalibrationSetting.MonitorAverageCount,
                                        PowerStep_percent = lightSource.PowerCalibrationSetting.MonitorPowerStep,
                                        LightSourceName = lightSource.Name.Replace("/", "_"),
                                        LightSourceIndex = lightSource.LightSourceIndex,
                                        DeviceBeam = MainViewModel.Current.DeviceManager.DeviceBeam,
                                        DeviceLaserPowerMonitor = MainViewModel.Current.DeviceManager.DeviceLaserPowerMonitor,
                                        DeviceUtility = MainViewModel.Current.DeviceManager.DeviceUtility,
                                        ProgressChanged = progressChanged,
                                        CancelToken = ct,
                                        SaveMemoryDelig = () =>
                                        {
                                            MainViewModel.Current.ActionListMaker.MakeSaveMemory(
                                                MainViewModel.Current.EquipmentProvider.Config.MachineType
                                                , ESaveMemoryMode.Lens
                                                , MainViewModel.Current.AppModel.EquipmentProvider.OptionUnits.IsTemperatureControlUnit
                                                ).Exec();
                                        }
                                    };

                                    // perform laser calibration
                                    var isOk = runner.CalibrateLaserPowerAutomatically(out msg);
                                    Provider.Current.WriteLog(new TraceLog() { Information = jobName + " Laser Power[Max: " + Math.Round(runner.SignalHi_mw, 1).ToString() + "mW, Target: " + Math.Round(runner.MaxTargetPower_mw, 1).ToString() + "mW]" });
                                    Provider.Current.WriteLog(new TraceLog() { Information = jobName + " Laser Linearity[Current: " + Math.Round(runner.MaxLinearity_percent).ToString() + "%, Permission Level: " + Math.Round(lightSource.PowerCalibrationSetting.LinearityPermissionLevel).ToString() + "%]" });
                                    // A false result is turned into an exception with the runner's
                                    // message, so a missed target goes through the same log,
                                    // record and ask-to-continue path as a device failure.
                                    if (!isOk)
                                    {
                                        // Target power can not be achieved, show warning message
                                        throw new InvalidOperationException(msg);
                                    }
                                    else
                                    {
                                        // save calibration log as file.
                                        var fileName =
                                            DateTime.Now.ToString(CV1000DateFormat.FileNameFormat)
                                            + "_" + new DirectoryInfo(FolderUtil.GetUserSettingFolder()).Name
                                            + "_" + runner.LightSourceName + ".csv";

                                        // The file name joins the formatted current time, the name
                                        // of the user setting folder and the light source name, in
                                        // which "/" has been replaced with "_" so the name stays
                                        // valid.
                                        runner.WriteResultAsCSVFile(fileName);
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancellation is rethrown instead of being handled per laser.
                                    // It ends the whole loop, runs the restore in the outer
                                    // finally and ends the awaited task as canceled.
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    stopWatch.Stop();
                                    Provider.Current.WriteLog(new HandledException()
                                    {
                                        Information = this.GetType().Name,
                                        InnerException = ex
                                    });
                                    // Every failure is recorded, and once anything is recorded
                                    // isCompleted can no longer become true, even if the user
                                    // chooses to continue with the remaining lasers.
                                    exceptions.Add(new Tuple<string, Exception>(ls.Name, ex));
                                    var res = System.Windows.MessageBoxResult.No;
                                    var mes = ls.Name + ": " + ex.Message + Environment.NewLine + Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatusL_CalibrationContinueMSG;
                                    // The question is shown on the UI thread with priority Send,
                                    // owned by the progress dialog and with Yes as the default.
                                    // Passing the token lets a cancel abort this pending call.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        res = MessageBox.Show(msgdlg,
                                            mes,
                                            title,
                                            MessageBoxButton.YesNo,
                                            MessageBoxImage.Error,
                                            MessageBoxResult.Yes);
                                    }, DispatcherPriority.Send, ct);
                                    // Yes goes on to the next laser and No stops the loop. Either
                                    // way, the restore in the outer finally still runs.
                                    if (res == MessageBoxResult.Yes)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                finally
                                {
                                    Provider.Current.WriteLog(new TraceLog() { Information = jobName + " end. Elapsed: " + stopWatch.ElapsedMilliseconds.ToString() + "ms" });
                                }
                            }
                            // Reached when the loop ends normally or through break. Completion is
                            // reported only when no laser failed.
                            if (exceptions.Count() < 1)
                            {
                                isCompleted = true;
                            }
                        }
                        finally
                        {
                            // Reset device settings.
                            try
                            {
                                // The revolver returns to the lens that was selected before
                                // calibration, and Z may go to its first position. Laser
                                // enhancement is set back to the channel acquisition setting, not
                                // to the value it had before.
                                this.ChangeRevolverPos(currentLens.RevolverPosition.Value, true);
                                this.SetLaserEnhance(MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoLaserEnhancement);
                            }
                            finally
                            {
                                // Set in an inner finally so the dialog callback is released even
                                // if restoring the revolver or laser enhancement throws.
                                are.Set();
                            }
                        }
                    });
                    // running loop on background thread.
                    await Task.Run(taskAct, ct);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // An exception that escapes the worker action, apart from cancellation, is
                    // logged and listed under the name "Task" in the result box.
                    Provider.Current.WriteLog(new HandledException()
                    {
                        Information = this.GetType().Name,
                        InnerException = ex
                    });
                    exceptions.Add(new Tuple<string, Exception>("Task", ex));
                }
                finally
                {
                    // closing dialog
                    msgdlg.Close(); // processing will back caller thread

                    // finalize logic at completion. Do you show information?
                    completedAct(isCompleted, CancelBtnPushed, exceptions);
                }
            }
        }

        /// <summary>
        /// Z moves to its center before the revolver turns, then optionally to its first position.
        /// Calibration uses false to keep Z at center and true when restoring.
        /// </summary>
        private void ChangeRevolverPos(int param, bool isAllowMovingZFirstPos)
        {
            MainViewModel.Current.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.ZCenter);
            MainViewModel.Current.DeviceManager.DeviceMSRevolver.SetPos(param);
            if (isAllowMovingZFirstPos)
            {
                MainViewModel.Current.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.ZFirst);
            }
        }

        /// <summary>
        /// Builds the laser enhancement action list for the given state and runs it at once.
        /// </summary>
        private void SetLaserEnhance(bool isOn)
        {
            MainViewModel.Current.ActionListMaker.MakeActionListLaserEnhancement(isOn).Exec();
        }

        public RelayCommand<object> objectiveLensExchangeCommand;
        public ICommand ObjectiveLensExchangeCommand
        {
            get
            {
                if (objectiveLensExchangeCommand == null)
                {
                    objectiveLensExchangeCommand = new RelayCommand<object>(
                        (param) => { ObjectiveLensExchange(); },
                        (param) =>
                        {
                            // Exchange is offered only when measurement is idle or initial, the
                            // laser interlock is not locked, the machine is CQV and objective
                            // lenses are detected automatically. The same check later decides when
                            // the exchange is over and whether the door may unlock.
                            return MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial()
                                && MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status != EInterlockStatus.Locked
                                && MainViewModel.Current.EquipmentProvider.MachineType.IsCQV()
                                && MainViewModel.Current.EquipmentProvider.Config.ObjectiveLensAutomaticDetection;
                        });
                }
                return objectiveLensExchangeCommand;
            }
        }

        /// <summary>
        /// Parks the hardware for a lens change, shows the exchange dialog, then waits until the
        /// exchange conditions hold again or the user gives up, and finally restores the stage,
        /// lens conditions, cameras and door.
        /// </summary>
        public void ObjectiveLensExchange()
        {
            var mVm = MainViewModel.Current.MeasurementViewModel;
            var device = MainViewModel.Current.DeviceManager;

            // record temporary position
            List<int> tempXYStagePosition = null;
            // The monitoring mode is saved so it can be restored after the dialog. In between,
            // timer rounds only check the connection.
            var isConnectionMonitoringOnly = this.IsConnectionMonitoringOnly;
            if (MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected)
            {
                // An interlock reading of 1 means the door or cover is open. The exchange stops
                // with an alarm before anything moves.
                if (device.DeviceUtility.GetInterlock() == 1)
                {
                    Provider.Current.RaiseAlarm(AlarmDefines.DoorCoverIsOpen);
                    return;
                }

                // ObjectiveLens move to Center.(for WIL)
                Action action = () =>
                {
                    // The door is locked first, and the one-second pause gives it time before
                    // monitoring is limited and the devices move.
                    MainViewModel.Current.MainCommands.SetDoorLocked.Execute(true);
                    Thread.Sleep(1000);
                    this.IsConnectionMonitoringOnly = true;
                    // Waits for any environment round that is already running to finish, so no
                    // status query runs while the camera is disconnected and the stage moves.
                    this.ResetAndWaitEnvironmentTimer();
                    var cvm = MainViewModel.Current.ConnectionManagerViewModel;
                    if (cvm.IsCheckCameraConnectionAtPowerOff(false))
                    {
                        cvm.DisconnectCamera();                        
                    }

                    MainViewModel.Current.DisposeWaterImmersionLens(mVm.ObjectiveLenses);
                    device.DeviceZMotor.SetPos(IZMotor_Pos.ZCenter);
                    device.DeviceMSRevolver.SetPos(6);
                    // The stage position is read before moving to the lens-change position. It is
                    // captured by the lambda, so it stays null when the equipment is not connected
                    // and no restore move happens later.
                    tempXYStagePosition = device.DeviceStage.GetMove(0);
                    device.DeviceStage.SetPos(0, IStage_Pos.ObjectiveLensChange);
                };
                // The parking steps run under a please-wait dialog. The exchange dialog below
                // opens only after this call returns.
                MainViewModel.Current.RunActionWithDialogMessage(action, Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatusO_PleaseWait, true);
            }

            // Open ExchangeObjectiveLensDialog
            var dlg = new OW.Views.ExchangeObjectiveLensDialog();
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();

            // Monitoring goes back to its saved mode before the retry loop, so timer rounds
            // refresh the interlock and measurement state that the loop's CanExecute checks read.
            this.IsConnectionMonitoringOnly = isConnectionMonitoringOnly;

            // "Exchange Objective Lens" is able to execute?
            var returnToObserbation = true;
            // Each pass raises a retry alarm. OK checks the conditions again and Cancel leaves the
            // loop. The loop ends when the exchange conditions hold again or the user cancels;
            // either way the finalize step runs.
            while (!ObjectiveLensExchangeCommand.CanExecute(null) && returnToObserbation)
            {
                Provider.Current.RaiseAlarm(AlarmDefines.DeviceCommunicationRetry, true,
                     new EDialogButton[] { EDialogButton.OK, EDialogButton.Cancel },
                    (button) =>
                    {
                        returnToObserbation = button == EDialogButton.OK;
                    });
            }
            FinalizeObjectiveLensExchange(mVm.CurrentObjectiveLens, tempXYStagePosition);
        }

        /// <summary>
        /// Every step is guarded by the outer catch. A failure is written to the trace log, and the
        /// steps after it, including the door unlock, are skipped.
        /// </summary>
        private void FinalizeObjectiveLensExchange(ObjectiveLensViewModel currentLens, List<int> tempXYStagePosition)
        {
            try {
                var device = MainViewModel.Current.DeviceManager;
                if (MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected)
                {
                    // The stage is moved back only if a position was saved and the stage is still
                    // at the lens-change position. Z returns to center first.
                    if (tempXYStagePosition != null && device.DeviceStage.GetPos(0) == IStage_Pos.ObjectiveLensChange)
                    {
                        device.DeviceZMotor.SetPos(IZMotor_Pos.ZCenter);
                        device.DeviceStage.SetMove(0, tempXYStagePosition[0], tempXYStagePosition[1]);
                    }

                    var revolverPos = device.DeviceMSRevolver.GetPos();

                    // When the revolver reports a position other than the one of the lens the
                    // measurement view had before the exchange, that lens's conditions are applied
                    // again, which changes the objective lens.
                    if ((currentLens?.RevolverPositionNumber) != revolverPos)
                    {
                        // Apply the conditions of the revolver top objective.
                        MainViewModel.Current.ActionListMaker.MakeChangeObjectiveLens(
                            currentLens.Source
                            , MainViewModel.Current.AppModel.EquipmentProvider.OptionUnits.IsTemperatureControlUnit
                            , true
                            , true
                         ).Exec(); // async + context.Send() runnning at UI Thread is dead lock.
                    }

                    // re-assign camera because camera is changed by ExchangeObjectiveLensDialog
                    if (MainViewModel.Current.ConnectionManagerViewModel.IsCheckCameraConnectionAtPowerOff(false))
                    {
                        CameraAssignManager.Current.AssignCameraToEachChannel(MainViewModel.Current.ChannelAcquisitionSettingViewModel.AllChannels);
                    }

                    #region release door open process
                    // will be fired if door unlock is executable status
                    if (ObjectiveLensExchangeCommand.CanExecute(null))
                    {
                        // The door unlocks only when the exchange conditions hold, so it stays
                        // locked while measurement runs or the interlock is locked.
                        MainViewModel.Current.MainCommands.SetDoorLocked.Execute(false);
                    }
                    #endregion
                }
            }
            catch(Exception except)
            {
                Provider.Current.WriteLog(
                    new TraceLog() 
                    { ClassName = this.GetType().Name, 
                        MethodName = "FinalizeObjectiveLensExchange", 
                        Information = except.ToString()
                    }
                );
            }
        }

        #region XY Stage Speed
        /// <summary>
        /// Backed by the model. Setting it updates the shared list selection, including the water
        /// immersion entry, through UIThreadUtil.ExecInSTAThread.
        /// </summary>
        public int XYStageSpeed
        {
            get
            {
                return model.XYStageSpeed;
            }
            set
            {
                model.XYStageSpeed = value;
                this.RaisePropertyChanged("XYStageSpeed");
                UIThreadUtil.ExecInSTAThread(new Action(UpdateSpeedSettingInfo), null, true);
            }
        }

        /// <summary>
        /// A single instance is kept so that UpdateSpeedSettingInfo can add and remove the same
        /// object, and Contains and Remove find it by reference.
        /// </summary>
        private readonly SpeedSettingInfo waterImmersionLensSpeedSettingInfo = SpeedSettingInfo.GenDefaultWaterImmersionLens();
#pragma warning disable 1591
        /// <summary>
        /// The value 10 marks the speed number reserved for automatic speed control with a water
        /// immersion lens. InitializeStageSpeed and UpdateSpeedSettingInfo treat this number
        /// specially.
        /// </summary>
        public enum MotorSpeedForWaterImmersionLens
        {
            Original = 10
        };

        /// <summary>
        /// The integer values are compared with the temperature table type read from the device.
        /// PP_201201 is the default for MicroPlateTemperatureControlMethodNumber, which is used
        /// when that read fails.
        /// </summary>
        public enum EMPTempCtrlMethod
        {
            BioImaging = 1,
            Gunma = 2,
            PP_201201 = 3
        };
#pragma warning restore 1591
        /// <summary>
        /// One entry of the stage speed choice list. Number is the speed number sent to the device
        /// and stored in the protocol, and the optional velocity and acceleration are shown only
        /// when known.
        /// </summary>
        public class SpeedSettingInfo
        {
            public int Number { get; set; }
            public decimal? Velocity { get; set; }
            public decimal? Acceleration { get; set; }
            public string Comment { get; set; }
            // For display
            public override string ToString()
            {
                // Example: Number 0, Velocity 4, Acceleration 1 and Comment "(Slow)" display as "0
                // - 4mm/s, 1mm/ss, (Slow)". A CQV entry without values displays as "1 - (Slow)".
                var v= this.Velocity.HasValue ? string.Format("{0}mm/s, ", this.Velocity.Value) : "";
                var a = this.Acceleration.HasValue ? string.Format("{0}mm/ss, ", this.Acceleration.Value) : "";
                return string.Format("{0} - {1}{2}{3}", this.Number, v, a, this.Comment);
            }
            public bool Visible { get; set; }
            public bool NumberVisible { get; set; } = true;

            /// <summary>
            /// Four fixed speeds numbered 0 to 3, from 4 to 20 mm/s. Number 3 is marked as the
            /// default.
            /// </summary>
            public static List<SpeedSettingInfo> GenDefaultList()
            {
                var velocity0 = 4;  // mm/s
                var acceleration1 = 1; // mm/s
                var velocity1 = 8;  // mm/s
                var acceleration2 = 2; // mm/s 
                var velocity2 = 12; // mm/s
                var acceleration3 = 3; // mm/s 
                var velocity3 = 20; // mm/s
                var acceleration4 = 25;  // mm/s
                var speedSetting = new List<SpeedSettingInfo>()
                {
                    new SpeedSettingInfo() { Number = 0, Velocity = velocity0, Acceleration=acceleration1, Comment="(Slow)" , Visible = true },
                    new SpeedSettingInfo() { Number = 1, Velocity = velocity1, Acceleration=acceleration2, Comment="" , Visible = true },
                    new SpeedSettingInfo() { Number = 2, Velocity = velocity2, Acceleration=acceleration3, Comment="" , Visible = true },
                    new SpeedSettingInfo() { Number = 3, Velocity = velocity3, Acceleration=acceleration4, Comment="(Fast,Default)", Visible = true },
                };
                return speedSetting;
            }

            /// <summary>
            /// CQV offers only numbers 1 to 3, so a stored speed of 0 matches no entry and the
            /// selection becomes null.
            /// </summary>
            public static List<SpeedSettingInfo> GenDefaultListCQV()
            {
                var speedSetting = new List<SpeedSettingInfo>()
                {
                    // Velocity and Acc are masked since they are different for each objective lens and aspect.
                    new SpeedSettingInfo() { Number = 1, Comment="(Slow)" , Visible = true },
                    new SpeedSettingInfo() { Number = 2, Comment="" , Visible = true },
                    new SpeedSettingInfo() { Number = 3, Comment="(Fast,Default)", Visible = true }
                };
                return speedSetting;
            }

            /// <summary>
            /// The water immersion entry uses number 10 and hides its number, so it displays only
            /// by its comment.
            /// </summary>
            public static SpeedSettingInfo GenDefaultWaterImmersionLens()
            {
                var speedSetting = new SpeedSettingInfo()
                {
                    Number = (int)MotorSpeedForWaterImmersionLens.Original,
                    Comment = "Auto Speed Control",
                    Visible = true,
                    NumberVisible = false
                };
                return speedSetting;
            }
        }

        private ObservableCollection<SpeedSettingInfo> speedSettingInfoList;
        public ObservableCollection<SpeedSettingInfo> SpeedSettingInfoList
        {
            get { return this.speedSettingInfoList; }
            set
            {
                this.speedSettingInfoList = value;
                this.RaisePropertyChanged("SpeedSettingInfoList");
            }
        }

        private SpeedSettingInfo selectedSpeedSettingInfo = null;
        public SpeedSettingInfo SelectedSpeedSettingInfo
        {
            get
            {
                // When the selection is null, it is looked up again from the current speed on each
                // read. SingleOrDefault throws if two entries share a number and returns null if
                // none matches.
                if (selectedSpeedSettingInfo == null)
                {
                    var selected = this.speedSettingInfoList?.SingleOrDefault(item => item.Number == this.XYStageSpeed);
                    selectedSpeedSettingInfo = selected;
                }
                return selectedSpeedSettingInfo;
            }
            set
            {
                this.selectedSpeedSettingInfo = value;
                this.RaisePropertyChanged("SelectedSpeedSettingInfo");
            }
        }

        private SpeedSettingInfo previousSelectedSpeedSettingInfo; // Previous speed (for cancel editing)

        private bool isSpeedParamEditing;
        public bool IsSpeedParamEditing
        {
            get { return this.isSpeedParamEditing; }
            set
            {
                this.isSpeedParamEditing = value;
                this.RaisePropertyChanged("IsSpeedParamEditing");
            }
        }

        private bool isXYStageControlEnabled = true;
        public bool IsXYStageControlEnabled
        {
            get { return isXYStageControlEnabled; }
            set
            {
                this.isXYStageControlEnabled = value;
                this.RaisePropertyChanged("IsXYStageControlEnabled");
            }
        }
        private int previousXYStageSpeed;
        public int PreviousXYStageSpeed
        {
            get { return this.previousXYStageSpeed; }
            set
            {
                this.previousXYStageSpeed = value;
                this.RaisePropertyChanged("PreviousXYStageSpeed");
            }
        }

        /// <summary>
        /// Field behind SetStageSpeedCommand. EditingStartCancel_Execute calls it directly, so the
        /// command property must have been read before editing starts or is canceled.
        /// </summary>
        public DelegateCommand<string> setStageSpeedCommand;
        /// <summary>
        /// Command to set XYStage Speed
        /// </summary>
        public ICommand SetStageSpeedCommand
        {
            get
            {
                if (setStageSpeedCommand == null)
                    setStageSpeedCommand = new DelegateCommand<string>(SetXYStageSpeedCommand_Execute, SetXYStageSpeedCommand_CanExecute);
                return setStageSpeedCommand;
            }
        }

        /// <summary>
        /// Return true XYStageSpeed param is editable 
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool SetXYStageSpeedCommand_CanExecute(string parameter)
        {
            // Applying a speed is possible only during an edit, and only when measurement is idle
            // or paused with the equipment connected.
            return IsIdleOrPauseAndConnected && IsSpeedParamEditing;
        }

        /// <summary>
        /// Commmand to Set Speed of XYStage
        /// </summary>
        /// <param name="parameter"></param>
        public void SetXYStageSpeedCommand_Execute(string parameter)
        {
            try
            {
                Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = GetType().ToString(),
                    MethodName = MethodInfo.GetCurrentMethod().Name,
                    Information = parameter.ToString()
                });
                // Editing ends before the device call, so a failed apply also leaves edit mode.
                IsSpeedParamEditing = false;

                // Uses the field, not the property, so a null selection is not looked up again and
                // causes an exception, which the catch below reports. The new speed is then stored
                // as the protocol's XY move mode.
                SetXYStageSpeed(selectedSpeedSettingInfo.Number);
                // save xystage setting in protocol
                MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.XYStageControlParameter.MoveMode = (XYStageControlParameter.EXYStageMoveMode)this.XYStageSpeed;
            }
            catch (Exception except)
            {
                Provider.Current.WriteLog(new HandledException
                {
                    InnerException = except
                });
                MessageBox.Show(Application.Current.MainWindow, except.Message, Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatusS_SetXYSpeed, MessageBoxButton.OK, MessageBoxImage.Error);
                // cancel laser enhancement
                MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoLaserEnhancement = false;
            }
        }

        public DelegateCommand<bool> editingStartCancelCommand;
        public ICommand EditingStartCancelCommand
        {
            get
            {
                if (editingStartCancelCommand == null)
                    editingStartCancelCommand = new DelegateCommand<bool>(EditingStartCancel_Execute);
                return editingStartCancelCommand;
            }
        }
        /// <summary>
        /// Execution of edit start or edit cancel
        /// </summary>
        /// <param name="start">
        /// true : Editing Start
        /// false : Editing Cancel
        /// </param>
        public void EditingStartCancel_Execute(bool start)
        {
            // Starting an edit remembers the selection and canceling restores it. The stage itself
            // is not touched in either case.
            if (start)
            {
                previousSelectedSpeedSettingInfo = SelectedSpeedSettingInfo;
            }
            else
            {
                SelectedSpeedSettingInfo = previousSelectedSpeedSettingInfo;
            }
            // Update UI
            Action act = () =>
            {
                setStageSpeedCommand.RaiseCanExecuteChanged();
            };
            // RaiseCanExecuteChanged is marshalled to the application dispatcher thread when it is
            // called from another thread.
            if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
            {
                Application.Current.Dispatcher.Invoke(act);
            }
            else
            {
                act();
            }
        }

        /// <summary>
        /// Picks the list for the machine type and then the starting speed from the protocol's XY
        /// move mode.
        /// </summary>
        private void InitializeStageSpeed(EquipmentProvider equipmentProvider)
        {
            if (equipmentProvider.IsCQV)
            {
                SpeedSettingInfoList = new ObservableCollection<SpeedSettingInfo>(SpeedSettingInfo.GenDefaultListCQV());
            }
            else
            {
                SpeedSettingInfoList = new ObservableCollection<SpeedSettingInfo>(SpeedSettingInfo.GenDefaultList());
            }
            var p = (int)MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.XYStageControlParameter.MoveMode;
            // A protocol holding the water immersion number 10 is not used as the start speed. The
            // default move mode of a new XYStageControlParameter is used in its place.
            if (p != (int)MotorSpeedForWaterImmersionLens.Original)
            {
                XYStageSpeed = p;
                PreviousXYStageSpeed = p;
            }
            else
            {
                var initialSpeed = (int)XYStageControlParameter.GenDefault().MoveMode;
                XYStageSpeed = initialSpeed;
                PreviousXYStageSpeed = initialSpeed;
            }
        }

        /// <summary>
        /// The device action runs first, and the model value changes only when it does not throw.
        /// </summary>
        private void SetXYStageSpeed(int speed)
        {
            // try change speed
            MainViewModel.Current.ActionListMaker.MakeXYStageSpeed(speed).Exec();
            XYStageSpeed = speed;
        }

        /// <summary>
        /// Keeps the list and selection in line with the current speed. The water immersion entry
        /// is present only while the speed is 10 and is removed as soon as any other speed is set.
        /// </summary>
        private void UpdateSpeedSettingInfo()
        {
            if (speedSettingInfoList is null)
            {
                return;
            }
            // The literal 10 has the same value as MotorSpeedForWaterImmersionLens.Original.
            if (this.XYStageSpeed == 10)
            {
                if (!speedSettingInfoList.Contains(waterImmersionLensSpeedSettingInfo))
                {
                    speedSettingInfoList.Add(waterImmersionLensSpeedSettingInfo);
                }
                this.SelectedSpeedSettingInfo = waterImmersionLensSpeedSettingInfo;
            }
            else
            {
                // The selection is made before the water immersion entry is removed. A speed with
                // no matching entry leaves the selection null.
                var tmp = speedSettingInfoList.SingleOrDefault(item => item.Number == this.XYStageSpeed);
                this.SelectedSpeedSettingInfo = tmp;
                speedSettingInfoList.Remove(waterImmersionLensSpeedSettingInfo);
            }
        }
        #endregion


        #region Chamber(Incubator) status

        public override ECoverType IncubatorType { get { return ECoverType.GloveBox; } }

        public override EquipmentStatusViewModelBase Companion
        {
            // The handling unit's view model acts as the companion, so it is null on equipment
            // without one.
            get { return DataContextOfHandler; }
        }

        /// <summary>
        /// Sets the flow of the T_CONT gas channel on the shared device, which is used here as a
        /// handling device. The decimal flow is converted to float.
        /// </summary>
        public override void TakeInCO2ToLoader(decimal flow)
        {
            (EquipmentStatusViewModelBase.Device as IHandlingDeviceFunctions).FlowController.SetFlow(
                    GasMixerFlowCh.T_CONT, (float)flow);
        }

        /// <summary>
        /// Act as Jig or not.
        /// </summary>
        public JigModeType JigMode { get { return this.jigMode; } set { this.jigMode = value; } }
        /// <summary>
        /// Only GetAddtionalAttachmentID reads this, to pick the jig attachment ID for the current
        /// mode.
        /// </summary>
        private JigModeType jigMode = JigModeType.NotJig;

        #region Show CurrentTemperature_degree
        public NumericSettingItemBase<decimal> CameraTemperature_degree
        {
            get
            {
                return this.model.CameraTemperature_degree;
            }
            set
            {
                this.model.CameraTemperature_degree = value;
                this.RaisePropertyChanged("CameraTemperature_degree");
            }
        }
        #endregion

        #region CameraTemperature

        /// <summary>
        /// The three camera lists below are stored in the model and replaced only in the
        /// constructor. Query rounds change their elements in place, which raises no
        /// property-change notification.
        /// </summary>
        public List<decimal> SettingCameraTemperature_degree
        {
            get
            {
                return this.model.SettingCameraTemperature_degree;
            }
            private set
            {
                this.model.SettingCameraTemperature_degree = value;
                this.RaisePropertyChanged("SettingCameraTemperature_degree");
            }
        }

        public List<string> CameraTemperatureStatus
        {
            get
            {
                return this.model.CameraTemperatureStatus;
            }
            private set
            {
                this.model.CameraTemperatureStatus = value;
                this.RaisePropertyChanged("CameraTemperatureStatus");
            }
        }

        public List<decimal> CurrentCameraTemperature_degree
        {
            get
            {
                return this.model.CurrentCameraTemperature_degree;
            }
            private set
            {
                this.model.CurrentCameraTemperature_degree = value;
                this.RaisePropertyChanged("CurrentCameraTemperature_degree");
            }
        }

        /// <summary>
        /// Unlike the lists above, the visibility and stability lists are fields of this class, not
        /// of the model.
        /// </summary>
        private List<bool> _isCameraTemperatureSettingVisible;
        public List<bool> IsCameraTemperatureSettingVisible
        {
            get { return this._isCameraTemperatureSettingVisible; }
            private set
            {
                // The check compares list references, so changing elements in place never
                // notifies. Only assigning a different list does.
                if (this._isCameraTemperatureSettingVisible == value)
                {
                    return;
                }
                this._isCameraTemperatureSettingVisible = value;
                this.RaisePropertyChanged("IsCameraTemperatureSettingVisible");
            }
        }

        private List<decimal> cameraTempertureStability_deg;
        public List<decimal> CameraTemperatureStability_deg
        {
            get { return this.cameraTempertureStability_deg; }
            private set { this.cameraTempertureStability_deg = value; }
        }
        #endregion

        /// <summary>More specific name version of <see cref="MainViewModel.IsIdleOrPauseAndConnected"/></summary>
        public bool IsIdleOrPause
        {
            get
            {
                return this.MeasurementContextViewModel.MeasurementStatus.Status.IsIdleOrPaused();
            }
        }

        private MeasurementContextViewModel measurementContextViewModel;
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return this.measurementContextViewModel;
            }
            set
            {
                // Every assignment adds two more handlers to the new context's measurement status,
                // so the idle properties are re-notified whenever that status changes.
                this.measurementContextViewModel = value;
                this.measurementContextViewModel.MeasurementStatus.SatusChanged
                    += (sender, args) => this.RaisePropertyChanged(nameof(IsIdleOrPause));
                this.measurementContextViewModel.MeasurementStatus.SatusChanged
                    += (sender, args) => this.RaisePropertyChanged(nameof(IsIdleAndConnected));
            }
        }

        public override bool IsIdleAndConnected
        {
            get
            {
                // Idle only, unlike IsIdleOrPause, and equipment connected, both read from the
                // context set through MeasurementContextViewModel.
                return this.MeasurementContextViewModel.MeasurementStatus.Status.IsIdle() && this.MeasurementContextViewModel.EcquipmentStatus.Status.IsConnected();
            }
        }
        public bool UseDummySerialDevice { get { return this.model.UseDummySerialDevice; } set { this.model.UseDummySerialDevice = value; this.RaisePropertyChanged("UseDummySerialDevice"); } }


        #region Show MicroPlateTemperatureControl

        /// <summary>
        /// Static, so every instance shares this fallback. GetTempTableType uses it when the device
        /// cannot report its table type.
        /// </summary>
        public static int MicroPlateTemperatureControlMethodNumber { get; set; } = (int)EMPTempCtrlMethod.PP_201201;
        public float LowerTemperature { get; set; }


        #endregion

        #region Show EnvironmentMonitor

        // Control parameter
        private readonly string[] UncontrollableSettingTemperatureCameras = { "ORCA_Flash", "ORCA_Fusion" };

        /// <summary>
        /// Checked at the start of every tick, before the tick counter advances, so while it is
        /// true the counter does not move and no round runs.
        /// </summary>
        private bool isSuspendEnvironmentMonitor = false;
        public bool IsSuspendEnvironmentMonitor
        {
            get
            {
                return this.isSuspendEnvironmentMonitor;
            }
            set
            {
                this.isSuspendEnvironmentMonitor = value;
            }
        }

        /// <summary>
        /// When true, ticks still check and restore the connection but skip the equipment status
        /// and environment queries. Lens exchange sets it for the time the hardware is parked.
        /// </summary>
        private bool isConnectionMonitoringOnly = false;
        public bool IsConnectionMonitoringOnly
        {
            get
            {
                return this.isConnectionMonitoringOnly;
            }
            set
            {
                this.isConnectionMonitoringOnly = value;
            }
        }

        public Welbetor.LS.ICM.Model.Models.EEcquipmentStatus EquipmentConnectionStatus
        {
            get
            {
                return MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status;
            }
        } 
        
        public Welbetor.LS.ICM.Devices.DeviceInterface.SystemState EquipmentSystemState
        {
            get {
                return MainViewModel.Current.MeasurementContextViewModel.EquipmentSystemState.Status;
            }
        }

        public Welbetor.LS.ICM.Model.Models.EInterlockStatus EquipmentInterlockStatus
        {
            get
            {
                return MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status;
            }
        }

        /// <summary>
        /// Only connection status and system state are re-notified. The interlock status is not
        /// included.
        /// </summary>
        public void UpdateEquipmentConnectionStatus()
        {
            this.RaisePropertyChanged(nameof(EquipmentConnectionStatus));
            this.RaisePropertyChanged(nameof(EquipmentSystemState));
        }

        private bool? hasWaterSupplySyringe = null;
        private bool? hasDrainageSyringe = null;

        public bool HasWaterSupplySyringe
        {
            get
            {
                // The motor-existence query runs once. A failed query is swallowed and leaves the
                // cache null, so the next read tries again. Only a reply of 1 counts as present.
                if (this.hasWaterSupplySyringe is null)
                {
                    try
                    {
                        this.hasWaterSupplySyringe = MainViewModel.Current.DeviceManager.DeviceUtility.GetMotorExist(23)
                            == 1 ? true : false;
                    }
                    catch { }
                }
                // False both when the query failed and when the motor is reported absent.
                return this.hasWaterSupplySyringe.HasValue && this.hasWaterSupplySyringe.Value;
            }
        }
        public bool HasDrainageSyringe
        {
            get
            {
                // Cached and retried on failure in the same way as HasWaterSupplySyringe, for the
                // drainage motor.
                if (this.hasDrainageSyringe is null)
                {
                    try
                    {
                        this.hasDrainageSyringe = MainViewModel.Current.DeviceManager.DeviceUtility.GetMotorExist(24)
                            == 1 ? true : false;
                    }
                    catch { }
                }
                return this.hasDrainageSyringe.HasValue && this.hasDrainageSyringe.Value;
            }
        }
        #endregion

        #region CO2 Concentration

        public RelayCommand<string> switchCO2ControlCommand;
        public RelayCommand<string> switchFlowControlCommand;
        public RelayCommand<object> setCO2GasflowCommand;
        public RelayCommand<object> setCO2ConcentrationCommand;

        public override RelayCommand<string> SwitchCO2ControlCommand
        {
            get
            {
                // Built once. It is then re-evaluated whenever the measurement or equipment status
                // changes, so the toggle enables and disables itself without polling.
                if (switchCO2ControlCommand == null)
                {
                    switchCO2ControlCommand = new DelegateCommand<string>(SwitchCO2ControlCommand_Execute, SwitchCO2ControlCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => switchCO2ControlCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += (sender, arg) => switchCO2ControlCommand.RaiseCanExecuteChanged();
                }
                return switchCO2ControlCommand;
            }
        }

        public bool SwitchCO2ControlCommand_CanExecute(string parameter)
        {
            // Raising these notifications from CanExecute makes every re-evaluation also refresh
            // the enabled-state bindings of the CO2 control UI. The disabled-state property is
            // raised only on non-CQV machines.
            RaisePropertyChanged("IsCO2CtrlUIEnabled");
            if (!MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
            {
                RaisePropertyChanged("IsCO2CtrlUIDisabled");
            }
            return this.CanControlGasMixer;
        }

        public void SwitchCO2ControlCommand_Execute(string parameter)
        {
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = MethodInfo.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            // "ON" and "OFF" both lead to the same controller call. Any other value is only
            // logged.
            switch (parameter)
            {
                case "ON":
                    SetCO2ControllerWithTryCatch();
                    break;
                case "OFF":
                    SetCO2ControllerWithTryCatch();
                    break;
            }
        }
        
        public override RelayCommand<string> SwitchFlowControlCommand
        {
            get
            {
                if (switchFlowControlCommand == null)
                {
                    switchFlowControlCommand = new DelegateCommand<string>(SwitchFlowControlCommand_Execute, SwitchFlowControlCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => switchFlowControlCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += (sender, arg) => switchFlowControlCommand.RaiseCanExecuteChanged();
                }
                return switchFlowControlCommand;
            }
        }

        public bool SwitchFlowControlCommand_CanExecute(string parameter)
        {
            // Like the CO2 toggle, every CanExecute query also refreshes both flow-control UI
            // enabled states.
            RaisePropertyChanged("IsFlowCtrlUIEnabled");
            RaisePropertyChanged("IsFlowCtrlUIDisabled");
            return CanControlGasMixer;
        }

        public void SwitchFlowControlCommand_Execute(string parameter)
        {
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = MethodInfo.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            // As with the CO2 switch, both values lead to the same call and any other value only
            // produces the log entry.
            switch (parameter)
            {
                case "ON":
                    SetCO2ControllerWithTryCatch();
                    break;
                case "OFF":
                    SetCO2ControllerWithTryCatch();
                    break;
            }
        }
        
        public override RelayCommand<object> SetCO2GasflowCommand
        {
            get
            {
                if (setCO2GasflowCommand == null)
                {
                    setCO2GasflowCommand = new RelayCommand<object>(SetCO2GasflowCommand_Execute, SetCO2GasflowCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => setCO2GasflowCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += (sender, arg) => setCO2GasflowCommand.RaiseCanExecuteChanged();
                }
                return setCO2GasflowCommand;
            }
        }
        /// <summary>
        /// Gas flow can be applied only when the gas mixer can be controlled, a CO2 control unit is
        /// fitted and the flow field is in edit mode.
        /// </summary>
        public bool SetCO2GasflowCommand_CanExecute(object parameter)
        {
            return CanControlGasMixer && MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit && this.EditableCO2Gasflow;
        }

        public void SetCO2GasflowCommand_Execute(object parameter)
        {
            // The parameter is unboxed as decimal, so the view must pass a boxed decimal. A boxed
            // double or string throws InvalidCastException.
            var gasFlow = (decimal)parameter;

            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = MethodInfo.GetCurrentMethod().Name,
                Information = gasFlow.ToString()
            });

            if (IsCO2CtrlMountedAndDisabled && IsChamberMounted)
            {
                // Turn off Concentration limited by conditions CO2 control unit Mounting + Disable + Chamber connection only
               SetCO2((decimal)0.0, gasFlow);
            }
            else
            {
                SetCO2(SettingCO2Concentration_percent, gasFlow);
            }
            // The new flow is stored only after SetCO2 returns, so a failed device call keeps the
            // previous setting. Edit mode then ends.
            SettingCO2Gasflow_mlPerMin = gasFlow;
            this.EditableCO2Gasflow = false;
        }

       /// <summary>
       /// Concentration Command
       /// </summary>
        public override RelayCommand<object> SetCO2ConcentrationCommand
        {
            get
            {
                if (setCO2ConcentrationCommand == null)
                {
                    setCO2ConcentrationCommand = new RelayCommand<object>(SetCO2ConcentrationCommand_Execute, SetCO2ConcentrationCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => setCO2ConcentrationCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += (sender, arg) => setCO2ConcentrationCommand.RaiseCanExecuteChanged();
                }
                return setCO2ConcentrationCommand;
            }
        }

        public bool SetCO2ConcentrationCommand_CanExecute(object parameter)
        {
            // Concentration can be applied only when the CO2 unit is mounted and enabled and the
            // concentration field is in edit mode.
            return CanControlGasMixer && IsCO2CtrlMountedAndEnabled && this.EditableCO2Concentration;
        }

        public void SetCO2ConcentrationCommand_Execute(object parameter)
        {
            var concentration = (decimal)parameter;

            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = MethodInfo.GetCurrentMethod().Name,
                Information = concentration.ToString()
            });

            // The device is set first with the current flow, and the stored concentration changes
            // only when that call does not throw. The parameter must be a boxed decimal here too.
            this.SetCO2(concentration, SettingCO2Gasflow_mlPerMin);
            SettingCO2Concentration_percent = concentration;
            this.EditableCO2Concentration = false;
        }

        public ICO2ConcentrationBooster Co2ConcentrationBooster
        {
            get
            {
                // Created on first use from the stage incubator device and the boost parameters.
                // The factory receives true for every machine type other than ISI.
                if (co2ConcentrationBooster == null)
                {
                    co2ConcentrationBooster = new Co2ConcentrationBoosterFactory()
                        {
                            IStageIncubator = MainViewModel.Current.DeviceManager.DeviceStageIncubator,
                            Parameter = MainViewModel.Current.AppModel.SettingProvider.CompatibleCV1000.Co2ConcentrationBoostParameter,
                        }.CreateBooster(MainViewModel.Current.EquipmentProvider.MachineType != EMachineType.ISI);
                }
                return co2ConcentrationBooster;
            }
        }
        private ICO2ConcentrationBooster co2ConcentrationBooster;
        #endregion

        #region WaterSupply
        public DelegateCommand<bool> setWaterSupplyEnvironmentTableCommand;
        public DelegateCommand<bool> waterSupplyCommand;
        private bool waterSupplyHasError;

        public ICommand SetWaterSupplyEnvironmentTableCommand
        {
            get
            {
                if (setWaterSupplyEnvironmentTableCommand == null)
                {
                    setWaterSupplyEnvironmentTableCommand = new DelegateCommand<bool>(SetWaterSupplyEnvironmentTableCommand_Execute, SetWaterSupplyEnvironmentTableCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => setWaterSupplyEnvironmentTableCommand.RaiseCanExecuteChanged();
                }
                return setWaterSupplyEnvironmentTableCommand;
            }
        }

        public bool SetWaterSupplyEnvironmentTableCommand_CanExecute(bool parameter)
        {
            return this.IsIdleOrPauseAndConnected;
        }

        public void SetWaterSupplyEnvironmentTableCommand_Execute(bool parameter)
        {
            // The Japanese comment below says a restart is run to avoid an anomaly when a humidity
            // item outside the controlled set is operated.
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = MethodInfo.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            var isWaterSupplyEnabled = this.IsWaterSupplyEnabled.Value;
            SetTemperatureController();//制御対象外の湿度制御項目を操作時、アノマリーになるのを回避するためにリスタートを実行
        }

        /// <summary>
        /// Start and stop water supply
        /// </summary>
        public ICommand WaterSupplyCommand
        {
            get
            {
                if (waterSupplyCommand == null)
                {
                    waterSupplyCommand = new DelegateCommand<bool>(WaterSupplyCommand_Execute, WaterSupplyCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => waterSupplyCommand.RaiseCanExecuteChanged();
                }
                return waterSupplyCommand;
            }
        }

        /// <summary>
        /// Water supply commands can be executed?
        /// </summary>
        public bool WaterSupplyCommand_CanExecute(bool parameter)
        {
            var viewModel = MainViewModel.Current.MeasurementContextViewModel;
            // Water supply can run only when connected with the interlock cleared and while
            // measurement is idle or already in the WaterSupply state.
            return viewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected
                && viewModel.InterlockStatus.Status == EInterlockStatus.Cleared
                && (viewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                    || viewModel.MeasurementStatus.Status == EMeasurementStatus.WaterSupply);
        }

        /// <summary>
        /// Water supply comman's Execute
        /// </summary>
        /// <param name="parameter">Water supply status</param>
        public void WaterSupplyCommand_Execute(bool parameter)
        {
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = MethodInfo.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            WaterSupplyRun();
        }

        /// <summary>
        /// Execute Water supply run coomand and start upply and show Dialog
        /// </summary>
        private void WaterSupplyRun()
        {
            var device = MainViewModel.Current.DeviceManager;
            // The error flag is cleared before the dialog starts. The preparation action sets it,
            // and the display-update and completion callbacks read it to choose their message and
            // whether to restore the hardware.
            this.waterSupplyHasError = false;

            var dialog=new WaterSupplyMessageDialog();
            dialog.Message = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.DIALOG_WaterSupplyMessage_Run;
            dialog.IsButtonEnabled = false;
            dialog.DisplayUpdateEvent = WaterSupplyDisplayUpdate;
            dialog.CompleteEvent = WaterSupplyComplete;

            // Locks the door, brings Z to center, moves both stage axes to taught positions, sets
            // the top stage heater to position 2 and disconnects the camera if needed. Any device
            // exception only sets the error flag.
            var preTask = new Action(() =>
            {
                try
                {
                    MainViewModel.Current.MainCommands.SetDoorLocked.Execute(true);
                    device.DeviceZMotor.SetPos(IZMotor_Pos.ZCenter);
                    int xPos = device.DeviceStage.GetTeachingPos(2, 1)[0];
                    int yPos = device.DeviceStage.GetTeachingPos(1, 2)[0];
                    device.DeviceStage.SetMove(2, xPos);
                    device.DeviceStage.SetMove(1, yPos);
                    device.DeviceTopTopStageHeater.SetPos(2);

                    var cvm = MainViewModel.Current.ConnectionManagerViewModel;
                    if (cvm.IsCheckCameraConnectionAtPowerOff(false))
                    {
                        cvm.DisconnectCamera();                        
                    }
                }
                catch (Exception)
                {
                    //Access DeviceをCatchする
                    this.waterSupplyHasError = true;
                }
            });
            // The dialog receives the preparation action and calls back through DisplayUpdateEvent
            // and CompleteEvent, the methods below.
            dialog.ShowDialog(preTask);
        }
        private void WaterSupplyDisplayUpdate(WaterSupplyMessageDialog dialog)
        {
            // The dialog button becomes usable only at this point. The message tells apart a
            // failed preparation from a successful one.
            dialog.IsButtonEnabled = true;
            if (this.waterSupplyHasError)
            {
                dialog.Message = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.DIALOG_WaterSupplyMessage_UpdateMSG;
            }
            else
            {
                dialog.Message = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.DIALOG_WaterSupplyMessage_Update;
            }
        }

        /// <summary>
        /// Check Water supply is completed or not
        /// </summary>
        /// <param name="target">This window</param>
        private bool CheckWaterSupplyCompleted(Window target)
        {
            // Asks the user only when water supply cannot run now. Yes means go on anyway. The
            // window passed in owns the question box.
            bool canDoCommand = WaterSupplyCommand_CanExecute(false);
            if (!canDoCommand)
            {
                string mes = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatus_NotCompletedMSG1 + Environment.NewLine + Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatus_NotCompletedMSG2;
                canDoCommand = (System.Windows.MessageBox.Show(target, mes, "", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes);
            }
            return canDoCommand;
        }

        /// <summary>
        /// Operatioin after communication is completed
        /// </summary>
        private void WaterSupplyComplete()
        {
            var device = MainViewModel.Current.DeviceManager;
            // After a failed preparation, only the door is unlocked and the stage is not moved
            // back.
            if (this.waterSupplyHasError)
            {
                MainViewModel.Current.MainCommands.SetDoorLocked.Execute(false);
                return;
            }
            try
            {
                // The cached stage position is invalidated first, because the stage was moved
                // directly to taught positions. Then Z goes to center, the stage to the watering
                // position, the heater to position 1 and Z to its first position, in that order.
                device.StageModel.InvalidateStagePosition();
                device.DeviceZMotor.SetPos(IZMotor_Pos.ZCenter);
                device.DeviceStage.SetPos(0, IStage_Pos.Watering);
                device.DeviceTopTopStageHeater.SetPos(1);
                device.DeviceZMotor.SetPos(IZMotor_Pos.ZFirst);
                if (MainViewModel.Current.ConnectionManagerViewModel.IsCheckCameraConnectionAtPowerOff(false))
                {
                    CameraAssignManager.Current.AssignCameraToEachChannel(MainViewModel.Current.ChannelAcquisitionSettingViewModel.AllChannels);
                }
            }
            catch (Exception)
            {
                // Any failure while restoring unlocks the door and shows an error box. On success
                // the door stays locked here.
                MainViewModel.Current.MainCommands.SetDoorLocked.Execute(false);
                System.Windows.MessageBox.Show(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatus_DoorMSG1 + Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatus_DoorMSG2, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion


        #region IEnvironmentMonitor メンバ
        public DelegateCommand<object> getEnvironmentCommand;
        public DelegateCommand<object> getEquipmentStasutCommand;

        public ICommand GetEnvironmentCommand
        {
            get
            {
                if (getEnvironmentCommand == null)
                {
                    getEnvironmentCommand = new DelegateCommand<object>(GetEnvironmentCommand_Execute, GetEnvironmentCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => getEnvironmentCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += (sender, arg) => getEnvironmentCommand.RaiseCanExecuteChanged();
                }
                return getEnvironmentCommand;
            }
        }

        public bool GetEnvironmentCommand_CanExecute(object parameter)
        {
            return this.IsIdleOrPauseOrSamplingAndConnected;
        }

        public void GetEnvironmentCommand_Execute(object parameter)
        {
            if (Thread.CurrentThread != Dispatcher.CurrentDispatcher.Thread)
            {
                Action act = () => QueryEnvironmentStatus();
                Application.Current.Dispatcher.Invoke(act);
            }
            else
            {
                // Runs this instance's query list and then, when there is a handling unit, that
                // unit's own environment queries.
                QueryEnvironmentStatus();
                DataContextOfHandler?.QueryEnvironmentStatus();
            }
        }

        /// <summary>
        /// Filled by EnvironmentTimerStart and run in order. An exception from one item stops the
        /// items after it for that call and reaches the caller.
        /// </summary>
        private List<Action> environmentStatusQueryItems = new List<Action>();
        private void QueryEnvironmentStatus()
        {
            this.environmentStatusQueryItems.ForEach((Action act) => { act(); });
        }

        /// <summary>
        /// Get the current temperature of the room inside Laser Unit.
        /// </summary>
        /// <returns>Current temperature (℃)</returns>
        public decimal GetCurrentRoomTemperature_degree()
        {
            // It is a temporary implementation. I can not be asked every time.
            if (this.model.CurrentRoomTemperature_degree == null)
            {
                // Only the first call reads channel 12 of the temperature controller. While the
                // model value is not null, later calls return it without asking the device.
                var temperatureController = MainViewModel.Current.DeviceManager.DeviceTemperatureControl;
                this.model.CurrentRoomTemperature_degree = (decimal)temperatureController.GetCurrentTemperature(12);
            }

            return (decimal)this.model.CurrentRoomTemperature_degree;
        }

        /// <summary>
        /// Reads the utility box temperature and both channels of the second temperature
        /// controller. A communication failure raises a caution alarm with the exception message
        /// and a single OK button, and does not stop the remaining queries.
        /// </summary>
        private void QueryICMInHousingTemperature()
        {
            try
            {
                EThermoSensorStatus statusOfUb = EThermoSensorStatus.UnknownError;
                float tempOfUb = 0;
                MainViewModel.Current.DeviceManager.DeviceUtilityBox.GetCurrentTemperature(
                    out tempOfUb, out statusOfUb);

                EThermoSensorStatus statusOfEtc = EThermoSensorStatus.UnknownError;
                float tempOfEtc = 0;
                var etc = MainViewModel.Current.DeviceManager.DeviceTemperatureControl2;
                etc.GetCurrentTemperature(ch: 1, current: out tempOfEtc, status: out statusOfEtc);
                etc.GetCurrentTemperature(ch: 2, current: out tempOfEtc, status: out statusOfEtc);
            }
            catch (Exception e)
            {
                var to = new EDialogButton[] { EDialogButton.OK };
                Provider.Current.RaiseAlarm(EAlarmKind.Caution,
                    AlarmDefines.DeviceCommunicationRetry, true, to, null,
                    new string[] { e.Message });
            }
        }

        /// <summary>
        /// The CQV form of the housing temperature query reads the utility box and two housing
        /// sensors of the extended temperature sensor device. Failures raise the same caution alarm
        /// as the other housing query.
        /// </summary>
        private void QueryCQVInHousingTemperature()
        {
            try
            {
                EThermoSensorStatus statusOfUb = EThermoSensorStatus.UnknownError;
                float tempOfUb = 0;
                MainViewModel.Current.DeviceManager.DeviceUtilityBox.GetCurrentTemperature(
                    out tempOfUb, out statusOfUb);

                var status = Welbetor.LS.ICM.Devices.DeviceInterface.EThermoSensorStatus.UnknownError;
                var tempSensor = MainViewModel.Current.ExtendedDeviceManager.DeviceTemperatureContorolSensor;
                tempOfUb = tempSensor.GetCurrentTemp((ThermoSensorID)ThermoSensorID.HousingMemory, out status);
                tempOfUb = tempSensor.GetCurrentTemp((ThermoSensorID)ThermoSensorID.HousingDown, out status);
            }
            catch (Exception e)
            {
                var dialogButtons = new EDialogButton[]
                { EDialogButton.OK, };
                Provider.Current.RaiseAlarm(EAlarmKind.Caution,
                    AlarmDefines.DeviceCommunicationRetry, true, dialogButtons, null, new string[] { e.Message });
            }
        }

        /// <summary>
        /// Polls the fan error status of both utility box fans and three temperature controller
        /// fans. Failures are ignored so that a missing fan device cannot interrupt the round.
        /// </summary>
        private void QueryICMInHousingFanStatus()
        {
            try
            {
                var ub = MainViewModel.Current.DeviceManager.DeviceUtilityBox;
                ub.GetFanErrorStatus(EUBCoolingFanChNum.UBCoolingFan1);
                ub.GetFanErrorStatus(EUBCoolingFanChNum.UBCoolingFan2);
            }
            catch
            {
                // nop
            }

            // The two try blocks are separate, so a utility box failure does not skip the
            // temperature controller fans.
            try
            {
                var etc = MainViewModel.Current.DeviceManager.DeviceTemperatureControl2;
                etc.GetFanErrorStatus(ETCCoolingFanChNum.ETCCoolingFan1);
                etc.GetFanErrorStatus(ETCCoolingFanChNum.ETCCoolingFan2);
                etc.GetFanErrorStatus(ETCCoolingFanChNum.ETCCoolingFan3);
            }
            catch
            {
                // nop
            }
        }

        /// <summary>
        /// Uses the extended cooling fan device for the second group. The third fan is queried only
        /// on non-CQV machines.
        /// </summary>
        private void QueryCQVInHousingFanStatus()
        {
            try
            {
                var ub = MainViewModel.Current.DeviceManager.DeviceUtilityBox;
                ub.GetFanErrorStatus(EUBCoolingFanChNum.UBCoolingFan1);
                ub.GetFanErrorStatus(EUBCoolingFanChNum.UBCoolingFan2);
            }
            catch
            {
                // nop
            }

            try
            {
                var cf = MainViewModel.Current.ExtendedDeviceManager.DeviceCoolingFan;
                cf.GetFanErrorStatus(ETCCoolingFanChNum.ETCCoolingFan1);
                cf.GetFanErrorStatus(ETCCoolingFanChNum.ETCCoolingFan2);
                // CQVは「3」を使用しない。
                if (!MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    cf.GetFanErrorStatus(ETCCoolingFanChNum.ETCCoolingFan3);
                }
            }
            catch
            {
                // nop
            }
        }

        public ICommand GetEquipmentStasutCommand
        {
            get
            {
                if (getEquipmentStasutCommand == null)
                {
                    getEquipmentStasutCommand = new DelegateCommand<object>(GetEquipmentStasutCommand_Execute, GetEquipmentStasutCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => getEquipmentStasutCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += (sender, arg) => getEquipmentStasutCommand.RaiseCanExecuteChanged();
                }
                return getEquipmentStasutCommand;
            }
        }

        public bool GetEquipmentStasutCommand_CanExecute(object parameter)
        {
            // Status polling needs the context and an opened port, and then either an idle, paused
            // or sampling state while connected, a sample tray change, or recording-idle with the
            // water immersion lens preparation in progress.
            return
                MainViewModel.Current.MeasurementContextViewModel != null
                && MainViewModel.Current.ConnectionManagerViewModel.Source.IsOpened
                && ( this.IsIdleOrPauseOrSamplingAndConnected 
                || MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.ChangeSampleTray 
                || (this.IsRecordingIdleAndConnected && this.MeasurementContextViewModel.WaterImmersionLensStatus.Status == WILCondition.InProgress))       ;
        }

        public void GetEquipmentStasutCommand_Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = MethodInfo.GetCurrentMethod().Name,
                Information = (parameter ?? string.Empty).ToString()
            });
            // This instance's status is updated first and the handling unit's second, the same
            // order as the environment queries.
            QueryEquipmentStatus();
            DataContextOfHandler?.QueryEquipmentStatus();
        }

        /// <summary>
        /// Refreshes the loader and door state, the laser interlock, the water immersion lens state
        /// and the attachment, in that order. It runs from the timer tick and from the status
        /// command.
        /// </summary>
        private void QueryEquipmentStatus()
        {
            // Update MeasurementStatus in EquipmentStatus
            if (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status != EProtocolStatus.Progress)
            {
                // Loader and door state are read only while no protocol is running. The SC unit
                // path reads every cover door through the handling accessor, and the other path
                // reads the stage position.
                if ( MainViewModel.Current.EquipmentProvider.OptionUnits.IsSCUnit)
                {
                    this.UpdateLoaderStatusSS2000();
                }
                else
                {
                    this.UpdateLoaderStatus();
                }
            }
            this.UpdateLaserInterlock();
            this.UpdateWaterImmersionLensStatus();
            // The attachment is not read during a sample tray change or a running protocol, so the
            // loaded container cannot change under those operations.
            if (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status != EMeasurementStatus.ChangeSampleTray
                && MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status != EProtocolStatus.Progress)
            {
                ReadChamberAttachmentStatus();
            }
        }

        private void ReadChamberAttachmentStatus()
        {
            int? incubatorType = null;
            string addtionalAttachmentID = null;
            try
            {
                // ISI reads one incubator type. Other machines read attachment slot 1 as the
                // incubator type and slot 2 as the additional attachment.
                if (MainViewModel.Current.EquipmentProvider.AttachmentsInformation.FilterMode == EMachineType.ISI)
                {
                    incubatorType = MainViewModel.Current.DeviceManager.DeviceUtility.GetStageIncubatorType();
                }
                else
                {
                    var dev = MainViewModel.Current.DeviceManager;
                    incubatorType = dev.DeviceAttachment.GetType(1);
                    var additionalId = dev.DeviceAttachment.GetType(2);
                    addtionalAttachmentID = GetAddtionalAttachmentID(additionalId);
                }
            }
            catch
            {
                // On ISI an unloaded attachment answers SYS_SITYPE with an error, so there a failed
                // read means removal. Elsewhere it is a failed read and the attachment is kept.
                if (MainViewModel.Current.EquipmentProvider.AttachmentsInformation.FilterMode != EMachineType.ISI)
                {
                    return;
                }
            }
            // Reached after a successful read, or after a failed read on ISI, where incubatorType
            // is still null and so unloads the attachment.
            this.SetAttachment(incubatorType, addtionalAttachmentID);
        }

        /// <summary>
        /// Zero means no additional attachment and maps to null. Other IDs are formatted as six
        /// digits with leading zeros, for example 42 becomes "000042". A jig ID is then replaced by
        /// the dictionary entry for the current JigMode, and a missing pair throws
        /// KeyNotFoundException.
        /// </summary>
        private string GetAddtionalAttachmentID(int id)
        {
            if (id == 0)
            {
                return null;
            }
            var jigOrAdditionalId = $"{id:D6}";
            if (AdditionalAttachment.IsJigID(jigOrAdditionalId))
            {
                jigOrAdditionalId = AdditionalAttachment.JigID_Dic[new Tuple<string, JigModeType>(jigOrAdditionalId, this.JigMode)];
            }
            return jigOrAdditionalId;
        }

        /// <summary>
        /// The last applied type and additional ID. A type of -1 means nothing is loaded, so the
        /// next read counts as a change.
        /// </summary>
        private int previousIncubatorType = -1;
        private string previousAddtionalAttachmentID = "";
        private void SetAttachment(int? incubatorType, string addtionalAttachmentID)
        {
            // A loaded attachment is applied when the context is not yet Loaded or when either ID
            // differs from the last one. A repeated identical read does nothing.
            if (incubatorType.HasValue)
            {
                if (MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status != EChamjberLoadingStatus.Loaded) // to load
                {
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    OnAtattchmentLoaded(incubatorType.Value, addtionalAttachmentID);
                }
                else
                {
                    // A changed additional attachment alone is enough to reload, even with the
                    // same incubator type.
                    if (previousIncubatorType != incubatorType || previousAddtionalAttachmentID != addtionalAttachmentID)// the attachment is changed
                    {
                        MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                        OnAtattchmentLoaded(incubatorType.Value, addtionalAttachmentID);
                    }
                }
            }
            else
            {
                // Unloading happens only if the context still shows Loaded, so repeated empty
                // reads do nothing after the first.
                if (MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status == EChamjberLoadingStatus.Loaded) // to unload
                {
                    ChangeAttachmentUnloaded();
                    // Only the type is reset, which is enough for a later read to count as a
                    // change. The door is unlocked after unloading.
                    previousIncubatorType = -1;
                    MainViewModel.Current.MainCommands.SetDoorLocked.Execute(false);
                }
            }
        }

        private void OnAtattchmentLoaded(int incubatorType, string addtionalAttachmentID)
        {
            // The IDs are compared again here, so when they match the remembered ones nothing is
            // rebuilt, even if the loading status was not Loaded.
            if (previousAddtionalAttachmentID != addtionalAttachmentID || previousIncubatorType != incubatorType)
            {
                UpdateSampleContainer(incubatorType, addtionalAttachmentID);
            }
            previousIncubatorType = incubatorType;
            previousAddtionalAttachmentID = addtionalAttachmentID;
        }

        private void ChangeAttachmentUnloaded()
        {
            MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status = EChamjberLoadingStatus.Unloaded;
            MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.SetAttachment(null, null);
            MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
            UpdateEnvironmentController(EAttachmentType.None);
        }

        /// <summary>
        /// Looks up the attachment and the additional attachments from the configured attachment
        /// information, publishes them and marks the context as Loaded.
        /// </summary>
        private void UpdateSampleContainer(int incubatorType, string addtionalAttachmentID)
        {
            var attachment = MainViewModel.Current.EquipmentProvider.AttachmentsInformation.GetAttachmentFromID(incubatorType.ToString());
            var additionalAttachment = MainViewModel.Current.EquipmentProvider.AttachmentsInformation.GeAdditionalAttachmentListFromID(addtionalAttachmentID);
            // When the IC first-board attachment is loaded while the context is regarded as a jig,
            // the jig-mode variant is looked up in its place.
            if (attachment != null &&
                attachment.AttachmentType == EAttachmentType.ICFirstBoard &&
                MainViewModel.Current.MeasurementContextViewModel.IsRegardedJIG == true)
            {
                var icFirstBoardForJig = EAttachmentType.ICFirstBoard_JigMode;
                attachment = MainViewModel.Current.EquipmentProvider.AttachmentsInformation.GetAttachmentFromID(icFirstBoardForJig, ((int)icFirstBoardForJig).ToString());
            }
            MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.SetAttachment(attachment, additionalAttachment);
            // The status becomes Loaded even when the ID is unknown and the attachment is null, so
            // an unknown attachment is only logged and not read again until the ID changes.
            MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status = EChamjberLoadingStatus.Loaded;

            if (attachment == null)
            {
                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Unknown Attachment Loaded. SYS_SITYPE[" + incubatorType.ToString() + "]"
                });
            }
            else
            {
                // Controller settings and the type-specific container setup run on the UI thread,
                // because they can raise alarms and change bound state.
                Action<EAttachmentType> setState = sampleHolderType =>
                {
                    UpdateEnvironmentController(sampleHolderType);

                    actSetISITemperatureDetail(sampleHolderType);
                };
                // Update on main thread
                Application.Current.Dispatcher.Invoke(setState, attachment.AttachmentType);
            }
        }

        /// <summary>
        /// Applies temperature limits, controller settings, door lock mode and chamber control for
        /// an attachment type, all on the UI thread. Unloading passes None, which uses temperature
        /// table 0.
        /// </summary>
        private void UpdateEnvironmentController(EAttachmentType siType)
        {
            // dispatcher because informs alarm.
            Action<EAttachmentType> act = sampleHolderType =>
            {
                // set max temp value matching by equipment
                int temptype = 0;
                // The temperature table type is read from the device only when an attachment is
                // present. A failed read falls back to the static method number.
                if (siType != EAttachmentType.None)
                {
                    temptype = GetTempTableType();
                }

                SetISITemperature((int)sampleHolderType, temptype);
                UpdateEnvironmentControllerSetting();
                SetDoorLockModeForMPC();

                //protocol load in ISI staus is ON
                string WaterPumpCheckStatus = WaterPumpCheck.ON.ToString();
                // Only the first call after construction can send WaterPumpCheck.ON, and only when
                // humidity control is not Uncontrolled at that moment. Every later call sends
                // ProtocolLoad.
                if (IsInitial)
                {
                    if (MainViewModel.Current.EquipmentStatusViewModel.HumidityControlStability == HumidityControlStability.Uncontrolled)
                    {
                        //protocol load in ISI
                        WaterPumpCheckStatus = WaterPumpCheck.ProtocolLoad.ToString();
                    }
                    IsInitial = false;
                }
                else
                {
                    //protocol load in ISI
                    WaterPumpCheckStatus = WaterPumpCheck.ProtocolLoad.ToString();
                }
                SetChamberControl(WaterPumpCheckStatus);
            };
            Application.Current.Dispatcher.Invoke(act, siType);
        }

        /// <summary>
        /// The door is locked while a chambered well plate with water supply is loaded and unlocked
        /// otherwise, each only when the door command can execute.
        /// </summary>
        private void SetDoorLockModeForMPC()
        {
            if (MainViewModel.Current.MainCommands.IsChamberedWellPlateWithWaterSupplyLoaded)
            {
                if (MainViewModel.Current.MainCommands.SetDoorLocked.CanExecute(null))
                {
                    MainViewModel.Current.MainCommands.SetDoorLocked.Execute(true);
                }
            }
            else
            {
                if (MainViewModel.Current.MainCommands.SetDoorLocked.CanExecute(null))
                {
                    MainViewModel.Current.MainCommands.SetDoorLocked.Execute(false);
                }
            }
        }

        /// <summary>
        /// Static. On a failed read it returns MicroPlateTemperatureControlMethodNumber and shows a
        /// warning on the UI thread that includes the fallback number, for example 3 for the
        /// default PP_201201.
        /// </summary>
        private static int GetTempTableType()
        {
            int temptype = 0;
            try
            {
                temptype = MainViewModel.Current.DeviceManager.DeviceUtility.GetStageIncubatorTempTableType();
            }
            catch
            {
                temptype = MicroPlateTemperatureControlMethodNumber;

                string mbTitle = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatus_TempWarning;
                string mbMessa = string.Format(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatus_TempWarnMSG1, temptype) +
                                          Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatus_TempWarnMSG2 +
                                          Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_EquipmentStatus_TempWarnMSG3;

                Action act = () =>
                  System.Windows.MessageBox.Show(
                  mbMessa, mbTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

                Application.Current.Dispatcher.Invoke(act, new object[] { });
            }
            return temptype;
        }

        /// <summary>
        /// Prepared slides select the first configured prepared-slide container, and First() throws
        /// if none exists. The high magnification table resets the field offset and clears the
        /// container. Standard only resets the offset. Other types change nothing.
        /// </summary>
        private void actSetISITemperatureDetail(EAttachmentType sampleHolderType)
        {
            switch (sampleHolderType)
            {
                case EAttachmentType.PreparedSlide:
                    var preparedSlide = MainViewModel.Current.EquipmentProvider.ContainersInformation.PreparedSlides.Where(s => PreparedSlide.IsPreparedSlide(s)).First();
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = preparedSlide;
                    break;
                case EAttachmentType.HighMagDirectObservTable:
                    FieldStageWrap.FieldCenterOffset_mm = new Coord();
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    break;
                case EAttachmentType.Standard:
                    FieldStageWrap.FieldCenterOffset_mm = new Coord();
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// An interlock reading of 1 means Locked and any other value means Cleared.
        /// </summary>
        private void UpdateLaserInterlock()
        {
            EInterlockStatus status = MainViewModel.Current.DeviceManager.DeviceUtility.GetInterlock() == 1
                ? EInterlockStatus.Locked
                : EInterlockStatus.Cleared;

            // The status is assigned only when it changes, so listeners are not notified every 5 s
            // with the same value.
            if (MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status != status)
            {
                MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status = status;
            }
        }

        #region Hardware Control Method
        /// <summary>
        /// Reads the stage position on the calling thread, then updates the door and measurement
        /// state on the UI thread. A loader position means the sample door is open and the tray is
        /// being changed.
        /// </summary>
        private void UpdateLoaderStatus()
        {
            var deviceManager = MainViewModel.Current.DeviceManager;
            var posNum = deviceManager.DeviceStage.GetPos(0);

            Action act = () =>
            {
                if (posNum > IStage_Pos.Watering && posNum == IStage_Pos.Loader1)
                {
                    MainViewModel.Current.MeasurementContextViewModel.UpdateCoverDoorStatus(CoverDoorCh.Door1, CoverDoorPosition.OPEN_Position, DoorHistory.None);
                    if (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status != EMeasurementStatus.ChangeSampleTray)
                    {
                        MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.ChangeSampleTray;

                        MainViewModel.Current.SelectSampleTab();// tab is loader tab
                    }
                }
                else
                {
                    // Reading the door-open history with true is the one place this path passes
                    // the history into the door status; the open branch uses None.
                    var history = deviceManager.DeviceSampleLoader.GetSampleDoorOpenHistory(true);
                    MainViewModel.Current.MeasurementContextViewModel.UpdateCoverDoorStatus(CoverDoorCh.Door1, CoverDoorPosition.CLOSE_Position, history);
                    // check tab selection because it can't be called for the resume condition, according to pausing or stopping measurement
                    if (MainViewModel.Current.MeasurementContextViewModel.LoaderStatus.Status == ELoaderStatus.LoaderIdle && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.ChangeSampleTray)
                    {
                        MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.ReturnToHistory();
                        MainViewModel.Current.SelectSampleTab();// tab is sample tab
                    }
                }
            };
            Application.Current.Dispatcher.Invoke(act);
        }

        /// <summary>
        /// Reads every cover door channel through the handling accessor. Any open door means a tray
        /// change, and all doors closed with the loader idle returns the measurement status to its
        /// earlier state.
        /// </summary>
        private void UpdateLoaderStatusSS2000()
        {
            IHandlingDeviceAccessor device = MainViewModel.Current.CellSamplerViewModel.IHandlingAccessor;
            // GetDoorHistory clears any history it reads, so each door event is reported in one
            // round only.
            var positions = Enum.GetValues(typeof(CoverDoorCh)).OfType<CoverDoorCh>().ToDictionary(x => x, x => new Tuple<CoverDoorPosition, DoorHistory>(
                    device.GetCoverSensor(x),
                    GetDoorHistory(device, x)
                ));

            var isEnterToLoader = positions.Any(x => x.Value.Item1 == CoverDoorPosition.OPEN_Position);
            // Joins the stored door positions with the new readings by channel and keeps only
            // channels whose position changed. A channel missing from the stored positions drops
            // out of the join.
            var updatedPositions = MainViewModel.Current.MeasurementContextViewModel.CoverDoorPositions.Join(positions, x => x.Key, x => x.Key, (oldState, newState) => new
            {
                oldState = oldState,
                newState = newState,
            }).Where(x => x.oldState.Value != x.newState.Value.Item1).Select(x => x.newState).ToList();

            // The measurement status changes here, off the UI thread. Only the door display update
            // and the tab switch are dispatched below.
            if (isEnterToLoader)
            {
                if (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status != EMeasurementStatus.ChangeSampleTray)
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.ChangeSampleTray;
                }
            }
            else
            {
                if (MainViewModel.Current.MeasurementContextViewModel.LoaderStatus.Status == ELoaderStatus.LoaderIdle
                    && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.ChangeSampleTray)
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.ReturnToHistory();
                }
            }

            // When any door changed, every command re-checks CanExecute and the loader tab for the
            // first changed door is selected.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MainViewModel.Current.MeasurementContextViewModel.UpdateCoverDoorStatus(positions);

                if (updatedPositions.Any())
                {
                    MainViewModel.Current.MainCommands.ForceControlToCallCanExecute();
                    MainViewModel.Current.SelectLoaderTab(updatedPositions.First().Key);// tab is loader tab
                }
            }));
        }

        /// <summary>
        /// A water immersion lens counts as mounted only when both syringes are present and at
        /// least one water immersion lens is recognized. Then the device setup state is read;
        /// otherwise the state is NotExist.
        /// </summary>
        private void UpdateWaterImmersionLensStatus()
        {
            var contiViewModel = this.MeasurementContextViewModel;
            var objLensViewModels = MainViewModel.Current.MeasurementViewModel.ObjectiveLenses.Where((x) => x.Immersion == ImmersionType.Water && x.IsCorrectWIL);

            this.IsWaterImmersionLensMounted = HasWaterSupplySyringe && HasDrainageSyringe && (objLensViewModels.Count() > 0);

            if (this.IsWaterImmersionLensMounted)
            {
                var state = MainViewModel.Current.ExtendedDeviceManager.DeviceWaterImmersionLens.GetSetupState();
                this.UpdateWaterImmersionLensControlStatus(state);
            }
            else
            {
                this.UpdateWaterImmersionLensControlStatus(WILCondition.NotExist);
            }
        }
        /// <summary>
        /// Locked so that the timer thread and other callers cannot interleave the state change and
        /// its side effects.
        /// </summary>
        internal void UpdateWaterImmersionLensControlStatus(WILCondition status)
        {
            lock (waterImmersionLensControlLockObject)
            {
                if (this.MeasurementContextViewModel.WaterImmersionLensStatus.Status != status)
                {
                    this.MeasurementContextViewModel.WaterImmersionLensStatus.Status = status;
                    // Leaving InProgress clears the clean-up and water supply flags, so they only
                    // stay set while preparation is running.
                    if (status != WILCondition.InProgress)
                    {
                        this.IsCleanUp = false;
                        this.IsWaterSupply = false;
                    }
                    // PrepareComplete sets level 3 and every other state sets level 2. Nothing is
                    // updated when the state is unchanged.
                    this.WaterImmersionLensLevel = (status == WILCondition.PrepareComplete) ? LevelDefine.Level3 : LevelDefine.Level2;
                }
            }
        }

        /// <summary>
        /// Reads the door history for one channel and resets it to None when it is set, so a
        /// repeated read in the same round returns None.
        /// </summary>
        private Welbetor.LS.ICM.Devices.DeviceInterface.DoorHistory GetDoorHistory(Welbetor.LS.ICM.Model.CellSamplerToolInterface.IHandlingDeviceAccessor device, CoverDoorCh doorCh)
        {
            var value = device.Function.Utility.GetDoorHistory(doorCh);
            if (value != DoorHistory.None)
            {
                device.Function.Utility.SetDoorHistory(doorCh, DoorHistory.None);
            }
            return value;
        }
        #endregion

        #region Disk Observation Timer
        private System.Windows.Threading.DispatcherTimer diskObservationTimer;
        private System.Windows.Threading.DispatcherTimer DiskObservationTimer
        {
            get
            {
                // Created on first access, and only when the configured check time is positive. It
                // then refreshes drive free space every that many minutes.
                if (diskObservationTimer == null)
                {
                    int checkTimeInterval = MainViewModel.Current.SystemSetting.OtherSystemParameters.DiskSpaceCheckTime;
                    // A time of zero or less leaves the timer null, so StartWatchEnvironment skips
                    // starting it.
                    if (checkTimeInterval > 0)
                    {
                        diskObservationTimer = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromMinutes(checkTimeInterval) };
                        diskObservationTimer.Tick += new EventHandler((sender, arg) =>
                        {
                            MainViewModel.Current.UpdateDriveFreeInfo();
                        });
                    }
                }
                return diskObservationTimer;
            }
        }
        #endregion

        #region EnvironmentTimer
        /// <summary>
        /// Number of rounds currently running, read and changed with Interlocked so
        /// IsRunningEnvironmentTimer_Tick can check it from any thread.
        /// </summary>
        private long processingCount;
        private int environmentTimeCounter;
        /// <summary>
        /// Written at the end of each round that got past the tick counter, whether it succeeded or
        /// failed. WaitUpdateSampleHolderInIncubator polls it.
        /// </summary>
        private DateTime lastUpdateTimeStamp;

        private Timer environmentTimer;
        private Timer EnvironmentTimer
        {
            get
            {
                // Created on first access with a start delay of 0 and the current interval. Each
                // callback calls EnvironmentTimer_Tick on a thread-pool thread.
                if (environmentTimer == null)
                {
                    TimerCallback cbEvent = (obj) => this.EnvironmentTimer_Tick(this, EventArgs.Empty);
                    this.environmentTimer = new Timer(cbEvent, null, 0, (int)this.EnvironmentTimerInterval.TotalMilliseconds);
                }
                return environmentTimer;
            }
        }
        private TimeSpan environmentTimerInterval = TimeSpan.FromMilliseconds(500);
        public TimeSpan EnvironmentTimerInterval
        {
            get
            {
                return environmentTimerInterval;
            }
            set
            {
                environmentTimerInterval = value;
            }
        }
        /// <summary>
        /// Ten timer intervals, matching the modulo in the tick. With the default 500 ms this is 5
        /// s between rounds.
        /// </summary>
        public TimeSpan EnvironmentCheckInterval
        {
            get
            {
                return new TimeSpan(this.environmentTimerInterval.Ticks * 10);
            }
        }

        /// <summary>
        /// True until the first UpdateEnvironmentController call, which is the only call that can
        /// send WaterPumpCheck.ON.
        /// </summary>
        private bool IsInitial { get; set; } = true;
        
        private InspectionCommandSender inspectionCommandSender;

        /// <summary>
        /// Makes sure the device port is open at the start of each round. Failures are ignored so
        /// the other queries still run.
        /// </summary>
        private void CheckCommunicationPort()
        {
            try
            {
                MainViewModel.Current.ConnectionManagerViewModel.Source.PortOpen();
            }
            catch
            {
                //processing for no execution this actions
            }
        }

        /// <summary>
        /// Rebuilds the query list from scratch for the current machine type and option units, then
        /// starts the timer. Each restart reflects configuration changes without leaving duplicate
        /// entries.
        /// </summary>
        private void EnvironmentTimerStart()
        {
            // Clearing first matters because StartWatchEnvironment can run many times, for example
            // after each calibration.
            environmentStatusQueryItems.Clear();
            environmentStatusQueryItems.Add(new Action(GetLastErrorID));
            environmentStatusQueryItems.Add(new Action(CheckCommunicationPort));

            if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsTemperatureControlUnit)
            {
                environmentStatusQueryItems.Add(new Action(QueryChamberTemperature));
            }

            if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsSCUnit == false && MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit)
            {
                environmentStatusQueryItems.Add(new Action(QueryCO2Concentration));

                if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {   // CO2 UC only
                    environmentStatusQueryItems.Add(new Action(QueryGasMixer));
                }
            }

            // Camera temperatures are queried only when the protocol's first channel has a camera
            // assigned.
            if (MainViewModel.Current.MeasurementSetting.Protocol.ChannelList.Count > 0
                && MainViewModel.Current.MeasurementSetting.Protocol.ChannelList.First().CameraSetting.Camera != null)
            {
                environmentStatusQueryItems.Add(new Action(QueryCameraTemperature));
            }

            // Housing temperature and fan polling is added only for CQ series machines without a
            // handling machine, with separate CQV and other variants.
            if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQSeries() && MainViewModel.Current.EquipmentProvider.HandlingMachineType == EHandlingMachineType.NotExist)
            {
                // ICM
                if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    environmentStatusQueryItems.Add(new Action(QueryCQVInHousingTemperature));
                    environmentStatusQueryItems.Add(new Action(QueryCQVInHousingFanStatus));
                }
                else
                {
                    environmentStatusQueryItems.Add(new Action(QueryICMInHousingTemperature));
                    environmentStatusQueryItems.Add(new Action(QueryICMInHousingFanStatus));
                }
            }

            // A new sender is created at each start, reading from the user setting folder and
            // sending to the remote device. Its QueryCommands runs near the end of each round.
            inspectionCommandSender = new InspectionCommandSender(FolderUtil.GetUserSettingFolder(), MainViewModel.Current.DeviceManager.RemoteDevice);
            environmentStatusQueryItems.Add(new Action(inspectionCommandSender.QueryCommands));

            // With an SS2000 handling machine, the handling view model sets up its own environment
            // queries and the water checks are not added. On CQV without one, the water supplier
            // check needs a humidity unit, while the lens leak check is always added.
            if (MainViewModel.Current.EquipmentProvider.HandlingMachineType.IsSS2000())
            {
                DataContextOfHandler?.SetEnvironmentQuery();
            }
            else if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
            {
                if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsHumidityControlUnit)
                {
                    environmentStatusQueryItems.Add(new Action(QueryWaterSupplier));
                }
                environmentStatusQueryItems.Add(new Action(QueryWaterImmersionLens));
            }

            // Restarts the timer at once with the current interval. The tick counter is not reset,
            // so the first full round follows within ten ticks.
            this.EnvironmentTimer.Change(TimeSpan.Zero, this.EnvironmentTimerInterval);
        }

        /// <summary>
        /// Only ports with a connection are read, and each reading is stored at index Number - 1.
        /// Cameras whose information text contains a name in
        /// UncontrollableSettingTemperatureCameras get a hidden temperature setting control.
        /// </summary>
        private void QueryCameraTemperature()
        {
            foreach (var portInfo in MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos)
            {
                if (portInfo.CameraConnectionInfo.IsNoConnection == false)
                {
                    var accessor = CameraProvider.Instace.GetCamera(portInfo.CameraParameter, () => Model.Models.AppModel.CurrentInstance.SettingProvider.StitchParameter.IsRunCalibration);
                    if (accessor != null)
                    {
                        // The actual and set cooling temperatures are overwritten every round.
                        // Stability is written only when the camera reports it, so other cameras
                        // keep the 0.5 default.
                        this.CurrentCameraTemperature_degree[portInfo.Number - 1] = (decimal)accessor.IProperty.ActualCoolingTemp_degC.Value;
                        this.SettingCameraTemperature_degree[portInfo.Number - 1] = (decimal)accessor.IProperty.SettingCoolingTemp_degC.Value;
                        if (accessor.IProperty.TempStability_degC != null)
                        { 
                            this.CameraTemperatureStability_deg[portInfo.Number - 1] = (decimal)accessor.IProperty.TempStability_degC.Value;
                        }
                        
                        var statusString = string.Empty;
                        var status = ECameraTemperatureStatus.NotControlling;
                        accessor.IFunction.GetTemperatureStatus(ref statusString, ref status);
                        this.CameraTemperatureStatus[portInfo.Number - 1] = statusString;
                        this.IsCameraTemperatureSettingVisible[portInfo.Number - 1] = !UncontrollableSettingTemperatureCameras.Any(accessor.IProperty.Information.Contains);

                        var serial = portInfo.CameraConnectionInfo.SerialNo;
                        var port = portInfo.CameraConnectionInfo.Port;
                        Provider.Current.WriteLog(new OperationLog() { Information = "Camera Temperature(" + port + " " + serial + "): " + this.CurrentCameraTemperature_degree[portInfo.Number - 1].ToString() });
                        if (statusString != string.Empty)
                        {
                            Provider.Current.WriteLog(new OperationLog() { Information = "Camera Temperature Status(" + port + " " + serial + "): " + statusString });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get COB Concentration from gasmixeer and InCubator & convert It more proper value.
        /// </summary>
        private void QueryCO2Concentration()
        {
            List<float> concentrationList;

            // The gas flow setting is truncated to an int before the concentration is estimated.
            // For example 150.7 ml/min becomes 150.
            var gasFlow = (int)this.CO2Gasflow_mlPerMin.Value;

            if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
            {
                // On CQV a closed gas mixer port skips the reading. If the switch shows CO2
                // control on, the stability display goes to Uncontrolled and the reading is
                // cleared.
                if (((ISerialDevice)EquipmentStatusViewModelBase.ExtDevice.DeviceGasMixer).IsOpen == false)
                {
                    if (this.IsCO2ToggleSwitchState)
                    {
                        // Only the shown state goes off; the controlled flag is kept for when the
                        // mixer is back.
                        this.CO2Stability = CO2Stability.Uncontrolled;
                        CurrentCO2Concentration_percent = null;
                    }
                    Provider.Current.WriteLog(new OperationLog() { Information = "CO2 : Gas mixer unit not connected." });
                    return;
                }

                // Channel 1 of the gas mixer is read. On other machines the stage incubator's
                // single reading is wrapped in a one-element list so both paths use the same list
                // below.
                concentrationList = EquipmentStatusViewModelBase.ExtDevice.DeviceGasMixer.GetCO2Conc(1);
            }
            else
            {
                concentrationList = new List<float>();
                concentrationList.Add((float)MainViewModel.Current.DeviceManager.DeviceStageIncubator.GetCurrentCo2());
            }

            // While boosting is enabled, the booster gets the current stage incubator device,
            // updates its state, and its status and DA output are logged every round.
            if (this.Co2ConcentrationBooster.IsEnabled)
            {
                this.Co2ConcentrationBooster.IStageIncubator = MainViewModel.Current.DeviceManager.DeviceStageIncubator;
                this.Co2ConcentrationBooster.UpdateStatus();
                var debug = MainViewModel.Current.DeviceManager.DeviceStageIncubator.GetDaData(EStageIncubatorDaCtrlChNum.CO2_BOOST);
                Provider.Current.WriteLog(new OperationLog() { Information = "CO2_Concentration_Booster #Status: " + this.Co2ConcentrationBooster.Status.ToString() + ", #DADATA: " + debug.ToString() });
            }

            // CQV treats CO2 as on when the switch is on. Other machines treat it as on when the
            // stage incubator's pump reports 1.
            var isOn = MainViewModel.Current.EquipmentProvider.MachineType.IsCQV() ?
                IsCO2ToggleSwitchState
                : MainViewModel.Current.DeviceManager.DeviceStageIncubator.GetPumpOn() == 1;

            if (isOn)
            {
                float value = concentrationList.First();

                if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {   // CQV only ,  calibration logic is diffrence  with other designe.
                    if (MainViewModel.Current.EquipmentProvider.EnvironmentCalibration.CO2GasMixerCalibration.UseExpression)
                    {
                        value = (float)CO2EstimateExpression.ExpressionFunc(value);
                    }
                }
                else
                { 
                    // Non-CQV machines convert the raw reading with an estimate that depends on
                    // the gas flow. CQV applies its calibration expression only when one is
                    // configured and otherwise uses the raw value.
                    value = (float)ISITemperature.GetEstimateConcentration_pct(gasFlow, value);
                }

                // Negative results are clamped, so an estimate of -0.3 is shown as 0. When CO2 is
                // off the reading becomes null and the log shows "-.-".
                CurrentCO2Concentration_percent = (decimal)(value < 0 ? 0
                                                            : value);
            }
            else
            {
                CurrentCO2Concentration_percent = null;
            }

            var logInfo = (CurrentCO2Concentration_percent != null ? CurrentCO2Concentration_percent.ToString()
                           : "-.-");

            Provider.Current.WriteLog(new OperationLog() { Information = "CO2 : " + logInfo });

            // The high, low or middle band is updated only when the gas mixer calibration
            // expression is in use. Otherwise it keeps its last value.
            if (MainViewModel.Current.EquipmentProvider.EnvironmentCalibration.CO2GasMixerCalibration.UseExpression)
            {
                if (CurrentCO2Concentration_percent == null)
                {
                    CO2StabilityNumValue = CO2StabilityNumValue.Middle;
                    return;
                }

                // Example: setting 5.0 % with a tolerance of 0.5 gives High above 5.5, Low below
                // 4.5 and Middle from 4.5 to 5.5 inclusive. A null reading counts as Middle.
                decimal permissionError = CO2StabilityNumValue_deg;
                decimal v = SettingCO2Concentration_percent;
                if (CurrentCO2Concentration_percent > v + permissionError)
                {   // v+error < value
                    CO2StabilityNumValue = CO2StabilityNumValue.High;
                    return;
                }
                else if (CurrentCO2Concentration_percent < v - permissionError)
                {  // value < v-error
                    CO2StabilityNumValue = CO2StabilityNumValue.Low;
                    return;
                }

                // v-error <= value <= v+error
                CO2StabilityNumValue = CO2StabilityNumValue.Middle;
            }
        }

        /// <summary>
        /// Start Environmental Monitoinring
        /// </summary>
        public void StartWatchEnvironment()
        {
            // Device settings are applied before the timer starts, so the first round already sees
            // the protocol's chamber, CO2 and stage settings.
            SetEnvironmentSetting();

            EnvironmentTimerStart();

            // Disk observation timer setup
            MainViewModel.Current.UpdateDriveFreeInfo();
            // Drive space is refreshed once at start, then by the disk timer when a positive check
            // time is configured.
            if (DiskObservationTimer != null)
                DiskObservationTimer.Start();
        }

        /// <summary>
        /// Stop Environmental Monitoinring
        /// </summary>
        public void StopWatchEnvironment()
        {
            // Stops and disposes the timer, then drops the reference so EnvironmentTimerStart gets
            // a new one from the property. A callback already running is not waited for here;
            // ResetAndWaitEnvironmentTimer does that.
            using (var timer = this.EnvironmentTimer)
            {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            this.environmentTimer = null; // Once null will be reassigned at starting time in EnvironmentTimer.Get.
        }

        /// <summary>
        /// This property enable reference to last updated environment by this class.
        /// </summary>
        public DateTime LastUpdateTimeStamp
        {
            get
            {
                return lastUpdateTimeStamp;
            }
        }

        /// <summary>
        /// This property is flag , that will be true when EnvironmentTimer_Tick is running.
        /// </summary>
        public bool IsRunningEnvironmentTimer_Tick
        {
            get
            {
                // True while any round is between its start marker and its finally block.
                return Interlocked.Read(ref processingCount) > 0;
            }
        }

        /// <summary>
        /// Wait To Do watching Environment by thread that is running this method are halting until task is not running.
        /// </summary>
        /// <remarks>
        /// when thread that is running this method is halting , firstly, set environmentTimerCount to 1. 
        /// this is mean that environment watching thread will refire after ten times thread interval
        /// Next! , wait for completion of environment Timer Tick when processing is requested.
        /// Last! , set environmentTimerCount to 1 finally. so thread will be refire after ten times interval.
        /// </remarks>
        public void ResetAndWaitEnvironmentTimer()
        {
            // Returns at once when monitoring has not started or has been stopped.
            if (this.environmentTimer == null)
            {
                return;
            }

            lock (environmentTimeCounterLockObject)
            {
                // Setting the counter to 1 delays the next round by nine ticks. The counter then
                // counts 2 to 9, and the ninth tick makes it 10, which modulo 10 gives 0, so about
                // 4.5 s later with 500 ms ticks.
                environmentTimeCounter = 1;
            }

            if (IsRunningEnvironmentTimer_Tick)
            {
                // Waits at most two check intervals, 10 s by default, checking the completion
                // event every second. After that it returns even if the round is still running.
                var loopUntil = DateTime.Now + this.EnvironmentCheckInterval + this.EnvironmentCheckInterval;
                while (IsRunningEnvironmentTimer_Tick && loopUntil > DateTime.Now)
                {
                    environmentCompletedEvent.WaitOne(1000);
                }
                lock (environmentTimeCounterLockObject)
                {
                    environmentTimeCounter = 1;
                }
            }
        }

        private object environmentTimeCounterLockObject = new object();
        /// <summary>
        /// Starts signaled, so a wait before the first round returns at once. Each round resets it
        /// when it starts and sets it in its finally.
        /// </summary>
        private ManualResetEvent environmentCompletedEvent = new ManualResetEvent(true);
        /// <summary>
        /// Environment Monitoring Logic , will be finished in under watching interval.
        /// </summary>
        /// <remarks>
        /// thread interval is set to watching interval in this class.
        /// If tick is not fired in a long time or tick never fired , we have to suspect that application work is credible
        /// </remarks>
        void EnvironmentTimer_Tick(object sender, EventArgs e)
        {
            // Processing is halt
            if (IsSuspendEnvironmentMonitor)
            {
                // Returns before the counter changes, so suspension pauses rounds without shifting
                // the ten-tick phase.
                return;
            }

            lock (environmentTimeCounterLockObject)
            {
                // Ticks can arrive on different thread-pool threads, so the counter is changed
                // under the lock. Only the tick that brings it to 0 runs a round.
                environmentTimeCounter++;
                environmentTimeCounter %= 10; // when fired ten times , start processing
                if (environmentTimeCounter != 0)
                {
                    return;
                }

                if (Thread.CurrentThread.Name == null)
                {
                    Thread.CurrentThread.Name = "EnvironmentTimer_Tick TID=" + Thread.CurrentThread.ManagedThreadId.ToString();
                }
                // Timer callbacks do not wait for each other, so a round still running when the
                // tenth tick comes makes that tick skip. The next try is ten ticks later.
                if (IsRunningEnvironmentTimer_Tick) // avoid double start
                {
                    return;
                }
                Interlocked.Increment(ref processingCount);
                environmentCompletedEvent.Reset();
            }

            var catchErrMsg = "Equipment status query has aborted.";
            try
            {
                // The connection check and reconnection run in every round, even when only
                // connection monitoring is active.
                if (MainViewModel.Current.ConnectionManagerViewModel.CheckAndTransitCanExecute())
                {
                    MainViewModel.Current.ConnectionManagerViewModel.CheckAndTransit();
                    MainViewModel.Current.ConnectionManagerViewModel.CheckOtherDevices();
                }

                // Both queries go through the main window's equipment status view model and its
                // CanExecute rules, and they run only when the serial connection is OK.
                if (!this.IsConnectionMonitoringOnly && MainViewModel.Current.ConnectionManagerViewModel.IsComConnectionOK)
                {
                    if (MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_CanExecute(null))
                    {
                        MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_Execute(null);
                    }
                    if (MainViewModel.Current.EquipmentStatusViewModel.GetEnvironmentCommand_CanExecute(null))
                    {
                        MainViewModel.Current.EquipmentStatusViewModel.GetEnvironmentCommand_Execute(null);
                    }
                }
            }
            catch (RemoteDeviceException catchedException) // No end suspected.
            {
                Provider.Current.WriteLog(new HandledException() { Information = catchErrMsg, InnerException = catchedException });
                // On ISI a remote device error closes the reader and reconnects at once. On other
                // machines the error is only logged.
                if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.ISI)
                {
                    // Close, and then do communicating init sequence.
                    MainViewModel.Current.ConnectionManagerViewModel.DisconnectReader();
                    MainViewModel.Current.ConnectionManagerViewModel.MakeConnection();
                }
            }
            catch (DeviceControlTimeoutException catchedException)// No end suspected.
            {
                Provider.Current.WriteLog(new HandledException() { Information = catchErrMsg, InnerException = catchedException });
                // On ISI a timeout closes the reader and raises a retry alarm without
                // reconnecting. On other machines it is only logged.
                if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.ISI)
                {
                    MainViewModel.Current.ConnectionManagerViewModel.DisconnectReader();
                    Provider.Current.RaiseAlarm(AlarmDefines.DeviceCommunicationRetry);
                }
            }
            catch (Exception catchedException) // No end suspected.
            {
                Provider.Current.WriteLog(new HandledException() { Information = catchErrMsg, InnerException = catchedException });
            }
            finally
            {
                // The running count goes down and the event is set before the time stamp is
                // written. A waiter on the event can therefore still read the previous time stamp.
                Interlocked.Decrement(ref processingCount);
                environmentCompletedEvent.Set();
                this.lastUpdateTimeStamp = DateTime.Now;
            }
        }
        private object waterImmersionLensControlLockObject = new object();
        /// <summary>
        /// Wait For UpdateSampleHolderInIncubator has done.
        /// </summary>
        /// <remarks>
        /// If current machine type set , it will break with time out or updated stamp .
        /// Otherwise continue bacause it can't be call for the connection errors.
        /// </remarks>
        public void WaitUpdateSampleHolderInIncubator()
        {
            WaitUpdateSampleHolderInIncubator(DateTime.Now);
        }

        /// <summary>
        /// Wait For UpdateSampleHolderInIncubator has done. UpdateSampleHolderInIncubator has done greater or equal then startWaitTime.
        /// </summary>
        /// <param name="startWaitTime">start waiting time</param>
        /// <remarks>
        /// If current machine type set , it will break with time out or updated stamp .
        /// Otherwise continue bacause it can't be call for the connection errors.
        /// </remarks>
        public void WaitUpdateSampleHolderInIncubator(DateTime startWaitTime)
        {
            while (startWaitTime > this.LastUpdateTimeStamp)
            {
                // Polls every 50 ms until a round has ended at or after startWaitTime. It gives up
                // after three check intervals, 15 s by default, so a stopped timer or a failing
                // connection cannot block the caller forever.
                Thread.Sleep(50);
                // if you are watiting more longlonglong time!,
                // break
                if ((DateTime.Now - startWaitTime).TotalSeconds > this.EnvironmentCheckInterval.TotalSeconds * 3)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Set chamber parameters.
        /// </summary>
        /// <param name="protocolLoad">Load protocal: Confirm water pump conditions. Specify whether to perform system monitoring only for confirming water pump setting</param>
        /// <remarks>When run , cureent EcquipmentStatus must be connected.</remarks>
        public void SetEnvironmentSetting(string protocolLoad = null)
        {
            // Chamber control is applied first, then the protocol's XY stage move mode is sent to
            // the stage, then the handling unit's settings.
            SetChamberControl(protocolLoad);
            SetXYStageSpeed((int)MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.XYStageControlParameter.MoveMode);
            DataContextOfHandler?.SetEnvironmentSetting();
        }

        /// <summary>
        /// Apply control logic.
        /// </summary>
        protected override void SetCO2Controller()
        {
            // With the CO2 unit mounted and enabled, the stored concentration and flow are sent,
            // flow control is turned on and the flow switch is hidden. With neither condition
            // true, nothing is sent.
            if (IsCO2CtrlMountedAndEnabled) // Available to Flow Control
            {
                SetCO2(this.SettingCO2Concentration_percent, this.SettingCO2Gasflow_mlPerMin);
                
                UpdateFlowControlProperty(true, false);
                return;
            }
            else if (IsCO2CtrlMountedAndDisabled)
            {
                // Turn off or Stop supplied CO2 in CO2 control unit mounting and also disable condition this window. -Flow Control disable
                if (IsChamberMounted)
                {
                    // Keep supplying CO2 at CO2 control unit mounting and also disable the condition of the window and also chamber mounting. 
                    var isFlowCtrlEnabled = false;      // Available to Flow Control
                    // With the unit disabled but the chamber mounted, an enabled flow control
                    // keeps the stored flow at 0 % concentration. A disabled flow control sends 0
                    // for both values.
                    if (IsFlowControlEnabled.Value == true)
                    {
                        // Stop supplying CO2 at CO2 control unit mounting and also disable the condition of the window and also chamber mounting. -> Flow Control enable
                        this.SetCO2((decimal)0.0, this.SettingCO2Gasflow_mlPerMin);
                        isFlowCtrlEnabled = true;
                    }
                    else
                    {
                        // Stop supplying CO2 at CO2 control unit mounting and also disable the condition of the window and also chamber mounting. -> Flow Control disable
                        this.SetCO2((decimal)0.0, (decimal)0.0);
                        isFlowCtrlEnabled = false;      // Available to Flow Control
                    }
                    UpdateFlowControlProperty(isFlowCtrlEnabled, true);
                }
                else
                {
                    // Stop supplying CO2 at CO2 control unit mounting and also disable the condition of the not chamber mounting. 
                    this.SetCO2((decimal)0.0, (decimal)0.0);
                    // Without a chamber, a disabled CO2 unit sends 0 for both values and hides the
                    // flow switch.
                    UpdateFlowControlProperty(false, false);
                }
            }

            return;
        }

        private void UpdateFlowControlProperty(bool isFlowCtrlEnabled, bool isEnabledOfFlowSwitch)
        {       
            // When change from Disable to Enable in Order to update UI of ToggleSwitch button: Add processing to THE once Toggle Disablue
            IsFlowControlUIShow = true;
            // The value is flipped to its opposite and back, with a CanExecute refresh after each
            // change, so the toggle redraws even when the final value equals the old one. The
            // switch is shown during the flip and then set to the value passed in.
            IsFlowControlEnabled.Value = !isFlowCtrlEnabled;
            SwitchFlowControlCommand.RaiseCanExecuteChanged();

            IsFlowControlEnabled.Value = isFlowCtrlEnabled;
            SwitchFlowControlCommand.RaiseCanExecuteChanged();
            IsFlowControlUIShow = isEnabledOfFlowSwitch;
        }

        private void SetCO2(decimal concentration_percent, decimal gasflow_mlPerMin)
        {
            if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsSCUnit)
            {
                // The SC unit path treats a zero value as off. Zeros are replaced by the stored
                // settings so the controller still gets real values. Example: SetCO2(0, 200) with
                // a 5 % setting sends isUpdate false, 5 % and 200.
                bool isUpdate = concentration_percent != 0 && gasflow_mlPerMin != 0;
                decimal c = concentration_percent != 0 ? concentration_percent : SettingCO2Concentration_percent;
                decimal g = gasflow_mlPerMin != 0 ? gasflow_mlPerMin : SettingCO2Gasflow_mlPerMin;
                SetCO2Controller(isUpdate, c, g);
            }
            else
            {
                SetCO2_StageIncubator(concentration_percent, gasflow_mlPerMin);
            }
        }

        private void SetCO2_StageIncubator(decimal concentration_percent, decimal gasflow_mlPerMin)
        {
            int gasFlow = 0;
            float gasConcentration = 0;
            Co2ConcentrationBooster.IStageIncubator = MainViewModel.Current.DeviceManager.DeviceStageIncubator;
            // Control starts only when both values are non-zero. The flow is truncated to an int
            // and the device concentration is computed from the target and that flow.
            if (concentration_percent != 0 && gasflow_mlPerMin != 0)
            {
                gasFlow = (int)gasflow_mlPerMin;
                gasConcentration = (float)ISITemperature.GetControlConcentration_pct(gasFlow, (double)concentration_percent);
                if (this.Co2ConcentrationBooster.IsEnabled)
                {
                    this.Co2ConcentrationBooster.StartBoost(gasConcentration, gasFlow);
                }
                else
                {
                    MainViewModel.Current.ActionListMaker.MakeSetCO2Gasflow(gasFlow, gasConcentration).Exec();// If change comman's Execute -> ON
                }

            }
            else
            {
                // Any zero value stops the booster if it is enabled and sends 0 % concentration
                // with the truncated flow, so a flow of 0 turns the supply off completely.
                gasFlow = (int)gasflow_mlPerMin;
                gasConcentration = 0;
                if (this.Co2ConcentrationBooster.IsEnabled)
                {
                    this.Co2ConcentrationBooster.StopBoost();
                }
                MainViewModel.Current.ActionListMaker.MakeSetCO2Gasflow(gasFlow, gasConcentration).Exec();// If change comman's Execute -> OFF
            }
        }

        /// <summary>
        /// Confirm the control status of the automatic control
        /// </summary>
        /// <param name="isDispatcherTimer">When the method is called from DispatcherTimer. When called from DispatcherTimer, cursor operation is not performed in order to perform appropriate window operation</param>
        public override void ConfirmCO2Stability(bool isDispatcherTimer = false)
        {
            // A running boost shows as Boost and skips the base class stability check for that
            // call.
            if (this.Co2ConcentrationBooster.IsBoostRunning)
            {
                this.CO2Stability = CO2Stability.Boost;
                return;
            }

            base.ConfirmCO2Stability(isDispatcherTimer);
        }

        /// <summary>
        /// Check that preparation is completed
        /// </summary>
        /// <returns>Whether the preparation is completed</returns>
        public bool CheckWaterImmersionLensPreparation()
        {
            bool result = true;
            // Only a current objective lens that is a recognized water immersion lens is checked.
            // With any other lens the result is true at once.
            if (MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Immersion == ImmersionType.Water
                && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.IsCorrectWIL)
            {
                // A pending clean-up blocks acquisition. The clean-up dialog is shown and false is
                // returned whatever happens in it.
                if (MainViewModel.Current.EquipmentStatusViewModel.IsCleanUp)
                {
                    result = false;
                    new OW.Views.WaterImeersionLensCleanUpDialog() { Owner = Application.Current.MainWindow }.ShowDialog();
                    return result;
                }

                // When preparation is not complete, water supply is started and the modal
                // preparation dialog decides the result. A negative result stops the water supply
                // again.
                if (MainViewModel.Current.MeasurementContextViewModel.WaterImmersionLensStatus.Status != WILCondition.PrepareComplete)
                {
                    MainViewModel.Current.EquipmentStatusViewModel.SetWaterImmersionWaterSupplyCommand_Execute("START");
                    var dlg = new OW.Views.PrepareWaterImmersionLensDialog() { Owner = Application.Current.MainWindow };
                    dlg.ShowDialog();
                    // The dialog result is converted from a nullable bool, so a dialog closed
                    // without setting DialogResult throws InvalidOperationException here.
                    result = (bool)dlg.DialogResult;

                    if (result == false)
                    {
                        MainViewModel.Current.EquipmentStatusViewModel.SetWaterImmersionWaterSupplyCommand_Execute("STOP");
                    }
                }
            }
            return result;
        }
        #endregion EnvironmentTimer

        #endregion IEnvironmentMonitor メンバ

        #endregion Chamber(Incubator) status
    }
}
