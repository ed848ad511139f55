/*
 * Drives a WPF screen for inspecting and adjusting an instrument's environment control: opening
 * the serial link, running timed temperature, CO2 and O2 inspections, tuning
 * temperature-controller channels, and calibrating the gas mixer's CO2 concentration. Commands are
 * created lazily and mostly forward to device objects reached through
 * EnvironmentInspectionModel.DeviceManager. An inspection run has three steps: InitSetting fills
 * the model's three parallel lists with one entry per checked test, StartInspection runs on a
 * background task, and UpdateResult copies model fields into the bound string properties. For CO2
 * calibration, M1/M2 come from the saved control expression, and a two-point line through (M1, C1)
 * and (M2, C2) is fitted and written back as slope k and intercept b.
 * GetEnvironmentCalibrationParameter has to run before GetCO2ConcentrationCorrectionValue, because
 * that method reads EnvironmentControllerCQ1, which only that call assigns.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using Welbetor.LS.ICM.AdjustmentTool.Model;
using Welbetor.LS.ICM.AdjustmentTool.View;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.ECParam;
using ECParam = Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// Implements IComPortChangable through the Open, Close, CheckConnection and AbortDevice
    /// members at the end of the class. Every property setter raises PropertyChanged under its own
    /// name so WPF bindings refresh.
    /// </summary>
    public class EnvironmentInspectionViewModel : ViewModelBase, IComPortChangable
    {
        /// <summary>
        /// Holds the most recent port-setting dialog. A new one is created each time
        /// OpenToolComSetting runs, so this only ever refers to the last dialog shown.
        /// </summary>
        private PortSettingView portSettingView;
        private string port = "COM1";             // Tool Serial Port
        private int baudRate = 115200;            // Baud Rate
        /// <summary>
        /// Replaced by the constructor argument. When true, SetComInfo ignores the chosen port name
        /// and opens the emulator link instead.
        /// </summary>
        private bool useDummySerial = true;

        private string stateOfInspection;
        private string settingTime;
        private string threeSigma;
        /// <summary>
        /// Pulse count passed to the Z motor's SetMove when SYSDoorLock is set to Lock. At the
        /// default of 0 the call is SetMove(0).
        /// </summary>
        private int zMotorPulseForMeasurement = 0;
        private string offsetTemp;
        /// <summary>
        /// Offset value that is read from and written to the temperature controller.
        /// AddOffsetTempCommand adds the OffsetTemp text shown after an inspection to it, and
        /// SetOffsetTempCommand sends it to the device.
        /// </summary>
        private float offseTempFloat;
        private string co2TotalDifference;
        private string currentCO2Concentration;
        private string co2AverageConcentration;
        /// <summary>
        /// C1/C2 are the two target concentration points and M1/M2 the matching values produced by
        /// the control expression. Together they form the two (x = M, y = C) points that the slope
        /// and intercept are fitted from.
        /// </summary>
        private float c1_CO2ConcentrationFloat;
        private float c2_CO2ConcentrationFloat;
        private float m1_CO2ConcentrationFloat;
        private float m2_CO2ConcentrationFloat;
        /// <summary>
        /// Not read by the ConcentrationLimit property, which loads its value from the settings
        /// file on every get.
        /// </summary>
        private float concentrationLimit;
        private bool isCO2MValueReflectEnable;
        private string tempInspectionResult;
        private string co2InspectionResult;
        private string o2InspectionResult;
        private string cO2ThreeSigma;
        private string o2ThreeSigma;
        private bool isComPortOpening;
        private bool isEnabledInspectStart;
        private bool isEnabledInspectStop;
        /// <summary>
        /// Backing field for ISITemperature. It stays null until the getter's first access or until
        /// a controller is assigned.
        /// </summary>
        private IEnvironmentController isiTemperature;
        private float concentration;
        private float concentrationMin;
        private float concentrationMax;
        private float flow;
        private float flowMin;
        private float flowMax;
        private bool tempTestIsChecked;
        private bool cO2TestIsChecked;
        private bool o2TestIsChecked;
        /// <summary>
        /// None has the implicit value 2. While SelectMValueType is None the reflect button is
        /// hidden and no M value can be marked for correction.
        /// </summary>
        public enum ESelectMValueType
        {
            M1 = 0,
            M2 = 1,
            None,
        }

        #region
        private RelayCommand openToolComSetting;
        private RelayCommand closeToolComSetting;
        private RelayCommand eInspectStartCommand;
        private RelayCommand stopInspection;
        #endregion

        #region Temperature parameters
        private RelayCommand setSSRParamCommand;
        private RelayCommand tcParameterInitCommand;
        private RelayCommand getIntSTDRCommand;
        private RelayCommand proofIntSTDRCommand;
        private RelayCommand getOffsetTempCommand;
        private RelayCommand setOffsetTempCommand;
        private RelayCommand sysSaveMemCommand;
        private RelayCommand addOffsetTempCommand;
        /// <summary>
        /// The six-element arrays below hold one entry per heater channel 1 to heater_NUM.
        /// TcParameterInit reads them at index ch - 1, so channel 1 uses element 0.
        /// </summary>
        private int[]  initSSRCtrlMode = new int[] { 1, 1, 0, 1, 1, 0 };
        private int[]  initSSRTrgtTemp = new int[] { 37,  37, 37, 37, 37, 37 };
        private float[]initSSRParameterP = new float[] { 0.200f,  0.200f, 0.000f, 0.150f, 0.150f, 0.000f };
        private float[]initSSRParameterI = new float[] { 0.003f,  0.002f, 0.000f, 0.0015f, 0.002f, 0.000f };
        private float[]initSSRParameterD = new float[] { 0.100f,  0.100f, 0.000f, 0.100f, 0.100f, 0.000f };
        /// <summary>
        /// Eight entries, one per sensor channel 1 to sensor_NUM, read at index ch - 1 by
        /// TcParameterInit's alarm loop.
        /// </summary>
        private float[]initSSRAlmTemp = new float[] { 55.0f,  40.0f, 45.0f, 55.0f, 55.0f, 99.0f, 55.0f, 99.0f };
        private float[] initSSRTrgtTempCoefA = new float[] { 0.655f,  0.655f, 0.000f, 0.000f, 0.200f, 0.000f };
        private float[] initSSRTrgtTempCoefB = new float[] { 1.300f,  1.300f, 0.000f, 0.000f, 0.200f, 0.000f };


        #endregion
        #region Gas Mixer CO2 Concentration Interpolation
        private RelayCommand getCO2ConcentrationInterpolationValue;
        private RelayCommand setCO2ConcentrationInterpolationValue;
        /// <summary>
        /// Chosen in GasMixerControl by matching the requested concentration against C1 or C2. It
        /// decides which M value CalcCO2ConcentrationCorrectionValue corrects.
        /// </summary>
        ESelectMValueType selectMValueType = ESelectMValueType.None;
        /// <summary>
        /// Turned off for the length of InspectionStartTask and back on when it ends, so bound
        /// controls can be disabled during a run.
        /// </summary>
        bool isEnabledCQ1Operation = true;
        bool isEnableInterpolationFormula = true;
        #endregion

        #region Constructor
        /// <summary>
        /// Stores the calibration object used by the CO2 expression and regression methods, and
        /// builds the inspection model over the given device manager with the same dummy flag.
        /// </summary>
        public EnvironmentInspectionViewModel(IDeviceManageable device, bool dummySerial, EnvironmentCalibration environmentCalibration)
        {
            EnvironmentCalibration = environmentCalibration;
            EnvironmentInspectionModel = new Model.EnvironmentInspection(device, dummySerial);
            useDummySerial = dummySerial;
        }


        #endregion Constructor

        #region Share property
        public EnvironmentInspection EnvironmentInspectionModel { get; set; }

        public string StateOfInspection
        {
            get
            {
                return this.stateOfInspection;
            }
            set
            {
                this.stateOfInspection = value;
                RaisePropertyChanged("StateOfInspection");
            }
        }
        public string SettingTime
        {
            get
            {
                return this.settingTime;
            }
            set
            {
                this.settingTime = value;
                RaisePropertyChanged("SettingTime");
            }
        }
        public string ThreeSigma
        {
            get
            {
                return this.threeSigma;
            }
            set
            {
                this.threeSigma = value;
                RaisePropertyChanged("ThreeSigma");
            }
        }
        public int ZMotorPulseForMeasurement
        {
            get
            {
                return this.zMotorPulseForMeasurement;
            }
            set
            {
                this.zMotorPulseForMeasurement = value;
                RaisePropertyChanged("ZMotorPulseForMeasurement");
            }
        }
        public string OffsetTemp
        {
            get
            {
                return this.offsetTemp;
            }
            set
            {
                this.offsetTemp = value;
                RaisePropertyChanged("OffsetTemp");
            }
        }
        public float OffseTempFloat
        {
            get
            {
                return this.offseTempFloat;
            }
            set
            {
                this.offseTempFloat = value;
                RaisePropertyChanged("OffseTempFloat");
            }
        }
        /// <summary>
        /// Provides the CO2 control and estimate expression templates and the current expressions,
        /// and is saved to its own file path by SetCO2ConcentrationCorrectionValue.
        /// </summary>
        private EnvironmentCalibration EnvironmentCalibration { get; set; }
        public string CO2TotalDifference
        {
            get
            {
                return this.co2TotalDifference;
            }
            set
            {
                this.co2TotalDifference = value;
                RaisePropertyChanged("CO2TotalDifference");
            }
        }
        public string CurrentCO2Concentration
        {
            get
            {
                return this.currentCO2Concentration;
            }
            set
            {
                this.currentCO2Concentration = value;
                RaisePropertyChanged("CurrentCO2Concentration");
            }
        }
        public string CO2AverageConcentration
        {
            get
            {
                return this.co2AverageConcentration;
            }
            set
            {
                this.co2AverageConcentration = value;
                RaisePropertyChanged("CO2AverageConcentration");
            }
        }
        /// <summary>
        /// Also notifies ViewSelectMValueType and IsCO2MValueReflectVisibility, because both are
        /// computed from this field and have no setters of their own.
        /// </summary>
        public ESelectMValueType SelectMValueType
        {
            get
            {
                return this.selectMValueType;
            }
            set
            {
                this.selectMValueType = value;
                RaisePropertyChanged("SelectMValueType");
                RaisePropertyChanged("ViewSelectMValueType");
                RaisePropertyChanged("IsCO2MValueReflectVisibility");
            }
        }
        /// <summary>
        /// Shows "M1" or "M2" through the enum's ToString. For None it returns an empty string, so
        /// the label stays blank.
        /// </summary>
        public string ViewSelectMValueType
        {
            get
            {
                return this.selectMValueType == ESelectMValueType.None ? string.Empty : this.selectMValueType.ToString();
            }
        }
        /// <summary>
        /// Uses Hidden rather than Collapsed when nothing is selected, so the control keeps its
        /// layout space while invisible.
        /// </summary>
        public Visibility IsCO2MValueReflectVisibility
        {
            get
            {
                return this.selectMValueType == ESelectMValueType.None ? Visibility.Hidden : Visibility.Visible;
            }
        }
        public float C1_CO2ConcentrationFloat
        {
            get
            {
                return this.c1_CO2ConcentrationFloat;
            }
            set
            {
                this.c1_CO2ConcentrationFloat = value;
                RaisePropertyChanged("C1_CO2ConcentrationFloat");
            }
        }
        public float C2_CO2ConcentrationFloat
        {
            get
            {
                return this.c2_CO2ConcentrationFloat;
            }
            set
            {
                this.c2_CO2ConcentrationFloat = value;
                RaisePropertyChanged("C2_CO2ConcentrationFloat");
            }
        }
        public float M1_CO2ConcentrationFloat
        {
            get
            {
                return this.m1_CO2ConcentrationFloat;
            }
            set
            {
                this.m1_CO2ConcentrationFloat = value;
                RaisePropertyChanged("M1_CO2ConcentrationFloat");
            }
        }
        public float M2_CO2ConcentrationFloat
        {
            get
            {
                return this.m2_CO2ConcentrationFloat;
            }
            set
            {
                this.m2_CO2ConcentrationFloat = value;
                RaisePropertyChanged("M2_CO2ConcentrationFloat");
            }
        }
        /// <summary>
        /// Loads SystemSetting.xml from the system setting folder on every read and returns the gas
        /// mixer's concentration limit. UpdateResult can read it twice in a single call.
        /// </summary>
        public float ConcentrationLimit
        {
            get
            {
                var systemSetting = SystemSetting.Load(System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetSystemSettingFolder(true), "SystemSetting.xml"));
                return systemSetting.GasMixerParameter.GasMixerInfo.ConcentrationLimit;
            }
        }
        public bool IsCO2MValueReflectEnable
        {
            get
            {
                return this.isCO2MValueReflectEnable;
            }
            set
            {
                this.isCO2MValueReflectEnable = value;
                RaisePropertyChanged("IsCO2MValueReflectEnable");
            }
        }
        public string TempInspectionResult
        {
            get
            {
                return this.tempInspectionResult;
            }
            set
            {
                this.tempInspectionResult = value;
                RaisePropertyChanged("TempInspectionResult");
            }
        }
        public string CO2InspectionResult
        {
            get
            {
                return this.co2InspectionResult;
            }
            set
            {
                this.co2InspectionResult = value;
                RaisePropertyChanged("CO2InspectionResult");
            }
        }
        public string O2InspectionResult
        {
            get
            {
                return this.o2InspectionResult;
            }
            set
            {
                this.o2InspectionResult = value;
                RaisePropertyChanged("O2InspectionResult");
            }
        }
        public string CO2ThreeSigma
        {
            get
            {
                return this.cO2ThreeSigma;
            }
            set
            {
                this.cO2ThreeSigma = value;
                RaisePropertyChanged("CO2ThreeSigma");
            }
        }
        public string O2ThreeSigma
        {
            get
            {
                return this.o2ThreeSigma;
            }
            set
            {
                this.o2ThreeSigma = value;
                RaisePropertyChanged("O2ThreeSigma");
            }
        }
        /// <summary>
        /// Chart reset callbacks assigned by the view. InitSetting calls all three without a null
        /// check, so they must be set before an inspection starts.
        /// </summary>
        public Action InitChart { get; set; }
        public Action InitCO2Chart { get; set; }
        public Action InitO2Chart { get; set; }
        #endregion Share property

        #region Global evn control
        public bool IsEnabledCQ1Operation
        {
            get
            {
                return this.isEnabledCQ1Operation;
            }
            set
            {
                this.isEnabledCQ1Operation = value;
                RaisePropertyChanged("IsEnabledCQ1Operation");
            }
        }
        public bool IsComPortOpening
        {
            get { return isComPortOpening; }
            set { isComPortOpening = value; RaisePropertyChanged("IsComPortOpening"); }
        }
        public bool IsEnabledInspectStart
        {
            get
            {
                return isEnabledInspectStart;
            }
            set
            {
                isEnabledInspectStart = value;
                RaisePropertyChanged("IsEnabledInspectStart");
            }
        }
        public bool IsEnabledInspectStop
        {
            get
            {
                return isEnabledInspectStop;
            }
            set
            {
                isEnabledInspectStop = value;
                RaisePropertyChanged("IsEnabledInspectStop");
            }
        }
        #endregion

        #region Private IEnvironmentController
        /// <summary>
        /// Lazily creates a default controller (no attachment, humidity table) on first read.
        /// actSetISITemperature replaces it with one chosen by holder and table type.
        /// </summary>
        public IEnvironmentController ISITemperature
        {
            get
            {
                if (isiTemperature == null)
                {
                    isiTemperature = GetInitialIEnvironmentController();
                }
                return isiTemperature;
            }
            set
            {
                isiTemperature = value;
            }
        }

        /// <summary>
        /// Set to true only at the end of GetEnvironmentCalibrationParameter, after the
        /// concentration, flow and M values have been loaded.
        /// </summary>
        public bool IsInitialValue { get; set; }

        #endregion

        #region Gas Mixer
        public float Concentration
        {
            get
            {
                return concentration;
            }
            set
            {
                concentration = value;
                RaisePropertyChanged("Concentration");
            }
        }
        public float ConcentrationMin
        {
            get
            {
                return concentrationMin;
            }
            set
            {
                concentrationMin = value;
                RaisePropertyChanged("ConcentrationMin");
            }
        }
        public float ConcentrationMax
        {
            get
            {
                return concentrationMax;
            }
            set
            {
                concentrationMax = value;
                RaisePropertyChanged("ConcentrationMax");
            }
        }
        public bool IsEnableInterpolationFormula
        {
            get
            {
                return isEnableInterpolationFormula;
            }
            set
            {
                isEnableInterpolationFormula = value;
                RaisePropertyChanged("IsEnableInterpolationFormula");
            }
        }
        public float Flow
        {
            get
            {
                return flow;
            }
            set
            {
                flow = value;
                RaisePropertyChanged("Flow");
            }
        }
        public float FlowMin
        {
            get
            {
                return flowMin;
            }
            set
            {
                flowMin = value;
                RaisePropertyChanged("FlowMin");
            }
        }
        public float FlowMax
        {
            get
            {
                return flowMax;
            }
            set
            {
                flowMax = value;
                RaisePropertyChanged("FlowMax");
            }
        }

        #endregion Gas Mixer

        #region Globle Evn Control
        /// <summary>
        /// Reads the option flag from the current equipment provider.
        /// GetEnvironmentCalibrationParameter installs a fresh provider just before it uses this
        /// value to pick the CO2 test period.
        /// </summary>
        public bool HasGasMixer
        {
            get
            {
                return AppModel.CurrentInstance.EquipmentProvider.OptionUnits.IsGasMixerUnit;
            }
        }

        /// <summary> SYSドアロック </summary>
        public SysDoorLock SYSDoorLock
        {
            get
            {
                // Queries the device on every read instead of caching, so the state shown is the
                // controller's current door lock state.
                return EnvironmentInspectionModel.DeviceManager.DeviceUtility.GetIsDoorLocked() ? SysDoorLock.Lock : SysDoorLock.Free;
            }
            set
            {
                // Locking sets the door lock first, then positions the stage, the heater and the Z
                // motor. Unlocking reverses this: the Z motor goes up first and the door is
                // released last.
                if (value == SysDoorLock.Lock)
                {
                    /* Lock door */
                    EnvironmentInspectionModel.DeviceManager.DeviceUtility.SetIsDoorLocked(true);
                    // After the door is locked, stage 0 moves to the measurement position, the top
                    // stage heater to position 1, and the Z motor by ZMotorPulseForMeasurement
                    // pulses.
                    EnvironmentInspectionModel.DeviceManager.DeviceStage.SetPos(0, IStage_Pos.Measurement);
                    EnvironmentInspectionModel.DeviceManager.DeviceTopTopStageHeater.SetPos(1);
                    EnvironmentInspectionModel.DeviceManager.DeviceZMotor.SetMove(this.ZMotorPulseForMeasurement);
                }
                else
                {
                    /* Lift up */
                    EnvironmentInspectionModel.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.Upward);
                    // After the Z motor has been sent upward, stage 0 returns to the work position
                    // and the heater to position 2, all before the door is unlocked.
                    EnvironmentInspectionModel.DeviceManager.DeviceStage.SetPos(0, IStage_Pos.Work);
                    EnvironmentInspectionModel.DeviceManager.DeviceTopTopStageHeater.SetPos(2);
                    /* Unlock door */
                    EnvironmentInspectionModel.DeviceManager.DeviceUtility.SetIsDoorLocked(false);
                }
                RaisePropertyChanged("SYSDoorLock");
            }
        }

        public CQ1SSRCTRL CQ1SSRCTRL
        {
            get
            {
                // Only channel 1 is queried: a return of 1 reports ON and any other value reports
                // OFF, whatever state the other channels are in.
                return EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetSSRControlOn(1) == 1 ? CQ1SSRCTRL.ON : CQ1SSRCTRL.OFF;
            }
            set
            {
                // Delegates to the model's SSRCtrlOn or SSRCtrlOff, so setting this property also
                // changes the hardware. InitSetting and TcParameterInit both set it to ON.
                if (value == CQ1SSRCTRL.ON)
                {
                    EnvironmentInspectionModel.SSRCtrlOn();
                }
                else
                {
                    EnvironmentInspectionModel.SSRCtrlOff();
                }
                RaisePropertyChanged("CQ1SSRCTRL");
            }
        }

        private double targetTemp = 37;
        public double TargetTemp
        {
            get
            {
                return targetTemp;
            }
            set
            {
                targetTemp = value;
                RaisePropertyChanged("TargetTemp");
                // Copies each new value into the model's targetTemp as well, so the model and the
                // view always hold the same target.
                EnvironmentInspectionModel.targetTemp = value;
            }
        }

        /// <summary>
        /// The four channels offered in the SSR selector. Each enum value is cast to int and used
        /// as the controller channel number.
        /// </summary>
        private List<CQ1SSR_Ch> cQ1SSRList = new List<CQ1SSR_Ch>()
        {
            CQ1SSR_Ch.Top1,
            CQ1SSR_Ch.Top2,
            CQ1SSR_Ch.LC,
            CQ1SSR_Ch.MH1,
        };
        public List<CQ1SSR_Ch> CQ1SSRList
        {
            get { return cQ1SSRList; }
            set
            {
                cQ1SSRList = value;
                RaisePropertyChanged("CQ1SSRList");
            }
        }

        private CQ1SSR_Ch selectedSSR = CQ1SSR_Ch.Top1;
        /// <summary> SSR Control Select Value </summary>
        public CQ1SSR_Ch SelectedSSR
        {
            get { return selectedSSR; }
            set
            {
                selectedSSR = value;
                RaisePropertyChanged("SelectedSSR");
                // Each selection reads P, I, D, the two coefficients and the alarm temperature for
                // the new channel back from the device, overwriting any unsaved edits in those
                // fields.
                UpdateSSRParam((int)value);
            }
        }

        /// <summary>
        /// The initial values of these SSR fields are shown until the first UpdateSSRParam call
        /// replaces them with device readings.
        /// </summary>
        private double sSRParamP = 1.91364;
        public double SSRParamP
        {
            get
            {
                return sSRParamP;
            }
            set
            {
                sSRParamP = value;
                RaisePropertyChanged("SSRParamP");
            }
        }

        private double sSRParamI = 5.21901;
        public double SSRParamI
        {
            get
            {
                return sSRParamI;
            }
            set
            {
                sSRParamI = value;
                RaisePropertyChanged("SSRParamI");
            }
        }
        private double sSRParamD = 0.17542;
        public double SSRParamD
        {
            get
            {
                return sSRParamD;
            }
            set
            {
                sSRParamD = value;
                RaisePropertyChanged("SSRParamD");
            }
        }
        /// <summary>
        /// Written to the alarm channel that ConvertCh gives for the selected SSR channel, not to
        /// the SSR channel number itself.
        /// </summary>
        private double alarmTemp = 45;
        public double AlarmTemp
        {
            get
            {
                return alarmTemp;
            }
            set
            {
                alarmTemp = value;
                RaisePropertyChanged("AlarmTemp");
            }
        }

        private double tTCoefA = 0.49;
        public double TTCoefA
        {
            get
            {
                return tTCoefA;
            }
            set
            {
                tTCoefA = value;
                RaisePropertyChanged("TTCoefA");
            }
        }

        private double tTCoefB = 3.1;
        public double TTCoefB
        {
            get
            {
                return tTCoefB;
            }
            set
            {
                tTCoefB = value;
                RaisePropertyChanged("TTCoefB");
            }
        }

        private double insideR = 10;
        public double InsideR
        {
            get
            {
                return insideR;
            }
            set
            {
                insideR = value;
                RaisePropertyChanged("InsideR");
            }
        }

        /// <summary>
        /// Sent to the device by ProofIntSTDRCommand, which then saves controller memory.
        /// </summary>
        private double sTDRValue = 10;
        public double STDRValue
        {
            get
            {
                return sTDRValue;
            }
            set
            {
                sTDRValue = value;
                RaisePropertyChanged("STDRValue");
            }
        }

        /// <summary>
        /// Measurement interval in seconds, copied into the model in InitSetting and used as the
        /// divisor for every test period. It must not be 0, because the integer division would
        /// throw.
        /// </summary>
        private int interval = 30;
        public int Interval
        {
            get
            {
                return interval;
            }
            set
            {
                interval = value;
                RaisePropertyChanged("Interval");
            }
        }

        /// <summary>
        /// Test duration in minutes. InitSetting turns it into a sample count of tempTestPeriod *
        /// 60 / interval.
        /// </summary>
        private int tempTestPeriod = 65;
        public int TempTestPeriod
        {
            get
            {
                return tempTestPeriod;
            }
            set
            {
                tempTestPeriod = value;
                RaisePropertyChanged("TempTestPeriod");
            }
        }
        /// <summary>
        /// Passed to the model as mediumOffset, but only when the temperature test is checked.
        /// </summary>
        private float mediumOffsetValue = 3.8f;
        public float MediumOffsetValue
        {
            get
            {
                return this.mediumOffsetValue;
            }
            set
            {
                this.mediumOffsetValue = value;
                RaisePropertyChanged("MediumOffsetValue");
            }
        }
        /// <summary>
        /// GetEnvironmentCalibrationParameter overwrites this with 70 when a gas mixer is present
        /// and 35 otherwise.
        /// </summary>
        private int cO2TestPeriod = 35;
        public int CO2TestPeriod
        {
            get
            {
                return this.cO2TestPeriod;
            }
            set
            {
                this.cO2TestPeriod = value;
                RaisePropertyChanged("CO2TestPeriod");
            }
        }

        private int o2TestPeriod = 35;
        public int O2TestPeriod
        {
            get
            {
                return this.o2TestPeriod;
            }
            set
            {
                this.o2TestPeriod = value;
                RaisePropertyChanged("O2TestPeriod");
            }
        }
        public bool TempTestIsChecked
        {
            get
            {
                return this.tempTestIsChecked;
            }
            set
            {
                this.tempTestIsChecked = value;
                RaisePropertyChanged("TempTestIsChecked");
            }
        }
        public bool CO2TestIsChecked
        {
            get
            {
                return this.cO2TestIsChecked;
            }
            set
            {
                this.cO2TestIsChecked = value;
                RaisePropertyChanged("CO2TestIsChecked");
            }
        }

        public bool O2TestIsChecked
        {
            get
            {
                return this.o2TestIsChecked;
            }
            set
            {
                this.o2TestIsChecked = value;
                RaisePropertyChanged("O2TestIsChecked");
            }
        }
        /// <summary>
        /// Assigned by GetEnvironmentCalibrationParameter. Its CO2 concentration parameter supplies
        /// the range that fills C1/C2 and M1/M2.
        /// </summary>
        public EnvironmentController EnvironmentControllerCQ1 { get; set; }
        #endregion

        #region Command Binding

        /// <summary>
        /// シリアルポート設定イベント
        /// </summary>
        public RelayCommand OpenToolComSetting
        {
            get
            {
                if (openToolComSetting == null)
                {
                    openToolComSetting = new RelayCommand(() =>
                    {
                        // Opens the dialog modally with the current port and baud rate. Its
                        // DataContext is this view model, so the dialog can bind to it and call
                        // its members.
                        this.portSettingView = new PortSettingView(1, this.port, this.baudRate, null);
                        this.portSettingView.DataContext = this;
                        this.portSettingView.ShowDialog();
                    }, () => true);
                }
                return openToolComSetting;
            }
        }

        public RelayCommand CloseToolComSetting
        {
            get
            {
                if (closeToolComSetting == null)
                {
                    closeToolComSetting = new RelayCommand(() =>
                    {
                        CloseComPort();
                    }, () => true);
                }
                return closeToolComSetting;
            }
        }

        public RelayCommand EInspectStartCommand
        {
            get
            {
                if (eInspectStartCommand == null)
                {
                    // The buttons are switched before awaiting, so a bound Start button is
                    // disabled while the run is in progress. InspectionStartTask switches them
                    // back when it finishes.
                    eInspectStartCommand = new RelayCommand(async () =>
                    {
                        IsEnabledInspectStart = false;
                        IsEnabledInspectStop = true;
                        await InspectionStartTask();
                    }, () => true);
                }
                return eInspectStartCommand;
            }
        }

        public RelayCommand StopInspection
        {
            get
            {
                if (stopInspection == null)
                {
                    // Resets the buttons immediately, then asks the model to stop. The running
                    // InspectionStartTask still finishes afterwards and sets its own state text.
                    stopInspection = new RelayCommand(() =>
                    {
                        IsEnabledInspectStart = true;
                        IsEnabledInspectStop = false;
                        EnvironmentInspectionModel.StopInspection();
                    }, () => true);
                }
                return stopInspection;
            }
        }
        public RelayCommand SetSSRParamCommand
        {
            get
            {
                if (setSSRParamCommand == null)
                {
                    setSSRParamCommand = new RelayCommand(() =>
                    {
                        this.SetSSRParameter();
                    }, () => true);
                }
                return setSSRParamCommand;
            }
        }
        public RelayCommand TcParameterInitCommand
        {
            get
            {
                if (tcParameterInitCommand == null)
                {
                    tcParameterInitCommand = new RelayCommand(() =>
                    {
                        this.TcParameterInit();
                    }, () => true);
                }
                return tcParameterInitCommand;
            }
        }
        public RelayCommand GetIntSTDRCommand
        {
            get
            {
                if (getIntSTDRCommand == null)
                {
                    getIntSTDRCommand = new RelayCommand(() =>
                    {
                        // Reads the controller's internal reference value into InsideR. That
                        // property is display-only and no command sends it back.
                        this.InsideR = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetINTSTDR();
                    }, () => true);
                }
                return getIntSTDRCommand;
            }
        }
        public RelayCommand ProofIntSTDRCommand
        {
            get
            {
                if (proofIntSTDRCommand == null)
                {
                    proofIntSTDRCommand = new RelayCommand(() =>
                    {
                        // Sends STDRValue (as a float) to the controller, then saves device memory
                        // so the value is kept.
                        EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetRPROOF((float)this.sTDRValue);
                        EnvironmentInspectionModel.DeviceManager.DeviceUtility.SaveMemory();
                    }, () => true);
                }
                return proofIntSTDRCommand;
            }
        }
        public RelayCommand GetOffsetTempCommand
        {
            get
            {
                if (getOffsetTempCommand == null)
                {
                    getOffsetTempCommand = new RelayCommand(() =>
                    {
                        // Replaces the editable offset with the controller's current offset in
                        // degrees.
                        this.OffseTempFloat = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetOffsetTemp_degree();
                    }, () => true);
                }
                return getOffsetTempCommand;
            }
        }
        public RelayCommand SetOffsetTempCommand
        {
            get
            {
                if (setOffsetTempCommand == null)
                {
                    setOffsetTempCommand = new RelayCommand(() =>
                    {
                        // Writes the current offset to the controller. SysSaveMemCommand has to be
                        // run separately to save it.
                        EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetOffsetTemp_degree(this.offseTempFloat);
                    }, () => true);
                }
                return setOffsetTempCommand;
            }
        }
        public RelayCommand SysSaveMemCommand
        {
            get
            {
                if (sysSaveMemCommand == null)
                {
                    sysSaveMemCommand = new RelayCommand(() =>
                    {
                        // Runs only the utility device's memory save, and nothing else.
                        this.SysSaveMemCQ1();
                    }, () => true);
                }
                return sysSaveMemCommand;
            }
        }

        public RelayCommand AddOffsetTempCommand
        {
            get
            {
                if (addOffsetTempCommand == null)
                {
                    addOffsetTempCommand = new RelayCommand(() =>
                    {
                        // Nothing is added if the OffsetTemp text is empty or not a number in the
                        // current culture.
                        float addValue;
                        if (float.TryParse(this.offsetTemp, out addValue))
                        {
                            this.OffseTempFloat += addValue;
                        }
                    }, () => true);
                }
                return addOffsetTempCommand;
            }
        }
        /// <summary>
        /// Gas Mixerの補正と制御GroupBoxの名称
        /// </summary>
        public string ConcentrationInterpolationGroupBox
        {
            get
            {
                // Both labels are built from the gas mixer product name constant, so they change
                // when that constant changes.
                return GasMixerInfo.PRODUCT + " Concentration Interpolation";
            }
        }
        /// <summary>
        /// Gas Mixerの補正と制御TabItemの名称
        /// </summary>
        public string ConcentrationInterpolationTab
        {
            get
            {
                return GasMixerInfo.PRODUCT;
            }
        }

        public RelayCommand GetCO2ConcentrationInterpolationValue
        {
            get
            {
                if (getCO2ConcentrationInterpolationValue == null)
                {
                    getCO2ConcentrationInterpolationValue = new RelayCommand(() =>
                    {
                        // Recalculates M1 and M2 from the saved control expression. This needs
                        // EnvironmentControllerCQ1 to be set already.
                        this.GetCO2ConcentrationCorrectionValue();
                    }, () => true);
                }
                return getCO2ConcentrationInterpolationValue;
            }

        }

        public RelayCommand SetCO2ConcentrationInterpolationValue
        {
            get
            {
                if (setCO2ConcentrationInterpolationValue == null)
                {
                    setCO2ConcentrationInterpolationValue = new RelayCommand(() =>
                    {
                        // Fits k and b from the current M and C values and, once the user
                        // confirms, writes them into the calibration file.
                        this.SetCO2ConcentrationCorrectionValue();
                    }, () => true);
                }
                return setCO2ConcentrationInterpolationValue;
            }
        }

        RelayCommand updateCO2ConcentrationCorrectionValue;
        public RelayCommand UpdateCO2ConcentrationCorrectionValue
        {
            get
            {
                if (updateCO2ConcentrationCorrectionValue == null)
                {
                    updateCO2ConcentrationCorrectionValue = new RelayCommand(() =>
                    {
                        // Applies the correction computed from the last CO2 measurement to
                        // whichever M value is selected, after asking the user to confirm.
                        this.UpdateCO2ConcentrationCorrectionValueMethod();
                    }, () => true);
                }
                return updateCO2ConcentrationCorrectionValue;
            }
        }

        /// <summary>
        /// Created on first read of GasMixerControl. The parameter string "0" stops the mixer, "1"
        /// starts it, and any other string does nothing.
        /// </summary>
        public RelayCommand<string> gasMixerControl;
        public ICommand GasMixerControl
        {
            get
            {
                if (gasMixerControl == null)
                {
                    gasMixerControl = new RelayCommand<string>
                    (
                                    (commandParameter) =>
                                    {
                                        // Stop path: automatic control is turned off first, then
                                        // the target concentration and flow are both set to zero.
                                        if (commandParameter == "0")
                                        {
                                            EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.SetConcentrationAutoCtrlState(OnOff.OFF);
                                            EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.SetTargetConcentration(0f);
                                            EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.SetTargetFlowRate(0f);
                                        }
                                        else if (commandParameter == "1")
                                        {

                                            // Without the interpolation formula, the requested
                                            // concentration is sent to the mixer unchanged.
                                            float useConcentration = this.Concentration;

                                            if (this.IsEnableInterpolationFormula)
                                            {
                                                // Fits a line through the two calibration points,
                                                // with M1/M2 as x and C1/C2 as y.
                                                double[] x = { this.M1_CO2ConcentrationFloat, this.M2_CO2ConcentrationFloat };
                                                double[] y = { this.C1_CO2ConcentrationFloat, this.C2_CO2ConcentrationFloat };
                                                // Slope and intercept are rounded up to two
                                                // decimals. For example, M1=5.2, M2=10.4, C1=5,
                                                // C2=10 gives a slope of 5/5.2 = 0.9615, and
                                                // Ceiling(96.15)/100 = 0.97.
                                                var k = Math.Ceiling(LinearRegression.Slope(x, y) * 100) / 100;
                                                var b = Math.Ceiling(LinearRegression.Intercept(x, y, k) * 100) / 100;

                                                // Fills the control expression template with k and
                                                // b, then evaluates it at the requested
                                                // concentration to get the value actually sent to
                                                // the mixer.
                                                useConcentration = (float)ECParam.CvExpression<Func<double, double>>.Func(this.Concentration, string.Format(EnvironmentCalibration.Template_CO2ControlExpression, k, b));
                                            }

                                            // Target and flow are set before automatic control is
                                            // switched on, so control starts with the new values.
                                            EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.SetTargetConcentration(useConcentration);
                                            EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.SetTargetFlowRate(this.flow);
                                            EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.SetConcentrationAutoCtrlState(OnOff.ON);

                                            // The target used by the inspection is the display
                                            // concentration rounded down to one decimal. For
                                            // example, 5.07 becomes Floor(50.7)/10 = 5.0.
                                            EnvironmentInspectionModel.targetCO2Concentration = Math.Floor(this.Concentration * 10) / 10;
                                            // Clears the previous convergence data and the CO2
                                            // results, so nothing from an earlier target is shown
                                            // against the new one.
                                            EnvironmentInspectionModel.dataAtConvergence = null;
                                            this.CO2ThreeSigma = string.Empty; ;
                                            this.CO2TotalDifference = string.Empty;
                                            this.CO2InspectionResult = string.Empty;
                                            // Exact float equality: M1 is only selected when the
                                            // concentration equals C1 exactly, and M2 only when it
                                            // equals C2. Any other value leaves None selected and
                                            // no correction target.
                                            if (this.Concentration == this.C1_CO2ConcentrationFloat)
                                            {
                                                this.SelectMValueType = ESelectMValueType.M1;
                                            }
                                            else if (this.Concentration == this.C2_CO2ConcentrationFloat)
                                            {
                                                this.SelectMValueType = ESelectMValueType.M2;
                                            }
                                            else
                                            {
                                                this.SelectMValueType = ESelectMValueType.None;
                                            }
                                            // Disabled here and only re-enabled by UpdateResult,
                                            // once a measurement gives correction values under the
                                            // limit.
                                            this.IsCO2MValueReflectEnable = false;

                                            if (EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.IsDummy)
                                            {
                                                // Only used with a dummy mixer: selecting M1 sets
                                                // the simulated value to 5, and any other selection
                                                // sets it to 7.
                                                EnvironmentInspectionModel.dummyCO2Concentration[1] = this.SelectMValueType == ESelectMValueType.M1 ? 5 : 7;
                                            }
                                        }
                                    },
                                    (commandParameter) =>
                                    {
                                        return true;
                                    }
                    );
                }
                return gasMixerControl;
            }
        }
        #endregion

        #region MainWindow Events
        /// <summary>
        /// Called with the port and baud rate chosen in the port dialog. It opens the checker board
        /// link and sets the inspection buttons and state text from the outcome.
        /// </summary>
        public void SetComInfo(string name, int rate)
        {
            this.port = name;
            this.baudRate = rate;

            if (this.useDummySerial)
            {
                // In dummy mode the chosen name is ignored, the emulator link is opened at the
                // chosen rate, and the result is its open flag.
                EnvironmentInspectionModel.CreateComSetting("ICM_Emulater", rate);
                // Writes the backing field directly, so IsComPortOpening raises no change
                // notification on this path or on the real-port path below.
                this.isComPortOpening = EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard.IsOpened;
            }
            else
            {
                try
                {
                    // In real mode the link counts as usable only if a temperature read over the
                    // checker board succeeds.
                    EnvironmentInspectionModel.CreateComSetting(name, rate);
                    this.isComPortOpening = CheckEMTConnection();
                }
                catch (Exception)
                {
                    // If setup throws, an open link is closed and all buttons are disabled. The
                    // method then returns early, skipping the result check below.
                    if (EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard != null && EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard.IsOpened)
                    {
                        EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard.Close();
                    }
                    IsComPortOpening = false;
                    IsEnabledInspectStart = false;
                    IsEnabledInspectStop = false;
                    StateOfInspection = "Can't open";
                    return;
                }
            }

            // Only after a successful open is Start enabled. Stop stays disabled until a run
            // begins.
            if (this.isComPortOpening == true)
            {
                this.IsEnabledInspectStart = true;
                this.IsEnabledInspectStop = false;
                StateOfInspection = "ComPort Open";
            }
            else
            {
                // If the connection check fails, the port is closed again, so a failed check never
                // leaves the port open.
                if (EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard != null && EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard.IsOpened)
                {
                    EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard.Close();
                }
                this.IsEnabledInspectStart = false;
                this.IsEnabledInspectStop = false;
                StateOfInspection = "Can't open";
            }
        }
        #endregion

        #region Ohter Public Methods
        #region Start Stop
        /// <summary>
        /// Locks the main menu and CQ1 operations for the whole run and releases them at the end.
        /// InitSetting must complete first because StartInspection works from the lists it fills.
        /// </summary>
        private async Task InspectionStartTask()
        {
            AdjustmentToolViewModel.Current.LockMenuItem();
            this.IsEnabledCQ1Operation = false;

            StateOfInspection = "Measuring...";
            // Runs on the calling thread, so its message box and chart resets happen before the
            // background work begins.
            InitSetting();

            // The blocking inspection loop runs on a thread-pool thread. When the command is
            // invoked from the UI, execution resumes on the UI thread after the await, so
            // UpdateResult and the property writes below run there.
            EnvironmentInspectionResult res = await Task.Run(() =>
            {
                return EnvironmentInspectionModel.StartInspection();
            });
            // Results are copied for every checked test, whatever the outcome, including a user
            // stop.
            UpdateResult();

            IsEnabledInspectStart = true;
            IsEnabledInspectStop = false;
            // Maps each result to the state text shown. A result not listed here leaves
            // "Measuring..." in place.
            switch (res)
            {
                case EnvironmentInspectionResult.OK:
                    StateOfInspection = "OK";
                    break;
                case EnvironmentInspectionResult.UserStop:
                    StateOfInspection = "USER STOP";
                    break;
                case EnvironmentInspectionResult.NG:
                    StateOfInspection = "NG";
                    break;
                case EnvironmentInspectionResult.Exception:
                    StateOfInspection = "NG Firmware Error";
                    break;
                case EnvironmentInspectionResult.Error:
                    StateOfInspection = "NG Temerature Error";
                    break;
                case EnvironmentInspectionResult.NoTarget:
                    StateOfInspection = "No Target";
                    break;
            }
            // Released only after the state text is set. An exception from the model would skip
            // this release.
            AdjustmentToolViewModel.Current.ReleaseMenuItem();
            this.IsEnabledCQ1Operation = true;
        }
        private RelayCommand<decimal> setTargetTempCommand;
        public RelayCommand<decimal> SetTargetTempCommand
        {
            get
            {
                if (setTargetTempCommand == null)
                {
                    setTargetTempCommand = new RelayCommand<decimal>(SetTargetTempCommand_Execute, SetTargetTempCommand_CanExecute);
                }
                return setTargetTempCommand;
            }
        }
        /// <summary>
        /// Always returns true, so the command is always enabled.
        /// </summary>
        public bool SetTargetTempCommand_CanExecute(decimal parameter)
        {
            return true;
        }

        /// <summary>
        /// Applies TargetTemp to a controller selected for the special holder and the humidity
        /// table.
        /// </summary>
        private void SetTargetTempCommand_Execute(decimal parameter)
        {
            var targetTemperatureValue = (decimal)TargetTemp;

            // This replaces ISITemperature, so the device wiring below has to follow it. Otherwise
            // the settings would go to the controller that was just discarded.
            actSetISITemperature(Welbetor.LS.ICM.Models.ModelData.Schema.EAttachmentType.SPECIALHOLDER,// 特殊ホルダ
                (int)ECParam.EEnvironmentControlTableType.Humidity);// 湿度制御盤

            // The new controller receives the temperature-control and utility devices before
            // SetTemperature, which uses them.
            ISITemperature.TemperatureControllerDevice = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2;
            ISITemperature.UtilityDevice = EnvironmentInspectionModel.DeviceManager.DeviceUtility;
            ISITemperature.SettingChamberTemperature_degree = targetTemperatureValue;
            ISITemperature.SetTemperature((float)targetTemperatureValue);
            TargetTemp = (double)targetTemperatureValue;
            // Also records the target in the controller's parameter accessor, so later reads
            // through GetAccessor see the value just applied.
            ISITemperature.GetAccessor().ChamberTemperature_degree.Value = targetTemperatureValue;
        }
        #endregion

        #region Get & Set Controller
        /// <summary>
        /// Builds lid-on getter arguments from the holder and table type and replaces
        /// ISITemperature with the controller found, including a fallback controller when the
        /// lookup reports an error or warning.
        /// </summary>
        public void actSetISITemperature(Welbetor.LS.ICM.Models.ModelData.Schema.EAttachmentType holderType, int tableType)
        {
            var arg = new EnvironmentControllerGetterArgments
            {
                CoverType = ECoverType.LidOn,
                AttachmentType = (int)holderType,
                EnvironmentControlTableType = tableType,
            };
            ISITemperature = GetIEnvironmentController(arg);
        }
        /// <summary>
        /// Default controller for the lazy ISITemperature getter: lid on, no attachment, humidity
        /// table. Unlike GetIEnvironmentController, it shows no message on error or warning.
        /// </summary>
        private static IEnvironmentController GetInitialIEnvironmentController()
        {
            var positionNumber = ECoverType.LidOn;

            var getterArg = new EnvironmentControllerGetterArgments
            {
                CoverType = positionNumber,
                AttachmentType = (int)ECParam.EAttachmentType.NONE,
                EnvironmentControlTableType = (int)ECParam.EEnvironmentControlTableType.Humidity,
            };
            return (EnvironmentControllerProvidor.Instace.GetController(getterArg)).Controller;
        }
        /// <summary>
        /// Returns the provider's controller in every case. An error or warning only adds a message
        /// box describing the fallback in use.
        /// </summary>
        private IEnvironmentController GetIEnvironmentController(EnvironmentControllerGetterArgments arg)
        {
            var getter = EnvironmentControllerProvidor.Instace.GetController(arg);
            if (getter.HasError == true)
            {
                string mbTitle = "Error";
                string mbMessa = "The requested stage-incubator type is '" + arg.AttachmentType.ToString()
                    + "',and temperature-table type is '" + arg.EnvironmentControlTableType.ToString() + "'."
                    + "\nThe temperature controller does not found."
                    + "\nTemperature Controller will run on unknown-attachment type."
                    + "\n";

                //Show dialog on 'main thread'
                Action ab = () => { MessageBox.Show(mbMessa, mbTitle, MessageBoxButton.OK, MessageBoxImage.Error); };
                // Dispatcher.Invoke runs the message box on the UI thread and waits until it is
                // closed, so the caller blocks until the user dismisses it.
                Application.Current.Dispatcher.Invoke(ab);
                return getter.Controller;
            }
            else if (getter.HasWarning == true)
            {
                string mbTitle = "Warning";
                string mbMessa = "The requested temperature-table type is '" + arg.EnvironmentControlTableType.ToString() + "'."
                    + "\nThe temperature Controller does not found."
                    + "\nTemperature Controller will run on recently type '" + getter.Controller.Parameter.EnvironmentControlTableType.ToString() + "'.";

                //Show dialog on 'main thread'
                Action ab = () => { MessageBox.Show(mbMessa, mbTitle, MessageBoxButton.OK, MessageBoxImage.Warning); };
                Application.Current.Dispatcher.Invoke(ab);
                return getter.Controller;
            }
            else
            {
                return getter.Controller;
            }
        }
        #endregion

        #region Temperature 
        /// <summary>
        /// Loop bounds for TcParameterInit. They match the six-entry heater arrays and the
        /// eight-entry alarm array.
        /// </summary>
        private static int heater_NUM = 6, sensor_NUM = 8;

        /// <summary>
        /// Rebuilds the model's run plan. Each checked test adds one entry to periodList,
        /// inspectionDelegate and checkResultDlegate in the same order, so index i of each list
        /// refers to the same test.
        /// </summary>
        private void InitSetting()
        {
            /* Refresh checkInspection and ThreeSigma */
            EnvironmentInspectionModel.inspectionDelegate.Clear();
            // All three lists are cleared before anything is added, so tests unchecked since the
            // last run drop out and the indexes stay aligned.
            EnvironmentInspectionModel.checkResultDlegate.Clear();
            EnvironmentInspectionModel.periodList.Clear();

            /* 下記のみはModelの変数  */
            EnvironmentInspectionModel.interval = this.interval;

            // Clears all three charts even when only some tests are checked.
            InitChart();
            InitCO2Chart();
            InitO2Chart();

            InitProperty();

            // The temperature test turns SSR control on and refreshes the model's target before
            // its delegates are queued, and presets its result to OK.
            if (this.tempTestIsChecked == true)
            {
                this.CQ1SSRCTRL = CQ1SSRCTRL.ON;
                EnvironmentInspectionModel.UpdateTrgtTemp();
                EnvironmentInspectionModel.mediumOffset = this.mediumOffsetValue;
                // Sample count for the test. With the defaults of 65 minutes and a 30 s interval,
                // 65 * 60 / 30 = 130 samples. Integer division drops any remainder.
                EnvironmentInspectionModel.periodList.Add(this.tempTestPeriod * 60 / this.interval);
                EnvironmentInspectionModel.tempTestResult = EnvironmentInspectionResult.OK;
                EnvironmentInspectionModel.inspectionDelegate.Add(new EnvironmentInspection.InspectionDelegate(EnvironmentInspectionModel.TempInspection));
                EnvironmentInspectionModel.checkResultDlegate.Add(new EnvironmentInspection.CheckInspectResult(EnvironmentInspectionModel.CheckTempInspectResult));
            }
            if (this.cO2TestIsChecked == true)
            {
                // A concentration or flow of zero or below cancels only the CO2 test. It unchecks
                // it and warns the user, while the temperature and O2 tests still run.
                if (this.Concentration <= 0 || this.Flow <= 0)
                {
                    this.CO2TestIsChecked = false;
                    MessageBox.Show(Application.Current.MainWindow, "[Gas Mixer] Concentration Not Set." + "\r" + "Cancels [CO2] check.", "Information", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                }
                else
                {
                    this.IsCO2MValueReflectEnable = false;
                    // Uses the same rounding as the gas mixer start command, so both set the same
                    // target for a given concentration.
                    EnvironmentInspectionModel.targetCO2Concentration = Math.Floor(this.Concentration * 10) / 10;
                    EnvironmentInspectionModel.periodList.Add(this.cO2TestPeriod * 60 / this.interval);
                    // Uses this view model's wrapper rather than the model's method directly, so
                    // the CO2 display fields refresh each time the model runs the CO2 step.
                    EnvironmentInspectionModel.inspectionDelegate.Add(new EnvironmentInspection.InspectionDelegate(this.CO2InspectionWrapper));
                    EnvironmentInspectionModel.checkResultDlegate.Add(new EnvironmentInspection.CheckInspectResult(EnvironmentInspectionModel.CheckCO2InspectResult));
                }
            }
            // The O2 test has no precondition and presets its result to OK, as the temperature
            // test does.
            if (this.o2TestIsChecked == true)
            {
                EnvironmentInspectionModel.periodList.Add(this.o2TestPeriod * 60 / this.interval);
                EnvironmentInspectionModel.o2TestResult = EnvironmentInspectionResult.OK;
                EnvironmentInspectionModel.inspectionDelegate.Add(new EnvironmentInspection.InspectionDelegate(EnvironmentInspectionModel.O2Inspection));
                EnvironmentInspectionModel.checkResultDlegate.Add(new EnvironmentInspection.CheckInspectResult(EnvironmentInspectionModel.CheckO2InspectResult));
            }
        }

        /// <summary>
        /// Runs one CO2 step, evaluates it, then refreshes only the CO2 fields. Passing true skips
        /// the temperature and O2 sections of UpdateResult.
        /// </summary>
        public void CO2InspectionWrapper()
        {
            EnvironmentInspectionModel.CO2Inspection();
            EnvironmentInspectionModel.CheckCO2InspectResult();
            this.UpdateResult(true);
        }

        /// <summary>
        /// Clears every result string to null before a run. Start-time settings such as periods and
        /// concentration are not touched.
        /// </summary>
        private void InitProperty()
        {
            SettingTime = null;
            ThreeSigma = null;
            OffsetTemp = null;
            TempInspectionResult = null;

            CO2ThreeSigma = null;
            CO2InspectionResult = null;

            O2ThreeSigma = null;
            O2InspectionResult = null;

            CO2TotalDifference = null;
            CurrentCO2Concentration = null;
            CO2AverageConcentration = null;

        }

        /// <summary>
        /// Reads each tuning value for the channel from the device into its bound property. The
        /// alarm is read through the converted channel number.
        /// </summary>
        private void UpdateSSRParam(int ch)
        {
            SSRParamP = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetSSRParameterP(ch);
            SSRParamI = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetSSRParameterI(ch);
            SSRParamD = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetSSRParameterD(ch);
            TTCoefA = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetSSRTTCOEFA(ch);
            TTCoefB = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetSSRTTCOEFB(ch);
            UpdateSSRAlarm(ch);
        }
        /// <summary>
        /// Writes the edited values to the selected channel, narrowing each double to float. The
        /// alarm temperature goes to the channel given by ConvertCh.
        /// </summary>
        private void SetSSRParameter()
        {
            int ch = (int)this.selectedSSR;
            EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRParameterP(ch, (float)this.sSRParamP);
            EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRParameterI(ch, (float)this.sSRParamI);
            EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRParameterD(ch, (float)this.sSRParamD);
            EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRTTCOEFA(ch, (float)this.tTCoefA);
            EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRTTCOEFB(ch, (float)this.tTCoefB);
            // The alarm uses a different channel number than the SSR parameters. For example, SSR
            // channel 4 writes its alarm to channel 3.
            int nch = ConvertCh(ch);
            EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetAlarmTemperature(nch, (float)this.alarmTemp);
        }

        /// <summary>
        /// Reads the alarm temperature from the converted channel into AlarmTemp.
        /// </summary>
        private void UpdateSSRAlarm(int ch)
        {
            int nch = ConvertCh(ch);
            this.AlarmTemp = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetAlarmTemperature(nch);
        }

        /// <summary>
        /// Marks the TC unit as present, then writes the default control mode, target, P, I, D and
        /// both coefficients to every heater channel from the arrays above.
        /// </summary>
        private void TcParameterInit()
        {
            EnvironmentInspectionModel.DeviceManager.DeviceUtility.SetTCUnitExist(1);
            for (int ch = 1; ch <= heater_NUM; ch++)
            {
                EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRControlOn(ch, this.initSSRCtrlMode[ch - 1]);
                EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRTargetTemperature(ch, (float)this.initSSRTrgtTemp[ch - 1]);
                EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRParameterP(ch, (float)this.initSSRParameterP[ch - 1]);
                EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRParameterI(ch, (float)this.initSSRParameterI[ch - 1]);
                EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRParameterD(ch, (float)this.initSSRParameterD[ch - 1]);
                EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRTTCOEFA(ch, (float)this.initSSRTrgtTempCoefA[ch - 1]);
                EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetSSRTTCOEFB(ch, (float)this.initSSRTrgtTempCoefB[ch - 1]);
            }
            // Alarm defaults go to all eight sensor channels, a separate loop from the six heater
            // channels.
            for (int ch = 1; ch <= sensor_NUM; ch++)
            {
                EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.SetAlarmTemperature(ch, this.initSSRAlmTemp[ch - 1]);
            }
            // Turns control on after all values are written, so the device starts with the new
            // defaults.
            this.CQ1SSRCTRL = CQ1SSRCTRL.ON;
            // TargetTemp takes the first channel's default target, which also updates the model's
            // target.
            TargetTemp = (double)this.initSSRTrgtTemp[0];
            UpdateSSRParam((int)SelectedSSR);
        }

        /// <summary>
        /// Maps SSR channels 1 to 6 to alarm channels 4, 5, 6, 3, 7, 8. Any other input returns 0.
        /// </summary>
        private int ConvertCh(int ch)
        {
            int nch = 0;
            switch (ch)
            {
                case 1:
                    nch = 4;
                    break;
                case 2:
                    nch = 5;
                    break;
                case 3:
                    nch = 6;
                    break;
                case 4:
                    nch = 3;
                    break;
                case 5:
                    nch = 7;
                    break;
                case 6:
                    nch = 8;
                    break;
            }
            return nch;
        }

        /// <summary>
        /// Copies model results into the display strings for each checked test. With isCQGASMXOnly
        /// true, only the CO2 section runs and its result text stays blank until the test
        /// converges.
        /// </summary>
        private void UpdateResult(bool isCQGASMXOnly = false)
        {
            if (this.tempTestIsChecked == true && !isCQGASMXOnly)
            {
                this.TempInspectionResult = EnvironmentInspectionModel.tempTestResult.ToString();
                // The whole TimeSpan is shown in seconds, so 2 min 5 s displays as 125.
                this.SettingTime = ((int)EnvironmentInspectionModel.settingTime.TotalSeconds).ToString();
                this.ThreeSigma = EnvironmentInspectionModel.threeSigma.ToString("0.00");
                this.OffsetTemp = EnvironmentInspectionModel.offsetTemp.ToString("0.00");
            }
            if (this.cO2TestIsChecked == true)
            {
                double[] concentrationCorrectionValue = this.CalcCO2ConcentrationCorrectionValue();
                // Enabled only when an M value is selected and the corrected M1 is below the limit
                // and the corrected M2 is at most the limit. ConcentrationLimit is loaded only if
                // the selection check passes.
                this.IsCO2MValueReflectEnable = (this.SelectMValueType != ESelectMValueType.None) && (concentrationCorrectionValue[0] < this.ConcentrationLimit && concentrationCorrectionValue[1] <= this.ConcentrationLimit) ? true : false;
                this.CurrentCO2Concentration = EnvironmentInspectionModel.currentCO2Concentration.ToString("0.00");

                // Before convergence the statistics are cleared. After convergence they come from
                // the converged data, where a null value becomes a null string instead of
                // throwing.
                if (EnvironmentInspectionModel.isCO2TestConvergence == true)
                {
                    this.CO2ThreeSigma = EnvironmentInspectionModel.dataAtConvergence?.ThreeSigma?.ToString("0.00");
                    // Converged average minus the target. For example, an average of 5.3 against a
                    // target of 5.0 shows "0.30".
                    this.CO2TotalDifference = (EnvironmentInspectionModel.dataAtConvergence?.Average.Value - EnvironmentInspectionModel.targetCO2Concentration)?.ToString("0.00");
                    this.CO2AverageConcentration = EnvironmentInspectionModel.dataAtConvergence?.Average?.ToString("0.00");
                    this.CO2InspectionResult = EnvironmentInspectionModel.co2TestResult.ToString();
                }
                else
                {
                    this.CO2ThreeSigma = string.Empty;
                    this.CO2TotalDifference = string.Empty;
                    this.CO2AverageConcentration = string.Empty;
                    // For a full update the result text is shown even without convergence. During
                    // a per-step update it is left blank.
                    this.CO2InspectionResult = !isCQGASMXOnly ? EnvironmentInspectionModel.co2TestResult.ToString() : string.Empty;
                }
            }
            // O2 fields are updated only after the whole run, never from the CO2 wrapper.
            if (this.o2TestIsChecked == true && !isCQGASMXOnly)
            {
                this.O2ThreeSigma = EnvironmentInspectionModel.o2ThreeSigma.ToString("0.00");
                this.O2InspectionResult = EnvironmentInspectionModel.o2TestResult.ToString();
            }

        }
        #endregion

        #region Device Data
        /// <summary>
        ///  Save Memory with SYSSAV(1)
        /// </summary>
        private void SysSaveMemCQ1()
        {
            // Saves memory through the utility device, the same call that ProofIntSTDRCommand
            // makes after setting the reference.
            EnvironmentInspectionModel.DeviceManager.DeviceUtility.SaveMemory();
        }

        /// <summary>
        /// Utility, TempControllers, Env Templates のデータを読みTool側の変数にセットする
        /// </summary>
        private void InitializeParameter()
        {
            // Loads the offset and channel Top1's target temperature from the device. Selecting
            // Top1 then reads that channel's tuning and alarm values.
            OffseTempFloat = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetOffsetTemp_degree();
            //Temp
            TargetTemp = EnvironmentInspectionModel.DeviceManager.DeviceTemperatureControl2.GetSSRTargetTemperature((int)Welbetor.LS.ICM.AdjustmentTool.Model.CQ1SSR_Ch.Top1);
            // Setting this property runs UpdateSSRParam, which makes the device reads for the
            // selected channel.
            SelectedSSR = Welbetor.LS.ICM.AdjustmentTool.Model.CQ1SSR_Ch.Top1;

        }

        /// <summary>
        /// With no checker board device it returns at once and leaves all flags as they are.
        /// Otherwise it closes an open link and disables the port flag and both buttons.
        /// </summary>
        private void CloseComPort()
        {
            // The "ComPort Close" state is shown only when the link was actually open. Otherwise
            // the state text is left as it was.
            if (EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard == null) { return; }

            if (EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard.IsOpened == true)
            {
                EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard.Close();
                this.StateOfInspection = "ComPort Close";
            }
            this.IsComPortOpening = false;
            this.IsEnabledInspectStart = false;
            this.IsEnabledInspectStop = false;
        }
        #endregion Device Data

        #region Environmegt Calibaration File[EnvironmentCalibration.xml]

        /// <summary>
        /// Loads the equipment configuration and the CQ1 controller, then fills the concentration
        /// and flow ranges, the calibration points C1/C2 and the matching M values.
        /// </summary>
        public void GetEnvironmentCalibrationParameter()
        {
            if (AppModel.CurrentInstance == null)
            {
                new AppModel();
            }

            // Reads the equipment configuration from its path, or creates a default one, and
            // installs a new provider. HasGasMixer reads from this provider just below.
            var equipConfig = Welbetor.LS.ICM.Util.ICMSchemaUtil.ReadAndCreateDefaultFile<EquipmentConfiguration>(AppModel.CurrentInstance.EquipmentConfigPath, false);
            AppModel.CurrentInstance.EquipmentProvider = new EquipmentProvider() { Config = equipConfig };

            var arg = new EnvironmentControllerGetterArgments
            {
                CoverType = ECoverType.LidOn,
                AttachmentType = (int)ECParam.EAttachmentType.SPECIALHOLDER,
                EnvironmentControlTableType = (int)default(ECParam.EEnvironmentControlTableType),
            };
            // The cast requires the returned controller to be an EnvironmentController, or it
            // throws InvalidCastException.
            this.EnvironmentControllerCQ1 = (EnvironmentController)GetIEnvironmentController(arg);

            // The CO2 test period depends on whether a gas mixer is installed: 70 minutes with
            // one, 35 without.
            this.CO2TestPeriod = HasGasMixer ? 70 : 35;

            this.Concentration = (float)this.EnvironmentControllerCQ1.Parameter.CO2Concentration_percent.Default.Value;
            this.ConcentrationMin = (float)this.EnvironmentControllerCQ1.Parameter.CO2Concentration_percent.Minimum.Value;
            this.ConcentrationMax = (float)this.EnvironmentControllerCQ1.Parameter.CO2Concentration_percent.Maximum.Value;
            this.Flow = (float)this.EnvironmentControllerCQ1.Parameter.CO2Gasflow_mlPerMin.Default.Value;
            this.FlowMin = (float)this.EnvironmentControllerCQ1.Parameter.CO2Gasflow_mlPerMin.Minimum.Value;
            this.FlowMax = (float)this.EnvironmentControllerCQ1.Parameter.CO2Gasflow_mlPerMin.Maximum.Value;

            // The calibration points are the ends of the allowed concentration range: C1 is the
            // minimum and C2 the maximum.
            this.C1_CO2ConcentrationFloat = (float)this.EnvironmentControllerCQ1.Parameter.CO2Concentration_percent.Minimum.Value;
            this.C2_CO2ConcentrationFloat = (float)this.EnvironmentControllerCQ1.Parameter.CO2Concentration_percent.Maximum.Value;

            // M1/M2 are computed last because they read the same concentration parameter and the
            // current control expression.
            this.GetCO2ConcentrationCorrectionValue();

            IsInitialValue = true;
        }

        /// <summary>
        /// Runs the saved control expression on the minimum and maximum concentrations and rounds
        /// up to two decimals. For example, 5.123 becomes Ceiling(512.3)/100 = 5.13.
        /// </summary>
        public void GetCO2ConcentrationCorrectionValue()
        {
            M1_CO2ConcentrationFloat = (float)Math.Ceiling(ECParam.CvExpression<Func<double, double>>.Func((double)this.EnvironmentControllerCQ1.Parameter.CO2Concentration_percent.Minimum.Value, EnvironmentCalibration.CO2GasMixerCalibration.ControlExpression) * 100) / 100.0f;
            M2_CO2ConcentrationFloat = (float)Math.Ceiling(ECParam.CvExpression<Func<double, double>>.Func((double)this.EnvironmentControllerCQ1.Parameter.CO2Concentration_percent.Maximum.Value, EnvironmentCalibration.CO2GasMixerCalibration.ControlExpression) * 100) / 100.0f;
        }

        /// <summary>
        /// Fits k and b from the two points and rounds both up to two decimals. With isConfirm
        /// false the dialog is skipped and the result is saved directly.
        /// </summary>
        public void SetCO2ConcentrationCorrectionValue(bool isConfirm = true)
        {
            double[] x = { this.M1_CO2ConcentrationFloat, this.M2_CO2ConcentrationFloat };
            double[] y = { this.C1_CO2ConcentrationFloat, this.C2_CO2ConcentrationFloat };
            var k = Math.Ceiling(LinearRegression.Slope(x, y) * 100) / 100;
            var b = Math.Ceiling(LinearRegression.Intercept(x, y, k) * 100) / 100;

            // If either rounded value is NaN, nothing is written and a warning asks the user to
            // re-enter the values.
            if (!Double.IsNaN(k) && !Double.IsNaN(b))
            {
                MessageBoxResult returnWnd = MessageBoxResult.Yes;
                if (isConfirm)
                {
                    returnWnd = MessageBox.Show(Application.Current.MainWindow, string.Format("Update the Environment Calibration File." + "\n" + "  Slope:      {0}" + "\n" + "  Intercept: {1}", k, b), "Information", MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);
                }
                if (returnWnd == MessageBoxResult.Yes)
                {
                    // Both expressions are rebuilt from their templates with the same k and b, so
                    // the control and estimate formulas stay consistent, and the file is then
                    // saved to its own path.
                    EnvironmentCalibration.CO2GasMixerCalibration.ControlExpression = string.Format(EnvironmentCalibration.Template_CO2ControlExpression, k, b);
                    EnvironmentCalibration.CO2GasMixerCalibration.EstimateExpression = string.Format(EnvironmentCalibration.Template_CO2EstimateExpression, k, b);
                    EnvironmentCalibration.Save(EnvironmentCalibration.GetFilePath());
                }
            }
            else
            {
                MessageBox.Show(Application.Current.MainWindow, string.Format("The input value cannot be calculated." + "\n" + " <<< Please input it again >>>" + "\n" + "  Slope:      ***{0}" + "\n" + "  Intercept: ***{1}", k, b), "Information", MessageBoxButton.OK,
        MessageBoxImage.Warning, MessageBoxResult.OK);
            }
        }

        /// <summary>
        /// Corrects an M value by the measured difference td: m - td * m / (c + td). A new
        /// expression object is created on every read.
        /// </summary>
        private ECParam.CvExpression<Func<double, double, double, double>> CO2ConcentrationCorrectionFormula
        {
            get
            {
                return new ECParam.CvExpression<Func<double, double, double, double>>()
                {
                    Expression = "(c,m,td) => m - (td * (m / (c + td)))"
                };
            }
        }

        /// <summary>
        /// Returns [M1, M2] with only the selected value corrected. Any selection other than M1,
        /// including None, corrects M2.
        /// </summary>
        public double[] CalcCO2ConcentrationCorrectionValue()
        {
            // Uses the converged average when there is one, otherwise the latest reading.
            double currentCO2 = this.EnvironmentInspectionModel.dataAtConvergence != null ? this.EnvironmentInspectionModel.dataAtConvergence.Average.Value : this.EnvironmentInspectionModel.currentCO2Concentration;

            // Positive when the measured CO2 is above the target.
            var totalDiff = currentCO2 - EnvironmentInspectionModel.targetCO2Concentration;

            double m1 = 0, m2 = 0;
            //　当日データの足しこみ
            if (this.SelectMValueType == ESelectMValueType.M1)
            {
                // Example: C1=5, M1=5.2, totalDiff=0.3 gives 5.2 - 0.3 * 5.2 / 5.3 = 4.9057,
                // rounded up to 4.91.
                m1 = Math.Ceiling(this.CO2ConcentrationCorrectionFormula.ExpressionFunc.Invoke((double)this.C1_CO2ConcentrationFloat, (double)this.M1_CO2ConcentrationFloat, totalDiff) * 100) / 100;
                m2 = this.M2_CO2ConcentrationFloat;
            }
            else
            {
                m1 = this.M1_CO2ConcentrationFloat;
                m2 = Math.Ceiling(this.CO2ConcentrationCorrectionFormula.ExpressionFunc.Invoke((double)this.C2_CO2ConcentrationFloat, (double)this.M2_CO2ConcentrationFloat, totalDiff) * 100) / 100;
            }
            return new double[] { m1, m2 };
        }
        /// <summary>
        /// Recomputes the correction, shows the old and new values for confirmation, and stores the
        /// new value in M1 or M2. If the mixer is under automatic control, the new M value is sent
        /// to it as the target.
        /// </summary>
        public void UpdateCO2ConcentrationCorrectionValueMethod()
        {
            double[] factorExtractor = this.CalcCO2ConcentrationCorrectionValue();
            // Rounds up to two decimals again after converting to float.
            var m1 = (float)Math.Ceiling(factorExtractor[0] * 100) / 100.0f;
            var m2 = (float)Math.Ceiling(factorExtractor[1] * 100) / 100.0f;
            float target = 0;
            string changeInfo = null;
            //　当日データの足しこみ
            if (this.SelectMValueType == ESelectMValueType.M1)
            {
                target = m1;
                changeInfo = string.Format("  M1: {0} % --> {1} % Update", this.M1_CO2ConcentrationFloat, m1);
            }
            else
            {
                target = m2;
                changeInfo = string.Format("  M2: {0} % --> {1} % Update", this.M2_CO2ConcentrationFloat, m2);
            }

            // If the user answers No, the method returns without changing any value or the device.
            var msgResult = MessageBox.Show(Application.Current.MainWindow, string.Format("This will reflect the CO2 concentration correction value. \n Is this OK ?\n{0}", changeInfo), "EnvironmentInspection CO2", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (msgResult != MessageBoxResult.Yes)
            {
                return;
            }

            if (this.SelectMValueType == ESelectMValueType.M1)
            {
                this.M1_CO2ConcentrationFloat = m1;
            }
            else
            {
                this.M2_CO2ConcentrationFloat = m2;
            }

            // Automatic control is briefly switched off and on around the new target. If control
            // was off, nothing is sent to the device.
            if (OnOff.ON == EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.GetConcentrationAutoCtrlState())
            {
                EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.SetConcentrationAutoCtrlState(OnOff.OFF);
                EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.SetTargetConcentration(target);
                EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.SetConcentrationAutoCtrlState(OnOff.ON);
            }
        }
        #endregion
        #region IComPortChangable Member
        /// <summary>
        /// Reopens the main remote device only if it is closed. A gas mixer that exists but is
        /// disconnected is also connected, and any exception from that connect is discarded.
        /// </summary>
        public void Open()
        {
            if (EnvironmentInspectionModel.DeviceManager.RemoteDevice.IsOpened == false)
            {
                EnvironmentInspectionModel.DeviceManager.RemoteDevice.ReOpen();
            }
            // Uses null-conditional access for the gas mixer, while the remote device line above
            // dereferences DeviceManager directly.
            if (EnvironmentInspectionModel?.DeviceManager?.DeviceGasMixer != null && !EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.IsOpen)
            {
                try
                {
                    EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.Connect();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Closes the main remote device only if it is open, and disconnects an open gas mixer,
        /// discarding any exception.
        /// </summary>
        public void Close()
        {
            if (EnvironmentInspectionModel.DeviceManager.RemoteDevice.IsOpened == true)
            {
                EnvironmentInspectionModel.DeviceManager.RemoteDevice.Close();
            }
            if (EnvironmentInspectionModel?.DeviceManager?.DeviceGasMixer != null && EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.IsOpen)
            {
                try
                {
                    EnvironmentInspectionModel.DeviceManager.DeviceGasMixer.Disconnect();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Tests the main remote device by reading the system version. On success it loads the
        /// offset, target temperature and Top1 channel values from the device before returning
        /// true.
        /// </summary>
        public bool CheckConnection()
        {
            var checker = new ComPortChecker()
            {
                SerialDevice = EnvironmentInspectionModel.DeviceManager.RemoteDevice,
                // 仮の通信方法
                TryCommunication = () =>
                {
                    // シリアル・バージョン取得
                    EnvironmentInspectionModel.DeviceManager.DeviceUtility.GetSystemVersion();
                }
            };
            if (checker.CheckConnection())
            {
                // Device reads happen only after a confirmed connection. A failed check returns
                // false with the displayed values unchanged.
                InitializeParameter();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests the checker board link with a temperature read and returns the result, without
        /// loading any parameters.
        /// </summary>
        private bool CheckEMTConnection()
        {
            var checker = new ComPortChecker()
            {
                SerialDevice = EnvironmentInspectionModel.DeviceManager.RemoteDeviceForChakerBoard,
                // 仮の通信方法
                TryCommunication = () =>
                {
                    EnvironmentInspectionModel.DeviceManager.DeviceChakerBoard.GetTemperature();
                }
            };
            if (checker.CheckConnection())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Has an empty body, so calling it has no effect here.
        /// </summary>
        public void AbortDevice()
        {
        }
        #endregion
    }
}
#endregion
