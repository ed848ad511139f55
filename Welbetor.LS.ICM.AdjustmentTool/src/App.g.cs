#pragma warning disable 1591

namespace Welbetor.LS.ICM.AdjustmentTool {
    
    
    /// <summary>
    /// App
    /// </summary>
    public class App : System.Windows.Application {
        
        private const int window_left_offset = 20;
        
        private const int window_top_offset = 40;
        
        private Welbetor.LS.ICM.Model.Models.EquipmentProvider equipmentProvider;
        
        private Welbetor.LS.ICM.Models.ModelData.Schema.AdjustmentParameter adjustmentParameter;
        
        public const string ProgramName = "AdjustmentTool";
        
        /// <summary>
        /// deviceManager
        /// </summary>
        private Welbetor.LS.ICM.Devices.DeviceManager.IDeviceManageable deviceManager;
        
        private Welbetor.LS.ICM.Util.ErrorReporterForTool errorReporter;
        
        /// <summary>
        /// adjustmentToolViewModel
        /// </summary>
        private Welbetor.LS.ICM.AdjustmentTool.ViewModel.AdjustmentToolViewModel adjustmentToolViewModel {
            get {
                return Welbetor.LS.ICM.AdjustmentTool.ViewModel.AdjustmentToolViewModel.Current;
            }
        }
        
        /// <summary>
        /// EquipmentProvider
        /// </summary>
        public Welbetor.LS.ICM.Model.Models.EquipmentProvider EquipmentProvider {
            get {
                return this.equipmentProvider;
            }
            set {
                this.equipmentProvider = value;
            }
        }
        
        /// <summary>
        /// AdjustmentParameter
        /// </summary>
        public Welbetor.LS.ICM.Models.ModelData.Schema.AdjustmentParameter AdjustmentParameter {
            get {
                return this.adjustmentParameter;
            }
            set {
                this.adjustmentParameter = value;
            }
        }
        
        /// <summary>
        /// SystemSettingPath
        /// </summary>
        public string SystemSettingPath {
            get {
                return System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetSystemSettingFolder(true), "SystemSetting.xml");
            }
        }
        
        /// <summary>
        /// EquipmentConfigPath
        /// </summary>
        public string EquipmentConfigPath {
            get {
                return System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetSystemSettingFolder(true), "EquipmentConfiguration.xml");
            }
        }
        
        /// <summary>
        /// UserSettingPath
        /// </summary>
        public string UserSettingPath {
            get {
                return System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetUserSettingFolder(), "UserSetting.xml");
            }
        }
        
        /// <summary>
        /// FlatFieldCalibrationParameterPath
        /// </summary>
        public string FlatFieldCalibrationParameterPath {
            get {
                return System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetCalibrationSettingFolder(), "FlatFieldCalibrationParameter.xml");
            }
        }
        
        /// <summary>
        /// AdjustmentParameterPath
        /// </summary>
        public string AdjustmentParameterPath {
            get {
                return System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetSystemCondition(), "AdjustmentParameter.xml");
            }
        }
        
        /// <summary>
        /// SettingProvider
        /// </summary>
        public Welbetor.LS.ICM.Model.Models.SettingProvider SettingProvider {
            get;
            set;
        }
        
        private void Application_Startup(object sender, System.Windows.StartupEventArgs e) {
            try {
                Welbetor.LS.ICM.Util.WPFStyleUtil.SetDefaultCQ1Themes();
            }
            catch {
            }
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            if (Welbetor.LS.ICM.Util.PrevProcessInstance.Exists()) {
                Welbetor.LS.ICM.Util.PrevProcessInstance.ActivatePrevious(1);
                this.AppShutDown();
            }
            else {
                try {
                    Welbetor.LS.ICM.Util.SleepPreventer.PreventSleep();
                }
                catch {
                }
                System.AppDomain.CurrentDomain.UnhandledException += this.CurrentDomain_UnhandledException;
                string[] arguments = e.Args;
                bool isYMGMode = false;
                if ((((arguments != null) 
                            && (arguments.Length > 0)) 
                            && (arguments[0] == "/YMG"))) {
                    isYMGMode = true;
                }
                string systemSettingFolder = Welbetor.LS.ICM.Util.FolderUtil.GetSystemSettingFolder(true);
                Welbetor.LS.ICM.Models.ModelData.Schema.SystemSetting sys = null;
                try {
                    sys = Welbetor.LS.ICM.Models.ModelData.Schema.SystemSetting.Load(System.IO.Path.Combine(systemSettingFolder, "SystemSetting.xml"));
                }
                catch (System.Exception) {
                    System.Windows.MessageBox.Show(("It can\'t find SystemSetting.xml." 
                                    + (System.Environment.NewLine + ("You need to use AdministrationTool before using AdjustmentTool." 
                                    + (System.Environment.NewLine + "It will force a shoutdown")))));
                    this.AbortSystem();
                    this.AppShutDown();
                    return;
                }
                Welbetor.LS.ICM.AdjustmentTool.Model.SerialComToolSetting serialSetting = Welbetor.LS.ICM.AdjustmentTool.Model.SerialComToolSetting.Load(Welbetor.LS.ICM.Util.FolderUtil.GetTool());
                if ((serialSetting == null)) {
                    serialSetting = new Welbetor.LS.ICM.AdjustmentTool.Model.SerialComToolSetting();
                    serialSetting.Save(Welbetor.LS.ICM.Util.FolderUtil.GetTool());
                }
                Welbetor.LS.ICM.AdjustmentTool.Model.CameraToolSetting cameraSetting = Welbetor.LS.ICM.AdjustmentTool.Model.CameraToolSetting.Load(Welbetor.LS.ICM.Util.FolderUtil.GetTool());
                if ((cameraSetting == null)) {
                    cameraSetting = new Welbetor.LS.ICM.AdjustmentTool.Model.CameraToolSetting();
                    cameraSetting.Save(Welbetor.LS.ICM.Util.FolderUtil.GetTool());
                }
                Welbetor.LS.ICM.AdjustmentTool.Model.CommandServiceSetting commandServiceSetting = Welbetor.LS.ICM.AdjustmentTool.Model.CommandServiceSetting.Load(Welbetor.LS.ICM.Util.FolderUtil.GetTool());
                if ((commandServiceSetting == null)) {
                    commandServiceSetting = Welbetor.LS.ICM.AdjustmentTool.Model.CommandServiceSetting.GenDefault();
                    commandServiceSetting.Save(Welbetor.LS.ICM.Util.FolderUtil.GetTool());
                }
                Welbetor.LS.ICM.AdjustmentTool.Model.MotorSetting motorSetting = Welbetor.LS.ICM.AdjustmentTool.Model.MotorSetting.Load(Welbetor.LS.ICM.Util.FolderUtil.GetTool());
                if ((motorSetting == null)) {
                    motorSetting = Welbetor.LS.ICM.AdjustmentTool.Model.MotorSetting.GenDefault();
                    motorSetting.Save(Welbetor.LS.ICM.Util.FolderUtil.GetTool());
                }
                System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
                Welbetor.LS.ICM.AdjustmentTool.Model.Lang lang = Welbetor.LS.ICM.AdjustmentTool.Model.Lang.OFF;
                if (isYMGMode) {
                    lang = Welbetor.LS.ICM.AdjustmentTool.Model.Lang.JP;
                }
                Welbetor.LS.ICM.AdjustmentTool.ViewModel.SerialComToolViewModel serialComToolViewModel = this.CreateSerialComToolViewModel(sys, serialSetting, lang, isYMGMode);
                bool isSerialPortOpen = false;
                bool isGMSerialPortOpen = false;
                if ((serialComToolViewModel.Remoto1 == null)) {
                    this.ShowWarningMsgBox("It failed to open serial port.");
                }
                else {
                    isSerialPortOpen = true;
                }
                Welbetor.LS.ICM.Models.ModelData.Schema.EquipmentConfiguration equipConf = Welbetor.LS.ICM.Models.ModelData.Schema.EquipmentConfiguration.Load(System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetSystemSettingFolder(true), "EquipmentConfiguration.xml"));
                Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName camName = Welbetor.LS.ICM.Model.Models.EquipmentProvider.GetCurrentCameraName(equipConf.CameraPortInfos);
                Welbetor.LS.ICM.Models.ModelData.Schema.LaserCalibrationList laserCalibrationList = Welbetor.LS.ICM.Model.Models.EquipmentProvider.LoadLaserCalibrationList(System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetSystemCondition(), "LaserCalibrationList.xml"), equipConf.MachineType, camName, true);
                Welbetor.LS.ICM.Model.Models.EquipmentProvider.SetLaserCalibrationParameter(equipConf, laserCalibrationList);
                Welbetor.LS.ICM.Models.ModelData.Schema.SystemSetting system = Welbetor.LS.ICM.Util.ICMSchemaUtil.ReadAndCreateDefaultFile<Welbetor.LS.ICM.Models.ModelData.Schema.SystemSetting>(this.SystemSettingPath, true);
                Welbetor.LS.ICM.Models.ModelData.Schema.UserSetting user = Welbetor.LS.ICM.Util.ICMSchemaUtil.ReadAndCreateDefaultFile<Welbetor.LS.ICM.Models.ModelData.Schema.UserSetting>(this.UserSettingPath, true);
                Welbetor.LS.ICM.Models.ModelData.Schema.FlatFieldCalibrationParameter flatFieldCalibrationParameter = Welbetor.LS.ICM.Util.ICMSchemaUtil.ReadAndCreateDefaultFile<Welbetor.LS.ICM.Models.ModelData.Schema.FlatFieldCalibrationParameter>(this.FlatFieldCalibrationParameterPath, true);
                this.AdjustmentParameter = Welbetor.LS.ICM.Model.Models.EquipmentProvider.LoadAdjustmentParameter(this.AdjustmentParameterPath, equipConf.MachineType, camName, true);
                this.SettingProvider = new Welbetor.LS.ICM.Model.Models.SettingProvider();
                this.SettingProvider.System = system;
                this.SettingProvider.User = user;
                this.SettingProvider.FlatFieldCalibrationParameter = flatFieldCalibrationParameter;
                this.EquipmentProvider = new Welbetor.LS.ICM.Model.Models.EquipmentProvider();
                this.EquipmentProvider.LoadEquipmentFiles(this.EquipmentConfigPath, Welbetor.LS.ICM.Util.FolderUtil.GetSystemConfigurationAttachment(), Welbetor.LS.ICM.Util.FolderUtil.GetSystemConfigurationContainer(true), Welbetor.LS.ICM.Util.FolderUtil.GetUserConfigurationContainer(), System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetCalibrationFolder(), "ObjectiveLensCalibrationList.xml"), System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetSystemCondition(), "AutoFocusParameterList.xml"), System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetSystemCondition(), "LaserCalibrationList.xml"), this.SettingProvider.User.DebugParameter.UseDummyCamera, this.SettingProvider.System.ZPositions, false);
                Welbetor.LS.ICM.AdjustmentTool.ViewModel.CommandServiceViewModel commandServiceViewModel = null;
                if (isSerialPortOpen) {
                    this.deviceManager = Welbetor.LS.ICM.Devices.DeviceManager.DeviceManagerFactory.Create(this.EquipmentProvider, this.SettingProvider);
                    this.deviceManager.CreateDeviceObjects(serialComToolViewModel.Remoto1, this.SettingProvider.User.DebugParameter.UseDummySerialDevices);
                    this.deviceManager.ConnectOtherDevice();
                    this.adjustmentToolViewModel.InitializeDevice(this.deviceManager, this.EquipmentProvider, true);
                    commandServiceViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.CommandServiceViewModel(equipConf, this.deviceManager, commandServiceSetting);
                    this.adjustmentToolViewModel.VersionInfoViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.VersionInfoViewModel(this.deviceManager);
                    this.adjustmentToolViewModel.SerialComToolViewModel = serialComToolViewModel;
                    this.adjustmentToolViewModel.CameraAdjustViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.CameraAdjustViewModel();
                    this.adjustmentToolViewModel.LaserPowerMonitorViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.LaserPowerMonitorViewModel(equipConf, this.deviceManager, this.Dispatcher);
                    this.adjustmentToolViewModel.CommandServiceViewModel = commandServiceViewModel;
                    this.adjustmentToolViewModel.GMSerialComToolViewModel = this.CreateGMSerialComToolViewModel(this.deviceManager, out isGMSerialPortOpen);
                    if (isYMGMode) {
                        this.adjustmentToolViewModel.TemperatureInspectionViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.TemperatureInspectionViewModel(this.deviceManager);
                    }
                    this.adjustmentToolViewModel.EnvironmentInspectionViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.EnvironmentInspectionViewModel(this.deviceManager, serialSetting.UseDummySerialForEMT, this.EquipmentProvider.EnvironmentCalibration);
                    this.adjustmentToolViewModel.EnvironmentInspectionViewModel.ZMotorPulseForMeasurement = ((int)((19000 / this.EquipmentProvider.Config.MotorsSpecification.ZMotorResolution)));
                    this.adjustmentToolViewModel.MotorViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.MotorViewModel(this.EquipmentProvider, equipConf, motorSetting, this.deviceManager);
                    this.adjustmentToolViewModel.PDCTLauncherViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.PDCTLauncherViewModel();
                    this.adjustmentToolViewModel.PDCTLauncherViewModel.DeviceManager = this.deviceManager;
                }
                this.adjustmentToolViewModel.FirmWritingToolViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.FirmWritingToolViewModel();
                this.adjustmentToolViewModel.InitializeContent(isYMGMode, isSerialPortOpen, isGMSerialPortOpen);
                Welbetor.LS.ICM.AdjustmentTool.View.AdjustmentToolView mainWindow = new Welbetor.LS.ICM.AdjustmentTool.View.AdjustmentToolView();
                this.SetWindowSizeAndLocation(mainWindow, window_left_offset, window_top_offset);
                mainWindow.DataContext = this.adjustmentToolViewModel;
                mainWindow.Closed += this.MainWindow_Closed;
                mainWindow.Show();
                System.Windows.Application.Current.MainWindow = mainWindow;
                this.CreateCameraToolWindow(isYMGMode, equipConf, equipmentProvider, cameraSetting.UseDummyCamera);
                return;
            }
        }
        
        private void SetWindowSizeAndLocation(System.Windows.Window window, int offsetLeft = 20, int offsetTop = 40) {
            window.Left = offsetLeft;
            window.Top = offsetTop;
            if ((System.Windows.SystemParameters.WorkArea.Width < (window.Width + window.Left))) {
                window.Left = 0;
                window.Width = System.Windows.SystemParameters.WorkArea.Width;
            }
            if ((System.Windows.SystemParameters.WorkArea.Height < (window.Height + window.Top))) {
                window.Top = 0;
                window.Height = System.Windows.SystemParameters.WorkArea.Height;
            }
        }
        
        private void CreateCameraToolWindow(bool isYMGMode, Welbetor.LS.ICM.Models.ModelData.Schema.EquipmentConfiguration eq, Welbetor.LS.ICM.Model.Models.EquipmentProvider eqProvider, bool useDummy) {
            bool success = false;
            Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraAccessor captureDevice = null;
            Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter camParam = null;
            try {
                Welbetor.LS.ICM.Model.Models.CameraAssignManager.Current.LoadCameraParameterList(false);
                if (!useDummy) {
                    camParam = eq.CameraPortInfos[0].CameraParameter;
                }
                else {
                    camParam = Welbetor.LS.ICM.ImageLib.CaptureDevice.CameraParameterFactory.CreateDummyCameraParameter(Welbetor.LS.ICM.Util.FolderUtil.GetUserSettingFolder(), Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.Grasshopper.ToString() + ".xml");
                }
                captureDevice = Welbetor.LS.ICM.Model.Models.CameraAssignManager.Current.GetCameraWithRetry(camParam, window_left_offset);
                success = true;
            }
            catch {
                this.ShowWarningMsgBox("It failed to initialize the camera.");
                this.AbortCameraDevice();
            }
            if (success) {
                bool isMono = captureDevice.IProperty.Information.Contains(Welbetor.LS.ICM.ImageLib.ICaptureDevice.EImagingDevice.CVSPEED.ToString());
                System.Collections.Generic.List<int> availableBinnings = new System.Collections.Generic.List<int>(captureDevice.IProperty.AvailableBinnings);
                System.Windows.Media.Imaging.TiffCompressOption compressOption = this.SettingProvider.User.ImageCompressParameter.GetTiffCompressOption();
                Welbetor.LS.ICM.AdjustmentTool.ViewModel.CameraToolViewModel cameraToolViewModel = new Welbetor.LS.ICM.AdjustmentTool.ViewModel.CameraToolViewModel(captureDevice, camParam, isMono, availableBinnings, this.Dispatcher, eqProvider, this.AdjustmentParameter, compressOption, isYMGMode);
                this.SetCameraToolEvent(cameraToolViewModel, true);
                if (isYMGMode) {
                    cameraToolViewModel.SpecialMenuPinholeVisibility = System.Windows.Visibility.Visible;
                }
                Welbetor.LS.ICM.AdjustmentTool.View.CameraToolWindow cameraToolWindow = new Welbetor.LS.ICM.AdjustmentTool.View.CameraToolWindow();
                this.SetWindowSizeAndLocation(cameraToolWindow, ((int)((this.MainWindow.Width + (this.MainWindow.Left + 10)))), window_top_offset);
                cameraToolWindow.DataContext = cameraToolViewModel;
                cameraToolWindow.Closed += this.CameraWindow_Closed;
                cameraToolWindow.Show();
                this.MainWindow.Activate();
            }
        }
        
        private void SetCameraToolEvent(Welbetor.LS.ICM.AdjustmentTool.ViewModel.CameraToolViewModel cameraToolViewModel, bool isEnabled = true) {
            if (isEnabled) {
                if ((this.adjustmentToolViewModel.SerialComToolViewModel != null)) {
                    this.adjustmentToolViewModel.SerialComToolViewModel.StartCameraOccypy = new System.Action(cameraToolViewModel.PreProcessSaveSnapFromAdjustmentWindow);
                    this.adjustmentToolViewModel.SerialComToolViewModel.ReleaseCameraOccypy = new System.Action(cameraToolViewModel.PostProcessSaveSnapFromAdjustmentWindow);
                    this.adjustmentToolViewModel.SerialComToolViewModel.CameraSnapSave = new System.Func<int, string, bool>(cameraToolViewModel.SaveSnapFromAdjustmentWindow);
                }
                if ((this.adjustmentToolViewModel.CommandServiceViewModel != null)) {
                    this.adjustmentToolViewModel.CommandServiceViewModel.CameraSnapBase = new System.Func<bool>(cameraToolViewModel.SnapFromAdjustmentWindow);
                    cameraToolViewModel.GetCurrentObjectLens = new System.Func<Welbetor.LS.ICM.Models.ModelData.Schema.ObjectiveLens>(this.adjustmentToolViewModel.CommandServiceViewModel.GetCurrentObjectLens);
                }
            }
            else {
                if ((this.adjustmentToolViewModel.SerialComToolViewModel != null)) {
                    this.adjustmentToolViewModel.SerialComToolViewModel.StartCameraOccypy = null;
                    this.adjustmentToolViewModel.SerialComToolViewModel.ReleaseCameraOccypy = null;
                    this.adjustmentToolViewModel.SerialComToolViewModel.CameraSnapSave = null;
                }
                if ((this.adjustmentToolViewModel.CommandServiceViewModel != null)) {
                    this.adjustmentToolViewModel.CommandServiceViewModel.CameraSnapBase = null;
                    cameraToolViewModel.GetCurrentObjectLens = null;
                }
            }
        }
        
        private void ShowWarningMsgBox(string reason) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(reason);
            sb.AppendLine("You should reset EquipmentConfiguration.xml by using AdministrationTool.");
            System.Windows.MessageBox.Show(sb.ToString(), Welbetor.LS.ICM.AdjustmentTool.App.ProgramName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
        }
        
        private Welbetor.LS.ICM.AdjustmentTool.ViewModel.SerialComToolViewModel CreateSerialComToolViewModel(Welbetor.LS.ICM.Models.ModelData.Schema.SystemSetting sys, Welbetor.LS.ICM.AdjustmentTool.Model.SerialComToolSetting Setting, Welbetor.LS.ICM.AdjustmentTool.Model.Lang lang, bool isYMGMode) {
            string port1;
            string port2;
            string Port1Name = string.Empty;
            int Port1BaudRate;
            int Port2BaudRate;
            if (!Setting.UseDummySerial) {
                port1 = sys.SerialCommunication.SerialPort;
                Port1Name = sys.SerialCommunication.Name;
                Port1BaudRate = sys.SerialCommunication.BaudRate;
                port2 = Setting.SerialPort2;
                Port2BaudRate = Setting.BaudRate2;
            }
            else {
                if (this.IsICMMachine()) {
                    port1 = "ICM_Emulater";
                }
                else {
                    port1 = "Emulater";
                }
                Port1BaudRate = sys.SerialCommunication.BaudRate;
                port2 = port1;
                Port2BaudRate = Port1BaudRate;
            }
            return new Welbetor.LS.ICM.AdjustmentTool.ViewModel.SerialComToolViewModel(port1, Port1Name, Port1BaudRate, port2, Port2BaudRate, true, this.IsICMMachine(), false, this.Dispatcher, lang, isYMGMode);
        }
        
        private Welbetor.LS.ICM.AdjustmentTool.ViewModel.SerialComToolViewModel CreateGMSerialComToolViewModel(Welbetor.LS.ICM.Devices.DeviceManager.IDeviceManageable deviceManager, out bool isGMSerialPortOpen) {
            Welbetor.LS.ICM.AdjustmentTool.ViewModel.SerialComToolViewModel serialComToolViewModel = null;
            Welbetor.LS.ICM.Devices.DeviceInterface.IGasMixer gas = deviceManager.DeviceGasMixer;
            if (((gas != null) 
                        && gas.IsOpen)) {
                Welbetor.LS.ICM.Devices.DevicesCommunication.RemoteDeviceSerial remote = (gas != null ? (gas.GetDevice() as Welbetor.LS.ICM.Devices.DevicesCommunication.RemoteDeviceSerial) : null);
                serialComToolViewModel = (remote != null ? new Welbetor.LS.ICM.AdjustmentTool.ViewModel.SerialComToolViewModel(remote, true, this.Dispatcher) : null);
            }
            isGMSerialPortOpen = (serialComToolViewModel != null);
            return serialComToolViewModel;
        }
        
        private bool IsICMMachine() {
            Welbetor.LS.ICM.Models.ModelData.Schema.EquipmentConfiguration config = null;
            if ((this.EquipmentProvider != null)) {
                config = this.EquipmentProvider.Config;
            }
            if ((config == null)) {
                config = Welbetor.LS.ICM.Models.ModelData.Schema.EquipmentConfiguration.Load(System.IO.Path.Combine(Welbetor.LS.ICM.Util.FolderUtil.GetSystemSettingFolder(true), "EquipmentConfiguration.xml"));
            }
            return (config.MachineType == Welbetor.LS.ICM.Models.ModelData.Schema.EMachineType.ICM);
        }
        
        private void AbortSystem() {
            this.AbortCameraDevice();
            if ((this.adjustmentToolViewModel != null)) {
                this.adjustmentToolViewModel.AbortDeviceOfCurrentContent(this.deviceManager);
            }
        }
        
        private void AppShutDown() {
            System.Windows.Application.Current.Shutdown();
        }
        
        private void MainWindow_Closed(object sender, System.EventArgs e) {
            this.AbortSystem();
        }
        
        private void CameraWindow_Closed(object sender, System.EventArgs e) {
            if ((sender is Welbetor.LS.ICM.AdjustmentTool.View.CameraToolWindow)) {
                Welbetor.LS.ICM.AdjustmentTool.View.CameraToolWindow window = (sender as Welbetor.LS.ICM.AdjustmentTool.View.CameraToolWindow);
                if ((window.DataContext is Welbetor.LS.ICM.AdjustmentTool.ViewModel.CameraToolViewModel)) {
                    Welbetor.LS.ICM.AdjustmentTool.ViewModel.CameraToolViewModel vm = (window.DataContext as Welbetor.LS.ICM.AdjustmentTool.ViewModel.CameraToolViewModel);
                    this.SetCameraToolEvent(vm, false);
                }
            }
            this.AbortCameraDevice();
        }
        
        private void AbortCameraDevice() {
            if ((Welbetor.LS.ICM.Model.Models.CameraAssignManager.Current != null)) {
                Welbetor.LS.ICM.Model.Models.CameraAssignManager.Current.CloseAllCamera();
                Welbetor.LS.ICM.Model.Models.CameraAssignManager.Current.AbortDeviceInterface(false);
            }
        }
        
        private Welbetor.LS.ICM.Util.ErrorReporterForTool ErrorReporter {
            get {
                if ((this.errorReporter == null)) {
                    this.errorReporter = new Welbetor.LS.ICM.Util.ErrorReporterForTool();
                    this.errorReporter.MaxMessageLength = 1000;
                }
                return this.errorReporter;
            }
        }
        
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            e.Handled = true;
            this.ErrorReporter.ShowAndSaveMessageExeption(e.Exception, "DispatcherUnhandledException", Welbetor.LS.ICM.AdjustmentTool.App.ProgramName);
        }
        
        private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e) {
            this.ErrorReporter.ShowAndSaveMessageExeption((e.ExceptionObject as System.Exception), "CurrentDomain_UnhandledException", Welbetor.LS.ICM.AdjustmentTool.App.ProgramName);
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            this.Startup += new System.Windows.StartupEventHandler(this.Application_Startup);
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(this.App_DispatcherUnhandledException);
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main() {
            Welbetor.LS.ICM.AdjustmentTool.App app = new Welbetor.LS.ICM.AdjustmentTool.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
