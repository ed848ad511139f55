/*
 * Abstract view model for an incubator's environment panel, covering temperature, CO2, humidity
 * and the water-immersion lens. Settings come from the environment protocol through
 * UpdateEnvironmentControllerSetting into properties backed by `model` and `modelStatus`. Commands
 * push them to the environment controller (ISITemperature) or the gas mixer, and
 * UpdateTemperatureParameter and UpdateCO2Parameter record them back while restarting
 * DispatcherTimer-based stability tracking. Static members hold state shared by every instance:
 * device info, calibration, the water flow controller and the running humidity task. AllViewModels
 * is the main view model alone on CQV machines, or that view model plus its Companion on others,
 * and the static pump-up and pump-out routines act on that whole set.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Windows;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Devices.DeviceInterface.SS2K;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using System.Windows.Media;
using System.Reflection;
using Welbetor.LS.ICM.Model.CellSamplerToolInterface;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Devices.DeviceInterface.ICM;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using Welbetor.LS.ICM.Devices.DeviceManager;
    /// <summary>
    /// 	<para> The ViewModel for EquipmentStatus </para>
    /// </summary>
    public abstract class EquipmentStatusViewModelBase : ViewModelBase
    {
        #region フィールドおよびプロパティ
        /// <summary>
        /// Backing store for most bound settings and readings. The properties below dereference it
        /// with no null check, so it has to be assigned before any of them is read or bound.
        /// </summary>
        internal EquipmentStatus model;
        /// <summary>
        /// Holds the status-panel flags. The *StatusPanelShow setters store each flag ANDed with
        /// the matching mounted flag, and IsWaterImmersionCtrlSpShow stores its flag as given.
        /// </summary>
        internal EquipmentStatusShow modelStatus;
        /// <summary>
        /// The null-conditional chain makes this false when there is no current main view model,
        /// provider or option-unit set, and not only when the SC unit is absent.
        /// </summary>
        public static bool IsSCUnitEnabled => MainViewModel.Current?.EquipmentProvider?.OptionUnits?.IsSCUnit == true;

        /// <summary>
        /// このビューモデルが担当するインキュベータの種類を取得will retrieve the kind of an incubator this viewModel is in charge.
        /// </summary>
        public abstract ECoverType IncubatorType { get; }

        /// <summary>
        /// Gets the view model has <see cref="IncubatorType"/> is not same as this.<br/>
        /// このビューモデルの<see cref="IncubatorType"/>と異なるビューモデルを取得will get view model has <see cref="IncubatorType"/> is not same as this
        /// </summary>
        public abstract EquipmentStatusViewModelBase Companion { get; }

        /// <summary>
        /// 場所を示すテキストを取得または設定
        /// </summary>
        public abstract string LabelText { get; set; }

        /// <summary>
        /// Called at the end of the non-CQV branch of SetCO2Controller with this incubator's own
        /// flow. That flow is zero when CO2 control is being switched off.
        /// </summary>
        public abstract void TakeInCO2ToLoader(decimal flow);

        /// <summary>
        /// EditableCO2Concentration re-queries this command's CanExecute each time it changes, so
        /// its availability can follow the edit lock.
        /// </summary>
        public abstract RelayCommand<object> SetCO2ConcentrationCommand { get; }

        /// <summary>
        /// EditableCO2Gasflow re-queries this command's CanExecute each time it changes, in the
        /// same way as the concentration command.
        /// </summary>
        public abstract RelayCommand<object> SetCO2GasflowCommand { get; }

        public abstract RelayCommand<string> SwitchCO2ControlCommand { get; }

        public abstract RelayCommand<string> SwitchFlowControlCommand { get; }

        /// <summary>
        /// Builds a new array on every read. The first element is the main
        /// EquipmentStatusViewModel, which is why callers use First() to reach the main incubator.
        /// </summary>
        internal static EquipmentStatusViewModelBase[] AllViewModels
        {
            get
            {
                var viewModels = new EquipmentStatusViewModelBase[] { MainViewModel.Current.EquipmentStatusViewModel };
                // CQV machines have a single incubator view model, so the one-element array is
                // returned as it is.
                if (MainViewModel.Current.EquipmentProvider.Config.MachineType.IsCQV())
                {
                    return viewModels;
                }
                // Array.Resize copies into a two-element array; the companion goes into the second
                // slot so the main view model stays first.
                Array.Resize(ref viewModels, 2);
                viewModels[1] = MainViewModel.Current.EquipmentStatusViewModel.Companion;
                return viewModels;
            }
        }

        /// <summary>
        /// Reading this forces the shared SCDeviceInfo to load on first use.
        /// </summary>
        public BoolSettingItemBase GasMixerWarning => SCDeviceInfo.GasMixerInfo.WarningDisplay;

        /// <summary>
        /// This is null when there is no cell sampler view model, or when its function does not
        /// implement IHandlingDeviceManageable. Callers either test for null or use `?.`.
        /// </summary>
        public static IHandlingDeviceManageable Device => MainViewModel.Current.CellSamplerViewModel?.IHandlingAccessor.Function as IHandlingDeviceManageable;

        /// <summary>
        /// Unlike Device, this chain has no null-conditional steps, so it needs the connection
        /// manager and its source to exist.
        /// </summary>
        public static IExtendedDeviceManageable ExtDevice => MainViewModel.Current.MenuCommands.ConnectionManagerViewModel.Source.ExtendedDeviceManager;

        public static IHandlingDeviceAccessor DeviceAccessor => MainViewModel.Current.CellSamplerViewModel?.IHandlingAccessor;

        private static EnvironmentCalibration _environmentCalibration;
        /// <summary>
        /// Loaded once for the process and cached. On the first read an existing file is loaded; if
        /// there is no file, the defaults are written to that path and used. Later edits to the
        /// file are not picked up.
        /// </summary>
        public static EnvironmentCalibration EnvironmentCalibration
        {
            get
            {
                if (_environmentCalibration == null)
                {
                    var environmentCalibration = EnvironmentCalibration.GenDefault();
                    if (File.Exists(EnvironmentCalibration.GetFilePath()))
                    {
                        environmentCalibration = EnvironmentCalibration.Load(EnvironmentCalibration.GetFilePath());
                    }
                    else
                    {
                        environmentCalibration.Save(EnvironmentCalibration.GetFilePath());
                    }
                    _environmentCalibration = environmentCalibration;
                }
                return _environmentCalibration;
            }
        }

        /// <summary>
        /// Maps the cover type to a pump unit: Ss2000i and Ss2000e give SS2000, and any other type
        /// gives SS300. The pump-out and pump-up code tests these values as flags.
        /// </summary>
        public virtual IncubationUnit IncubationUnit => (this.IncubatorType == ECoverType.Ss2000i || this.IncubatorType == ECoverType.Ss2000e) ? IncubationUnit.SS2000 : IncubationUnit.SS300;

        /// <summary>
        /// SS2000 covers read and write the measurement target's settings, and every other cover
        /// type uses the cell sampling target. UpdateTemperatureParameter and UpdateCO2Parameter
        /// write their results into whichever of the two this returns.
        /// </summary>
        public EnvironmentSetting EnvironmentSetting
            => (this.IncubatorType == ECoverType.Ss2000i || this.IncubatorType == ECoverType.Ss2000e)
            ? MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting
            : MainViewModel.Current.ProtocolProvider.MeasurementProtocol.CellSamplingTarget.EnvironmentSetting;

        /// <summary>
        /// Uses the same cover-type split as EnvironmentSetting, choosing between the measurement
        /// and handling environment protocols.
        /// </summary>
        protected EnvironmentProtocol EnvironmentProtocol
            => (this.IncubatorType == ECoverType.Ss2000i || this.IncubatorType == ECoverType.Ss2000e)
            ? MainViewModel.Current.MeasurementSetting.EnvironmentProtocol
            : MainViewModel.Current.MeasurementSetting.HandlingEnvironmentProtocol;

        /// <summary>
        /// Lazily created from GetInitialIEnvironmentController on first read. SetISITemperature
        /// replaces it later with a controller chosen for a given holder and table type.
        /// </summary>
        private IEnvironmentController isiTemperature;
        /// <summary>
        /// <see cref="IEnvironmentController"/>を取得・設定する。
        /// </summary>
        public virtual IEnvironmentController ISITemperature
        {
            get => this.isiTemperature ??= GetInitialIEnvironmentController();
            set => this.isiTemperature = value;
        }

        /// <summary>
        ///アイドル状態と接続されているかどうかを取得する。
        /// </summary>
        protected virtual bool IsIdleOrPauseAndConnected => MainViewModel.Current.MeasurementViewModel.IsIdleOrPauseAndConnected;

        /// <summary>
        /// True only while idle or paused and connected, and only if the gas mixer port is not
        /// open. On non-CQV machines a missing Device also counts as controllable; on CQV a missing
        /// DeviceGasMixer gives `null != true`, which is also true.
        /// </summary>
        protected virtual bool CanControlGasMixer
        {
            get
            {
                if (!IsIdleOrPauseAndConnected)
                {
                    return false;
                }
                if (!MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    var device = Device;
                    return device == null || !device.GasMixer.IsOpen;
                }
                else
                {
                    return ExtDevice.DeviceGasMixer?.IsOpen != true;
                }
            }
        }

        /// <summary>
        ///アイドル状態と接続されているかどうかを取得する。
        /// </summary>
        protected virtual bool IsIdleOrPauseOrSamplingAndConnected => MainViewModel.Current.MeasurementViewModel.IsIdleOrPauseOrSamplingAndConnected;

        /// <summary>
        ///アイドル状態と接続されているかどうかを取得する。
        /// </summary>
        public virtual bool IsIdleAndConnected => MainViewModel.Current.MeasurementViewModel.IsIdleAndConnected;

        /// <summary>
        /// Combines two separate flags of the measurement view model rather than one combined flag
        /// like the properties above.
        /// </summary>
        protected virtual bool IsRecordingIdleAndConnected
            => MainViewModel.Current.MeasurementViewModel.IsConnected && MainViewModel.Current.MeasurementViewModel.IsRecordingIdle;

        #region CO2

        public virtual bool IsCO2ConcentrationControlVisible { get => true; }
        private bool _isCO2FlowControlVisible;
        /// <summary>
        /// The getter in this class returns false and does not read _isCO2FlowControlVisible. The
        /// setter, used by UpdateEnvironmentControllerSetting, stores the value and raises the
        /// notification.
        /// </summary>
        public virtual bool IsCO2FlowControlVisible
        {
            get => false;
            set
            {
                _isCO2FlowControlVisible = value;
                RaisePropertyChanged("IsCO2FlowControlVisible");
            }
        }

        public virtual bool IsCO2IncubatorStatusVisible { get => false; }

        /// <summary>
        /// Derived on read with no notification of its own, so a binding only refreshes when
        /// something raises this name.
        /// </summary>
        public virtual bool IsCO2EditControlVisible
            => IsCO2ConcentrationControlVisible
            || IsCO2FlowControlVisible;

        private DispatcherTimer _co2ConcentrationStableTimer;
        /// <summary>
        /// 安定状態までの時間を取得および設定する
        /// </summary>
        public virtual DispatcherTimer CO2ConcentrationStableTimer
            => this._co2ConcentrationStableTimer ??= new DispatcherTimer(
                new TimeSpan(0, MainViewModel.Current.SystemSetting.GasMixerParameter.GasMixerInfo.StatusStableTimerMinutes, 0),
                DispatcherPriority.Normal,
                CO2ConcentrationStabled,
                Application.Current.Dispatcher);
        private DispatcherTimer _temperatureStableTimer;
        /// <summary>
        /// 安定状態までの時間を取得および設定する。
        /// </summary>
        public virtual DispatcherTimer TemperatureControlStableTimer
            => this._temperatureStableTimer ??= new DispatcherTimer(
                new TimeSpan(0, SCDeviceInfo.TemperatureInfo.StatusStableTimerMinutes, SCDeviceInfo.TemperatureInfo.StatusStableTimerSeconds),
                DispatcherPriority.Normal,
                TemperatureControlStabled,
                Application.Current.Dispatcher);

        /// <summary>
        /// The Ss300i cover has no editable temperature setting in the panel.
        /// </summary>
        public virtual bool IsTemperatureControlSettingVisible { get => this.IncubatorType != ECoverType.Ss300i; }

        private bool _pumpOuting;
        /// <summary>
        /// Shared by every instance. LoadSCDeviceInfo sets its capacity from
        /// FanHistoricalAverageCount.
        /// </summary>
        protected static readonly List<float> airFlowsHistory = new();
        /// <summary>
        /// The setter refreshes both PumpOutCommand and SwitchHumidityControlCommand, because the
        /// humidity switch must be disabled while a pump-out runs.
        /// </summary>
        public virtual bool PumpOuting
        {
            get => this._pumpOuting;
            set
            {
                this._pumpOuting = value;
                RaisePropertyChanged(nameof(this.PumpOuting));
                this.PumpOutCommand.RaiseCanExecuteChanged();
                this.SwitchHumidityControlCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// True only with a humidity unit fitted and at least one unit flagged by the water flow
        /// controller. WaterFlowController is null without a humidity unit, and the &amp;&amp;
        /// keeps it from being read in that case.
        /// </summary>
        public static bool PumpOutRequired
            => MainViewModel.Current.EquipmentProvider.OptionUnits.IsHumidityControlUnit
            && WaterFlowController.PumpOutRequiredUnits != IncubationUnit.None;

        /// <summary>
        /// Shared by every instance. When false, SetChamberControl returns before sending any
        /// temperature, CO2 or humidity setting.
        /// </summary>
        public static bool CanControlEnvironment { get; set; } = true;
        /// <summary>
        /// Reads true if either CO2 field is editable, and writes the same value to both, which
        /// runs both editability setters and their UI-thread refreshes.
        /// </summary>
        public virtual bool EditableCO2 { get => EditableCO2Concentration || EditableCO2Gasflow; set { EditableCO2Concentration = value; EditableCO2Gasflow = value; RaisePropertyChanged(nameof(this.EditableCO2)); } }
        /// <summary>
        /// True if either CO2 concentration control or flow control is enabled. Setting it writes
        /// both, and each underlying setter raises its own pair of notifications before this one is
        /// raised.
        /// </summary>
        public virtual bool IsCO2Controlled
        {
            get => IsCO2CtrlUIEnabled || IsFlowCtrlUIEnabled;
            set 
            {
                IsCO2CtrlUIEnabled = value;
                IsFlowCtrlUIEnabled = value;
                RaisePropertyChanged(nameof(this.IsCO2Controlled));
            }
        }

        private static SCDeviceInfo _scDeviceInfo;
        /// <summary>
        /// After LoadSCDeviceInfo the field is non-null even on failure, because the catch there
        /// assigns an empty instance.
        /// </summary>
        public static SCDeviceInfo SCDeviceInfo
        {
            get
            {
                if (_scDeviceInfo == null)
                {
                    LoadSCDeviceInfo();
                }
                return _scDeviceInfo;
            }
        }

        private static WaterFlowController _waterFlowController;
        /// <summary>
        ///送水システムの制御の情報を持つクラスのインスタンスを取得する。
        /// </summary>
        internal static WaterFlowController WaterFlowController
        {
            get
            {
                if (!MainViewModel.Current.EquipmentProvider.OptionUnits.IsHumidityControlUnit)
                {
                    return null;
                }
                if (_waterFlowController == null)
                {
                    if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                    {
                        _waterFlowController = new WaterFlowControllerCQV(
                            getSolenoidValveState: () => ExtDevice.DeviceSolenoidValve,
                            getWaterSupply: () => ExtDevice.DeviceWaterSupply,
                            getUtility: () => ExtDevice.DeviceSystemUtility,
                            waterSupplierInfo: SCDeviceInfo.WaterSupplierInfo);
                    }
                    else
                    {
                        _waterFlowController = new WaterFlowController(
                            getSolenoidValveState: () => Device.SolenoidValve,
                            getWaterSupply: () => Device.WaterSupplier,
                            getUtility: () => Device.Utility,
                            waterSupplierInfo: SCDeviceInfo.WaterSupplierInfo);
                    }
                }
                return _waterFlowController;
            }
        }

        /// <summary>
        /// Each setting has three layers: this item (value with limits), Setting* (the item's
        /// Value) and TextSetting* (a separate editor value). The Editable* setters copy Setting
        /// into TextSetting, discarding edits that were not applied.
        /// </summary>
        public NumericSettingItemBase<decimal> ChamberTemperature_degree
        {
            get => this.model.ChamberTemperature_degree;
            set
            {
                this.model.ChamberTemperature_degree = value;
                RaisePropertyChanged(nameof(ChamberTemperature_degree));
            }
        }

        public decimal SettingChamberTemperature_degree
        {
            get => this.model.ChamberTemperature_degree.Value;
            set
            {
                this.model.ChamberTemperature_degree.Value = value;
                RaisePropertyChanged(nameof(SettingChamberTemperature_degree));
            }
        }

        private decimal textSettingChamberTemperature_degree;
        /// <summary>
        /// Also raises TemperatureControlMode, because that mode is computed from this editor
        /// value.
        /// </summary>
        public decimal TextSettingChamberTemperature_degree
        {
            get => this.textSettingChamberTemperature_degree;
            set
            {
                this.textSettingChamberTemperature_degree = value;
                RaisePropertyChanged(nameof(TextSettingChamberTemperature_degree));
                RaisePropertyChanged(nameof(TemperatureControlMode));
            }
        }

        public NumericSettingItemBase<decimal> CO2Concentration_percent
        {
            get => this.model.CO2Concentration_percent;
            set
            {
                this.model.CO2Concentration_percent = value;
                RaisePropertyChanged(nameof(CO2Concentration_percent));
            }
        }

        public decimal SettingCO2Concentration_percent
        {
            get => this.model.CO2Concentration_percent.Value;
            set
            {
                this.model.CO2Concentration_percent.Value = value;
                RaisePropertyChanged(nameof(SettingCO2Concentration_percent));
            }
        }

        private decimal textSettingCO2Concentration_percent;
        public decimal TextSettingCO2Concentration_percent
        {
            get => this.textSettingCO2Concentration_percent;
            set
            {
                this.textSettingCO2Concentration_percent = value;
                RaisePropertyChanged(nameof(TextSettingCO2Concentration_percent));
            }
        }

        public NumericSettingItemBase<decimal> CO2Gasflow_mlPerMin
        {
            get => this.model.CO2Gasflow_mlPerMin;
            set
            {
                this.model.CO2Gasflow_mlPerMin = value;
                RaisePropertyChanged(nameof(CO2Gasflow_mlPerMin));
            }
        }

        public decimal SettingCO2Gasflow_mlPerMin
        {
            get => this.model.CO2Gasflow_mlPerMin.Value;
            set
            {
                this.model.CO2Gasflow_mlPerMin.Value = value;
                RaisePropertyChanged(nameof(SettingCO2Gasflow_mlPerMin));
            }
        }

        private decimal textSettingCO2Gasflow_mlPerMin;
        public decimal TextSettingCO2Gasflow_mlPerMin
        {
            get => this.textSettingCO2Gasflow_mlPerMin;
            set
            {
                this.textSettingCO2Gasflow_mlPerMin = value;
                RaisePropertyChanged(nameof(TextSettingCO2Gasflow_mlPerMin));
            }
        }

        public string CurrentTemperatureCaption
        {
            get => model.CurrentTemperatureCaption;
            set { model.CurrentTemperatureCaption = value; RaisePropertyChanged(nameof(CurrentTemperatureCaption)); }
        }

        /// <summary>
        /// Each new reading reruns ConfirmTemperatureStability, which updates both the control
        /// state and the high/middle/low band.
        /// </summary>
        public decimal? CurrentChamberTemperature_degree
        {
            get => model.CurrentChamberTemperature_degree;
            set
            {
                model.CurrentChamberTemperature_degree = value;
                RaisePropertyChanged(nameof(CurrentChamberTemperature_degree));
                ConfirmTemperatureStability();
            }
        }

        /// <summary>
        /// Each new reading reruns ConfirmCO2Stability with isDispatcherTimer false, so a reading
        /// can start the stable timer but never marks the value Stable by itself.
        /// </summary>
        public decimal? CurrentCO2Concentration_percent
        {
            get => model.CurrentCO2Concentration_percent;
            set
            {
                model.CurrentCO2Concentration_percent = value;
                RaisePropertyChanged(nameof(CurrentCO2Concentration_percent));
                ConfirmCO2Stability();

            }
        }

        public decimal? CurrentCO2Gasflow_mlPerMin
        {
            get => model.CurrentCO2Gasflow_mlPerMin;
            set { model.CurrentCO2Gasflow_mlPerMin = value; RaisePropertyChanged(nameof(CurrentCO2Gasflow_mlPerMin)); }
        }

        /// <summary>
        /// Computed on read; the setters of the three mounted flags raise only their own names, not
        /// this one.
        /// </summary>
        public bool IsIncubatorAnyControlUnitMounted => IsTemperatureControlUnitMounted || IsCo2ControlUnitMounted || IsHumidityControlUnitMounted;

        public bool IsTemperatureControlUnitMounted
        {
            get => model.IsTemperatureControlUnitMounted;
            set { model.IsTemperatureControlUnitMounted = value; RaisePropertyChanged(nameof(IsTemperatureControlUnitMounted)); }
        }
        public bool IsHumidityControlUnitMounted
        {
            get => model.IsHumidityControlUnitMounted;
            set { model.IsHumidityControlUnitMounted = value; RaisePropertyChanged(nameof(IsHumidityControlUnitMounted)); }
        }
        public bool IsCo2ControlUnitMounted
        {
            get => model.IsCo2ControlUnitMounted;
            set { model.IsCo2ControlUnitMounted = value; RaisePropertyChanged(nameof(IsCo2ControlUnitMounted)); }
        }

        public bool IsVariableTemperatureSettingEnabled
        {
            get => model.IsVariableTemperatureSettingEnabled;
            set { model.IsVariableTemperatureSettingEnabled = value; RaisePropertyChanged(nameof(IsVariableTemperatureSettingEnabled)); }
        }

        public bool IsWaterSupplySelectionEnabled
        {
            get => model.IsWaterSupplySelectionEnabled;
            set { model.IsWaterSupplySelectionEnabled = value; RaisePropertyChanged(nameof(IsWaterSupplySelectionEnabled)); }
        }

        public bool IsChamberMounted
        {
            get => model.IsChamberMounted;
            set { model.IsChamberMounted = value; RaisePropertyChanged(nameof(IsChamberMounted)); }
        }

        private bool isTemperatureGroupBoxEnabled;
        public bool IsTemperatureGroupBoxEnabled
        {
            get => this.isTemperatureGroupBoxEnabled;
            set { this.isTemperatureGroupBoxEnabled = value; RaisePropertyChanged(nameof(IsTemperatureGroupBoxEnabled)); }
        }

        /// <summary>
        /// Starts true. ShowControlUIPumpUp turns it off for every view model, and StartPumpUp
        /// turns it back on once the pump task has been started.
        /// </summary>
        private bool isHumidityGroupBoxEnabled = true;
        public bool IsHumidityGroupBoxEnabled
        {
            get => this.isHumidityGroupBoxEnabled;
            set { this.isHumidityGroupBoxEnabled = value; RaisePropertyChanged(nameof(IsHumidityGroupBoxEnabled)); }
        }

        public bool IsEditableCO2Concentration
        {
            get => model.IsEditableCO2Concentration;
            set { model.IsEditableCO2Concentration = value; RaisePropertyChanged(nameof(IsEditableCO2Concentration)); }
        }

        /// <summary>
        /// Replaces the whole setting item and raises the UI bool pair that reads from it, not this
        /// property's own name.
        /// </summary>
        public BoolSettingItemBase IsTemperatureControlEnabled
        {
            get => model.IsTemperatureControlEnabled;
            set
            {
                model.IsTemperatureControlEnabled = value;
                RaisePropertyChanged(nameof(IsTempCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsTempCtrlUIDisabled));
            }
        }

        public BoolSettingItemBase IsHumidityControlEnabled
        {
            get => model.IsHumidityControlEnabled;
            set
            {
                model.IsHumidityControlEnabled = value;
                RaisePropertyChanged(nameof(IsHumidityControlEnabled));
                RaisePropertyChanged(nameof(IsHumidityControlOn));
            }
        }

        /// <summary>
        /// On CQV machines only the enabled name is raised here. UpdateEnvironmentControllerSetting
        /// raises IsCO2CtrlUIDisabled separately for CQV.
        /// </summary>
        public BoolSettingItemBase IsCO2ControlEnabled
        {
            get => model.IsCO2ControlEnabled;
            set
            {
                model.IsCO2ControlEnabled = value;
                RaisePropertyChanged(nameof(IsCO2CtrlUIEnabled));
                if (!MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    RaisePropertyChanged(nameof(IsCO2CtrlUIDisabled));
                }
            }
        }

        public BoolSettingItemBase IsFlowControlEnabled
        {
            get => model.IsFlowControlEnabled;
            set
            {
                model.IsFlowControlEnabled = value;
                RaisePropertyChanged(nameof(IsFlowCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsFlowCtrlUIDisabled));
            }
        }

        public BoolSettingItemBase IsWaterSupplyEnabled
        {
            get => model.IsWaterSupplyEnabled;
            set { model.IsWaterSupplyEnabled = value; RaisePropertyChanged(nameof(IsWaterSupplyEnabled)); }
        }

        /// <summary>
        /// The UI bool writes into the Value of the current setting item, so it changes whatever
        /// item IsTemperatureControlEnabled holds at that moment.
        /// </summary>
        public bool IsTempCtrlUIEnabled
        {
            get => IsTemperatureControlEnabled.Value;
            set
            {
                IsTemperatureControlEnabled.Value = value;
                RaisePropertyChanged(nameof(IsTempCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsTempCtrlUIDisabled));
            }
        }

        /// <summary>
        /// The inverse of IsTempCtrlUIEnabled. Setting either one writes the same Value and raises
        /// both names, so a pair of radio buttons stays in step.
        /// </summary>
        public bool IsTempCtrlUIDisabled
        {
            get => !IsTempCtrlUIEnabled;
            set
            {
                IsTemperatureControlEnabled.Value = !value;
                RaisePropertyChanged(nameof(IsTempCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsTempCtrlUIDisabled));
            }
        }

        /// <summary>
        /// The stored flag is ANDed with the mounted flag. For example, setting true while no
        /// temperature unit is mounted stores false, and the panel stays hidden.
        /// </summary>
        public bool IsTemperatureStatusPanelShow
        {
            get => IsTemperatureControlUnitMounted && this.modelStatus.IsTemperatureControl; 
            set { this.modelStatus.IsTemperatureControl = this.IsTemperatureControlUnitMounted & value; RaisePropertyChanged(nameof(IsTemperatureStatusPanelShow)); }
        }

        public bool IsCO2CtrlUIEnabled
        {
            get => IsCO2ControlEnabled.Value;
            set
            {
                IsCO2ControlEnabled.Value = value;
                RaisePropertyChanged(nameof(IsCO2CtrlUIEnabled));
                if (!MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    RaisePropertyChanged(nameof(IsCO2CtrlUIDisabled));
                }
            }
        }

        public bool IsCO2CtrlUIDisabled
        {
            get => !IsCO2CtrlUIEnabled;
            set
            {
                IsCO2ControlEnabled.Value = !value;
                RaisePropertyChanged(nameof(IsCO2CtrlUIEnabled));
                if (!MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    RaisePropertyChanged(nameof(IsCO2CtrlUIDisabled));
                }
            }
        }

        public bool IsCO2StatusPanelShow
        {
            get => IsCo2ControlUnitMounted && this.modelStatus.IsCO2Control; 
            set { this.modelStatus.IsCO2Control = this.IsCo2ControlUnitMounted & value; RaisePropertyChanged(nameof(IsCO2StatusPanelShow)); }
        }

        public bool IsHumidityCtrlUIEnabled
        {
            get => IsHumidityControlEnabled.Value;
            set
            {
                IsHumidityControlEnabled.Value = value;
                RaisePropertyChanged(nameof(IsHumidityCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsHumidityCtrlUIDisabled));
            }
        }

        public bool IsHumidityCtrlUIDisabled
        {
            get => !IsHumidityCtrlUIEnabled;
            set
            {
                IsHumidityControlEnabled.Value = !value;
                RaisePropertyChanged(nameof(IsHumidityCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsHumidityCtrlUIDisabled));
            }
        }

        public bool IsHumidityStatusPanelShow
        {
            get => IsHumidityControlUnitMounted && this.modelStatus.IsHumidityControl;
            set { this.modelStatus.IsHumidityControl = this.IsHumidityControlUnitMounted & value; RaisePropertyChanged(nameof(IsHumidityStatusPanelShow)); }
        }

        /// <summary>
        /// Also raises IsWaterImmersionStatusPanel, which combines this flag with the lens-mounted
        /// flag.
        /// </summary>
        public bool IsWaterImmersionCtrlSpShow
        {
            get => this.modelStatus.IsWaterImmersion;
            set { this.modelStatus.IsWaterImmersion = value; RaisePropertyChanged(nameof(IsWaterImmersionCtrlSpShow)); RaisePropertyChanged(nameof(this.IsWaterImmersionStatusPanel)); }
        }

        public bool IsFlowCtrlUIEnabled
        {
            get => IsFlowControlEnabled.Value;
            set
            {
                IsFlowControlEnabled.Value = value;
                RaisePropertyChanged(nameof(IsFlowCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsFlowCtrlUIDisabled));
            }
        }

        public bool IsFlowCtrlUIDisabled
        {
            get => !IsFlowCtrlUIEnabled;
            set
            {
                IsFlowControlEnabled.Value = !value;
                RaisePropertyChanged(nameof(IsFlowCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsFlowCtrlUIDisabled));
            }

        }

        private bool isFlowControlUIShow;
        /// <summary>
        /// Each read flips IsFlowControlEnabled.Value, raises the flow UI pair, restores the value
        /// and raises the pair again. The stored setting ends unchanged, but listeners get two
        /// rounds of notifications. The returned value is the separate field set through the
        /// setter.
        /// </summary>
        public bool IsFlowControlUIShow
        {
            get
            {
                var value = this.IsFlowControlEnabled.Value;
                this.IsFlowControlEnabled.Value = !value;
                RaisePropertyChanged(nameof(IsFlowCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsFlowCtrlUIDisabled));
                this.IsFlowControlEnabled.Value = value;
                RaisePropertyChanged(nameof(IsFlowCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsFlowCtrlUIDisabled));
                return this.isFlowControlUIShow;
            }
            set
            {
                this.isFlowControlUIShow = value;
                RaisePropertyChanged(nameof(IsFlowControlUIShow));
            }
        }

        private bool editableCamberTemperature;
        /// <summary>
        /// Stores the flag, then runs the notifications on the UI thread. Dispatcher.Invoke is
        /// synchronous, so when the setter returns the editor text has been reset and
        /// SetChamberTemperatureCommand has been re-queried.
        /// </summary>
        public bool EditableChamberTemperature
        {
            get => this.editableCamberTemperature;
            set
            {
                this.editableCamberTemperature = value;
                void act()
                {
                    RaisePropertyChanged(nameof(this.EditableChamberTemperature));
                    RaisePropertyChanged(nameof(this.NotEditableChamberTemperature));
                    TextSettingChamberTemperature_degree = SettingChamberTemperature_degree;
                    this.SetChamberTemperatureCommand.RaiseCanExecuteChanged();
                }

                // Comparing with the dispatcher's thread lets a call that is already on the UI
                // thread run act directly, instead of queueing it on its own dispatcher.
                if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
                {
                    Application.Current.Dispatcher.Invoke(act);
                    return;
                }
                act();
            }
        }

        public bool NotEditableChamberTemperature
        {
            get => !EditableChamberTemperature;
        }

        private bool editableCO2Concentration;
        /// <summary>
        /// Same pattern as EditableChamberTemperature: on any change the editor value reverts to
        /// the applied concentration, and SetCO2ConcentrationCommand is re-queried on the UI
        /// thread.
        /// </summary>
        public bool EditableCO2Concentration
        {
            get => this.editableCO2Concentration;
            set
            {
                this.editableCO2Concentration = value;
                void act()
                {
                    RaisePropertyChanged(nameof(this.EditableCO2Concentration));
                    RaisePropertyChanged(nameof(this.NotEditableCO2Concentration));
                    TextSettingCO2Concentration_percent = SettingCO2Concentration_percent;
                    this.SetCO2ConcentrationCommand.RaiseCanExecuteChanged();
                }

                if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
                {
                    Application.Current.Dispatcher.Invoke(act);
                    return;
                }
                act();
            }
        }

        public bool NotEditableCO2Concentration
        {
            get => !EditableCO2Concentration;
        }

        private bool editableCO2Gasflow;
        /// <summary>
        /// Same pattern for gas flow: the editor value reverts to SettingCO2Gasflow_mlPerMin and
        /// SetCO2GasflowCommand is re-queried.
        /// </summary>
        public bool EditableCO2Gasflow
        {
            get => this.editableCO2Gasflow;
            set
            {
                this.editableCO2Gasflow = value;
                void act()
                {
                    RaisePropertyChanged(nameof(this.EditableCO2Gasflow));
                    RaisePropertyChanged(nameof(this.NotEditableCO2Gasflow));
                    TextSettingCO2Gasflow_mlPerMin = SettingCO2Gasflow_mlPerMin;
                    this.SetCO2GasflowCommand.RaiseCanExecuteChanged();
                }

                if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
                {
                    Application.Current.Dispatcher.Invoke(act);
                    return;
                }
                act();
            }
        }

        public bool NotEditableCO2Gasflow
        {
            get => !EditableCO2Gasflow;
        }

        /// <summary>
        /// Reads the same Value as IsHumidityCtrlUIEnabled. The setter has no equality check and
        /// raises the UI pair, which ReflectProtocolParameter relies on when it toggles this twice.
        /// </summary>
        public bool IsHumidityControlOn
        {
            get => IsHumidityControlEnabled.Value;
            set
            {
                IsHumidityControlEnabled.Value = value;
                RaisePropertyChanged(nameof(IsHumidityCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsHumidityCtrlUIDisabled));
            }
        }

        private TemperatureStability _temperatureStability = TemperatureStability.Middle;
        /// <summary>
        /// The equality guard means repeated readings in the same band raise nothing.
        /// </summary>
        public TemperatureStability TemperatureStability
        {
            get => this._temperatureStability;
            set
            {
                if (this._temperatureStability == value) { return; }
                this._temperatureStability = value;
                RaisePropertyChanged(nameof(this.TemperatureStability));
            }
        }

        private TemperatureControlStability _temperatureControlStability = TemperatureControlStability.Uncontrolled;
        /// <summary>
        /// Only on CQV machines does a change also refresh the toggle switch, the colour and the UI
        /// pair. On other machines only this name is raised.
        /// </summary>
        public TemperatureControlStability TemperatureControlStability
        {
            get => this._temperatureControlStability;
            set
            {
                if (this._temperatureControlStability == value) { return; }
                this._temperatureControlStability = value;
                RaisePropertyChanged(nameof(this.TemperatureControlStability));
                if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    RaisePropertyChanged(nameof(this.IsTemperatureToggleSwitchState));
                    this.TemperatureControlStabilityColor = this.temperatureStabilityColors[this._temperatureControlStability];
                    RaisePropertyChanged(nameof(this.TemperatureControlStabilityColor));
                    RaisePropertyChanged(nameof(IsTempCtrlUIEnabled));
                    RaisePropertyChanged(nameof(IsTempCtrlUIDisabled));
                }
            }
        }

        /// <summary>
        /// Has one entry for each of the four TemperatureControlStability values, so the indexer
        /// used in the setter cannot miss.
        /// </summary>
        private Dictionary<TemperatureControlStability, Color> temperatureStabilityColors = new()
        {
            {TemperatureControlStability.Uncontrolled, Colors.Gray},
            {TemperatureControlStability.Unstable, Colors.Orange},
            {TemperatureControlStability.Stable, Colors.GreenYellow},
            {TemperatureControlStability.Error, Colors.Crimson},
        };
        public Color TemperatureControlStabilityColor { get; set; } = Colors.Gray;
        /// <summary>
        /// The getter is true for Unstable and Stable. The setter does not change the stability; it
        /// writes the enable setting, whose setter already raises the two names that are raised
        /// again here.
        /// </summary>
        public bool IsTemperatureToggleSwitchState
        {
            get => this.TemperatureControlStability != TemperatureControlStability.Uncontrolled
                && this.TemperatureControlStability != TemperatureControlStability.Error;
            set
            {
                this.IsTempCtrlUIEnabled = value;
                RaisePropertyChanged(nameof(this.IsTempCtrlUIEnabled));
                RaisePropertyChanged(nameof(this.IsTempCtrlUIDisabled));
            }
        }

        /// <summary>
        /// Covers all five HumidityControlStability values, including Suspended, which
        /// ShowDialogPumpOut sets.
        /// </summary>
        private Dictionary<HumidityControlStability, Color> humidityStabilityColors = new()
        {
            { HumidityControlStability.Uncontrolled, Colors.Gray},
            { HumidityControlStability.AirBubbleCheck, Colors.Orange},
            { HumidityControlStability.Stable, Colors.GreenYellow},
            { HumidityControlStability.Error, Colors.Crimson},
            { HumidityControlStability.Suspended, Colors.DeepSkyBlue},
        };

        private HumidityControlStability _humidityControlStability = HumidityControlStability.Uncontrolled;
        /// <summary>
        /// 加湿状態の状態を取得または設定する。
        /// </summary>
        public HumidityControlStability HumidityControlStability
        {
            get => this._humidityControlStability;
            set
            {
                if (this._humidityControlStability == value) { return; }
                this._humidityControlStability = value;
                RaisePropertyChanged(nameof(this.HumidityControlStability));
                RaisePropertyChanged(nameof(this.IsHumidityToggleSwitchState));
                this.HumidityControlStabilityColor = this.humidityStabilityColors[this._humidityControlStability];
                RaisePropertyChanged(nameof(this.HumidityControlStabilityColor));
                RaisePropertyChanged(nameof(IsHumidityCtrlUIEnabled));
                RaisePropertyChanged(nameof(IsHumidityCtrlUIDisabled));
            }
        }

        public Color HumidityControlStabilityColor { get; set; } = Colors.Gray;
        /// <summary>
        /// True for AirBubbleCheck, Stable and Suspended, so a suspended humidifier still shows as
        /// switched on.
        /// </summary>
        public bool IsHumidityToggleSwitchState
        {
            get => this.HumidityControlStability != HumidityControlStability.Uncontrolled
                && this.HumidityControlStability != HumidityControlStability.Error;
            set
            {
                this.IsHumidityCtrlUIEnabled = value;
                RaisePropertyChanged(nameof(this.IsHumidityCtrlUIEnabled));
                RaisePropertyChanged(nameof(this.IsHumidityCtrlUIDisabled));
            }
        }

        /// <summary>
        /// decimal(lo, mid, hi, negative, scale) divides lo by ten to the scale, so these are 1.0
        /// and 0.1. UpdateEnvironmentControllerSetting overwrites ChamberTemperatureStability_deg
        /// by machine type, and ConfirmTemperatureStability uses it as the half-width of its band.
        /// </summary>
        public decimal CO2StabilityNumValue_deg { get; set; } = new decimal(10, 0, 0, false, 1);
        public decimal ChamberTemperatureStability_deg { get; set; } = new decimal(1, 0, 0, false, 1);

        private CO2StabilityNumValue _CO2StabilityNumValue = CO2StabilityNumValue.Middle;
        public CO2StabilityNumValue CO2StabilityNumValue
        {
            get => this._CO2StabilityNumValue;
            set
            {
                if (this._CO2StabilityNumValue == value) { return; }
                this._CO2StabilityNumValue = value;
                RaisePropertyChanged(nameof(this.CO2StabilityNumValue));
            }
        }

        /// <summary>
        /// Unstable and Boost share orange. Every value has an entry, so the lookup in the setter
        /// is complete.
        /// </summary>
        private Dictionary<CO2Stability, Color> CO2StabilityColors = new()
        {
            {CO2Stability.Uncontrolled, Colors.Gray},
            {CO2Stability.Unstable, Colors.Orange},
            {CO2Stability.Boost, Colors.Orange},
            {CO2Stability.Stable, Colors.GreenYellow},
            {CO2Stability.Error, Colors.Crimson},
        };
        private CO2Stability _co2Stability = CO2Stability.Uncontrolled;
        /// <summary>
        /// On CQV machines a change also refreshes the toggle, its colour and the enable/disable
        /// pair; elsewhere only this name is raised.
        /// </summary>
        public CO2Stability CO2Stability
        {
            get => this._co2Stability;
            set
            {
                if (this._co2Stability == value) { return; }
                this._co2Stability = value;
                RaisePropertyChanged(nameof(this.CO2Stability));
                if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    RaisePropertyChanged(nameof(this.IsCO2ToggleSwitchState));
                    this.CO2StabilityColor = this.CO2StabilityColors[this._co2Stability];
                    RaisePropertyChanged(nameof(this.CO2StabilityColor));
                    RaisePropertyChanged(nameof(this.IsCO2ToggleSwitchStateEnable));
                    RaisePropertyChanged(nameof(this.IsCO2ToggleSwitchStateDisable));
                }
            }
        }

        public Color CO2StabilityColor { get; set; } = Colors.Gray;
        /// <summary>
        /// The getter is true for any state except Uncontrolled and Error. The setter moves
        /// Uncontrolled to Unstable when switched on and moves any non-Error state to Uncontrolled
        /// when switched off, then sets IsCO2Controlled. For example, from Error with value true
        /// neither branch runs, the state stays Error and IsCO2Controlled becomes true.
        /// </summary>
        public bool IsCO2ToggleSwitchState
        {
            get => this.CO2Stability != CO2Stability.Uncontrolled
                && this.CO2Stability != CO2Stability.Error;
            set
            {
                if(value && this.CO2Stability == CO2Stability.Uncontrolled)
                {
                    this.CO2Stability = CO2Stability.Unstable;
                }
                else if(!value && this.CO2Stability != CO2Stability.Error)
                {
                    this.CO2Stability = CO2Stability.Uncontrolled;
                }
                IsCO2Controlled = value;
            }
        }
        public bool IsCO2ToggleSwitchStateEnable
        {
            get => IsCO2ToggleSwitchState;
        }
        public bool IsCO2ToggleSwitchStateDisable
        {
            get => !IsCO2ToggleSwitchState;
        }

        /// <summary>
        /// Null-guards every link up to OptionUnits and the setting item before reading them.
        /// Config must be non-null even though its value is not used. The mounted part comes from
        /// OptionUnits, not from the model's IsTemperatureControlUnitMounted.
        /// </summary>
        public virtual bool IsTempCtrlMountedAndEnabled
            => MainViewModel.Current != null
            && MainViewModel.Current.EquipmentProvider != null
            && MainViewModel.Current.EquipmentProvider.Config != null
            && MainViewModel.Current.EquipmentProvider.OptionUnits != null
            && IsTemperatureControlEnabled != null
            && (MainViewModel.Current.EquipmentProvider.OptionUnits.IsTemperatureControlUnit && IsTemperatureControlEnabled.Value);

        /// <summary>
        /// Has none of the null guards used by IsTempCtrlMountedAndEnabled;
        /// SetTemperatureController reaches it only after that property is false.
        /// </summary>
        public virtual bool IsTempCtrlMountedAndDisabled => MainViewModel.Current.EquipmentProvider.OptionUnits.IsTemperatureControlUnit
            && !IsTemperatureControlEnabled.Value;

        public virtual bool IsCO2CtrlMountedAndEnabled
            => MainViewModel.Current != null
            && MainViewModel.Current.EquipmentProvider != null
            && MainViewModel.Current.EquipmentProvider.Config != null
            && MainViewModel.Current.EquipmentProvider.OptionUnits != null
            && IsCO2ControlEnabled != null
            && (MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit && IsCO2ControlEnabled.Value);

        public virtual bool IsCO2CtrlMountedAndDisabled => MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit
            && !IsCO2ControlEnabled.Value;

        /// <summary>
        /// Derived from the editor temperature, not the applied one. Setting a mode writes the
        /// item's maximum for Sample or its minimum otherwise into the editor value, and that
        /// setter raises this property again.
        /// </summary>
        public ETemperatureControlMode TemperatureControlMode
        {
            get => GetControlMode(this.TextSettingChamberTemperature_degree);
            set => this.TextSettingChamberTemperature_degree = GetTemperature(value);
        }

        public virtual bool IsHumidityCtrlMountedAndEnabled
            => MainViewModel.Current.EquipmentProvider.OptionUnits.IsHumidityControlUnit
            && IsHumidityControlEnabled.Value;

        #endregion

        #region Water immersion lens

        /// <summary>
        /// Starts as "Not Ready" to match the initial level; the level setter is what changes it.
        /// </summary>
        private string waterImmersionLensStatusText = "Not Ready";
        public string WaterImmersionLensStatusText
        {
            get => waterImmersionLensStatusText;
            set
            {
                waterImmersionLensStatusText = value;
                RaisePropertyChanged(nameof(WaterImmersionLensStatusText));
            }
        }

        private LevelDefine waterImmersionLensLevel = LevelDefine.Level2;
        /// <summary>
        /// Only Level3 gives "Ready". Any other level, including the initial Level2, gives "Not
        /// Ready".
        /// </summary>
        public LevelDefine WaterImmersionLensLevel
        {
            get { return waterImmersionLensLevel; }
            set
            {
                waterImmersionLensLevel = value;
                RaisePropertyChanged(nameof(WaterImmersionLensLevel));
                WaterImmersionLensStatusText = (WaterImmersionLensLevel) == LevelDefine.Level3 ? "Ready" : "Not Ready";
            }
        }
        /// <summary>
        /// Raises every property derived from it, so the status panel and both lens buttons refresh
        /// together.
        /// </summary>
        public virtual bool IsWaterImmersionLensMounted
        {
            get { return isWaterImmersionLensMounted; }
            set
            {
                isWaterImmersionLensMounted = value;
                RaisePropertyChanged(nameof(IsWaterImmersionLensMounted));
                RaisePropertyChanged(nameof(IsWaterImmersionStatusPanel));
                RaisePropertyChanged(nameof(IsWaterSupplyCtrlEnabled));
                RaisePropertyChanged(nameof(IsCleanUpCtrlEnabled));
            }
        }
        private bool isWaterImmersionLensMounted;
        public bool IsWaterImmersionStatusPanel
        {
            get => IsWaterImmersionLensMounted && IsWaterImmersionCtrlSpShow;
        }

        private bool isWaterSupply;
        public bool IsWaterSupply
        {
            get { return isWaterSupply; }
            set
            {
                isWaterSupply = value;
                RaisePropertyChanged(nameof(IsWaterSupply));
                RaisePropertyChanged(nameof(IsCleanUpCtrlEnabled));
            }
        }

        public bool IsWaterImmersionSpeedOnPriority
        {
            get => MainViewModel.Current.UserSetting.WaterImmersionLensParameter.IsSpeedOnPriority;
            set
            {
                MainViewModel.Current.UserSetting.WaterImmersionLensParameter.IsSpeedOnPriority = value; 
                RaisePropertyChanged(nameof(IsWaterImmersionSpeedOnPriority));
            }
        }

        /// <summary>
        /// Water supply cannot be started while clean-up runs, and IsCleanUpCtrlEnabled blocks
        /// clean-up while supply runs, so the two lens operations exclude each other.
        /// </summary>
        public bool IsWaterSupplyCtrlEnabled
        {
            get { return IsWaterImmersionLensMounted && !IsCleanUp; }
        }

        private bool isCleanUp;
        public bool IsCleanUp
        {
            get { return isCleanUp; }
            set 
            {
                isCleanUp = value;
                RaisePropertyChanged(nameof(IsCleanUp));
                RaisePropertyChanged(nameof(IsWaterSupplyCtrlEnabled));
            }
        }

        public bool IsCleanUpCtrlEnabled
        {
            get { return IsWaterImmersionLensMounted && !IsWaterSupply; }
        }
        #endregion

        #region AutoWaterSupply
        private bool isAutoWaterSupply;
        public bool IsAutoWaterSupply
        {
            get { return isAutoWaterSupply; }
            set
            {
                isAutoWaterSupply = value;
                RaisePropertyChanged(nameof(IsAutoWaterSupply));
            }
        }
        #endregion
        #endregion
        #region コマンド
        #region TemperatureControl

        /// <summary>
        /// Created on first read. The two status subscriptions are added only then, and the lambdas
        /// capture this view model, so the command is re-queried on each measurement or equipment
        /// status change from then on.
        /// </summary>
        public virtual RelayCommand<string> SwitchTemperatureControlCommand
        {
            get
            {
                if (this.switchTemperatureControlCommand == null)
                {
                    this.switchTemperatureControlCommand = new DelegateCommand<string>(SwitchTemperatureControlCommand_Execute, SwitchTemperatureControlCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => this.switchTemperatureControlCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += (sender, arg) => this.switchTemperatureControlCommand.RaiseCanExecuteChanged();
                }
                return this.switchTemperatureControlCommand;
            }
        }
        public RelayCommand<string> switchTemperatureControlCommand;

        /// <summary>
        /// Besides answering, each query raises the temperature UI pair, so every status change
        /// also refreshes those bindings.
        /// </summary>
        public bool SwitchTemperatureControlCommand_CanExecute(string parameter)
        {
            RaisePropertyChanged(nameof(this.IsTempCtrlUIEnabled));
            RaisePropertyChanged(nameof(this.IsTempCtrlUIDisabled));
            return IsIdleOrPauseAndConnected;
        }

        /// <summary>
        /// Only "ON" and "OFF" act; any other string is logged and ignored.
        /// SetTemperatureControllerWithTryCatch then chooses between applying and stopping by
        /// IsTemperatureControlEnabled.Value, which this method does not change.
        /// </summary>
        public void SwitchTemperatureControlCommand_Execute(string parameter)
        {
            Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = MethodBase.GetCurrentMethod().Name, Information = parameter.ToString() });
            switch (parameter)
            {
                case "ON":
                    ISITemperature.IsTemperatureControlEnabled = true;
                    SetTemperatureControllerWithTryCatch();
                    break;
                case "OFF":
                    ISITemperature.IsTemperatureControlEnabled = false;
                    SetTemperatureControllerWithTryCatch();
                    break;
            }
        }

        /// <summary>
        /// Lazily created, with the same two status subscriptions as
        /// SwitchTemperatureControlCommand, made on first read.
        /// </summary>
        public virtual RelayCommand<decimal> SetChamberTemperatureCommand
        {
            get
            {
                if (this.setChamberTemperatureCommand == null)
                {
                    this.setChamberTemperatureCommand = new RelayCommand<decimal>(SetChamberTemperatureCommand_Execute, SetChamberTemperatureCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) => this.setChamberTemperatureCommand.RaiseCanExecuteChanged();
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += (sender, arg) => this.setChamberTemperatureCommand.RaiseCanExecuteChanged();
                }
                return this.setChamberTemperatureCommand;
            }
        }
        private RelayCommand<decimal> setChamberTemperatureCommand;

        /// <summary>
        /// All four conditions must hold: idle or paused and connected, unit mounted and enabled,
        /// variable setting allowed, and the field unlocked for editing.
        /// </summary>
        protected virtual bool SetChamberTemperatureCommand_CanExecute(decimal parameter)
            => IsIdleOrPauseAndConnected
            && IsTempCtrlMountedAndEnabled
            && IsVariableTemperatureSettingEnabled
            && EditableChamberTemperature;

        /// <summary>
        /// Locking editing afterwards copies the applied value back into the editor text through
        /// the EditableChamberTemperature setter.
        /// </summary>
        protected virtual void SetChamberTemperatureCommand_Execute(decimal parameter)
        {
            Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = MethodBase.GetCurrentMethod().Name, Information = parameter.ToString() });
            SetChamberTemperature(parameter);
            EditableChamberTemperature = false;
        }

        /// <summary>
        /// Sends the value as float to the controller, stores it, then records it.
        /// UpdateTemperatureParameter skips timer work when the (enabled, value) pair is unchanged
        /// and the state is not Error. For example, applying 37.0 twice leaves a Stable state
        /// alone, while applying 36.5 restarts the timer and sets Unstable.
        /// </summary>
        protected virtual void SetChamberTemperature(decimal parameter)
        {
            ISITemperature.SetTemperature((float)parameter);
            SettingChamberTemperature_degree = parameter;
            UpdateTemperatureParameter(Tuple.Create(IsTemperatureControlEnabled.Value, SettingChamberTemperature_degree));
        }

        #endregion

        #region CO2Control

        private RelayCommand<string> _switchCO2Command;
        private RelayCommand<string> _switchHumidityControlCommand;
        internal RelayCommand<bool> _pumpOutCommand;
        /// <summary>
        /// Shared by every view model. It holds the pump task that StartPumpUp or StartPumpOut is
        /// waiting on, StopPumpUp waits on it, and it is reset to null in their finally blocks.
        /// </summary>
        private static Task humidityControlTask;

        /// <summary>
        /// The execute step uses the editor values, not the applied ones. Enum.TryParse here is
        /// case-sensitive, so an unparsable parameter falls back to the current IsCO2Controlled
        /// state. The finally locks both CO2 fields even if sending fails.
        /// </summary>
        public virtual RelayCommand<string> SwitchCO2Command => this._switchCO2Command
            ??= new RelayCommand<string>(
                execute: parameter =>
                {
                    var producer = Provider.Current;
                    producer.WriteLog(new TraceLog()
                    {
                        ClassName = GetType().ToString(),
                        MethodName = MethodBase.GetCurrentMethod().Name,
                        Information = $"{parameter}," +
                        $"{IsCO2Controlled},{TextSettingCO2Concentration_percent},{TextSettingCO2Gasflow_mlPerMin}"
                    });

                    if (!Enum.TryParse<OnOff>(parameter, out var onOff))
                    {
                        onOff = ToOnOff(IsCO2Controlled);
                    }
                    try
                    {
                        // On CQV the toggle state is set first; that moves CO2Stability and sets
                        // IsCO2Controlled before the mixer is commanded.
                        if(MainViewModel.Current.EquipmentProvider.Config.MachineType.IsCQV())
                        {
                            IsCO2ToggleSwitchState = onOff.ToBool();
                        }
                        SetCO2Controller(onOff.ToBool(), TextSettingCO2Concentration_percent, TextSettingCO2Gasflow_mlPerMin);
                    }
                    finally
                    {
                        EditableCO2 = false;
                    }
                },
                canExecute:
                parameter => MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit
                && IsIdleOrPauseAndConnected
                && (MainViewModel.Current.EquipmentProvider.Config.MachineType.IsCQV()
                ? ExtDevice.DeviceGasMixer is { IsOpen: true }
                : Device?.GasMixer is { IsOpen: true }));

        /// <summary>
        /// Blocked during a pump-out and when no chamber is mounted. The PumpOuting setter
        /// re-queries it.
        /// </summary>
        public virtual RelayCommand<string> SwitchHumidityControlCommand => this._switchHumidityControlCommand
            ??= new RelayCommand<string>(
                execute: parameter =>
                {
                    Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = MethodBase.GetCurrentMethod().Name, Information = parameter });
                    ShowControlUIPumpUp(parameter);
                },
                canExecute: parameter => IsIdleOrPauseAndConnected
                && MainViewModel.Current.EquipmentProvider.OptionUnits.IsHumidityControlUnit
                && !PumpOuting && IsChamberMounted);

        /// <summary>
        /// true opens the pump-out dialog for this view model's own unit; false stops the pump-out
        /// and returns to pump-up.
        /// </summary>
        public virtual RelayCommand<bool> PumpOutCommand => this._pumpOutCommand ??= new RelayCommand<bool>(
                execute: parameter =>
                {
                    Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = MethodBase.GetCurrentMethod().Name, Information = parameter.ToString() });
                    if (parameter)
                    {
                        ShowDialogPumpOut(IncubationUnit);
                    }
                    else
                    {
                        StopPumpOut();
                    }
                },
                canExecute: parameter => IsIdleOrPauseAndConnected
                && MainViewModel.Current.EquipmentProvider.OptionUnits.IsHumidityControlUnit);

        /// <summary>
        /// Returns false only when the user cancels the warning box; in every other path it returns
        /// true. isDialogModal is true only when SS2000 is passed explicitly, which gives OK/Cancel
        /// buttons and skips the lens clean-up. With the default None, the targets come from the
        /// water flow controller and only an OK button is offered.
        /// </summary>
        public static bool ShowDialogPumpOut(IncubationUnit targets = IncubationUnit.None)
        {
            bool? isDialogModal = targets == IncubationUnit.SS2000;
            if (targets == IncubationUnit.None)
            {
                if (WaterFlowController != null)
                {
                    targets = WaterFlowController.PumpOutRequiredUnits;
                }
            }

            string Title = null;
            if (targets != IncubationUnit.None)
            {
                var button = (bool)isDialogModal ? MessageBoxButton.OKCancel : MessageBoxButton.OK;
                Title = Resources.MSG_EquipmentStatusBase_PumpOut;
                if (MainViewModel.Current.ShowMessageBox(Application.Current?.MainWindow,
                Resources.MSG_EquipmentStatusBase_PumpOutMSG, Title,
                button, MessageBoxImage.Warning, MessageBoxResult.Cancel,true) == MessageBoxResult.Cancel)
                {
                    // On cancel every view model leaves the pumping-out state, which re-enables
                    // the humidity commands.
                    foreach (var viewModel in AllViewModels)
                    {
                        viewModel.PumpOuting = false;
                    }
                    return false;
                }
            }
            // Set on the main view model before any pumping, even when no unit needs pumping out.
            MainViewModel.Current.EquipmentStatusViewModel.HumidityControlStability = HumidityControlStability.Suspended;
            // A non-modal request while the lens reports ERROR also starts lens clean-up on the
            // main view model.
            if (!(bool)isDialogModal && MainViewModel.Current.MeasurementContextViewModel.WaterImmersionLensStatus.Status == WILCondition.ERROR)
            {
                WaterImmersionCleanUp();
            }
            if (targets != IncubationUnit.None)
            {
                WaitProgressWindow dialog;
                Progress<decimal> progress;
                // A named local function, so the same delegate can be unsubscribed after the
                // dialog closes.
                void canceled(WaitProgressWindow x) => StopPumpOut();

                dialog = new WaitProgressWindow(true)
                {
                    Owner = Application.Current!.MainWindow,
                    Title = Title,
                    SizeToContent = SizeToContent.Manual,
                    ViewBoxMode = true,
                    Width = 400,
                    Height = 125,
                    Message = $"{Title} ({targets})",
                };
                dialog.CanceldClick += canceled;
                // Progress reports are marshalled to the UI dispatcher and truncated to whole
                // percent; a report of 42.7 shows as 42%.
                progress = new Progress<decimal>(x => Application.Current!.Dispatcher.InvokeAsync(() =>
                {
                    dialog.Percentage = (int)x;
                    dialog.SubMessage = $"{dialog.Percentage}%";
                }));
                // StartPumpOut is handed to the dialog with the resolved targets and progress; the
                // cancel handler stays attached until ShowDialog returns.
                dialog.ShowDialog(() => StartPumpOut(targets, progress));
                dialog.CanceldClick -= canceled;
            }
            return true;
        }

        /// <summary>
        /// Order matters: it disables the humidity panels and records each on/off flag, sets the
        /// CQV status, waits in StopPumpUp for any running pump, then starts pump-up on a
        /// thread-pool task and returns without waiting. The panels are re-enabled from inside that
        /// task.
        /// </summary>
        public static void ShowControlUIPumpUp(string waterPumpCheck = null)
        {
            foreach (var viewModel in AllViewModels)
            {
                viewModel.IsHumidityGroupBoxEnabled = false;
                viewModel.UpdateHumidityParameter(Tuple.Create<bool>(viewModel.IsHumidityControlOn));
            }

            if (MainViewModel.Current.EquipmentProvider.Config.MachineType.IsCQV())
            {
                // CQV machines show AirBubbleCheck while pumping starts if humidity is on;
                // otherwise Uncontrolled.
                AllViewModels.First().HumidityControlStability = AllViewModels.First().IsHumidityControlOn ? HumidityControlStability.AirBubbleCheck : HumidityControlStability.Uncontrolled;
            }
            StopPumpUp(false);
            Task.Run(() => StartPumpUp(waterPumpCheck: waterPumpCheck));
        }

        /// <summary>
        /// closingActions is forwarded to WaterFlowController.StopAll.
        /// </summary>
        public static void PumpCancel(bool closingActions = false)
            => StopPumpUp(closingActions);

        /// <summary>
        /// When explicit targets are passed, the pumped set and the auto-control set are both those
        /// targets. This method blocks on the pump task, so it runs off the UI thread when started
        /// through ShowControlUIPumpUp, and RaisePropertyChanged marshals its notifications.
        /// </summary>
        protected static void StartPumpUp(IncubationUnit targets = IncubationUnit.None, IProgress<decimal> progress = null, string waterPumpCheck = null)
        {
            var setIncubationUnit = targets;
            var executionIncubationUnit = targets;

            if (targets == IncubationUnit.None)
            {
                // None の場合は一つでも加湿ONなら加湿する
                setIncubationUnit = AllViewModels
                    .Where(x => x.IsHumidityControlOn && x.IsChamberMounted)
                    .Select(x => x.IncubationUnit).ToFlags();
                if (MainViewModel.Current.EquipmentProvider.Config.MachineType.IsCQV())
                {
                    executionIncubationUnit = setIncubationUnit;
                }
                else
                {
                    // Non-CQV machines pump only the units that also need pump-up, unless an
                    // air-bubble warning asks for all of them. For example, with SS2000 and SS300
                    // both on, PumpUpRequiredUnits equal to SS300 and no warning, only SS300 is
                    // pumped, but auto-control is turned on for both.
                    executionIncubationUnit = WaterFlowController.IsAirBubblesWarning ? setIncubationUnit : setIncubationUnit & WaterFlowController.PumpUpRequiredUnits;
                }
            }

            // If no unit needs pumping, no task is started and the code goes straight on to
            // auto-control.
            if (executionIncubationUnit != IncubationUnit.None)
            {
                humidityControlTask = WaterFlowController.PumpUpAsync(executionIncubationUnit, progress);
            }

            // The panels are re-enabled as soon as the pump is launched, before waiting for it to
            // finish.
            foreach (var viewModel in AllViewModels)
            {
                viewModel.IsHumidityGroupBoxEnabled = true;
            }
            // A cancelled pump returns without turning on auto-control. The finally still updates
            // the status and clears the shared task.
            try
            {
                humidityControlTask?.Wait();
                WaterFlowController.AutoControlOn(setIncubationUnit);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (AggregateException exAg) when (exAg.InnerExceptions.Any(x => x is OperationCanceledException))
            {
                return;
            }
            finally
            {
                // A waterPumpCheck string decides the final status on the main view model unless
                // it is pumping out: "ON" gives Stable and any other non-empty string, such as
                // "ProtocolLoad", gives Uncontrolled.
                if (!string.IsNullOrEmpty(waterPumpCheck)
                && !AllViewModels.First().PumpOuting)
                {
                    AllViewModels.First().HumidityControlStability = waterPumpCheck == WaterPumpCheck.ON.ToString() ? HumidityControlStability.Stable : HumidityControlStability.Uncontrolled;
                }

                humidityControlTask = null;
            }
        }

        /// <summary>
        /// Stops every pump, stops lens clean-up if it is running, then waits for the pump task to
        /// end. Cancellation is expected and swallowed. Other errors are logged only while idle or
        /// paused and connected, and are dropped otherwise.
        /// </summary>
        protected static void StopPumpUp(bool closingActions = false)
        {
            try
            {
                WaterFlowController.StopAll(closingActions);
                if (MainViewModel.Current.EquipmentStatusViewModel.IsWaterImmersionLensMounted && MainViewModel.Current.EquipmentStatusViewModel.IsCleanUp)
                {
                    MainViewModel.Current.ExtendedDeviceManager.DeviceWaterImmersionLens.SetSetupState(WILCondition.STOP);
                }
                humidityControlTask?.Wait();
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(x => x is OperationCanceledException))
            {
            }
            catch (Exception ex)
            {
                if (MainViewModel.Current.MeasurementViewModel.IsIdleOrPauseAndConnected)
                {
                    Provider.Current.WriteLog(new HandledException() { InnerException = ex, Information = "Failed to stop pump." });
                }
            }
        }

        /// <summary>
        /// Stops pump-up first, then marks each target view model as pumping out with humidity off
        /// before the pump-out runs. A cancelled pump-out still goes on to StopPumpOut, which
        /// restarts pump-up for the units whose humidity is still on.
        /// </summary>
        protected static void StartPumpOut(IncubationUnit targets, IProgress<decimal> progress = null)
        {
            StopPumpUp(false);
            // targets.HasFlag selects view models whose unit is included, so passing SS2000 and
            // SS300 together selects both incubators.
            foreach (var viewModel in AllViewModels.Where(x => targets.HasFlag(x.IncubationUnit)))
            {
                viewModel.PumpOuting = true;
                viewModel.IsHumidityControlOn = false;
                viewModel.UpdateHumidityParameter(Tuple.Create<bool>(viewModel.IsHumidityControlOn));
            }
            try
            {
                humidityControlTask = WaterFlowController.PumpOutAsync(targets, progress);
                humidityControlTask.Wait();
            }
            catch (OperationCanceledException)
            {
                //nobreak
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(x => x is OperationCanceledException))
            {
                //nobreak
            }
            finally
            {
                humidityControlTask = null;
            }
            StopPumpOut();
        }

        /// <summary>
        /// ShowControlUIPumpUp starts pump-up before PumpOuting is cleared, so the humidity
        /// commands re-enable only after pump-up has been launched.
        /// </summary>
        protected static void StopPumpOut()
        {
            ShowControlUIPumpUp();
            foreach (var viewModel in AllViewModels)
            {
                viewModel.PumpOuting = false;
            }
        }

        /// <summary>
        /// Acts on the main view model whatever instance calls it, and does nothing when no lens is
        /// mounted.
        /// </summary>
        protected static void WaterImmersionCleanUp()
        {
            if (MainViewModel.Current.EquipmentStatusViewModel.IsWaterImmersionLensMounted)
            {
                //水補充していても一旦停止してクリーンを始める
                if (MainViewModel.Current.EquipmentStatusViewModel.IsWaterSupply)
                {
                    MainViewModel.Current.ExtendedDeviceManager.DeviceWaterImmersionLens.SetSetupState(WILCondition.STOP);
                }
                MainViewModel.Current.EquipmentStatusViewModel.SetWaterImmersionCleanupCommand_Execute("START");
            }
        }

        #endregion

        #region WaterImmersionLens

        /// <summary>
        /// Always executable. Both branches act on the main view model: they reset the environment
        /// timer, mark the lens BUSY, then send WILCondition.ERROR for START or WILCondition.STOP
        /// for STOP. Other strings only reset the timer.
        /// </summary>
        public virtual RelayCommand<string> SetWaterImmersionWaterSupplyCommand => this.setWaterImmersionWaterSupplyCommand
            ??= new DelegateCommand<string>(SetWaterImmersionWaterSupplyCommand_Execute, SetWaterImmersionWaterSupplyCommand_CanExecute);
        public RelayCommand<string> setWaterImmersionWaterSupplyCommand;

        public bool SetWaterImmersionWaterSupplyCommand_CanExecute(string parameter) => true;

        public void SetWaterImmersionWaterSupplyCommand_Execute(string parameter)
        {
            Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = MethodBase.GetCurrentMethod().Name, Information = parameter.ToString() });
            MainViewModel.Current.EquipmentStatusViewModel.ResetAndWaitEnvironmentTimer();
            if (parameter.Equals("START"))
            {
                MainViewModel.Current.EquipmentStatusViewModel.UpdateWaterImmersionLensControlStatus(WILCondition.BUSY);
                MainViewModel.Current.ExtendedDeviceManager.DeviceWaterImmersionLens.SetSetupState(WILCondition.ERROR);
            }
            else if (parameter.Equals("STOP"))
            {
                MainViewModel.Current.EquipmentStatusViewModel.UpdateWaterImmersionLensControlStatus(WILCondition.BUSY);
                MainViewModel.Current.ExtendedDeviceManager.DeviceWaterImmersionLens.SetSetupState(WILCondition.STOP);
            }
        }

        /// <summary>
        /// Same shape as the water-supply command, but START sends WILCondition.PUMPOUTING to the
        /// lens. WaterImmersionCleanUp calls its Execute method directly with "START".
        /// </summary>
        public virtual RelayCommand<string> SetWaterImmersionCleanupCommand => this.setWaterImmersionCleanupCommand
            ??= new DelegateCommand<string>(SetWaterImmersionCleanupCommand_Execute, SetWaterImmersionCleanupCommand_CanExecute);
        public RelayCommand<string> setWaterImmersionCleanupCommand;

        public bool SetWaterImmersionCleanupCommand_CanExecute(string parameter) => true;

        public void SetWaterImmersionCleanupCommand_Execute(string parameter)
        {
            Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = MethodBase.GetCurrentMethod().Name, Information = parameter.ToString() });
            MainViewModel.Current.EquipmentStatusViewModel.ResetAndWaitEnvironmentTimer();
            if (parameter.Equals("START"))
            {
                MainViewModel.Current.EquipmentStatusViewModel.UpdateWaterImmersionLensControlStatus(WILCondition.BUSY);
                MainViewModel.Current.ExtendedDeviceManager.DeviceWaterImmersionLens.SetSetupState(WILCondition.PUMPOUTING);
            }
            else if (parameter.Equals("STOP"))
            {
                MainViewModel.Current.EquipmentStatusViewModel.UpdateWaterImmersionLensControlStatus(WILCondition.BUSY);
                MainViewModel.Current.ExtendedDeviceManager.DeviceWaterImmersionLens.SetSetupState(WILCondition.STOP);
            }
        }

        private RelayCommand<string> switchAutoSupplyControlCommand;
        /// <summary>
        /// Shows the modal auto-supply dialog first whatever the parameter. Only the exact strings
        /// "ON" and "OFF" reach the lens; then IsAutoWaterSupply is raised, though its value is not
        /// changed here.
        /// </summary>
        public virtual RelayCommand<string> SwitchAutoSupplyControlCommand => this.switchAutoSupplyControlCommand
            ??= new RelayCommand<string>(
                execute: parameter =>
                {
                    Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = MethodBase.GetCurrentMethod().Name, Information = parameter });
                    new AutoWaterSupplyDilaog() { Owner = Application.Current.MainWindow }.ShowDialog();
                    if (parameter.Equals("ON"))
                    {
                        MainViewModel.Current.ExtendedDeviceManager.DeviceWaterImmersionLens.SetAutoSetupState(OnOff.On);
                    }
                    else if (parameter.Equals("OFF"))
                    {
                        MainViewModel.Current.ExtendedDeviceManager.DeviceWaterImmersionLens.SetAutoSetupState(OnOff.Off);
                    }
                    RaisePropertyChanged(nameof(IsAutoWaterSupply));
                },
                canExecute: parameter => true);

        #endregion

        #region HumidityControl

        /// <summary>
        /// The copy block runs only when the controller's info differs from what the protocol last
        /// stored. It passes protocol items with their accessor counterparts to the copy helpers,
        /// sets tolerance and caption, reads mount flags, then stores the controller info so an
        /// identical next call skips it. Everything after the block runs on every call.
        /// </summary>
        public virtual void UpdateEnvironmentControllerSetting()
        {
            var inputEnvironmentControlInfo = ISITemperature.GetInfo();
            var compare = new EnvironmentControlInfoComparer();
            var environmentControlInfo = EnvironmentProtocol;
            if (!compare.Equals(inputEnvironmentControlInfo, environmentControlInfo.EnvironmentControlInfo))
            {
                var controllerAccessor = ISITemperature.GetAccessor();
                controllerAccessor.CopyNumeriSettingItem(environmentControlInfo.ChamberTemperature_degree, controllerAccessor.ChamberTemperature_degree);
                controllerAccessor.CopyNumeriSettingItem(environmentControlInfo.CO2Concentration_percent, controllerAccessor.CO2Concentration_percent);
                controllerAccessor.CopyNumeriSettingItem(environmentControlInfo.CO2Gasflow_mlPerMin, controllerAccessor.CO2Gasflow_mlPerMin);
                controllerAccessor.CopyBoolSettingItem(environmentControlInfo.IsCO2ControlEnabled, controllerAccessor.IsCO2ControlEnabled);
                controllerAccessor.CopyBoolSettingItem(environmentControlInfo.IsFlowControlEnabled, controllerAccessor.IsFlowControlEnabled);
                // Stability tolerance by machine: SCF 0.1; ICM with SS2000 handling 0.5 for
                // Ss2000i and 1.0 for other covers; any other ICM 1.0. Other machine types keep
                // the previous value.
                switch (MainViewModel.Current.EquipmentProvider.Config.MachineType)
                {
                    case EMachineType.SCF:
                        ChamberTemperatureStability_deg = new decimal(1, 0, 0, false, 1);
                        controllerAccessor.CopyBoolSettingItem(environmentControlInfo.IsTemperatureControlEnabled, controllerAccessor.IsTemperatureControlEnabled);
                        this.CurrentTemperatureCaption = controllerAccessor.CurrentTemperatureCaption;
                        break;
                    case EMachineType.ICM:
                        if (MainViewModel.Current.EquipmentProvider.Config.HandlingMachineType.IsSS2000())
                        {
                            ChamberTemperatureStability_deg = this.IncubatorType == ECoverType.Ss2000i ? new decimal(5, 0, 0, false, 1) : new decimal(10, 0, 0, false, 1);
                            this.CurrentTemperatureCaption = this.LabelText;
                        }
                        else
                        {
                            ChamberTemperatureStability_deg = new decimal(10, 0, 0, false, 1);
                            this.CurrentTemperatureCaption = MainViewModel.Current.EquipmentProvider.Config.MachineType.IsCQV() ? this.LabelText : "Chamber";
                        }
                        break;
                }
                controllerAccessor.CopyBoolSettingItem(environmentControlInfo.IsWaterSupplyEnabled, controllerAccessor.IsWaterSupplyEnabled);
                // Flow-control visibility is taken only with an SC unit and when the accessor
                // provides a value.
                if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsSCUnit && controllerAccessor.IsCO2FlowControlVisible is not null)
                {
                    this.IsCO2FlowControlVisible = controllerAccessor.IsCO2FlowControlVisible.Value;
                }
                this.IsVariableTemperatureSettingEnabled = controllerAccessor.IsVariableTemperatureSettingEnabled;
                this.IsChamberMounted = controllerAccessor.IsChamberMounted;
                this.IsWaterSupplySelectionEnabled = controllerAccessor.IsWaterSupplySelectionEnabled;
                environmentControlInfo.EnvironmentControlInfo = inputEnvironmentControlInfo;
            }

            // ICM takes the target temperature from EnvironmentSetting rather than the protocol
            // item, so the two sources can differ there.
            this.ChamberTemperature_degree = environmentControlInfo.ChamberTemperature_degree;
            switch (MainViewModel.Current.EquipmentProvider.Config.MachineType)
            {
                case EMachineType.SCF:
                    this.SettingChamberTemperature_degree = environmentControlInfo.ChamberTemperature_degree.Value;
                    this.TextSettingChamberTemperature_degree = environmentControlInfo.ChamberTemperature_degree.Value;
                    break;
                case EMachineType.ICM:
                    var value = this.EnvironmentSetting.TemperatureControlParameter.TargetValue;
                    this.SettingChamberTemperature_degree = value;
                    this.TextSettingChamberTemperature_degree = value;
                    break;
            }
            this.CO2Concentration_percent = environmentControlInfo.CO2Concentration_percent;
            this.SettingCO2Concentration_percent = environmentControlInfo.CO2Concentration_percent.Value;
            this.TextSettingCO2Concentration_percent = environmentControlInfo.CO2Concentration_percent.Value;
            this.CO2Gasflow_mlPerMin = environmentControlInfo.CO2Gasflow_mlPerMin;
            this.SettingCO2Gasflow_mlPerMin = environmentControlInfo.CO2Gasflow_mlPerMin.Value;
            this.TextSettingCO2Gasflow_mlPerMin = environmentControlInfo.CO2Gasflow_mlPerMin.Value;
            this.IsTemperatureControlEnabled = environmentControlInfo.IsTemperatureControlEnabled;
            switch (MainViewModel.Current.EquipmentProvider.Config.MachineType)
            {
                case EMachineType.SCF:
                    this.IsTemperatureGroupBoxEnabled = true;
                    break;
                case EMachineType.ICM:
                    this.IsTemperatureGroupBoxEnabled = this.IsChamberMounted;
                    // On ICM the enable flag just assigned is then overridden with the protocol's
                    // DoControl through its Value.
                    IsTemperatureControlEnabled.Value = this.EnvironmentSetting.TemperatureControlParameter.DoControl;
                    break;
            }

            this.IsHumidityControlEnabled = environmentControlInfo.IsHumidityControlEnabled;
            this.IsCO2ControlEnabled = environmentControlInfo.IsCO2ControlEnabled;
            this.IsFlowControlEnabled = environmentControlInfo.IsFlowControlEnabled;
            this.IsWaterSupplyEnabled = environmentControlInfo.IsWaterSupplyEnabled;
            // The controller receives the CO2 item's limits converted to double.
            this.ISITemperature.ConcentrationMinMax = new()
            {
                Min = (double)environmentControlInfo.CO2Concentration_percent.Minimum,
                Max = (double)environmentControlInfo.CO2Concentration_percent.Maximum,
            };

            // CQ-series machines then reapply EnvironmentSetting over what was just copied, so its
            // values take precedence.
            if (MainViewModel.Current.EquipmentProvider.Config.MachineType.IsCQSeries())
            {
                this.ReflectProtocolParameter();
            }
            if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
            {
                RaisePropertyChanged(nameof(this.IsTemperatureToggleSwitchState));
                RaisePropertyChanged(nameof(this.IsCO2CtrlUIDisabled));
                RaisePropertyChanged(nameof(this.IsCO2ToggleSwitchState));
                RaisePropertyChanged(nameof(this.IsCO2ToggleSwitchStateEnable));
                RaisePropertyChanged(nameof(this.IsCO2ToggleSwitchStateDisable));
                RaisePropertyChanged(nameof(this.IsHumidityToggleSwitchState));
            }
            RaisePropertyChanged(nameof(this.IsTempCtrlUIEnabled));
            RaisePropertyChanged(nameof(this.IsTempCtrlUIDisabled));
            RaisePropertyChanged(nameof(this.IsCO2CtrlUIEnabled));
            RaisePropertyChanged(nameof(this.IsFlowCtrlUIEnabled));
            RaisePropertyChanged(nameof(this.IsFlowCtrlUIDisabled));
        }

        /// <summary>
        /// Returns result.Controller in every case. With an error it shows a modal error box on the
        /// UI thread naming the requested attachment and table types; with a warning it names the
        /// requested table type and the one actually used. Dispatcher.Invoke blocks the caller
        /// until the box is closed.
        /// </summary>
        protected IEnvironmentController GetIEnvironmentController(EnvironmentControllerGetterArgments arg)
        {
            var result = EnvironmentControllerProvidor.Instace.GetController(arg);

            if (result.HasError)
            {

                var mbTitle = Resources.COMMON_MSG_Error;

                var head = string.Format(Resources.MSG_EquipmentStatusBase_EnvErrorMSG1,
                    arg.AttachmentType,
                    arg.EnvironmentControlTableType);

                var mbMessa = $"{head}\n" +
                Resources.MSG_EquipmentStatusBase_EnvErrorMSG2 + "\n" +
                Resources.MSG_EquipmentStatusBase_EnvErrorMSG3 + "\n";

                Action mbAct = () => MessageBox.Show(mbMessa ,
                    mbTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Dispatcher.Invoke(mbAct);

                return result.Controller;
            }

            if (result.HasWarning)
            {
                var mbTitle = Resources.COMMON_MSG_Warning;

                var head = string.Format(Resources.MSG_EquipmentStatusBase_EnvWarnMSG1,
                    arg.EnvironmentControlTableType);

                var end = string.Format(Resources.MSG_EquipmentStatusBase_EnvWarnMSG3,
                         result.Controller.Parameter.EnvironmentControlTableType);

                var mbMessa = $"{head}\n" +
                    Resources.MSG_EquipmentStatusBase_EnvWarnMSG2 + '\n' +
                    $"{end}\n";

                Action mbAct = () => MessageBox.Show(mbMessa,
                    mbTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Dispatcher.Invoke(mbAct);
                return result.Controller;
            }

            return result.Controller;
        }

        /// <summary>
        /// Later reads of ISITemperature, including the lazy getter, use the controller chosen
        /// here.
        /// </summary>
        protected void SetISITemperature(int holderType, int tableType)
        {
            var arg = new EnvironmentControllerGetterArgments()
            {
                CoverType = this.IncubatorType,
                AttachmentType = holderType,
                EnvironmentControlTableType = tableType,
            };
            this.ISITemperature = this.GetIEnvironmentController(arg);
        }

        /// <summary>
        /// The first controller is requested with attachment -1 and table 1. Unlike
        /// GetIEnvironmentController, errors and warnings here show no message.
        /// </summary>
        protected virtual IEnvironmentController GetInitialIEnvironmentController()
        {
            var arg = new EnvironmentControllerGetterArgments()
            {
                CoverType = this.IncubatorType,
                AttachmentType = -1,
                EnvironmentControlTableType = 1,
            };
            return EnvironmentControllerProvidor.Instace.GetController(arg).Controller;
        }

        /// <summary>
        /// Does nothing unless the model says the unit is mounted. The mounted-and-enabled check
        /// also reads OptionUnits, so both flags must agree. When enabled it applies the current
        /// setting and turns status checks on; when disabled it stops the controller and records
        /// the off state.
        /// </summary>
        public virtual void SetTemperatureController()
        {
            if (!IsTemperatureControlUnitMounted)
            {
                return;
            }
            if (IsTempCtrlMountedAndEnabled)
            {
                SetChamberTemperature(SettingChamberTemperature_degree);
                ISITemperature.IsTemperatureControlEnabled = true;
                ISITemperature.IsStatusCheckEnabled = true;
            }
            else if (IsTempCtrlMountedAndDisabled)
            {
                ISITemperature.StopAll();
                ISITemperature.IsTemperatureControlEnabled = false;
                UpdateTemperatureParameter(Tuple.Create(IsTemperatureControlEnabled.Value, SettingChamberTemperature_degree));
            }
        }

        /// <summary>
        /// The control state is updated first. The band check counts as Middle when there is no
        /// reading or control is off. For example, with a setting of 37.0 and tolerance 0.5,
        /// readings of 37.6 give High, 36.4 give Low, and 36.5 to 37.5 inclusive give Middle.
        /// </summary>
        public virtual void ConfirmTemperatureStability()
        {
            this.ConfirmTemperatureControlStability();

            var stabilityDegree = ChamberTemperatureStability_deg;
            if (CurrentChamberTemperature_degree == null || !IsTemperatureControlEnabled.Value)
            {
                this.TemperatureStability = TemperatureStability.Middle;
                return;
            }

            var ctemp = CurrentChamberTemperature_degree.Value;
            var stemp = ChamberTemperature_degree.Value;
            if (ctemp > stemp + stabilityDegree)
            {
                this.TemperatureStability = TemperatureStability.High;
            }
            else if (ctemp < stemp - stabilityDegree)
            {
                this.TemperatureStability = TemperatureStability.Low;
            }
            else
            {
                this.TemperatureStability = TemperatureStability.Middle;
            }
        }
        /// <summary>
        /// Error sticks: only direct assignment, such as in UpdateTemperatureParameter, leaves it.
        /// Otherwise the result follows the timer. Because creating the timer starts it, the first
        /// check after creation gives Unstable, and the tick that stops it gives Stable.
        /// </summary>
        public virtual void ConfirmTemperatureControlStability()
        {
            if (this.TemperatureControlStability == TemperatureControlStability.Error)
            {
                return;
            }
            if (IsTemperatureControlEnabled?.Value != true)
            {
                this.TemperatureControlStability = this.TemperatureControlStability = TemperatureControlStability.Uncontrolled;
            }
            else if (this.TemperatureControlStableTimer.IsEnabled)
            {
                this.TemperatureControlStability = TemperatureControlStability.Unstable;
            }
            else
            {
                this.TemperatureControlStability = TemperatureControlStability.Stable;
            }
        }
        /// <summary>
        /// Uncontrolled and Error are left unchanged. Control is judged lost when CQV auto control
        /// is Off or, on other machines, when there is no reading, or when CO2 is disabled. From
        /// Unstable with the timer stopped, a tick gives Stable while any other caller restarts the
        /// timer.
        /// </summary>
        public virtual void ConfirmCO2Stability(bool isDispatcherTimer = false)
        {
            if (this.CO2Stability == CO2Stability.Uncontrolled || this.CO2Stability == CO2Stability.Error)
            {
                return;
            }
            if ((MainViewModel.Current.EquipmentProvider.MachineType.IsCQV() ?
                ExtDevice.DeviceGasMixer.GetConcentrationAutoCtrlState() == OnOff.Off
                : !CurrentCO2Concentration_percent.HasValue) || !IsCO2CtrlUIEnabled || !IsCO2Controlled)
            {
                this.CO2Stability = CO2Stability.Uncontrolled;
            }
            else if (this.CO2Stability == CO2Stability.Unstable)
            {
                if (!this.CO2ConcentrationStableTimer.IsEnabled)
                {
                    if (isDispatcherTimer)
                    {
                        this.CO2Stability = CO2Stability.Stable;
                    }
                    else
                    {
                        this.CO2ConcentrationStableTimer.Stop();
                        this.CO2ConcentrationStableTimer.Start();
                    }
                }
            }
        }
        /// <summary>
        /// Stops each timer and sets Error on every view model. Error then holds until
        /// UpdateCO2Parameter, whose equality guard does not apply in that state.
        /// </summary>
        protected static void SetAllCO2StabilityError()
        {
            foreach (var viewModel in AllViewModels)
            {
                viewModel.IsCO2Controlled = false;
                viewModel.CO2ConcentrationStableTimer.Stop();
                viewModel.CO2Stability = CO2Stability.Error;
            }
        }
        /// <summary>
        /// The temperature is clamped to the item's limits before it reaches the setting and editor
        /// values. A missing parameter group is replaced by its default, and nothing is copied from
        /// it during that call.
        /// </summary>
        public virtual void ReflectProtocolParameter()
        {
            var temperatureParameter = EnvironmentSetting.TemperatureControlParameter;
            if (temperatureParameter != null)
            {
                IsTemperatureControlEnabled.Value = temperatureParameter.DoControl;
                ChamberTemperature_degree.Value = temperatureParameter.TargetValue;
                ChamberTemperature_degree.Clamp();
                SettingChamberTemperature_degree = ChamberTemperature_degree.Value;
                TextSettingChamberTemperature_degree = ChamberTemperature_degree.Value;
            }
            else
            {
                EnvironmentSetting.TemperatureControlParameter = TemperatureControlParameter.GenDefault();
            }
            var co2Parameter = EnvironmentSetting.Co2ControlParameter;
            if (co2Parameter != null)
            {
                SettingCO2Concentration_percent = co2Parameter.TargetCO2Value;
                TextSettingCO2Concentration_percent = co2Parameter.TargetCO2Value;
                SettingCO2Gasflow_mlPerMin = co2Parameter.GasflowValue;
                TextSettingCO2Gasflow_mlPerMin = co2Parameter.GasflowValue;
            }
            else
            {
                EnvironmentSetting.Co2ControlParameter = Co2ControlParameter.GenDefault();
            }
            var humidityParameter = EnvironmentSetting.HumidityControlParameter;
            if (humidityParameter != null)
            {
                // Setting the opposite value and then the real one forces two rounds of
                // notifications even when the value is unchanged.
                IsHumidityControlOn = !IsHumidityControlOn;
                IsHumidityControlOn = humidityParameter.DoControl;
            }
            else
            {
                EnvironmentSetting.HumidityControlParameter = HumidityControlParameter.GenDefaultSS2000(true);
            }
        }
        #endregion

        #region EventHandler
        // IDoorPolisitonChanged
        protected virtual void MeasurementContextViewModel_DoorPositionChanged(CoverDoorPosition previousPos, CoverDoorPosition newPos)
        {
            // Opening the door drops controlled CO2 and temperature states to Unstable and stops
            // their timers. Closing it restarts the timers, and the states become Stable only on
            // their ticks. Other transitions, and states that are Uncontrolled or Error, are left
            // alone.
            if (newPos == CoverDoorPosition.OPEN_Position)
            {
                if (this.CO2Stability != CO2Stability.Uncontrolled && this.CO2Stability != CO2Stability.Error)
                {
                    this.CO2ConcentrationStableTimer.Stop();
                    this.CO2Stability = CO2Stability.Unstable;
                }
                if (this.TemperatureControlStability != TemperatureControlStability.Uncontrolled && this.TemperatureControlStability != TemperatureControlStability.Error)
                {
                    this.TemperatureControlStableTimer.Stop();
                    this.TemperatureControlStability = TemperatureControlStability.Unstable;
                }
            }
            else if (previousPos == CoverDoorPosition.OPEN_Position && newPos == CoverDoorPosition.CLOSE_Position)
            {
                if (this.CO2Stability != CO2Stability.Uncontrolled && this.CO2Stability != CO2Stability.Error)
                {
                    this.CO2ConcentrationStableTimer.Stop();
                    this.CO2ConcentrationStableTimer.Start();
                }
                if (this.TemperatureControlStability != TemperatureControlStability.Uncontrolled && this.TemperatureControlStability != TemperatureControlStability.Error)
                {
                    this.TemperatureControlStableTimer.Stop();
                    this.TemperatureControlStableTimer.Start();
                }
            }
        }

        // ガスミキサーが開いてボタンが無効操作になっている問題を対処
        public virtual void ConnectionManager_OtherDeviceConnectionChanged(ISerialDevice device)
        {
            // Connection events can come from a non-UI thread, so the command is re-queried
            // through the dispatcher.
            if (device is IGasMixer)
            {
                Application.Current.Dispatcher.Invoke(() => SwitchCO2Command.RaiseCanExecuteChanged());
            }
        }

        #endregion
        #endregion

        #region メソッド

        /// <summary>
        /// Does nothing when there is no WPF Application, for example during shutdown. Background
        /// threads, including thread-pool threads used by Task.Run, raise through a synchronous
        /// Dispatcher.Invoke; any other thread raises directly.
        /// </summary>
        public override void RaisePropertyChanged(string propertyName)
        {
            if (Application.Current == null)
            {
                return;
            }
            if (Thread.CurrentThread.IsBackground)
            {
                Application.Current.Dispatcher.Invoke(new Action<string>(base.RaisePropertyChanged), propertyName);
                return;
            }
            base.RaisePropertyChanged(propertyName);
        }

        #region CO2Control

        /// <summary>
        /// CO2ユニットのパラメーターの更新
        /// </summary>
        protected virtual void UpdateCO2Parameter(Tuple<bool, decimal, decimal> parameter)
        {
            // A repeated tuple is skipped unless the state is Error. On non-CQV machines, when the
            // on/off flag is unchanged the companion gets its own flag with the new concentration
            // and flow. Its call recurses back with a tuple equal to the one just stored, and the
            // guard stops it there because this state has just left Error.
            if (this.CO2Stability != CO2Stability.Error && parameter != null && parameter.Equals(this.CO2StableTimerParameter))
            {
                return;
            }
            var resetStability = parameter.Item1 == this.CO2StableTimerParameter.Item1;
            this.CO2StableTimerParameter = parameter;
            if (parameter.Item1)
            {
                this.CO2ConcentrationStableTimer.Stop();
                this.CO2ConcentrationStableTimer.Start();
                this.CO2Stability = CO2Stability.Unstable;
            }
            else
            {
                this.CO2ConcentrationStableTimer.Stop();
                this.CO2Stability = CO2Stability.Uncontrolled;
            }
            if (!MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
            {
                if (resetStability)
                {
                    var companionParameter = Tuple.Create(
                        this.Companion.CO2StableTimerParameter.Item1,
                        parameter.Item2,
                        parameter.Item3);
                    this.Companion.UpdateCO2Parameter(companionParameter);
                }
            }
            this.SettingCO2Concentration_percent = parameter.Item2;
            this.SettingCO2Gasflow_mlPerMin = parameter.Item3;
            // Flow control is stored with the same on/off value as CO2 control, so the two are
            // never recorded apart.
            this.EnvironmentSetting.Co2ControlParameter.DoCo2Control = parameter.Item1;
            this.EnvironmentSetting.Co2ControlParameter.IsFlowControlEnabled = parameter.Item1;
            this.EnvironmentSetting.Co2ControlParameter.TargetCO2Value = parameter.Item2;
            this.EnvironmentSetting.Co2ControlParameter.GasflowValue = parameter.Item3;
            this.ConfirmCO2Stability(false);
        }

        /// <summary>
        /// Stopping first turns the timer into a one-shot, and true lets ConfirmCO2Stability move
        /// Unstable to Stable.
        /// </summary>
        protected virtual void CO2ConcentrationStabled(object sender, EventArgs e)
        {
            this.CO2ConcentrationStableTimer.Stop();
            ConfirmCO2Stability(true);
        }
        #endregion

        #region TemperatureControl
        /// <summary>
        /// 温度ユニットのパラメーターの更新
        /// </summary>
        protected virtual void UpdateTemperatureParameter(Tuple<bool, decimal> parameter)
        {
            // Same guard as UpdateCO2Parameter, without the companion step. For Ss300i the control
            // mode is recomputed from the item's Value, which SettingChamberTemperature_degree
            // wrote just before.
            if (this.TemperatureControlStability != TemperatureControlStability.Error && parameter != null && parameter.Equals(this.TemperatureTimerParameter))
            {
                return;
            }
            this.TemperatureTimerParameter = parameter;
            if (parameter.Item1)
            {
                this.TemperatureControlStableTimer.Stop();
                this.TemperatureControlStableTimer.Start();
                this.TemperatureControlStability = TemperatureControlStability.Unstable;
            }
            else
            {
                this.TemperatureControlStableTimer.Stop();
                this.TemperatureControlStability = TemperatureControlStability.Uncontrolled;
            }
            SettingChamberTemperature_degree = parameter.Item2;
            this.EnvironmentSetting.TemperatureControlParameter.DoControl = parameter.Item1;
            this.EnvironmentSetting.TemperatureControlParameter.TargetValue = parameter.Item2;
            if (this.IncubatorType == ECoverType.Ss300i)
            {
                this.EnvironmentSetting.TemperatureControlParameter.ControlMode = this.GetControlMode();
            }
            this.ConfirmTemperatureControlStability();
        }
        /// <summary>
        /// After Stop, IsEnabled is false, so the confirm step reports Stable unless control is off
        /// or the state is Error.
        /// </summary>
        protected virtual void TemperatureControlStabled(object sender, EventArgs e)
        {
            TemperatureControlStableTimer.Stop();
            ConfirmTemperatureControlStability();
        }
        #endregion

        #region HumidityControl
        /// <summary>
        /// Humidity has no stability timer here; only the protocol flag is recorded.
        /// </summary>
        protected virtual void UpdateHumidityParameter(Tuple<bool> parameter)
        {
            EnvironmentSetting.HumidityControlParameter.DoControl = parameter.Item1;
        }

        #endregion

        public static OnOff ToOnOff(bool on) => on ? OnOff.On : OnOff.Off;

        /// <summary>
        /// Sample maps to the setting's maximum and any other mode to its minimum. Without a
        /// setting argument, ChamberTemperature_degree is used.
        /// </summary>
        public decimal GetTemperature(ETemperatureControlMode mode, NumericSettingItemBase<decimal> setting = null)
        {
            setting ??= this.ChamberTemperature_degree;
            return mode == ETemperatureControlMode.Sample
                ? setting.Maximum.Value
                : setting.Minimum.Value;
        }

        /// <summary>
        /// An exact maximum gives Sample and an exact minimum gives Chamber; otherwise the nearer
        /// end wins, and a tie goes to Sample. For example, with limits 20 and 40, a value of 30
        /// gives Sample and 29 gives Chamber.
        /// </summary>
        public ETemperatureControlMode GetControlMode(decimal? value = null, NumericSettingItemBase<decimal> setting = null)
        {
            setting ??= this.ChamberTemperature_degree;
            value ??= setting.Value;
            if (value == setting.Maximum.Value)
            {
                return ETemperatureControlMode.Sample;
            }
            else if (value == setting.Minimum.Value)
            {
                return ETemperatureControlMode.Chamber;
            }
            return Math.Abs(value.Value - setting.Minimum.Value) < Math.Abs(setting.Maximum.Value - value.Value)
                ? ETemperatureControlMode.Chamber
                : ETemperatureControlMode.Sample;
        }

        #region ISITemperatureMembers
        /// <summary>
        /// The device references and the setting are pushed into the controller before reading the
        /// estimate. Assigning the reading triggers the stability checks. A RiseErrorException sets
        /// Error and raises a modal alarm: OK retries the setup, while Cancel turns off status
        /// checks and control and then reapplies, which stops the controller.
        /// </summary>
        protected virtual void QueryChamberTemperature()
        {
            try
            {
                this.ISITemperature.TemperatureControllerDevice = MainViewModel.Current.DeviceManager.DeviceTemperatureControl2;
                this.ISITemperature.TemperatureControlHeater = MainViewModel.Current.ExtendedDeviceManager.DeviceTemperatureControlHeater;
                this.ISITemperature.DevUtil = MainViewModel.Current.DeviceManager.DeviceUtility;
                this.ISITemperature.SettingChamberTemperature_degree = this.ChamberTemperature_degree.Value;
                var val = this.ISITemperature.CurrentSampleEstimationTemperature_degree;
                this.CurrentChamberTemperature_degree = val;
                Provider.Current.WriteLog(new OperationLog() { Information = $"{LabelText} Temperature[℃]: {this.CurrentChamberTemperature_degree}" });
            }
            catch (RiseErrorException exc)
            {
                this.TemperatureControlStability = TemperatureControlStability.Error;
                var dialogBtns = new EDialogButton[] { EDialogButton.OK, EDialogButton.Cancel };
                Action<EDialogButton> onClosed = (EDialogButton btn) =>
                {
                    switch (btn)
                    {
                        case EDialogButton.OK:
                            SetTemperatureControllerWithTryCatch();
                            break;
                        case EDialogButton.Cancel:
                            ISITemperature.IsStatusCheckEnabled = false;
                            IsTemperatureControlEnabled.Value = false;
                            SetTemperatureControllerWithTryCatch();
                            SwitchTemperatureControlCommand.RaiseCanExecuteChanged();
                            break;
                        default:
                            break;
                    }
                };
                Provider.Current.RaiseAlarm(
                    EAlarmKind.Caution,
                    AlarmDefines.TEMPERATURE_CANNOT_CALCULATE_SAMPLE_TEMPERATURE,
                    showsOnModalDialog: true, dialogBtns, dialogResultCallback: onClosed,
                    exc.MsgArgs,
                    exc.ActArgs,
                    exc.CauseCommand);

                return;
            }
        }

        /// <summary>
        /// Runs only when the option unit is fitted. Every device reference is handed to the
        /// controller before SetTemperatureController, and an SS2000 controller also gets its
        /// Peltier, fan, calibration and estimate range. A device command error clears the unit
        /// flag in both OptionUnits and the model, so later calls return early; other errors are
        /// only logged.
        /// </summary>
        protected virtual void SetTemperatureControllerWithTryCatch()
        {
            var ep = MainViewModel.Current.EquipmentProvider;
            if (ep.OptionUnits.IsTemperatureControlUnit)
            {
                try
                {
                    var tempDev = MainViewModel.Current.DeviceManager.DeviceTemperatureControl2;
                    var utilDev = MainViewModel.Current.DeviceManager.DeviceUtility;

                    var heaterDev = MainViewModel.Current.ExtendedDeviceManager.DeviceTemperatureControlHeater;
                    var sensorDev = MainViewModel.Current.ExtendedDeviceManager.DeviceTemperatureContorolSensor;
                    var controlBoard = MainViewModel.Current.ExtendedDeviceManager.DeviceTemperatureControlBoard;

                    this.ISITemperature.TemperatureControllerDevice = tempDev;
                    this.ISITemperature.TemperatureControlHeater = heaterDev;
                    this.ISITemperature.TemperatureContorolSensor = sensorDev;
                    this.ISITemperature.TemperatureControlBoard = controlBoard;
                    this.ISITemperature.DevUtil = utilDev;
                    if (this.ISITemperature is EnvironmentControllerAsSS2000 envTemp)
                    {
                        envTemp.PeltierControlDevice = Device?.PeltierController;
                        envTemp.CoolingFanDevice = Device?.CoolingFan;
                        envTemp.SetEnvironmentCalibrationExpression(EnvironmentCalibration);
                        envTemp.PeltierTemperatureEstimateTimeRange = SCDeviceInfo.PeltierControlSystemInfo.TemperatureEstimateTimeRange;
                    }

                    SetTemperatureController();
                }
                catch (RemoteDeviceBaseCommandException rEx)
                {
                    //ユニットが検出されたデバイスコール時にエラーが発生したときの処理
                    Provider.Current.WriteLog(new HandledException() { InnerException = rEx, Information = "Command error returned about Temperature Control Unit" });

                    EDialogButton[] dialogBtns = new EDialogButton[1];
                    Provider.Current.RaiseAlarm(
                        EAlarmKind.Caution,
                        AlarmDefines.EXCEPTION_NOT_DEFINED,
                        false, dialogBtns, null,
                        new string[] { rEx.Message });

                    ep.OptionUnits.IsTemperatureControlUnit = false;
                    IsTemperatureControlUnitMounted = false;
                }
                catch (Exception ex)
                {
                    Provider.Current.WriteLog(new HandledException() { InnerException = ex });
                }
            }
        }

        protected virtual void SetCO2ControllerWithTryCatch()
        {
            // On CQV the mixer is enabled only if both the view model and the protocol's
            // DoCo2Control want CO2; other machines use IsCO2Controlled alone. A command error
            // marks the CO2 unit absent in OptionUnits and the model.
            var ep = MainViewModel.Current.EquipmentProvider;
            // The check goes through the gas mixer of the machine type in use, so nothing is
            // sent unless that mixer port is open.
            if (!ep.OptionUnits.IsCO2ControlUnit || !(ep.MachineType.IsCQV() ? ExtDevice.DeviceGasMixer is { IsOpen: true } : Device?.GasMixer is { IsOpen: true }))
            {
                return;
            }
            try
            {
                if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    SetCO2Controller(this.IsCO2Controlled && EnvironmentSetting.Co2ControlParameter.DoCo2Control,
                        this.SettingCO2Concentration_percent, this.SettingCO2Gasflow_mlPerMin);
                }
                else
                {
                    SetCO2Controller();
                }
            }
            catch (RemoteDeviceBaseCommandException rEx)
            {
                Provider.Current.WriteLog(new HandledException() { InnerException = rEx, Information = "Command error returned about CO2Unit" });
                EDialogButton[] dialogBtns = new EDialogButton[1];
                Provider.Current.RaiseAlarm(
                    EAlarmKind.Caution,
                    AlarmDefines.EXCEPTION_NOT_DEFINED,
                    false, dialogBtns, null,
                    new string[] { rEx.Message });

                ep.OptionUnits.IsCO2ControlUnit = false;
                IsCo2ControlUnitMounted = false;
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException() { InnerException = ex });
            }
        }

        /// <summary>
        /// Skipped during pump-out. StartPumpUp runs on a task that is not awaited, so only errors
        /// thrown before it starts reach these handlers; on CQV those set the main view model's
        /// humidity state to Error.
        /// </summary>
        protected virtual void SetHumidityControllerWithTryCatch(string waterPumpCheck = null)
        {
            if (!MainViewModel.Current.EquipmentProvider.OptionUnits.IsHumidityControlUnit || PumpOuting)
            {
                return;
            }
            try
            {
                ShowControlUIPumpUp(waterPumpCheck: waterPumpCheck);
            }
            catch (RemoteDeviceBaseCommandException rEx)
            {
                if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    AllViewModels.First().HumidityControlStability = HumidityControlStability.Error;
                }
                Provider.Current.WriteLog(new HandledException() { InnerException = rEx, Information = "Command error returned about Humidity Control Unit" });
                EDialogButton[] dialogBtns = new EDialogButton[1];
                Provider.Current.RaiseAlarm(
                    EAlarmKind.Caution,
                    AlarmDefines.EXCEPTION_NOT_DEFINED,
                    false, dialogBtns, null,
                    new string[] { rEx.Message });
            }
            catch (Exception ex)
            {
                if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
                {
                    AllViewModels.First().HumidityControlStability = HumidityControlStability.Error;
                }
                Provider.Current.WriteLog(new HandledException() { InnerException = ex });
            }
        }

        /// <summary>
        /// Uses the applied values, not the editor text that SwitchCO2Command sends.
        /// </summary>
        protected virtual void SetCO2Controller() => SetCO2Controller(IsCO2Controlled, SettingCO2Concentration_percent, SettingCO2Gasflow_mlPerMin);

        /// <summary>
        /// Records the requested flow even when the mixer gets zero. On CQV, enabling sets auto
        /// control, then the target concentration (mapped through the calibration expression if
        /// enabled) and the flow. Other machines drive one mixer shared with the companion: the
        /// pump runs if either side wants CO2, and the flows are summed.
        /// </summary>
        protected virtual void SetCO2Controller(bool co2Enable, decimal concentration, decimal flow)
        {
            var co2Flow = co2Enable ? flow : decimal.Zero;
            if (MainViewModel.Current.EquipmentProvider.MachineType.IsCQV())
            {
                if (co2Enable)
                {
                    ExtDevice.DeviceGasMixer.SetConcentrationAutoCtrlState(OnOff.On);
                    var calCCPG = (double)concentration;
                    if (MainViewModel.Current.EquipmentProvider.EnvironmentCalibration.CO2GasMixerCalibration.UseExpression)
                    {
                        // The expression result passes through float before being stored back as
                        // double.
                        calCCPG = (float)this.CO2ControlExpression.ExpressionFunc.Invoke(calCCPG);
                    }
                    ExtDevice.DeviceGasMixer.SetTargetConcentration((float)calCCPG);
                    ExtDevice.DeviceGasMixer.SetTargetFlowRate((float)co2Flow);
                }
                else
                {
                    ExtDevice.DeviceGasMixer.SetConcentrationAutoCtrlState(OnOff.Off);
                }
            }
            else
            {
                var command = Companion.IsCO2Controlled;
                var comFlow = command ? Companion.SettingCO2Gasflow_mlPerMin : decimal.Zero;
                // Example with this cover Ss2000i: on at 5% and 100 ml/min with the companion on
                // at 50 gives pump on, concentration 5, total 150 and estimate flow 100. With this
                // side off and the companion at 6% and 50, the values are concentration 6, total
                // 50 and estimate flow 0.
                if (co2Enable || command)
                {
                    Device.GasMixer.SetCO2Pump(OnOff.On);
                    var maxConcentration = co2Enable ? concentration : Companion.SettingCO2Concentration_percent;
                    var totalFlow = co2Flow + comFlow;
                    var gasFlow = this.IncubatorType == ECoverType.Ss2000i ? co2Flow : comFlow;
                    var calCCPG = this.ISITemperature.GetControlConcentration_pct((int)gasFlow, (double)maxConcentration);
                    Device.GasMixer.SetCO2Conc((float)calCCPG, (float)totalFlow);
                }
                else
                {
                    Device.GasMixer.SetCO2Pump(OnOff.Off);
                }

                TakeInCO2ToLoader(co2Flow);
            }
            UpdateCO2Parameter(Tuple.Create(co2Enable, concentration, flow));
        }

        protected virtual decimal GetGasMixerCO2() => (decimal)Device.GasMixer.GetCO2Conc();

        /// <summary>
        /// The initial off tuple means a first UpdateCO2Parameter with (false, 0, 0) returns early,
        /// outside the Error state.
        /// </summary>
        public virtual Tuple<bool, decimal, decimal> CO2StableTimerParameter { get; set; } = Tuple.Create(false, decimal.Zero, decimal.Zero);
        public virtual Tuple<bool, decimal> TemperatureTimerParameter { get; set; } = Tuple.Create(false, decimal.Zero);
        /// <summary>
        /// These initialisers read the static EnvironmentCalibration when an instance is
        /// constructed, so constructing the first view model loads or creates the calibration file.
        /// </summary>
        internal virtual CvExpression<Func<double, double>> CO2ControlExpression { get; private set; }  = new()
        {
            Expression = EnvironmentCalibration.CO2GasMixerCalibration.ControlExpression,
        };

        internal virtual CvExpression<Func<double, double>> CO2EstimateExpression { get; private set; } = new()
        {
            Expression = EnvironmentCalibration.CO2GasMixerCalibration.EstimateExpression,
        };
        #endregion
        #endregion

        #region Protected Methods

        /// <summary>
        /// Device info is read from or written to file only when the handling machine is SS2000;
        /// other machines keep the defaults without touching a file. Any failure is logged and
        /// leaves an empty instance, and the fan history capacity is then taken from whichever
        /// instance was kept.
        /// </summary>
        public static void LoadSCDeviceInfo()
        {
            try
            {
                var sCDeviceInfo = SCDeviceInfo.GenDefault(true);

                if (MainViewModel.Current.EquipmentProvider.Config.HandlingMachineType.IsSS2000())
                {
                    var scInfoFilePath = sCDeviceInfo.GetFilePath();
                    if (File.Exists(scInfoFilePath))
                    {
                        sCDeviceInfo.Load(scInfoFilePath);
                    }
                    else
                    {
                        sCDeviceInfo.Save(scInfoFilePath);
                    }
                }
                _scDeviceInfo = sCDeviceInfo;
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException() { InnerException = ex, Information = "Failed to save or load SCDeviceInfo." });
                _scDeviceInfo = new();
            }
            airFlowsHistory.Capacity = _scDeviceInfo.PeltierControlSystemInfo.FanHistoricalAverageCount;
        }

        /// <summary>
        /// Saves whatever the SCDeviceInfo getter returns, which loads it first if needed; failures
        /// are logged and not rethrown.
        /// </summary>
        public static void SaveSCDeviceInfo()
        {
            try
            {
                var filePath = SCDeviceInfo.GetFilePath();
                SCDeviceInfo.Save(filePath);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException() { InnerException = ex, Information = "Failed to save SCDeviceInfo." });
            }
        }

        /// <summary>
        /// Temperature, then CO2, then humidity. For "ProtocolLoad" humidity is skipped when the
        /// protocol has it off or the main view model's state is already past Uncontrolled;
        /// otherwise it runs as "ON" so pump-up ends in Stable. Any other string, null or empty, is
        /// passed through unchanged.
        /// </summary>
        protected virtual void SetChamberControl(string waterPumpCheck = null)
        {
            if (!CanControlEnvironment)
            {
                return;
            }
            // Temperature
            SetTemperatureControllerWithTryCatch();
            // Co2
            SetCO2ControllerWithTryCatch();
            // Humidity
            if (!string.IsNullOrEmpty(waterPumpCheck))
            {
                if (waterPumpCheck == WaterPumpCheck.ProtocolLoad.ToString())
                {
                    if (!MainViewModel.Current.EquipmentStatusViewModel.EnvironmentSetting.HumidityControlParameter.DoControl || AllViewModels.First().HumidityControlStability != HumidityControlStability.Uncontrolled)
                    {
                        return;
                    }
                    SetHumidityControllerWithTryCatch(WaterPumpCheck.ON.ToString());
                    return;
                }
            }
            SetHumidityControllerWithTryCatch(waterPumpCheck);
        }
        #endregion
    }

    #region Status enums
    #region TemperatureStability
    /// <summary>
    /// Where the reading sits relative to the setting plus or minus
    /// ChamberTemperatureStability_deg; it is recomputed on every temperature reading.
    /// </summary>
    public enum TemperatureStability
    {
        High,

        Middle,

        Low,
    }
    #endregion

    #region TemperatureControlStability
    /// <summary>
    /// Error is left only through UpdateTemperatureParameter; ConfirmTemperatureControlStability
    /// and the door handler leave it in place.
    /// </summary>
    public enum TemperatureControlStability
    {
        Uncontrolled,

        Unstable,

        Stable,

        Error,
    }
    #endregion
    #region HumidityControlStability
    /// <summary>
    /// Numbering starts at 1, so the enum's default value is not a named member; the backing field
    /// is therefore initialised to Uncontrolled explicitly.
    /// </summary>
    public enum HumidityControlStability
    {
        Uncontrolled = 1,

        /// <summary>
        ///気泡の確認
        /// </summary>
        AirBubbleCheck,

        Stable,

        Error,

        Suspended,
    }
    #endregion

    /// <summary>
    /// Compared through ToString, so the member names "ProtocolLoad" and "ON" are the strings that
    /// callers pass around.
    /// </summary>
    public enum WaterPumpCheck
    {
        ProtocolLoad = 0,
        ON = 1
    }

    #region CO2Stability
    /// <summary>
    /// Boost is treated like Unstable for colour and counts as controlled for the toggle switch.
    /// </summary>
    public enum CO2Stability
    {
        Uncontrolled,

        Unstable,

        Boost,

        Stable,

        Error,
    }

    /// <summary>
    /// Backs CO2StabilityNumValue, whose setter notifies only when the value changes.
    /// </summary>
    public enum CO2StabilityNumValue
    {
        High,

        Middle,

        Low,
    }

    #endregion
    #endregion
}
