/*
 * Runs the start-up sequence that takes the application from license activation to a shown main
 * window, and reports the outcome as an EInitializeICMStatus that tells the caller whether to keep
 * running or shut down. InitializeICM drives the sequence: activation, deploy settings, checks for
 * setting and container files, logger, system settings, argument overrides, cameras, measurement
 * protocol, devices, measurement control and the main window. Whenever a required setting is
 * missing or stale, control is handed to InitializeAdminTool, whose result ends InitializeICM. The
 * helpers share state through the AppModel instance, the argument model and the
 * MainViewModel.Current singleton, so their order matters. Log-write failures arrive later through
 * the two handlers that InitializeLogger subscribes.
 */
using Welbetor.LS.ICM.ActionList;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.ActivationView;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Function;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Util.Extensions;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
namespace Welbetor.LS.ICM.StartUpView
{
    /// <summary>
    /// 初期化を行うクラス
    /// </summary>
    public class LoaderICM
    {
        /// <summary>
        /// ライセンスアクティベーションを実施する
        /// </summary>
        /// <returns>シャットダウン命令</returns>
        private static bool ActivateLicense(CQ1ArgumentModel argmodel)
        {
            // Captured by the completion callback below. The return value only reflects what that
            // callback set before Execute returned.
            bool isDoingShutDown = false;

            ActivationSettingCommandModel actCommand = new ActivationSettingCommandModel();

            // A non-null result copies the offline and fast time-lapse flags into the argument
            // model. A null result asks for shutdown only when the callback's second argument is
            // true; otherwise start-up continues.
            actCommand.ActivationCompleted = (actires, isShutDown) =>
                {
                    if (!(actires is null))
                    {
                        // Offline mode is only ever switched on here, never off, so an offline
                        // value already in the argument model survives a result with UseOffline
                        // false.
                        if (actires.UseOffline)
                        {
                            argmodel.OfflineMode = argmodel.ActivationOfflineMode = actires.UseOffline;
                        }

                        argmodel.FastTimeLapsMode = actires.IsFastEnabled;
                        argmodel.Fast100TimeLapsMode = actires.IsFast100Enabled;
                    }
                    else if (isShutDown)
                    {
                        isDoingShutDown = true;
                    }
                };

            // Execute runs only if the command allows it; when it is refused, the method returns
            // false and start-up goes on.
            if (actCommand.CanExecute(true))
            {
                actCommand.Execute(true);
            }
            return isDoingShutDown;
        }

        #region Administration Tool

        private enum EAdminRuinngMode
        {
            Initialize,
            Update,
        }

        /// <summary>
        /// Runs the administration tool silently to initialize or update the settings, after the
        /// user confirms. It returns AdiminAutoUpdateSuccess only when the tool reports success
        /// without timing out; every other path returns DoShutDown, after a warning whenever the
        /// tool was launched or was about to be. When equipmentPath is null, File.Exists returns
        /// false, so the method stops at the first warning unless offline mode is on.
        /// </summary>
        private static EInitializeICMStatus InitializeAdminTool(string productName, CQ1ArgumentModel argmodel, EAdminRuinngMode mode, string equipmentPath = null)
        {
            bool dirty = false;
            var result = EInitializeICMStatus.DoShutDown;

            var sb = new StringBuilder();

            // The tool is offered only in offline mode or when the equipment file already exists.
            // Otherwise the user is told to initialize manually, and start-up ends.
            if (argmodel.OfflineMode)
            {
                dirty = true;
            }
            else if (File.Exists(equipmentPath))
            {
                dirty = true;
            }
            else
            {
                sb.Clear();
                sb.AppendLine("It is not initialized.");
                sb.AppendLine("Initialize it in AdministrationTool.");
                MessageBox.Show(sb.ToString(), productName, MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return EInitializeICMStatus.DoShutDown;
            }

            sb.Clear();

            // The question text depends on the mode; the two enum values have separate wording.
            switch (mode)
            {
                case EAdminRuinngMode.Initialize:
                    sb.AppendLine("It is not initialized.");
                    sb.AppendLine("Do you want to continue auto initialize?");
                    break;
                case EAdminRuinngMode.Update:
                    sb.AppendLine("It is not updated.");
                    sb.AppendLine("Do you want to continue auto update?");
                    break;
            }

            // Yes is the default button. Any answer other than Yes, including closing the box,
            // ends start-up without launching the tool.
            var confirm = MessageBox.Show(sb.ToString(), productName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (confirm != MessageBoxResult.Yes)
            {
                return EInitializeICMStatus.DoShutDown;
            }

            bool isTimeout = false;
            bool isCancelExecute = false;
            Exception ex = null;

            try
            {
                // When activation chose offline mode, the 8.3 file name setting is left to the OS
                // default. Otherwise it is always enabled.
                var option = default(Util.CQ1AdminToolLauncher.Setting8dot3Option?);
                if (argmodel.ActivationOfflineMode)
                {
                    option = Util.CQ1AdminToolLauncher.Setting8dot3Option.EnableDisableByOSDefault; // Default
                }
                else
                {
                    option = Util.CQ1AdminToolLauncher.Setting8dot3Option.EnabledAlways;
                }
                // The tool's return code decides the result only when it did not time out. For
                // example, 0 or 2 gives success and 1 gives shutdown. Any other code leaves result
                // at its initial DoShutDown.
                int errno = Util.CQ1AdminToolLauncher.LaunchSilentMode(10000, ref isTimeout, option);

                if (isTimeout == false )
                {
                    switch (errno)
                    {
                        case 1:
                            result = EInitializeICMStatus.DoShutDown;
                            break;
                        case 0:
                        case 2:
                            result = EInitializeICMStatus.AdiminAutoUpdateSuccess;
                            break;
                    }
                }
                else
                {
                    result = EInitializeICMStatus.DoShutDown;
                }
            }
            catch (System.ComponentModel.Win32Exception ee)
            {
                ex = ee;
                // This native error code is handled as a cancellation, so only the exception
                // message goes into the failure text instead of the full exception dump.
                if (ee.NativeErrorCode == 1223) // ErrorCancelled
                {
                    isCancelExecute = true;
                }
            }
            catch (Exception ee)
            {
                ex = ee;
            }


            // In case file exist or offline, the message will be shown.
            if (dirty && (result != EInitializeICMStatus.AdiminAutoUpdateSuccess))
            {
                // Reaching this block means the tool was attempted and did not succeed, since
                // dirty is set on every path that gets past the first check. The title names the
                // mode that failed.
                string title = "Function";

                switch (mode)
                {
                    case EAdminRuinngMode.Initialize:
                        title = "Auto setting initialization";
                        break;
                    case EAdminRuinngMode.Update:
                        title = "Auto setting update";
                        break;
                }

                sb.Clear();
                // The text lists a timeout and the exception detail when present. A failure from a
                // non-success return code alone shows just the title line.
                sb.AppendLine(title + " is failed.");

                if (isTimeout)
                {
                    sb.AppendLine("Administration tool launcher timeout.");
                }

                if (ex != null)
                {
                    if (isCancelExecute)
                    {
                        sb.AppendLine("Detail: " + ex.Message);
                    }
                    else
                    {
                        sb.AppendLine("Detail: " + ex.ToString());
                    }
                }
                MessageBox.Show(sb.ToString(), productName, MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // After the warning, the result is forced to shutdown whatever it was.
                result = EInitializeICMStatus.DoShutDown;
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Each early return hands back the status that ends start-up. InitalizeSuccess is returned
        /// only after the main window is shown and all commands are wired. Steps that read settings
        /// must run after LoadSystemSetteing, and steps that use MainViewModel.Current.AppModel
        /// must run after it is assigned.
        /// </summary>
        public static EInitializeICMStatus InitializeICM(CQ1ArgumentModel argsModel)
        {
            // まず、シャットダウンを抑止し、そのあとでシャットダウンモードを切り替える
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // OnExplicitShutdown keeps WPF from ending the application when the activation window
            // closes before any main window exists.
            if (ActivateLicense(argsModel)) return EInitializeICMStatus.DoShutDown;

            // From here on, closing the main window set below ends the application.
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // 必要な情報をモデルから取り出し、画面の準備を行う
            var appModel = new AppModel();
            #region Produtc Name

            // Used as the caption of early message boxes when DeploySetting.xml does not supply a
            // product name.
            string productName = "Warning";

            //Get ProductName at DeploySetting.xml
            DeploySetting currentDeploySetting = InitializeDeploySetting(ref productName);
            #endregion

            //EquipmentConfiguration.xml 
            string equipmentConfigPath = Path.Combine(FolderUtil.GetSystemSettingFolder(), "EquipmentConfiguration.xml");
            // A missing SystemSetting.xml is treated as a never-initialized installation and
            // routes to the tool in Initialize mode.
            if (!File.Exists(Path.Combine(FolderUtil.GetSystemSettingFolder(), "SystemSetting.xml")))
            {
                return InitializeAdminTool(productName,
                    argsModel,
                    EAdminRuinngMode.Initialize,
                    equipmentConfigPath);
            }

            //////Check ContainerTemplete
            string[] containerfiles = System.IO.Directory.GetFiles(FolderUtil.GetSystemTemplateApplicationFolder(), "0008_*");
            ////Check AppContainer
            string[] containersettingfiles = System.IO.Directory.GetFiles(FolderUtil.GetSystemConfigurationContainer(), "*.xml");

            // Fewer container XML files than the default container count, or no 0008_ template at
            // all, routes to the tool in Update mode. For example, a default count of 3 with 2 XML
            // files triggers the update.
            int containerCount = ContainersInformation.GenDefault().TotalCount;
            if (containerfiles.Count() == 0 || containersettingfiles.Count() < containerCount)
            {
                return InitializeAdminTool(productName,
                    argsModel,
                    EAdminRuinngMode.Update,
                    appModel.EquipmentConfigPath);
            }

            #region ロガーの初期化

            string message = "";
            // The logger must be open before settings are loaded, because later steps write
            // operation logs. On failure, the returned text is shown and start-up ends.
            if (!InitializeLogger(out message))
            {
                System.Windows.MessageBox.Show(message,productName, MessageBoxButton.OK, MessageBoxImage.Error);

                return EInitializeICMStatus.DoShutDown;
            }

            #endregion
            #region SystemSetting読込み
            // A null result means the settings are usable and start-up continues. Any value,
            // including AdiminAutoUpdateSuccess, ends InitializeICM with that value.
            var result = LoadSystemSetteing(appModel, argsModel, currentDeploySetting, productName);

            if (result != null)
            {
                return result.Value;
            }


            #endregion

            #region 引数からの設定値の取り込み
            // Command-line values are applied after the settings are loaded so that they override
            // what the files hold. Reaching this point also means ExternalControlSetting and
            // DeploySetting are non-null, because LoadSystemSetteing routes null values to the
            // tool.
            SetArgumentValue(argsModel, appModel);
            #endregion


            // Maintenance mode is copied after the argument override, so a maintenance switch
            // given on the command line takes effect here. LoadMeasurementProtocol later reads
            // this flag.
            appModel.MeasurementContextViewModel.IsMaintenanceMode = appModel.SettingProvider.User.OtherUserParameters.AsMaintenanceMode;
            if (appModel.SettingProvider.User.OtherUserParameters.AsMaintenanceMode)
            {
                System.Windows.MessageBox.Show($"{GlovalResource.Properties.Resources.MaintenanceModeMsg1}{Environment.NewLine}{GlovalResource.Properties.Resources.MaintenanceModeMsg2}", "Maintenance Mode", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            FrameWorkService.Provider.Current.SuppressesTraceLog = appModel.SettingProvider.System.OtherSystemParameters.SuppressesTraceLog;

            #region カメラアサイン処理
            var camAssignMgr = CameraAssignManager.Current;

            // The delegate reads appModel.Experiment when it is called, not now, so it still works
            // although the default experiment is only created further down.
            camAssignMgr.GetCurrentMeasurementSettingDelig = () =>
            {
                return appModel.Experiment.CurrentImagingProtocol;
            };

            camAssignMgr.UseDummyCamera = appModel.SettingProvider.User.DebugParameter.UseDummyCamera;

            camAssignMgr.AssignedCameraToChannel += ImagingProtocolProvider.UpdateTimelapseSeting;

            //カメラ情報取得
            try
            {
                // Any failure loading the camera parameters is treated as an uninitialized
                // installation and hands control to the tool in Initialize mode.
                camAssignMgr.LoadCameraParameterList();
            }
            catch
            {
                return InitializeAdminTool(productName,
                    argsModel,
                    EAdminRuinngMode.Initialize,
                    appModel.EquipmentConfigPath);
            }
            #endregion

            #region 既定の言語ソースのファイルを読み込む

            //古いログの削除
            FrameWorkService.Provider.Current.DeleteOldLog(appModel.SettingProvider.System.OtherSystemParameters.SystemLogFileSavingCount);

            string languageCode = appModel.SettingProvider.UsingLanguage.Value;
            // SingleOrDefault throws if two languages share the short name. An unknown code falls
            // back to the first language; for example, a code absent from the list selects the
            // first entry.
            var lang = FrameWorkService.Provider.Current.AlarmInfoLanguages.SingleOrDefault(l => l.ShortName == languageCode);

            FrameWorkService.Provider.Current.AlarmInfoLanguage = lang ?? FrameWorkService.Provider.Current.AlarmInfoLanguages.First();

            //UserSettingをロードしたあと
            UserSetting userSetting = appModel.SettingProvider.User;
            // The resolved experiment folder is added to the root path history before it becomes
            // the root, and the default experiment is then created there.
            string dependRoot = Experiment.DependExperimentFolder(userSetting.UserFolderInfo.RootPath);
            userSetting.UserFolderInfo.AddRootPathHistory(dependRoot);
            userSetting.UserFolderInfo.RootPath = dependRoot;

            appModel.CreateDefaultExperiment(userSetting.UserFolderInfo.RootPath);
            #endregion
            #region 測定設定をロードする

            // 測定設定のロード
            LoadMeasurementProtocol(appModel);
            // The measurement context must be attached after LoadMeasurementProtocol, which
            // replaces the current measurement setting.
            appModel.Experiment.CurrentMeasurement.MeasurementContext = appModel.MeasurementContextViewModel.Source;

            //Update Device acception status according to EquipmentSetting.
            appModel.MeasurementContextViewModel.EquipmentStatusMonitor.IsTemperatureControlUnitMounted = appModel.EquipmentProvider.OptionUnits.IsTemperatureControlUnit;
            appModel.MeasurementContextViewModel.EquipmentStatusMonitor.IsCo2ControlUnitMounted = appModel.EquipmentProvider.OptionUnits.IsCO2ControlUnit;
            appModel.MeasurementContextViewModel.EquipmentStatusMonitor.IsEditableCO2Concentration = appModel.EquipmentProvider.OptionUnits.IsEditableCO2Concentration;
            // The status monitor's flags come from the equipment option units, apart from the
            // dummy serial device switch, which comes from the user debug parameters.
            appModel.MeasurementContextViewModel.EquipmentStatusMonitor.UseDummySerialDevice = appModel.SettingProvider.User.DebugParameter.UseDummySerialDevices;
            #endregion
            #region デバイスの初期化

            // モデル関連
            var deviceManager = DeviceManagerFactory.Create(appModel.EquipmentProvider, appModel.SettingProvider);

            // デバイスマネージャへのモデルデータの登録
            deviceManager.InitDeviceModelObjects(appModel.EquipmentProvider.Config);
            // The stage is initialized with the auto-focus retry parameter from the system
            // settings, after the device model objects are registered.
            deviceManager.InitDeviceModelStage(appModel.EquipmentProvider.Config, appModel.SettingProvider.System.AutoFocusRetryParameter);

            //接続制御
            var conManager = new ConnectionManager(deviceManager);

            MainViewModel.Current.ConnectionManagerViewModel.Source = conManager;
            MainViewModel.Current.ConnectionManagerViewModel.MeasurementContextViewModel = appModel.MeasurementContextViewModel;
            // Looks up a channel by number in the current imaging protocol. An unknown number
            // yields null, and duplicate numbers make SingleOrDefault throw.
            YCVImageWrapper.GetChannelFromChannelNumberDeleg = chNo =>
            {
                return appModel.Experiment.CurrentImagingProtocol.ChannelList.SingleOrDefault(_ch => _ch.Number == chNo);
            };

            MainViewModel.Current.MenuCommands.HasDebugMenuShow = appModel.SettingProvider.User.DebugParameter.HasDebugMenuShow;
            #endregion

            // From here on, MainViewModel.Current.AppModel is set; CheckMaintenanceMode and the
            // log-error handlers depend on this.
            MainViewModel.Current.DeviceManager = deviceManager;
            MainViewModel.Current.AppModel = appModel;
            // The CO2 switch follows the gas mixer's port as the connection manager reconnects it.
            conManager.OtherDeviceConnectionChanged += MainViewModel.Current.EquipmentStatusViewModel.ConnectionManager_OtherDeviceConnectionChanged;

            #region 測定制御

            // 測定実行
            var provider = new AliasObject<ProtocolProvider>()
            {
                TargetObjectProvider = appModel
            };

            var channel = new AliasObject<Channel>()
            {
                TargetObjectProvider = deviceManager.SelectedChannelModel
            };

            // One ImageAcquisition instance is shared by the main commands and the action list
            // maker, and its deliverer sends frames to both the live image and the broad-range
            // preview images.
            var actionListMaker = new ActionListMaker(
                    deviceManager,
                    provider,
                    channel,
                    appModel.SettingProvider,
                    appModel.MeasurementContextViewModel,
                    appModel.EquipmentProvider
                );

            // ライブ画像取得
            var imageAquisition = new ImageAcquisition(
                appModel.MeasurementContextViewModel,
                appModel.Experiment,
                appModel.SettingProvider);

            MainViewModel.Current.MainCommands.ImageAcquisition = imageAquisition;
            actionListMaker.ImageAquisition = imageAquisition;
            imageAquisition.Deliverer.IsDelivarableToLiveImage = true;
            imageAquisition.Deliverer.IsDelivarableToBroadRangePreviewImages = true;

            MainViewModel.Current.ActionListMaker = actionListMaker;

            // 解析制御
            MainViewModel.Current.AnalysisListMaker = new AnalysisListMaker()
            {
                CurrentMeasurement = appModel.Experiment.CurrentMeasurement
            };
            #endregion

            // The DPI check runs only when enabled in the system settings. A failing check ends
            // start-up before the main window is created.
            if (appModel.SettingProvider.System.OtherSystemParameters.IsCheckDisplayDPI && !DPIChecker.CheckSystemDPISetting())
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Current system DPI setting is set to invalid value for the application.");
                sb.AppendLine("Please change DPI to 96 in (Control Panel->Display).");
                sb.AppendLine("A value of 96 corresponds to 100% font scaling(smaller).");
                MessageBox.Show(sb.ToString(), "DPI Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return EInitializeICMStatus.DoShutDown;
            }

            #region メインウィンドウ表示
            // The window's closing and closed events go to the view model. The system log error
            // handler later detaches OnClosing before closing the window.
            var mainWindow = new MainWindow();
            mainWindow.DataContext = MainViewModel.Current;
            mainWindow.Closing += MainViewModel.Current.OnClosing;
            mainWindow.Closed += MainViewModel.Current.OnClosed;

            #region Status通知指している接続先
            MainViewModel.Current.StatusNoticeViewModel.MainCommands = MainViewModel.Current.MainCommands;
            MainViewModel.Current.StatusNoticeViewModel.MeasurementContextViewModel = MainViewModel.Current.MeasurementContextViewModel;
            MainViewModel.Current.StatusNoticeViewModel.TimelapseConditionViewModel = MainViewModel.Current.TimelapsConditionViewModel;

            #endregion
            // Runs before the window is shown, so a wrong maintenance password falls back to
            // normal mode before any view appears.
            CheckMaintenanceMode(appModel);

            mainWindow.Show();
            Application.Current.MainWindow = mainWindow;
            WindowManager.Current.MainWindow = mainWindow;
            // Pending UI work is processed after the window is registered as the main window,
            // before the initial window is opened.
            UIThreadUtil.DoEvents();
            MainViewModel.Current.ShowInitialWindow();
            // 起動時に初期化するのはここだけ
            appModel.PostprocessProvider.CloseMeasurementAct = MainViewModel.Current.MainCommands.ResetMeasurementStatusCommand.Execute;
            // The post-processing callbacks are assigned before Initialize is called with the
            // system post-processor setting.
            appModel.PostprocessProvider.ProgressAct = MainViewModel.Current.StatusNoticeViewModel.ProgressControlViewModel.ChangeProgress;
            appModel.PostprocessProvider.Initialize(appModel.SettingProvider.System.PostProcessorSetting);

            MainViewModel.Current.MainCommands.ShowLicenseAgreementAct = AppNP.ShowLicenseAgreement;
            // Started by the external controller (/EXTCTRL): the robot command opens the service it calls.
            if (appModel.SettingProvider.System.ExternalControlSetting?.ProcessID != null && MainViewModel.Current.MenuCommands.RobotCommand.CanExecute(null))
            {
                MainViewModel.Current.MenuCommands.RobotCommand.Execute(null);
            }

            #endregion
            // Every earlier exit returned a shutdown or an admin-tool status, so only this path
            // leaves a running main window.
            return EInitializeICMStatus.InitalizeSuccess;
        }

        /// <summary>
        /// システムセッティングをロードする
        /// </summary>
        /// <returns></returns>
        private static EInitializeICMStatus? LoadSystemSetteing(AppModel appModel, CQ1ArgumentModel argsModel, DeploySetting currentDeploySetting, string productName)
        {
            // Returns null when the loaded settings can be used. Otherwise it returns a status for
            // InitializeICM to return as is: shutdown when no objective lens is registered, or the
            // admin tool's result when the deploy setting, external control setting or file
            // version needs an update.
            EInitializeICMStatus? result = null;

            // システムセッティングのロード
            appModel.LoadSettingFromFile();

            if (appModel.EquipmentProvider.Config.ObjectiveLenses.Count == 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("No objective lens is mounted.");
                sb.AppendLine();
                sb.AppendLine("  Mount the objective lens on the device.");
                sb.AppendLine("  Then register the objective lens in the software.");
                MessageBox.Show(sb.ToString(), "Equipment Error", MessageBoxButton.OK, MessageBoxImage.Error);
                result = EInitializeICMStatus.DoShutDown;
            }
            else if (appModel.SettingProvider.System.DeploySetting is null
                || !DeploySettingUtil.CheckDiffDeploy(appModel.SettingProvider.System.DeploySetting, currentDeploySetting)
                || appModel.SettingProvider.System.ExternalControlSetting is null
                || appModel.SettingProvider.System.FileInformation.Version != "7.0")
            {
                // Any of these conditions sends start-up to the tool in Update mode. For example,
                // a file version other than "7.0" or a deploy setting that fails the comparison
                // with the current DeploySetting.xml both lead here.
                result = InitializeAdminTool(productName, argsModel, EAdminRuinngMode.Update, appModel.EquipmentConfigPath);
            }

            return result;
        }

        #region 測定設定読込
        private static void LoadMeasurementProtocol(AppModel appModel)
        {
            // 測定設定のロード
            string usersettingFolder = FolderUtil.GetUserSettingFolder();
            string measurementPath = Path.Combine(usersettingFolder, "MeasurementProtocol.xml");
            // A missing or unreadable protocol and a struct version other than "4.0" are both
            // logged and replaced by the default measurement setting, so ms is never null after
            // this block.
            var ms = appModel.LoadMeasurementSetting(measurementPath);

            if (ms is null)
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = "MeasurementSetting.Load() has failed." + usersettingFolder });
                ms = appModel.FillDefaultMeasurementSetting();
            }
            else if (ms.StructVersion != "4.0")
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = "File version missmutch at MeasurementSetting.Load() " + ms.StructVersion + "!=4.0" });
                ms = appModel.FillDefaultMeasurementSetting();
            }

            if (ms.AnalysisProtocol != null)
            {
                // Analysis is kept as saved when the deploy setting allows it. Otherwise it stays
                // on only in maintenance mode. For example, AnalysisEnabled false, maintenance
                // true and DoAnalyze true gives true; with maintenance false it gives false.
                ms.AnalysisProtocol.DoAnalyze = appModel.SettingProvider.System.DeploySetting.AnalysisEnabled
                    ? ms.AnalysisProtocol.DoAnalyze
                    : appModel.MeasurementContextViewModel.IsMaintenanceMode && ms.AnalysisProtocol.DoAnalyze;
            }

            if (appModel.SettingProvider.User.OtherUserParameters.AsMaintenanceMode)
            {
                // Maintenanceモードの場合はPostprocessの無視モードを有効にする
                UpdatePostProcessSettigForMaintenance(ms);
            }

            // The stitch parameter is read from the wells before they are cleared below.
            appModel.SettingProvider.StitchParameter = ms.ImagingProtocol.Wells.StitchParameter;    // 仮対応。

            // 0ではなくなっているし、前回Zサーチでタイムスタンプが記録されているから、測定開始時に基準位置出しをしない
            ms.ImagingProtocol.ZSetting.BottomAbs_um = 0M;  

            // Pro仕様を更新しました
            ms.ImagingProtocol.Wells.Clear();
            // The wells and their shared setting are emptied before the updated setting is
            // published through OnMeasurementSettingUpdated.
            ms.ImagingProtocol.Wells.SameSetting = null;

            appModel.OnMeasurementSettingUpdated(ms);
        }

        /// <summary>
        /// Maintenanceモードの場合はPostprocessの無視モードを有効にする
        /// </summary>
        /// <param name="measurementProtocol">測定プロファイル</param>
        private static void UpdatePostProcessSettigForMaintenance(MeasurementProtocol measurementProtocol)
        {
            // Does nothing when the protocol has no post-process list. Otherwise every CVPP
            // post-process returned by the type lookup is set to skip its file move.
            var postProcessList = measurementProtocol.PostProcessList;

            // 無視対象があるかのチェック
            if (postProcessList is null)
            {
                return;
            }

            var postProcessListCVPP = postProcessList.GetPostProcess(typeof(CVPPPostProcess));
            foreach (var pb in postProcessListCVPP)
            {
                // The type test guards the cast, so entries of any other type are left unchanged.
                if (pb is CVPPPostProcess)
                {
                    (pb as CVPPPostProcess).FileMoveAction = CVPPFileMoveAction.SkipProcess;
                }
            }
        }

        #endregion

        #region 起動パラメータ処理
        /// <summary>
        /// Each value is applied only when its Specify flag is set; otherwise the loaded setting
        /// stays as it is.
        /// </summary>
        private static void SetArgumentValue(CQ1ArgumentModel argsModel, AppModel appModel)
        {
            if (argsModel.SpecifyCOM)
            {
                appModel.SettingProvider.System.SerialCommunication.SerialPort = argsModel.COM;
            }

            //引数のメンテモード設定あり
            if (argsModel.SpecifyMaintenanceMode)
            {
                appModel.SettingProvider.User.OtherUserParameters.AsMaintenanceMode = argsModel.MaintenanceMode;
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = "Application start in MaintenanceMode." });
            }
            //引数のオフラインモード設定あり
            if (argsModel.SpecifyOfflineMode)
            {
                appModel.SettingProvider.User.OtherUserParameters.IsOffLineViewerMode = argsModel.OfflineMode;
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = "Application start in OfflineMode." });
            }
            //引数の外部制御連携設定あり
            if (argsModel.SpecifyExteralControl)
            {
                // A ProcessID that does not parse as an integer leaves pid at 0, which is then
                // stored as the process ID.
                int pid = 0;
                int.TryParse(argsModel.ProcessID, out pid);
                appModel.SettingProvider.System.ExternalControlSetting.ProcessID = pid;
                appModel.SettingProvider.System.ExternalControlSetting.PipeAddress = argsModel.PipeAddress;
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = "Application start in ExteralControl." });
            }
            if (argsModel.SpecifyFastTimeLaps)
            {
                appModel.SettingProvider.User.OtherUserParameters.IsUsingFastTimeLapseEnabled = argsModel.FastTimeLapsMode;
            }
            if (argsModel.SpecifyFast100TimeLaps)
            {
                appModel.SettingProvider.User.OtherUserParameters.IsUsingFast100TimeLapseEnabled = argsModel.Fast100TimeLapsMode;
            }
        }
        #endregion

        #region Product Name
        private static DeploySetting InitializeDeploySetting(ref string productName)
        {
            // Returns null when DeploySetting.xml is missing or fails to load; productName is then
            // left unchanged.
            DeploySetting currentDeploySetting = null;

            //Get ProductName at DeploySetting.xml
            string deploySettingPath = Path.Combine(FolderUtil.GetAppStartupFolder(), "DeploySetting.xml");
            if (File.Exists(deploySettingPath))
            {


                currentDeploySetting = DeploySetting.Load(deploySettingPath);
                if (currentDeploySetting != null)
                {
                    productName = currentDeploySetting.ProductName;
                    // Only the first resource named after the alarm definition feature sets the
                    // alarm define file, because of the break.
                    foreach (Resource resource in currentDeploySetting.ResourceSet)
                    {
                        if (resource.Name.Equals(EResourceFeature.AlmDef.ToString()))
                        {
                            FrameWorkService.Provider.AlarmDefineFile = resource.FileName;
                            break;
                        }
                    }
                }
            }

            return currentDeploySetting;
        }
        #endregion

        #region Maintenance Mode

        /// <summary>起動時のメンテナンスモードのチェックを行う。
        /// </summary>
        /// <param name="appModel"></param>
        private static void CheckMaintenanceMode(AppModel appModel)
        {
            // The password prompt appears only in maintenance mode with a non-empty deploy
            // password. A wrong entry switches maintenance off, and a matching entry keeps it.
            if (appModel.SettingProvider.System.DeploySetting.Password.Length != 0
                    && appModel.MeasurementContextViewModel.IsMaintenanceMode)
            {
                var dialog = new PasswordDialog();
                if (dialog.ShowDialog().HasValue && appModel.SettingProvider.System.DeploySetting.Password != dialog.InputText)
                {
                    MainViewModel.Current.AppModel.MeasurementContextViewModel.IsMaintenanceMode = false;
                    MessageBox.Show("The password is incorrect. It will start in the normal mode.", "Information",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                dialog.Close();
            }

            // Analysis views are enabled when the deploy setting allows analysis or maintenance
            // mode is still on after the password check.
            bool currentAnalysisEnabled = MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled
                              || MainViewModel.Current.AppModel.MeasurementContextViewModel.IsMaintenanceMode;

            MainViewModel.Current.AnalysisDataExportViewModel.IsAnalysisEnabled = currentAnalysisEnabled;
            MainViewModel.Current.ViewerViewModel.IsAnalysisEnabled = currentAnalysisEnabled;
            MainViewModel.Current.ViewerViewModel.ImageExportSettingViewModel.IsAnalysisEnabled = currentAnalysisEnabled;
            MainViewModel.Current.WellTableViewModel.IsAnalysisEnabled = currentAnalysisEnabled;
            MainViewModel.Current.MeasurementListViewModel.IsAnalysisEnabled = currentAnalysisEnabled;
            MainViewModel.Current.ShowApplicationTab = currentAnalysisEnabled;
            MainViewModel.Current.ShowAnalysisTab = currentAnalysisEnabled;
            MainViewModel.Current.MenuCommands.IsAnalysisEnabled = currentAnalysisEnabled;

            // ラインやスフェロイドの非表示対応
            foreach (var regionItem in MainViewModel.Current.ViewerViewModel.RegionAdjustViewModel.RegionItems)
            {
                regionItem.IsEye = currentAnalysisEnabled;
            }

            // True only when analysis is disallowed and maintenance mode is off; in that case
            // analysis execution is switched off with the deploy value, which is false.
            if (!appModel.SettingProvider.System.DeploySetting.AnalysisEnabled && !currentAnalysisEnabled)
            {
                // 設定ファイルで許可されておらず、メンテナンスモードでもない場合は、解析を実行しない
                MainViewModel.Current.ProtocolProvider.Analysis.UpdateExcuteAnalysis(appModel.SettingProvider.System.DeploySetting.AnalysisEnabled);
            }
        }
        #endregion
        #region Logger初期化

        /// <summary>
        /// ロガーの読み込み
        /// </summary>
        /// <returns></returns>
        private static bool InitializeLogger(out string message)
        {
            // Subscribes the two log-failure handlers before the first log write, so a failure of
            // that write is reported. FinalizeLogger removes the same handlers.
            FrameWorkService.Provider.Current.OccurredWriteSystemLogError += OccurredWriteSystemLogError;
            FrameWorkService.Provider.Current.OccurredWriteMeasurementLogError += OccurredWriteMeasurementLogError;
            FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = "Start application. " + VersionInfoCollecter.GetAssemblyFileVersion() });
            // The message is null when the system log opened and holds the error text otherwise;
            // the return value mirrors the same check.
            message = FrameWorkService.Provider.Current.IsOpenSystemLog
              ? null
              : "Failed to open system log.";

            return FrameWorkService.Provider.Current.IsOpenSystemLog;
        }

        /// <summary>
        /// ロガーの終了処理
        /// </summary>
        internal static void FinalizeLogger()
        {
            FrameWorkService.Provider.Current.OccurredWriteSystemLogError -= OccurredWriteSystemLogError;
            FrameWorkService.Provider.Current.OccurredWriteMeasurementLogError -= OccurredWriteMeasurementLogError;
        }

        #endregion

        #region ロガー処理失敗時の通知

        /// <summary>システムログ出力失敗時装置停止メソッドのプロキシメソッド。
        /// </summary>
        private static void OccurredWriteSystemLogError(Exception exception)
        {
            // Dispacher.BeginInvokeでは画面遷移が失敗してしまうので、
            // Threadをたてて厳密に停止、STAシーケンスした後で画面遷移を行わせています。
            UIThreadUtil.ExecInSTAThread(() =>
            {
                // The handler runs on a separate STA thread instead of being posted to the
                // dispatcher.
                OccurredWriteSystemLogError_Main(exception);
            });
        }

        /// <summary>測定ログ出力失敗時の通知メソッドのプロキシメソッド。
        /// </summary>
        private static void OccurredWriteMeasurementLogError(Exception exception)
        {
            // Dispacher.BeginInvokeでは画面遷移が失敗してしまうので、
            // Threadをたてて厳密にSTAシーケンスした後で画面遷移を行わせています。
            UIThreadUtil.ExecInSTAThread(() =>
            {
                // Same STA thread hand-off as for the system log error, but this path does not
                // close the application.
                OccurredWriteMeasurementLogError_Main(exception);
            });
        }

        /// <summary>システムログ出力失敗時装置停止メソッド。
        /// </summary>
        private static void OccurredWriteSystemLogError_Main(Exception exception)
        {
            // メインウィンドウが閉じられてしまっていたら何もしない
            if (Application.Current.MainWindow == null) { return; }

            // 強制シャットダウン
            Exception innerException;
            // Measurement is stopped before the alarm is raised. The alarm's dialog callback does
            // nothing.
            MainViewModel.Current?.StopMeasurementImmediately(out innerException);
            FrameWorkService.Provider.Current.RaiseError(AlarmDefines.SYSTEM_LOG_EXCEPTION, true, new[] { EDialogButton.OK },
                dialogButton =>
                {
                    //NOP
                },
                new string[] { exception.Message }, null);

            ((MainWindow)WindowManager.Current.MainWindow).Closing -= MainViewModel.Current.OnClosing;

            // OnClosing is detached from the main window before this, so the closing request below
            // bypasses the view model's normal closing handling.
            MainViewModel.Current.TerminateProcess();

            Application.Current.MainWindow.Close();
        }

        /// <summary>測定ログ出力失敗時の通知。
        /// </summary>
        private static void OccurredWriteMeasurementLogError_Main(Exception exception)
        {
            // The status is read before measurement is stopped, so it reflects the state at the
            // time of the failure.
            var status = AppModel.CurrentInstance.MeasurementContextViewModel.MeasurementStatus.Status;

            // 強制シャットダウン
            Exception innerException;
            MainViewModel.Current.StopMeasurementImmediately(out innerException);
            FrameWorkService.Provider.Current.WriteLog(new HandledException() { InnerException = exception });

            // The exception is always logged, but the alarm dialog is raised only if a measurement
            // was not idle when the failure occurred.
            if (status != EMeasurementStatus.Idle)
            {
                FrameWorkService.Provider.Current.RaiseError(AlarmDefines.MEASUREMENT_LOG_EXCEPTION, false, new EDialogButton[1],
                    dialogButton =>
                    {
                        //NOP
                    },
                    new string[] { exception.Message }, null);
            }
        }
        #endregion
    }
}
