/*
 * Starts the calibration tool as a single-instance WPF application. It loads system, serial and
 * equipment settings in a fixed order, opens a real or emulated serial link, builds the device
 * manager and view model, and then shows the main window. If SystemSetting.xml cannot be loaded or
 * the serial port cannot be opened, it shows a message and shuts down before any window exists. A
 * second launch only activates the running instance and then shuts itself down. Unhandled
 * exceptions go to one lazily created error reporter.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using ImageLib = Welbetor.LS.ICM.ImageLib;
using Device = Welbetor.LS.ICM.Devices.DeviceManager;
using ICMModel = Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.PDCalibrationTool
{
    public partial class App : Application
    {

        /// <summary>
        /// Set only when a serial link exists. It becomes the main window's DataContext and is
        /// initialised after the window is shown.
        /// </summary>
        private PDCalibrationToolViewModel pDCalibrationToolViewModel { get; set; }

        private EquipmentProvider equipmentProvider;

        /// <summary>
        /// Assigned a new instance during startup, just before the equipment files are loaded, and
        /// then handed to the device manager factory.
        /// </summary>
        public EquipmentProvider EquipmentProvider
        {
            get { return equipmentProvider; }
            set { equipmentProvider = value; }
        }

        /// <summary>
        /// システム設定のためのファイルパスです。
        /// </summary>
        public string SystemSettingPath
        {
            // Same path that startup passes to SystemSetting.Load, so both reads of the system
            // settings hit one file.
            get { return Path.Combine(FolderUtil.GetSystemSettingFolder(true), "SystemSetting.xml"); }
        }

        /// <summary>
        /// 装置構成情報のためのファイルパスです。
        /// </summary>
        public string EquipmentConfigPath
        {
            // The same path is also built inline at startup and in IsICMMachine, so renaming the
            // file here alone would leave those reads on the old name.
            get { return Path.Combine(FolderUtil.GetSystemSettingFolder(true), "EquipmentConfiguration.xml"); }
        }

        /// <summary>
        /// ユーザー設定のためのファイルパスです。
        /// </summary>
        public string UserSettingPath
        {
            get { return Path.Combine(FolderUtil.GetUserSettingFolder(), "UserSetting.xml"); }
        }

        /// <summary>
        /// Read at startup into SettingProvider.FlatFieldCalibrationParameter.
        /// </summary>
        public string FlatFieldCalibrationParameterPath
        {
            get { return Path.Combine(FolderUtil.GetCalibrationSettingFolder(), "FlatFieldCalibrationParameter.xml"); }
        }

        /// <summary>
        /// 各Setting情報を管理するプロバイダです。
        /// </summary>
        public SettingProvider SettingProvider { get; set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Theme failures are swallowed so that a styling problem cannot stop startup.
            try
            {
                WPFStyleUtil.SetDefaultCQ1Themes();
            }
            catch
            {
            }

            // With OnMainWindowClose, closing the window assigned to Current.MainWindow below ends
            // the application.
            Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

            //起動するアプリケーションが既に起動している場合は、起動しているアプリケーションをアクティブにする。
            if (PrevProcessInstance.Exists())
            {
                // After activating the running copy, control falls through to the shutdown calls
                // at the end, so this instance exits without creating a window.
                PrevProcessInstance.ActivatePrevious();
            }
            else
            {
                // Registered only in the instance that keeps running.
                AppDomain.CurrentDomain.UnhandledException
                    += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                // アプリケーションセッティング情報Load
                var _system_folder = FolderUtil.GetSystemSettingFolder(true);
                ICMModel.Schema.SystemSetting _systemSetting;
                // This load acts as a gate: a missing or unreadable file is treated as the
                // administration tool not having been run, so startup stops here.
                try
                {
                    _systemSetting =
                            ICMModel.Schema.SystemSetting.Load(Path.Combine(_system_folder, "SystemSetting.xml"));
                }
                catch (Exception)
                {
                    MessageBox.Show("It can't find SystemSetting.xml." + Environment.NewLine +
                        "You need to use AdministrationTool before using PDCalibrationTool." + Environment.NewLine +
                        "It will force a shoutdown");
                    this.AbortSystem();
                    this.AppShutDown();
                    return;
                }

                // Serial通信のセッティング情報Load
                SerialComToolSetting _serialSetting = SerialComToolSetting.Load(FolderUtil.GetPDCalibrationTool());
                // Load returns null on any deserialisation failure, so a missing or corrupt file
                // is replaced by defaults (UseDummySerial false, meaning the real port) and
                // written back.
                if (_serialSetting == null)
                {
                    // セッティング情報を作成
                    _serialSetting = new SerialComToolSetting();
                    _serialSetting.Save(FolderUtil.GetPDCalibrationTool());
                }

                // デバッグ用に作ったやつ
                var _serialCom = CreateSerialComObj(_systemSetting, _serialSetting);

                // CreateSerialComObj has already shown a port-specific message; this second box
                // adds the advice line from ShowErrMsgBox.
                if (_serialCom == null)
                {
                    this.ShowErrMsgBox("It failed to open serial port.");
                    this.AbortSystem();
                    this.AppShutDown();
                    return;
                }

                // 装置構成情報Load
                var _equipmentConfig = EquipmentConfiguration.Load(Path.Combine(FolderUtil.GetSystemSettingFolder(true),
                                                                                 "EquipmentConfiguration.xml"));
                // The camera name and machine type go to LoadLaserCalibrationList with the file
                // path, and the result is applied to this configuration object.
                ImageLib.ICaptureDevice.CameraProviderItems.CameraName _cameraName =
                                        EquipmentProvider.GetCurrentCameraName(_equipmentConfig.CameraPortInfos);

                // レーザ校正データ読込後、装置構成情報へSetParameter
                var _caribFile = Path.Combine(FolderUtil.GetSystemCondition(), "LaserCalibrationList.xml");
                LaserCalibrationList _laserCalibList =
                    EquipmentProvider.LoadLaserCalibrationList(_caribFile,
                                                               _equipmentConfig.MachineType,
                                                               _cameraName);
                EquipmentProvider.SetLaserCalibrationParameter(_equipmentConfig, _laserCalibList);

                //システム関連設定読込
                SystemSetting _sysSetting = ICMSchemaUtil.ReadAndCreateDefaultFile<SystemSetting>(SystemSettingPath);

                //ユーザ関連設定読込
                UserSetting _userSetting = ICMSchemaUtil.ReadAndCreateDefaultFile<UserSetting>(UserSettingPath);

                //フラットフィールド補正設定情報を読み込む
                FlatFieldCalibrationParameter _flatFieldCalibrationSetting =
                                ICMSchemaUtil.ReadAndCreateDefaultFile<FlatFieldCalibrationParameter>(FlatFieldCalibrationParameterPath);
                // SettingProvider must exist before LoadEquipmentFiles, which reads
                // User.DebugParameter.UseDummyCamera and System.ZPositions from it; moving this
                // block later would dereference a null property.
                SettingProvider = new SettingProvider
                {
                    System = _sysSetting,
                    User = _userSetting,
                    FlatFieldCalibrationParameter = _flatFieldCalibrationSetting
                };

                //設定情報読込
                EquipmentProvider = new EquipmentProvider();
                // The laser calibration list passed here is the same file read above for
                // _equipmentConfig, but the two configuration objects are loaded separately.
                EquipmentProvider.LoadEquipmentFiles(EquipmentConfigPath, FolderUtil.GetSystemConfigurationAttachment(), FolderUtil.GetSystemConfigurationContainer(true), FolderUtil.GetUserConfigurationContainer(),
                                                     Path.Combine(FolderUtil.GetCalibrationFolder(), "ObjectiveLensCalibrationList.xml"),
                                                     Path.Combine(FolderUtil.GetSystemCondition(), "AutoFocusParameterList.xml"),
                                                     Path.Combine(FolderUtil.GetSystemCondition(), "LaserCalibrationList.xml"),
                                                     this.SettingProvider.User.DebugParameter.UseDummyCamera,
                                                     this.SettingProvider.System.ZPositions);



                // viewmodelを作成するときは、物があること。
                if (_serialCom != null)
                {
                    // _serialCom is non-null here because the null case returned earlier. The
                    // manager creates its device objects on that link, passing the user's
                    // UseDummySerialDevices flag, and then connects the remaining devices.
                    var _deviceManager = Device.DeviceManagerFactory.Create(this.EquipmentProvider);
                    _deviceManager.CreateDeviceObjects(_serialCom, this.SettingProvider.User.DebugParameter.UseDummySerialDevices);  // 最後が固有対応                    
                    _deviceManager.ConnectOtherDevice();

                    // The view model receives the configuration that carries the laser calibration
                    // parameters set above, not the one loaded into EquipmentProvider.
                    this.pDCalibrationToolViewModel = new PDCalibrationToolViewModel(_equipmentConfig, _deviceManager);
                }

                var _mainWindow = new MainWindow();
                _mainWindow.DataContext = this.pDCalibrationToolViewModel;
                // Closed runs AbortSystem; the shutdown itself follows from OnMainWindowClose.
                _mainWindow.Closed += MainWindow_Closed;
                _mainWindow.Show();
                Current.MainWindow = _mainWindow;

                // Callback入るのでここでやる。
                if (_serialCom != null)
                {
                    // Kept after Show and the DataContext binding so that the view exists when the
                    // callbacks arrive.
                    this.pDCalibrationToolViewModel.Initalize();
                }
                return;
            }

            this.AbortSystem();
            this.AppShutDown();
        }

        private void ShowErrMsgBox(string reason)
        {
            var _sb = new StringBuilder();
            _sb.AppendLine(reason);
            // Every error shown through this helper carries this same advice line after the
            // reason.
            _sb.AppendLine("You should reset EquipmentConfiguration.xml by using AdministrationTool.");

            MessageBox.Show(_sb.ToString());
        }

        // Serial通信系取得　デバッグ用
        private RemoteDeviceSerial CreateSerialComObj(SystemSetting sys, SerialComToolSetting Setting)
        {
            string _port;
            int _bound;

            // Only the port name differs between modes; the baud rate always comes from
            // SystemSetting.
            if (!Setting.UseDummySerial)
            {
                _port = sys.SerialCommunication.SerialPort;

                _bound = sys.SerialCommunication.BaudRate;
            }
            else
            {

                // IsICMMachine reloads EquipmentConfiguration.xml from disk to choose between the
                // two emulator names.
                if (IsICMMachine())
                {
                    _port = "ICM_Emulater";
                }
                else
                {
                    _port = "Emulater";
                }

                _bound = sys.SerialCommunication.BaudRate;
            }

            RemoteDeviceSerial _serialClient = null;
            try
            {
                _serialClient = new RemoteDeviceSerial(_port, _bound);
                // Because this assignment sits inside the same try, a failure here also produces
                // the message and a null result.
                _serialClient.SerialClient.propIsTraceable = false;
            }
            catch
            {
                MessageBox.Show("Serial-com tool can not open serial port." + Environment.NewLine +
                                "Port name: " + _port);
                _serialClient = null;
            }
            // A null result tells Application_Startup to abort.
            return _serialClient;
        }

        private bool IsICMMachine()
        {
            var _equipmentConfig = EquipmentConfiguration.Load(Path.Combine(FolderUtil.GetSystemSettingFolder(true),
                                                                                     "EquipmentConfiguration.xml"));

            if (_equipmentConfig.MachineType == EMachineType.ICM) return true;
            return false;
        }

        private void AbortSystem()
        {
        }

        private void AppShutDown()
        {
            Current.Shutdown();
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            AbortSystem();
        }

        private ErrorReporterForTool errorReporter;

        /// <summary>
        /// Created on first use with a 1000-character message limit, so both exception handlers
        /// share one instance.
        /// </summary>
        private ErrorReporterForTool ErrorReporter
        {
            get
            {
                if (errorReporter == null)
                {
                    errorReporter = new ErrorReporterForTool() { MaxMessageLength = 1000 };
                }
                return errorReporter;
            }
        }
        private const string ProgramName = "PDCalibrationTool";


        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the dispatcher running instead of terminating
            // the application.
            e.Handled = true;

            ErrorReporter.ShowAndSaveMessageExeption(e.Exception, "DispatcherUnhandledException", ProgramName);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast with as, so a thrown object that is not an Exception reaches
            // the reporter as null.
            ErrorReporter.ShowAndSaveMessageExeption(e.ExceptionObject as Exception, "CurrentDomain_UnhandledException", ProgramName);
        }
    }
}
