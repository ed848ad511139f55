/*
 * Builds the menu commands of the main operation window: file load and save for protocols,
 * settings and calibration windows, diagnostics, debug tools and layout switching. Each command is
 * created the first time its property is read, then cached in a field. Most of them wrap a
 * separate command object's Execute and CanExecute, or inline lambdas that read shared state
 * through MainViewModel.Current and the MeasurementContextViewModel property. Tool windows that
 * stay open are tracked in fields that their Closed handlers set back to null, and that re-enables
 * the command that opens them. The longest path loads a measurement protocol: a file dialog or a
 * given path, ProtocolProvider.LoadProtocol, a "4.0" version check, then a dispatched
 * LoadMeasurementProtocolFromInstance that branches into CQMode or an analysis-only update. Each
 * load resets a CommandResult first and records Success, Warning or Error into it as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Welbetor.LS.ICM.ActivationView;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands.Robot;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Derives from ViewModelBase, which supplies the RaisePropertyChanged calls used by the bound
    /// flags and the MessengerInstance used by the about dialog and the CSCM tool. AppModel,
    /// MeasurementContextViewModel, MeasurementViewModel, DeviceManager,
    /// ConnectionManagerViewModel, ZRangeViewModel and ViewerViewModel have to be assigned before
    /// the commands that read them are first used. Several getters copy the current
    /// MeasurementContextViewModel into the objects they create, so assigning a new one later does
    /// not reach those objects.
    /// </summary>
    public class MenuCommands : ViewModelBase, Welbetor.LS.ICM.Model.Models.ILoadMeasurementProtocol
    {
        #region Fileds

        /// <summary>
        /// Full path of the last target search protocol that went through the dispatched load. It
        /// is written only inside that operation, after the mode switch and SetProtocol, and is
        /// read only to choose the dialog's start folder. While it is null or empty the dialog
        /// opens on the desktop.
        /// </summary>
        private string previousTargetSearchProtocolPath = null;

        /// <summary>
        /// 前回のメジャメントプロトコルパス
        /// </summary>
        private string previousMeasurementProtocolPath;

        #endregion
        #region Property

        /// <summary>
        /// ボタンコマンド-LoadTargetSearchProtocol の結果を保持
        /// </summary>
        internal CommandResult LoadTargetSearchProtocolCommandResultAtLast { get { return this.loadTargetSearchProtocolCommandResultAtLast; } }

        /// <summary>
        /// ボタンコマンド - Load Target Search Protocol 実行可能判断
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool LoadTargetSearchProtocolCommand_CanExecute(string parameter)
        {
            // Every condition must hold for the command to be enabled: the measurement is idle and
            // connected, an objective lens is known, the protocol status is Idle, the interlock is
            // Cleared, and the imaging range search option is on in the user settings. The
            // parameter is not looked at, so the same answer is given for a dialog-driven call and
            // for a call with an explicit path.
            MeasurementContextViewModel mcvm = MainViewModel.Current.MeasurementContextViewModel;
            return (MainViewModel.Current.MeasurementViewModel.IsIdleAndConnected && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens != null
                    && mcvm.ProtocolStatus.Status == EProtocolStatus.Idle
                    && mcvm.InterlockStatus.Status == EInterlockStatus.Cleared
                    && mcvm.SettingProvider.User.OtherUserParameters.IsUsingImagingRangeSearchEnabled);
        }

        /// <summary>
        /// ボタンコマンド - Load Target Search Protocol 実体
        /// </summary>
        /// <param name="parameter"></param>
        public void LoadTargetSearchProtocolCommand_Execute(string parameter)
        {
            // The trace log records the raw parameter; a null parameter is logged as an empty
            // string rather than failing.
            FrameWorkService.Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });

            string path = (string)parameter;
            // The result is reset before anything else, so a caller reading
            // LoadTargetSearchProtocolCommandResultAtLast afterwards sees only this call's
            // outcome. A cancelled dialog leaves it in that reset state.
            LoadTargetSearchProtocolCommandResultAtLast.Reset();

            // A null or empty parameter means an interactive call, so the user picks a .tpr file.
            // A non-empty parameter is used as the file path directly and no dialog is shown.
            if (string.IsNullOrEmpty(path))
            {
                var dlg = new OpenFileDialog();
                dlg.Title = "Load Target Search Protocol";
                dlg.Filter = "Target search protocol files (*.tpr)|*.tpr";
                dlg.DefaultExt = ".tpr";
                // Starts in the folder of the previous protocol, for example the folder holding a
                // file picked last time, and falls back to the desktop when nothing has been
                // loaded yet.
                dlg.InitialDirectory = String.IsNullOrEmpty(this.previousTargetSearchProtocolPath)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    : Path.GetDirectoryName(this.previousTargetSearchProtocolPath);

                // ShowDialog returns a nullable bool; a cancel gives false, so the negation is
                // true and the method returns without loading or touching the previous path.
                if ((bool)!dlg.ShowDialog())
                {
                    return;
                }
                path = dlg.FileName;

                FrameWorkService.Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = path ?? "" });
            }

            // Declared outside the try so the delegate built below can capture it after Load has
            // filled it in.
            TargetSearchProtocol loadedProtocol = null;
            try
            {
                // Only a successful Load reaches the operation below. A file that Load rejects
                // with an exception goes to the catch, which reports the error and leaves the
                // current protocol and the previous path as they were.
                loadedProtocol = TargetSearchProtocol.Load(path);
                // The operation wraps its work in Dispatcher.Invoke, so the mode change and
                // SetProtocol run on the UI thread even if RunActionWithDialogMessage runs the
                // action on another thread.
                Action operation = new Action(delegate
                {
                    Application.Current.Dispatcher.Invoke(new Action(delegate
                    {
                        //Operation mode change to AutoExchangeMode
                        if (MeasurementContextViewModel.ProtocolOperationMode.Status != EProtocolOperationMode.AutoExchange)
                            MeasurementContextViewModel.ProtocolOperationMode.Status = EProtocolOperationMode.AutoExchange;

                        LoadTargetSearchProtocolFromInstance(loadedProtocol, path);
                        this.previousTargetSearchProtocolPath = path;
                    }));
                });
                //--------------------------------------------------------
                MainViewModel.Current.RunActionWithDialogMessage(operation, "Now Loading", true);
            }
            catch (Exception e)
            {
                // The full exception text goes to the trace log and a short line naming the path
                // goes to the operation log. The user then gets a warning dialog, and the same
                // message is stored as an Error result.
                FrameWorkService.Provider.Current.WriteLog(new TraceLog { Information = e.ToString() });
                FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = "TargetSearchProtocol.Load() has failed." + path ?? "" });

                string informationMessage = "Is not valid Target search protocol file." + Environment.NewLine + "[" + path + "]";

                MainViewModel.Current.ShowDialogMessage(this, informationMessage, "Target Search Protocol Load Error", delegate { }, MessageBoxButton.OK, MessageBoxImage.Warning, true);

                //Update ALC
                LoadTargetSearchProtocolCommandResultAtLast.UpdateResult(CommandResultType.Error, informationMessage);
            }
        }

        /// <summary>
        /// プロトコルをローダする
        /// </summary>
        /// <param name="loadedProtocol"></param>
        /// <param name="path"></param>
        private void LoadTargetSearchProtocolFromInstance(TargetSearchProtocol loadedProtocol, string path)
        {
            // Hands the parsed protocol to the target search protocol provider, then records
            // Success with the file path as the result text. It needs AppModel to be set and runs
            // inside the dispatched operation after the switch to AutoExchange mode.
            this.AppModel.TargetSearchMeasurementProvider.ProtocolProvider.SetProtocol(loadedProtocol);

            //Update ALC
            LoadTargetSearchProtocolCommandResultAtLast.UpdateResult(CommandResultType.Success, path);
        }

        /// <summary>
        /// アプリケーションモデル
        /// </summary>
        public AppModel AppModel { get; set; }

        /// <summary>
        /// システム設定
        /// </summary>
        public EquipmentConfiguration EquipmentConfiguration
        {
            get
            {
                // Null while no AppModel is attached; callers such as the stage center adjustment
                // use the result without a null check.
                return this.AppModel?.EquipmentProvider.Config;
            }
        }

        /// <summary>
        /// Microscope状態
        /// </summary>
        private MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// Microscope状態
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            // The setter moves the ProtocolStatus.SatusChanged subscription from the old context
            // view model to the new one. That keeps IsEnabledMeasurementMenu notifications tied to
            // the current instance and stops the old instance from calling into this object.
            get { return this.measurementContextViewModel; }
            set
            {
                // Unsubscribing first prevents a duplicate handler if the same instance is
                // assigned twice, since the += below would otherwise add a second copy.
                if (this.measurementContextViewModel != null)
                {
                    this.measurementContextViewModel.ProtocolStatus.SatusChanged -= this.ProtocolStatus_SatusChanged;
                }

                this.measurementContextViewModel = value;

                // Assigning null only removes the old subscription; no handler is added.
                if (this.measurementContextViewModel != null)
                {
                    this.measurementContextViewModel.ProtocolStatus.SatusChanged += this.ProtocolStatus_SatusChanged;
                }
            }
        }

        /// <summary>
        /// 測定状態
        /// </summary>
        public EProtocolOperationMode ProtocolOperationMode
        {
            get
            {
                // Before a context view model is assigned, the mode reads as CellQuarryMode.
                // Several CanExecute predicates compare against that value.
                if (this.measurementContextViewModel == null)
                    return EProtocolOperationMode.CellQuarryMode;
                return this.measurementContextViewModel.ProtocolOperationMode.Status;
            }
        }

        /// <summary>
        /// 接続デバイスマネージャ
        /// </summary>
        public IDeviceManageable DeviceManager { get; set; }

        /// <summary>
        /// 接続デバイスマネージャ
        /// </summary>
        public ConnectionManagerViewModel ConnectionManagerViewModel { get; set; }

        /// <summary>
        /// 測定総括View
        /// </summary>
        public MeasurementViewModel MeasurementViewModel { get; set; }

        /// <summary>
        /// ZRangeの情報を持ったもの
        /// </summary>
        public ZRangeViewModel ZRangeViewModel { get; set; }

        /// <summary>
        /// ViewerViewModel
        /// </summary>
        public ViewerViewModel ViewerViewModel { get; set; }

        /// <summary>
        /// 設定
        /// </summary>
        public SettingProvider SettingProvider
        {
            get
            {
                return this.AppModel?.SettingProvider;
            }
        }

        /// <summary>
        /// Targetsearchモード実行判定の取得
        /// </summary>
        public bool IsTargetSearchEnabled
        {
            get
            {
                // Reports false until an AppModel with a SettingProvider is attached, so the check
                // never dereferences a missing provider.
                if (this.SettingProvider == null)
                {
                    return false;
                }
                return this.SettingProvider.User.OtherUserParameters.IsUsingImagingRangeSearchEnabled;
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// ボタンコマンド-SaveMeasurementProtocol
        /// </summary>
        private RelayCommand<string> saveMeasurementProtocol;
        public ICommand SaveMeasurementProtocol
        {
            get
            {
                // The inner SaveMeasurementProtocolCommand is the guard: both it and the
                // RelayCommand<string> wrapping its Execute and CanExecute are created together on
                // first read.
                if (saveMeasurementProtocolCommand == null)
                {
                    saveMeasurementProtocolCommand = new SaveMeasurementProtocolCommand();
                    saveMeasurementProtocol = new RelayCommand<string>(this.saveMeasurementProtocolCommand.Execute, this.saveMeasurementProtocolCommand.CanExecute);
                }
                return saveMeasurementProtocol;
            }
        }
        /// <summary></summary>
        private SaveMeasurementProtocolCommand saveMeasurementProtocolCommand;

        /// <summary>
        /// ボタンコマンド - LoadMeasurementProtocol
        /// </summary>
        private RelayCommand<string> loadMeasurementProtocol;

        /// <summary>
        /// ボタンコマンド - Load Measurement Protocol
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public ICommand LoadMeasurementProtocol
        {
            get
            {
                // Created on first read and bound to this class's own
                // LoadMeasurementProtocolCommand_Execute and _CanExecute methods.
                return this.loadMeasurementProtocol ?? (this.loadMeasurementProtocol = new RelayCommand<string>(LoadMeasurementProtocolCommand_Execute, this.LoadMeasurementProtocolCommand_CanExecute));
            }
        }

        /// <summary>
        /// Delete measurement protocol command.
        /// Hide this command on application level if not in debugging mode
        /// </summary>
        private ICommand deleteMeasurementProtocol;
        public ICommand DeleteMeasurementProtocol
        {
            get
            {
                // The command object is returned as it is, without a RelayCommand wrapper, so its
                // own CanExecute and CanExecuteChanged apply.
                this.deleteMeasurementProtocol = this.deleteMeasurementProtocol ?? new DeleteMeasurementProtocolCommand();
                return deleteMeasurementProtocol;
            }
        }

        /// <summary>
        /// IsEnabledMeasurementMenu - Measurement メニューの Enabled
        /// </summary>
        public bool IsEnabledMeasurementMenu
        {
            get
            {
                // True only while the protocol status is HDD. ProtocolStatus_SatusChanged raises
                // the change notification so bound menu items refresh.
                return MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD;
            }
        }

        /// <summary>
        /// ボタン制御 - Save Contrast Setting
        /// </summary>
        private RelayCommand saveContrastSettingCommand;

        /// <summary>
        /// 親コマンドを保持する変数
        /// </summary>
        private SaveContrastSettingCommand saveContrastSettingCommandBase;

        /// <summary>
        /// Save Contrast Setting
        /// </summary>
        public ICommand SaveContrastSettingCommand
        {
            get
            {
                // The base command object is kept in its own field so the non-generic RelayCommand
                // can bind to its parameterless Execute and CanExecute.
                if (this.saveContrastSettingCommand == null)
                {
                    this.saveContrastSettingCommandBase = new SaveContrastSettingCommand();
                    this.saveContrastSettingCommand = new RelayCommand(this.saveContrastSettingCommandBase.Execute, this.saveContrastSettingCommandBase.CanExecute);
                }
                return this.saveContrastSettingCommand;
            }
        }

        /// <summary>
        /// ボタン制御 - SaveAnalysisViewSetting
        /// </summary>
        private RelayCommand saveAnalysisViewSettingCommand;

        /// <summary>
        /// 親コマンドを保持する変数
        /// </summary>
        private SaveAnalysisViewSettingCommand saveAnalysisViewSettingCommandBase;

        /// <summary>
        /// Save AnalysisView Setting
        /// </summary>
        public ICommand SaveAnalysisViewSettingCommand
        {
            get
            {
                if (this.saveAnalysisViewSettingCommand == null)
                {
                    this.saveAnalysisViewSettingCommandBase = new SaveAnalysisViewSettingCommand();
                    // Built the same way as the contrast command: the base object is created once
                    // and its parameterless Execute and CanExecute are wrapped.
                    this.saveAnalysisViewSettingCommand = new RelayCommand(this.saveAnalysisViewSettingCommandBase.Execute, this.saveAnalysisViewSettingCommandBase.CanExecute);
                }
                return this.saveAnalysisViewSettingCommand;
            }
        }

        /// <summary>
        /// ボタン制御 - Save Contrast Setting and Save AnalysisView Setting
        /// ENDKIT-34711 対応で追加
        /// </summary>
        private RelayCommand saveContrastAndAnalysisViewSettingCommand;

        /// <summary>
        /// Save ContrastSettingCommand And #SaveAnalysisViewSettingCommand
        /// </summary>
        public ICommand SaveContrastAndAnalysisViewSettingCommand
        {
            get
            {
                if (this.saveContrastAndAnalysisViewSettingCommand == null)
                {
                    // Combines the two save commands above, reading them through their properties
                    // so each is created on demand.
                    this.saveContrastAndAnalysisViewSettingCommand = new RelayCommand(Execute_SaveContrastAndAnalysisViewSettingCommand, CanExecute_SaveContrastAndAnalysisViewSettingCommand);

                }
                return this.saveContrastAndAnalysisViewSettingCommand;
            }
        }
        /// <summary>
        /// CanExecute_SaveContrastAndAnalysisViewSettingCommand
        /// </summary>
        /// <returns>Flag</returns>
        private bool CanExecute_SaveContrastAndAnalysisViewSettingCommand()
        {
            // Enabled when at least one of the two saves can run, for example when only the
            // contrast setting can be saved.
            return (SaveContrastSettingCommand.CanExecute(null) || SaveAnalysisViewSettingCommand.CanExecute(null));
        }

        /// <summary>
        /// Execute_SaveContrastAndAnalysisViewSettingCommand
        /// </summary>
        /// <returns>Void</returns>
        private void Execute_SaveContrastAndAnalysisViewSettingCommand()
        {
            // Each save is checked again right before it runs, so only the runnable one executes.
            // The contrast setting is saved first, then the analysis view setting.
            if (SaveContrastSettingCommand.CanExecute(null))
            {
                SaveContrastSettingCommand.Execute(null);
            }
            if (SaveAnalysisViewSettingCommand.CanExecute(null))
            {
                SaveAnalysisViewSettingCommand.Execute(null);
            }
        }

        /// <summary>
        /// ボタンコマンド-SaveTargetSearchProtocol
        /// </summary>
        private RelayCommand<string> saveTargetSearchProtocol;

        /// <summary>
        /// Save Target Search Protocol
        /// </summary>
        public ICommand SaveTargetSearchProtocol
        {
            get
            {
                if (this.saveTargetSearchProtocolCommand == null)
                {
                    this.saveTargetSearchProtocolCommand = new SaveTargetSearchProtocolCommand();
                    // Follows the same pattern as SaveMeasurementProtocol: the base command field
                    // is the null guard and both objects are created together.
                    this.saveTargetSearchProtocol = new RelayCommand<string>(this.saveTargetSearchProtocolCommand.Execute, this.saveTargetSearchProtocolCommand.CanExecute);
                }
                return this.saveTargetSearchProtocol;
            }
        }

        /// <summary></summary>
        private SaveTargetSearchProtocolCommand saveTargetSearchProtocolCommand;

        /// <summary>
        /// ボタンコマンド - LoadTargetSearchProtocol
        /// </summary>
        private RelayCommand<string> loadTargetSearchProtocol;

        /// <summary>
        /// ボタンコマンド - Load Target Search Protocol
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public ICommand LoadTargetSearchProtocol
        {
            get
            {
                // Bound to LoadTargetSearchProtocolCommand_Execute and _CanExecute defined near
                // the top of the class.
                return this.loadTargetSearchProtocol ?? (this.loadTargetSearchProtocol = new RelayCommand<string>(LoadTargetSearchProtocolCommand_Execute, this.LoadTargetSearchProtocolCommand_CanExecute));
            }
        }

        /// <summary>
        /// Delete measurement protocol command.
        /// Hide this command on application level if not in debugging mode
        /// </summary>
        private ICommand deleteTargetSearchProtocol;
        public ICommand DeleteTargetSearchProtocol
        {
            get
            {
                // Lazily creates its own DeleteMeasurementProtocolCommand instance, separate from
                // the one cached for DeleteMeasurementProtocol.
                this.deleteTargetSearchProtocol = this.deleteTargetSearchProtocol ?? new DeleteMeasurementProtocolCommand();
                return this.deleteTargetSearchProtocol;
            }
        }

        /// <summary>
        /// ボタンコマンド-Exit
        /// </summary>
        private RelayCommand exitCommand;

        /// <summary>
        /// ボタンコマンド - アプリケーションを終了する
        /// </summary>
        public ICommand ExitCommand
        {
            get
            {
                if (this.exitCommand == null)
                {
                    // Exit closes the main window rather than shutting the application down
                    // directly, so the window's own closing logic decides what follows. CanExecute
                    // guards against a missing application or main window.
                    this.exitCommand = new RelayCommand(() => Application.Current.MainWindow.Close(),
                                                        () => Application.Current != null && Application.Current.MainWindow != null);
                }
                return exitCommand;
            }
        }

        /// <summary>
        /// システム設定画面表示ボタンコマンド
        /// </summary>
        private RelayCommand showSystemSettingWindowCommand;

        /// <summary>
        /// システム設定画面表示ボタンコマンド
        /// </summary>
        public ICommand ShowSystemSettingWindowCommand
        {
            get
            {
                if (this.showSystemSettingWindowCommand == null)
                {
                    // Opens the system settings window as a modal dialog owned by the main window.
                    this.showSystemSettingWindowCommand = new RelayCommand(
                        () =>
                        {
                            var window = new SystemSettingWindow(this.AppModel.SettingProvider);
                            // The language-change handler is attached only for the lifetime of the
                            // dialog and removed after ShowDialog returns, so the window's view
                            // model does not keep calling into this object once it is gone.
                            window.ViewModel.ChangeLanguage += ViewModel_ChangeLanguage;
                            window.Owner = Application.Current.MainWindow;
                            window.ShowDialog();
                            window.ViewModel.ChangeLanguage -= ViewModel_ChangeLanguage;
                        },
                        () => this.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial());
                }
                return this.showSystemSettingWindowCommand;
            }
        }

        /// <summary>
        /// Refreshes texts that are built in code rather than bound to resources: the window title,
        /// the equipment connection status text and the target search settings control. The last
        /// one may not exist, hence the null-conditional call.
        /// </summary>
        private void ViewModel_ChangeLanguage()
        {
            MainViewModel.Current.UpdateWindowTitle();
            MainViewModel.Current.EquipmentStatusViewModel.UpdateEquipmentConnectionStatus();
            MainViewModel.Current.ProtocolCVViewModel.TargetSearchSettingControlViewModel?.UpdateLanguage();
        }

        /// <summary>
        /// ActivationSettingWindow 開く為のCommand
        /// </summary>
        private DelegateCommand<bool> showActivationSettingWindowCommand;
        /// <summary>
        /// MakeCommandModel
        /// </summary>
        private ActivationSettingCommandModel makeActivationSettingCommandModel;
        /// <summary>
        /// Activation Setting Windowを開くCommandの取得
        /// </summary>
        public ICommand ShowActivationSettingWindowCommand
        {
            get
            {
                if (this.showActivationSettingWindowCommand == null)
                {
                    // The command model captures MeasurementContextViewModel at the moment this
                    // getter first runs; a later assignment of the property does not reach it.
                    this.makeActivationSettingCommandModel = new ActivationSettingCommandModel() { MeasurementContextViewModel = MeasurementContextViewModel };
                    // The callback always writes the shutdown flag to the equipment status
                    // monitor. With a result, it copies the four licensed feature flags into the
                    // user parameters and notifies the Protocol tab. Without a result but with a
                    // shutdown request, the application is shut down. A null result with no
                    // shutdown changes nothing further.
                    makeActivationSettingCommandModel.ActivationCompleted = (actires, isShutDown) =>
                    {
                        MeasurementContextViewModel.EquipmentStatusMonitor.IsLicenseLockShutDown = isShutDown;
                        if (actires != null)
                        {
                            AppModel.SettingProvider.User.OtherUserParameters.IsOffLineViewerMode = actires.UseOffline;
                            AppModel.SettingProvider.User.OtherUserParameters.IsUsingFast100TimeLapseEnabled = actires.IsFast100Enabled;
                            AppModel.SettingProvider.User.OtherUserParameters.IsUsingCEBrightFieldEnabled = actires.IsCEBrightFieldEnabled;
                            AppModel.SettingProvider.User.OtherUserParameters.IsUsingImagingRangeSearchEnabled = actires.IsImagingRangeSearchEnabled;
                            // The Protocol tab's Sequential mode box is enabled by this flag.
                            MainViewModel.Current.ProtocolCVViewModel.RaisePropertyChanged(nameof(ProtocolCVViewModel.IsUsingImagingRangeSearchEnabled));
                        }
                        else if (isShutDown)
                        {
                            Application.Current.Shutdown();
                        }
                    };
                    // DelegateCommand<bool> forwards the bound boolean parameter to the command
                    // model's Execute and CanExecute.
                    this.showActivationSettingWindowCommand = new DelegateCommand<bool>(makeActivationSettingCommandModel.Execute, makeActivationSettingCommandModel.CanExecute);
                }
                return this.showActivationSettingWindowCommand;
            }
        }

        /// <summary>
        /// ボタンコマンド - Open Channel Setting Window
        /// </summary>
        private RelayCommand showChannelSettingWindowCommand;

        /// <summary>
        /// ボタンコマンド - Open Channel Setting Window
        /// </summary>
        public ICommand ShowChannelSettingWindowCommand
        {
            get
            {
                if (this.showChannelSettingWindowCommand == null)
                {
                    // The channel setting dialog edits the map's recording-setting view model. It
                    // is enabled only when the measurement is idle and connected, the mode is
                    // CellQuarryMode and the protocol status is not HDD.
                    this.showChannelSettingWindowCommand = new RelayCommand(
                        () =>
                        {
                            var channelSetingWindow = new ChannelSettingWindow(MainViewModel.Current.MapViewModel.RecSetViewModel);
                            channelSetingWindow.Owner = Application.Current.MainWindow;
                            channelSetingWindow.ShowDialog();
                        },
                        () => this.MeasurementViewModel.IsIdleAndConnected && this.ProtocolOperationMode == EProtocolOperationMode.CellQuarryMode &&
                            !(MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD)
                    );
                }
                return this.showChannelSettingWindowCommand;
            }
        }

        /// <summary>
        /// ボタンコマンド - Open Channel Preset Window
        /// </summary>
        private RelayCommand showChannelPresetWindowCommand;

        /// <summary>
        /// ボタンコマンド - Open Channel Preset Window
        /// </summary>
        public ICommand ShowChannelPresetWindowCommand
        {
            get
            {
                if (this.showChannelPresetWindowCommand == null)
                {
                    // The preset window's view model gets three callbacks and invokes them itself:
                    // assign a camera to each channel, close the cameras in each channel, and
                    // delete all sampling points in all wells and areas.
                    this.showChannelPresetWindowCommand = new RelayCommand(
                        () =>
                        {
                            MeasurementViewModel me = MainViewModel.Current.MeasurementViewModel;
                            Action assignCameraToEachChannel = () => CameraAssignManager.Current.AssignCameraToEachChannel(null);
                            Action closeCameraInEachChannel = () => CameraAssignManager.Current.CloseCameraInEachChannel();
                            Action deleteAllSampilingPoint = () => MainViewModel.Current.MapViewModel.RecSetViewModel.DeleteAllWellAllArea();
                            ChannelSettingViewModel vm = new ChannelSettingViewModel(MainViewModel.Current.MeasurementSetting, MainViewModel.Current.EquipmentProvider, MainViewModel.Current.UserSetting, assignCameraToEachChannel, closeCameraInEachChannel, deleteAllSampilingPoint);
                            // The registration handler is attached only while the dialog is open,
                            // so a channel registered in the preset window reaches the measurement
                            // view model.
                            vm.RegistEventHandler += me.ChannelSettingWindow_RegistChannel;
                            ChannelPresetWindow channelPresetWindow = new ChannelPresetWindow(vm) { Owner = System.Windows.Application.Current.MainWindow };
                            // CopySave(true) runs only when the dialog returns true (accepted).
                            // Detaching the handler and clearing the channel working copy happen
                            // either way, including on cancel.
                            if ((bool)channelPresetWindow.ShowDialog())
                            {
                                vm.CopySave(true);
                            }
                            vm.RegistEventHandler -= me.ChannelSettingWindow_RegistChannel;
                            vm.ClearChannelsWork();
                        },
                        () => this.MeasurementViewModel.IsIdleAndConnected && !(MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD));
                }
                return this.showChannelPresetWindowCommand;
            }
        }

        /// <summary>
        /// ボタンコマンド - Open Simultaneous Setting Window
        /// </summary>
        private RelayCommand showSimultaneousSettingWindowCommand;

        /// <summary>
        /// ボタンコマンド - Open Simultaneous Setting Window
        /// </summary>
        public ICommand ShowSimultaneousSettingWindowCommand
        {
            get
            {
                if (this.showSimultaneousSettingWindowCommand == null)
                {
                    // The simultaneous setting dialog has the same enable rule as the channel
                    // setting dialog: idle and connected, CellQuarryMode, and not HDD.
                    this.showSimultaneousSettingWindowCommand = new RelayCommand(
                        () =>
                        {
                            var simultaneousSetingWindow = new SimultaneousSettingWindow();
                            simultaneousSetingWindow.Owner = Application.Current.MainWindow;
                            simultaneousSetingWindow.ShowDialog();
                        },
                        () => this.MeasurementViewModel.IsIdleAndConnected && this.ProtocolOperationMode == EProtocolOperationMode.CellQuarryMode
                              && !(MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD)
                    );
                }
                return this.showSimultaneousSettingWindowCommand;
            }
        }
        /// <summary>
        /// ボタンコマンド - Open Stitch Parameter Window
        /// </summary>
        private RelayCommand showStitchParameterWindowCommand; 
        /// <summary>
        /// コマンド - Open Stitch Parameter Window
        /// </summary>
        public ICommand ShowStitchParameterWindowCommand
        {
            get
            {
                if (this.showStitchParameterWindowCommand == null)
                {
                    // The stitch parameter dialog is built from the current protocol provider and
                    // system setting, with the same enable rule as the channel setting dialog.
                    this.showStitchParameterWindowCommand = new RelayCommand(
                        () =>
                        {
                            var window = new StitchParameterWindow(MainViewModel.Current.ProtocolProvider, MainViewModel.Current.SystemSetting);
                            window.Owner = Application.Current.MainWindow;
                            window.ShowDialog();
                        },
                        () => this.MeasurementViewModel.IsIdleAndConnected && this.ProtocolOperationMode == EProtocolOperationMode.CellQuarryMode
                              && !(MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD)
                    );
                }
                return this.showStitchParameterWindowCommand;
            }
        }

        /// <summary>
        /// ボタンコマンド - Open Edit Flat Field Correction Parameter Window
        /// </summary>
        private RelayCommand showEditFlatFieldCorrectionParameterWindowCommand;

        /// <summary>
        /// ボタンコマンド - Open Edit Flat Field Correction Parameter Window
        /// </summary>
        public ICommand ShowEditFlatFieldCorrectionParameterWindowCommand
        {
            get
            {
                if (this.showEditFlatFieldCorrectionParameterWindowCommand == null)
                {
                    // The flat field dialog receives the objective lens currently on the revolver.
                    // CanExecute requires a non-HDD status, a lens to be present and a measurement
                    // status of idle or initial, so the lens passed in is not null when the
                    // command was enabled.
                    this.showEditFlatFieldCorrectionParameterWindowCommand = new RelayCommand(
                        () =>
                        {
                            var editFlatFieldCorrectionParameterWindow = new FlatFieldParameterWindow(this.AppModel.SettingProvider, MainViewModel.Current.EquipmentProvider, MainViewModel.Current.ProtocolProvider, Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens);
                            editFlatFieldCorrectionParameterWindow.Owner = Application.Current.MainWindow;
                            editFlatFieldCorrectionParameterWindow.ShowDialog();
                        },
                        () => this.MeasurementContextViewModel.ProtocolStatus.Status != EProtocolStatus.HDD && Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens != null && this.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial()
                    );
                }
                return this.showEditFlatFieldCorrectionParameterWindowCommand;
            }
        }

        /// <summary>
        /// 連続撮影時、Flat Field Correctionの有無判定
        /// </summary>
        public bool IsFlatFieldCorrectionEnabled
        {
            get
            {
                // Read straight from the settings on each get, with no change notification and no
                // null check on AppModel.
                return this.AppModel.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter.IsFlatFieldCorrectionEnabled;
            }
        }

        /// <summary>
        /// ボタン制御 - Flat Field Calibration
        /// </summary>
        private RelayCommand<object> flatFieldCalibrationStartCommand;

        /// <summary>
        /// 親コマンドを保持する変数
        /// </summary>
        private FlatFieldCalibrationStartCommand flatFieldCalibrationStartCommandBase;

        /// <summary>
        /// 親コマンドを取得
        /// </summary>
        public IBatchExecutabule FlatFieldCalibrationStartCommandBase
        {
            get
            {
                // Null until FlatFieldCalibrationStartCommand has been read once, because the base
                // object is created only in that getter.
                return this.flatFieldCalibrationStartCommandBase;
            }
        }

        /// <summary>
        /// Flat Field Calibrationコマンド
        /// </summary>
        public ICommand FlatFieldCalibrationStartCommand
        {
            get
            {
                if (this.flatFieldCalibrationStartCommand == null)
                {
                    // The base command receives the context view model, the measurement setting
                    // source and the measurement view model as they are at first read.
                    this.flatFieldCalibrationStartCommandBase = new FlatFieldCalibrationStartCommand()
                    {
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = this.MeasurementViewModel
                    };
                    // Any change of measurement status or loader status re-queries CanExecute. The
                    // handlers read the command field when they fire, so it only needs to be
                    // assigned before the first status event. These subscriptions are never
                    // removed.
                    this.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<EMeasurementStatus> arg) => { this.flatFieldCalibrationStartCommand.RaiseCanExecuteChanged(); };
                    this.MeasurementContextViewModel.LoaderStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<ELoaderStatus> arg) => { this.flatFieldCalibrationStartCommand.RaiseCanExecuteChanged(); };

                    this.flatFieldCalibrationStartCommand = new RelayCommand<object>(this.flatFieldCalibrationStartCommandBase.Execute, this.flatFieldCalibrationStartCommandBase.CanExecute);
                }
                return this.flatFieldCalibrationStartCommand;
            }
        }

        /// <summary>
        /// ボタン制御 - Execute Dark Frame Acquisition
        /// </summary>
        private RelayCommand<object> darkFrameAcquisitionStartCommand;

        /// <summary>
        /// 親コマンドを保持する変数
        /// </summary>
        private DarkFrameAcquisitionStartCommand darkFrameAcquisitionStartCommandBase;

        /// <summary>
        /// Execute Dark Frame Acquisition
        /// </summary>
        public ICommand DarkFrameAcquisitionStartCommand
        {
            get
            {
                if (this.darkFrameAcquisitionStartCommand == null)
                {
                    // Created and wired in the same order as the flat field calibration command:
                    // base object with captured context, status subscriptions, then the
                    // RelayCommand.
                    this.darkFrameAcquisitionStartCommandBase = new DarkFrameAcquisitionStartCommand()
                    {
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = this.MeasurementViewModel
                    };
                    // Measurement and loader status changes trigger a requery so the button
                    // follows the base command's CanExecute as the instrument state moves.
                    this.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<EMeasurementStatus> arg) => { this.darkFrameAcquisitionStartCommand.RaiseCanExecuteChanged(); };
                    this.MeasurementContextViewModel.LoaderStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<ELoaderStatus> arg) => { this.darkFrameAcquisitionStartCommand.RaiseCanExecuteChanged(); };

                    this.darkFrameAcquisitionStartCommand = new RelayCommand<object>(this.darkFrameAcquisitionStartCommandBase.Execute, this.darkFrameAcquisitionStartCommandBase.CanExecute);
                }
                return this.darkFrameAcquisitionStartCommand;
            }
        }

        /// <summary>
        /// ボタン制御 - Affine Parameter Calculation
        /// </summary>
        private RelayCommand<object> affineParameterCalculationStartCommand;

        /// <summary>
        /// 親コマンドを保持する変数
        /// </summary>
        private AffineParameterCalculationStartCommand affineParameterCalculationStartCommandBase;

        /// <summary>
        /// 親コマンドを取得
        /// </summary>
        public IBatchExecutabule AffineParameterCalculationStartCommandBase
        {
            get
            {
                // Null until AffineParameterCalculationStartCommand has been read once, since the
                // base object is created only in that getter.
                return this.affineParameterCalculationStartCommandBase;
            }
        }
        
        /// <summary>
        /// Affine Parameter Calculationコマンド
        /// </summary>
        public ICommand AffineParameterCalculationStartCommand
        {
            get
            {
                if (this.affineParameterCalculationStartCommand == null)
                {
                    this.affineParameterCalculationStartCommandBase = new AffineParameterCalculationStartCommand()
                    {
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = this.MeasurementViewModel
                    };
                    // The same two status events drive requery for the affine calculation command,
                    // and they are also never unsubscribed.
                    this.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<EMeasurementStatus> arg) => { this.affineParameterCalculationStartCommand.RaiseCanExecuteChanged(); };
                    this.MeasurementContextViewModel.LoaderStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<ELoaderStatus> arg) => { this.affineParameterCalculationStartCommand.RaiseCanExecuteChanged(); };

                    this.affineParameterCalculationStartCommand = new RelayCommand<object>(this.affineParameterCalculationStartCommandBase.Execute, this.affineParameterCalculationStartCommandBase.CanExecute);
                }
                return this.affineParameterCalculationStartCommand;
            }
        }

        /// <summary>
        /// ボタン制御 - Batch Calibration
        /// </summary>
        private RelayCommand<object> batchCalibrationStartCommand;

        /// <summary>
        /// 親コマンドを保持する変数
        /// </summary>
        private BatchCalibrationStartCommand batchCalibrationStartCommandBase;

        /// <summary>
        /// Batch Calibrationコマンド
        /// </summary>
        public ICommand BatchCalibrationStartCommand
        {
            get
            {
                if (this.batchCalibrationStartCommand == null)
                {
                    // The batch calibration base command takes the same three dependencies as the
                    // single calibration commands, captured at first read.
                    this.batchCalibrationStartCommandBase = new BatchCalibrationStartCommand()
                    {
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = this.MeasurementViewModel
                    };
                    // Status-driven requery, matching the other calibration commands.
                    this.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<EMeasurementStatus> arg) => { this.batchCalibrationStartCommand.RaiseCanExecuteChanged(); };
                    this.MeasurementContextViewModel.LoaderStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<ELoaderStatus> arg) => { this.batchCalibrationStartCommand.RaiseCanExecuteChanged(); };

                    this.batchCalibrationStartCommand = new RelayCommand<object>(this.batchCalibrationStartCommandBase.Execute, this.batchCalibrationStartCommandBase.CanExecute);
                }
                return this.batchCalibrationStartCommand;
            }
        }

        /// <summary>
        /// DockManger登録コマンドデリゲート
        /// </summary>
        public Action<DockManagerContent> AddControlToDockManger { get; set; }

        /// <summary>
        /// ControlをDockMangerに登録するCommand
        /// </summary>
        private DelegateCommand<DockManagerContent> addControlToDockMangerCommand;

        /// <summary>
        /// ControlをDockMangerに登録するCommandを取得
        /// </summary>
        public ICommand AddControlToDockMangerCommand
        {
            get
            {
                if (this.addControlToDockMangerCommand == null)
                {
                    // Forwards the chosen dock content to AddControlToDockManger, which the owner
                    // must assign before the command runs. It is disabled while the protocol
                    // status is HDD.
                    this.addControlToDockMangerCommand = new DelegateCommand<DockManagerContent>(
                        (DockManagerContent paramter) => { this.AddControlToDockManger(paramter); },
                        (DockManagerContent paramter) => MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status != EProtocolStatus.HDD
                );
                }
                return this.addControlToDockMangerCommand;
            }
        }

        /// <summary>
        /// レイアウト変更コマンドデリゲート
        /// </summary>
        public Action<List<DockManagerContent>> ChangeLayoutToDockManeger { get; set; }

        /// <summary>
        /// リセコマンド-ChangeLayoutCommand
        /// </summary>
        private DelegateCommand<string> changeLayoutCommand;
        /// <summary>
        /// レイアウト切り替えコマンド
        /// </summary>
        public ICommand ChangeLayoutCommand
        {
            get
            {
                if (changeLayoutCommand == null)
                {
                    // Always enabled; the string parameter names a layout and is handled by
                    // ChangeLayout.
                    changeLayoutCommand = new DelegateCommand<string>(para => ChangeLayout(para), para => { return true; });
                }
                return changeLayoutCommand;
            }
        }

        /// <summary>
        /// レイアウト名に応じたコンテンツ一覧で
        /// DockPanelを切り替える
        /// </summary>
        /// <param name="para"></param>
        private void ChangeLayout(string para)
        {
            // Maps a layout name to the list of dock contents. "ImageMap" gives viewer and map;
            // "ImageChart" gives viewer, first thumbnail chart, gate chart and information;
            // "Chart" gives the three thumbnail charts and the gate chart; "Info" gives
            // information only. Any other name passes an empty list to ChangeLayoutToDockManeger.
            List<DockManagerContent> argact = new List<DockManagerContent>();
            if (para == "ImageMap")
            {
                argact.Add(DockManagerContent.ImageViewer);
                argact.Add(DockManagerContent.Map);
            }
            else if (para == "ImageChart")
            {
                argact.Add(DockManagerContent.ImageViewer);
                argact.Add(DockManagerContent.ThumbnailChart1);
                argact.Add(DockManagerContent.GateChart);
                argact.Add(DockManagerContent.Information);
            }
            else if (para == "Chart")
            {
                argact.Add(DockManagerContent.ThumbnailChart1);
                argact.Add(DockManagerContent.ThumbnailChart2);
                argact.Add(DockManagerContent.ThumbnailChart3);
                argact.Add(DockManagerContent.GateChart);
            }
            else if (para == "Info")
            {
                argact.Add(DockManagerContent.Information);
            }
            ChangeLayoutToDockManeger(argact);
        }

        #region Version Information

        /// <summary>
        /// ShowAboutDialogメッセージ
        /// </summary>
        public class ShowAboutDialogMessage : MessageBase
        {
            /// <summary>
            /// バージョン情報保持用プロパティ
            /// </summary>
            public VersionInfoCollecter VIC { get; set; }

            /// <summary>
            /// タイトル表示用プロパティ
            /// </summary>
            public string Title { get; set; }

        }

        /// <summary>
        /// ボタンコマンド-ShowAboutDialog
        /// </summary>
        private ICommand showAboutDialogCommand;

        /// <summary>
        /// ボタンコマンド - バージョン情報を表示するWindowOpen
        /// </summary>
        public ICommand ShowAboutDialogCommand
        {
            get
            {
                if (showAboutDialogCommand == null)
                {
                    // No CanExecute is given, so the about command is always available.
                    showAboutDialogCommand = new DelegateCommand(ShowAboutDialogCommand_Executed);
                }
                return showAboutDialogCommand;
            }
        }

        /// <summary>
        /// バージョン情報を表示ウインドウの生成
        /// </summary>
        private void ShowAboutDialogCommand_Executed()
        {
            // The four license flags are read through AppModel.CurrentInstance while the product
            // name and resources come from this.AppModel, so both must point at set-up settings.
            VersionInfoCollecter vic = new VersionInfoCollecter()
            {
                IsOffLineViewerMode = AppModel.CurrentInstance.SettingProvider.User.OtherUserParameters.IsOffLineViewerMode,
                IsFast100Timelapse = AppModel.CurrentInstance.SettingProvider.User.OtherUserParameters.IsUsingFast100TimeLapseEnabled,
                IsCEBrightField = AppModel.CurrentInstance.SettingProvider.User.OtherUserParameters.IsUsingCEBrightFieldEnabled,
                IsTargetSearch = AppModel.CurrentInstance.SettingProvider.User.OtherUserParameters.IsUsingImagingRangeSearchEnabled,
                ProductName = this.AppModel.SettingProvider.System.DeploySetting.ProductName,
            };

            //Resource設定instanceからpictの読込み
            foreach (var resource in this.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                // The first deploy resource whose name matches the AbtPict feature sets the
                // picture; later matches are ignored because the picture is already set. The path
                // is built relative to "../../Resources/".
                if (resource.Name == EResourceFeature.AbtPict.ToString())
                {
                    if (vic.ResourcePict == null)
                    {
                        vic.ResourcePict = "../../Resources/" + resource.FileName;
                    }
                }
            }
            //DefaultImage
            if (vic.ResourcePict == null)
            {
                // With no matching resource, the default logo file is used, so the dialog always
                // gets a picture path.
                vic.ResourcePict = "../../Resources/DefaultLogo_W260.png";
            }
            // The dialog is not opened here. The message goes through the messenger, and whatever
            // recipient is registered for ShowAboutDialogMessage shows it with the title "<product
            // name> Version Information".
            MessengerInstance.Send(new ShowAboutDialogMessage() { VIC = vic, Title = this.AppModel.SettingProvider.System.DeploySetting.ProductName + " Version Information" });

        }

        /// <summary>
        /// ボタン制御 - Execute Self Diagnosis
        /// </summary>
        private SelfDiagnosisCommand selfDiagnosisCommand;

        /// <summary>
        /// Execute SelfDiagnosisCommand command.
        /// </summary>
        public SelfDiagnosisCommand SelfDiagnosisCommand
        {
            get
            {
                if (selfDiagnosisCommand == null)
                {
                    // On first read the diagnosis command receives both device managers, the
                    // equipment configuration and the protocol provider, then is registered with
                    // MainCommands.AppendUpdateableCommands. The concrete type is returned, not an
                    // ICommand.
                    selfDiagnosisCommand = new SelfDiagnosisCommand();
                    selfDiagnosisCommand.DeviceManager = this.DeviceManager;
                    selfDiagnosisCommand.ExtendedDeviceManager = MainViewModel.Current.ExtendedDeviceManager;
                    selfDiagnosisCommand.EquipmentConfiguration = MainViewModel.Current.AppModel.EquipmentProvider.Config;
                    selfDiagnosisCommand.ProtocolProvider = MainViewModel.Current.ProtocolProvider;
                    MainViewModel.Current.MainCommands.AppendUpdateableCommands(selfDiagnosisCommand);
                }
                return selfDiagnosisCommand;
            }
        }

        /// <summary>
        /// ボタン制御 - Execute Simple Diagnosis
        /// </summary>
        private SimpleDiagnosisCommand simpleDiagnosisCommand;

        /// <summary>
        /// Execute SimpleDiagnosisCommand command.
        /// </summary>
        public SimpleDiagnosisCommand SimpleDiagnosisCommand
        {
            get
            {
                if (simpleDiagnosisCommand == null)
                {
                    // Set up like the self diagnosis command, but with the simple diagnosis
                    // parameters from the system setting in place of the protocol provider and
                    // extended device manager.
                    simpleDiagnosisCommand = new SimpleDiagnosisCommand();
                    simpleDiagnosisCommand.DeviceManager = this.DeviceManager;
                    simpleDiagnosisCommand.EquipmentConfiguration = MainViewModel.Current.AppModel.EquipmentProvider.Config;
                    simpleDiagnosisCommand.SimpleDiagnosisParameter = MainViewModel.Current.SystemSetting.SimpleDiagnosisParameter;
                    MainViewModel.Current.MainCommands.AppendUpdateableCommands(simpleDiagnosisCommand);
                }
                return simpleDiagnosisCommand;
            }
        }

        /// <summary>
        /// IsVisibleSimpleDiagnosis - SimpleDiagnosis MenuのVisible
        /// </summary>
        public bool IsVisibleSimpleDiagnosis
        {
            get
            {
                // Hidden when either the system setting or its simple diagnosis parameter is
                // missing; otherwise the parameter's IsEnabled flag decides.
                var param = MainViewModel.Current.SystemSetting?.SimpleDiagnosisParameter;
                if (param == null)
                {
                    return false;
                }

                return param.IsEnabled;
            }
        }

        /// <summary>
        /// ボタン制御 - Make System Analysis Report
        /// </summary>
        private MakeSystemAnalysisReportCommand makeSystemAnalysisReportCommand;

        /// <summary>
        /// Make System Analysis Report command.
        /// </summary>
        public MakeSystemAnalysisReportCommand MakeSystemAnalysisReport
        {
            get
            {
                if (makeSystemAnalysisReportCommand == null)
                {
                    // Registered with MainCommands.AppendUpdateableCommands on creation, like the
                    // diagnosis commands.
                    makeSystemAnalysisReportCommand = new MakeSystemAnalysisReportCommand();
                    MainViewModel.Current.MainCommands.AppendUpdateableCommands(makeSystemAnalysisReportCommand);
                }
                return makeSystemAnalysisReportCommand;
            }
        }

        /// <summary>
        /// ボタンコマンド-ShowIM
        /// </summary>
        private ICommand showIMCommand;

        /// <summary>
        /// ボタンコマンド - オペレーション マニュアル（IM）を表示するExplorerを起動する
        /// </summary>
        public ICommand ShowIMCommand
        {
            get
            {
                if (this.showIMCommand == null)
                {
                    // Both delegates call GetIMDir, so the manual folder is looked up again each
                    // time the command is evaluated or run.
                    this.showIMCommand = new DelegateCommand(ShowIMCommand_Executed, ShowIMCommand_CanExecuted);
                }
                return this.showIMCommand;
            }
        }

        /// <summary>
        /// IMファイルが格納されているフォルダ名を取得
        /// </summary>
        private static string GetIMDir()
        {
            // Returns the first desktop subfolder whose name contains "Manual", or null if there
            // is none. With folders such as "User Manual" and "Manual_Old", whichever the file
            // system lists first is used.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string[] dirs = Directory.GetDirectories(path, "*Manual*");
            if (0 == dirs.Length)
            {
                return null;
            }
            return dirs[0];
        }

        /// <summary>
        /// ExcecutedでExplorerを起動
        /// </summary>
        private void ShowIMCommand_Executed()
        {
            // Opens the folder found at execution time in Explorer.
            ExplorerLauncher.Launch(GetIMDir());
        }

        private bool ShowIMCommand_CanExecuted()
        {
            // Enabled only while such a folder exists; each evaluation enumerates the desktop
            // folder.
            return !string.IsNullOrEmpty(GetIMDir());
        }
        #endregion
        #region Debug Operation
        /// <summary>
        /// DebugMenu表示ボタンコマンド
        /// </summary>
        private ICommand switchDebugMenuVisibilityCommand;
        /// <summary>
        /// DebugMenu表示ボタンコマンド
        /// </summary>
        public ICommand SwitchDebugMenuVisibilityCommand
        {
            get
            {
                if (this.switchDebugMenuVisibilityCommand == null)
                {
                    this.switchDebugMenuVisibilityCommand = new DelegateCommand(
                        () =>
                        {
                            // Flips the flag; the setter raises the change notification so the
                            // debug menu shows or hides.
                            HasDebugMenuShow = !HasDebugMenuShow;
                        });
                }
                return this.switchDebugMenuVisibilityCommand;
            }
        }

        /// <summary>
        /// デバッグメニューが表示されているか
        /// </summary>
        bool hasDebugMenuShow;
        /// <summary>
        /// デバッグメニューが表示されているか
        /// </summary>
        public bool HasDebugMenuShow
        {
            get { return this.hasDebugMenuShow; }
            // The notification is raised on every assignment, even when the value does not change.
            set { this.hasDebugMenuShow = value; this.RaisePropertyChanged("HasDebugMenuShow"); }
        }

        /// <summary>
        /// デバッグメニューを表示する
        /// </summary>
        private ICommand showDebugWindowCommand;
        /// <summary>
        /// デバッグメニューを表示する
        /// </summary>
        public ICommand ShowDebugWindowCommand
        {
            get
            {
                if (this.showDebugWindowCommand == null)
                {
                    this.showDebugWindowCommand = new DelegateCommand(
                        () =>
                        {
                            // One debug window is reused while it is loaded. Once it has been
                            // closed, IsLoaded is false and a new window is created, not shown in
                            // the taskbar and owned by the main window.
                            if (this.debugWindow == null || !this.debugWindow.IsLoaded)
                            {
                                this.debugWindow = new DebugWindow();
                                this.debugWindow.ShowInTaskbar = false;
                                this.debugWindow.Owner = Application.Current.MainWindow;
                            }
                            // Modeless Show; running the command while the window is already open
                            // just calls Show on the same window again.
                            debugWindow.Show();
                        }
                        );
                }
                return this.showDebugWindowCommand;
            }
        }

        /// <summary>
        /// DebugWindow
        /// </summary>
        DebugWindow debugWindow;

        /// <summary>
        /// robot操作を行うためのCommand
        /// </summary>
        RobotCommand robotCommandBase;

        /// <summary>
        /// robot操作を行うためのCommand
        /// </summary>
        RelayCommand<object> robotCommand;

        /// <summary>
        /// robot操作を行うためのCommand
        /// </summary>
        public ICommand RobotCommand
        {
            get
            {
                if (this.robotCommand == null)
                {
                    // The robot command gets the settings, the context view model, the measurement
                    // setting source and the target search provider, captured at first read.
                    this.robotCommandBase = new RobotCommand()
                    {
                        SettingProvider = this.SettingProvider,
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        TargetSearchProvider = this.AppModel.TargetSearchMeasurementProvider,
                    };
                    // As with the calibration commands, measurement and loader status changes
                    // trigger a CanExecute requery.
                    this.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<EMeasurementStatus> arg) => { this.robotCommand.RaiseCanExecuteChanged(); };
                    this.MeasurementContextViewModel.LoaderStatus.SatusChanged +=
                        (object sender, SatusChangedEventArg<ELoaderStatus> arg) => { this.robotCommand.RaiseCanExecuteChanged(); };

                    this.robotCommand = new RelayCommand<object>(this.robotCommandBase.Execute, this.robotCommandBase.CanExecute);
                }
                return this.robotCommand;
            }
        }

        /// <summary>
        /// set serial port operation
        /// </summary>
        private ICommand setSerialPortCommand;
        /// <summary>
        /// set serial port operation
        /// </summary>
        public ICommand SetSerialPortCommand
        {
            get
            {
                if (this.setSerialPortCommand == null)
                {
                    // No CanExecute is given; the string parameter is "True" to open or "False" to
                    // close the serial port.
                    this.setSerialPortCommand = new DelegateCommand<string>(SetSerialPortCommand_Executed);
                }
                return this.setSerialPortCommand;
            }
        }

        /// <summary>
        /// debug予備機能用処理
        /// </summary>
        private void SetSerialPortCommand_Executed(string param)
        {
            // Does nothing until the connection manager source has been initialized.
            if (!this.ConnectionManagerViewModel.Source.IsIntialized)
            {
                return;
            }

            // Boolean.Parse accepts "True" or "False" in any letter case; any other text throws a
            // FormatException.
            if (Boolean.Parse(param))
            {
                // Port name and baud rate come from the system serial settings, and the
                // dummy-device flag comes from the user debug parameters.
                string port = AppModel.CurrentInstance.SettingProvider.System.SerialCommunication.SerialPort;
                int baudRate = AppModel.CurrentInstance.SettingProvider.System.SerialCommunication.BaudRate;
                EMachineType machineType = MainViewModel.Current.EquipmentProvider.MachineType;
                bool useDummySerialDevices = AppModel.CurrentInstance.SettingProvider.User.DebugParameter.UseDummySerialDevices;

                // InitSerialDevice opens the port, or the emulator of this machine type with dummy devices.
                ConnectionManagerViewModel.Source.InitSerialDevice(useDummySerialDevices, port, baudRate, MainViewModel.Current.EquipmentProvider);
                // Environment watching starts only after the serial devices are initialized, then
                // IsPortOpened is set so bound controls update.
                MainViewModel.Current.EquipmentStatusViewModel.StartWatchEnvironment();
                this.IsPortOpened = true;
            }
            else
            {
                // When closing, environment watching is stopped before the port is closed.
                MainViewModel.Current.EquipmentStatusViewModel.StopWatchEnvironment();
                ConnectionManagerViewModel.Source.PortClose();
                this.IsPortOpened = false;
            }
        }


        /// <summary>
        /// デバッグ用途限定　シリアルポートが開いているかどうか
        /// </summary>
        private bool isPortOpened = false;

        /// <summary>
        /// デバッグ用途限定　シリアルポートが開いているかどうか
        /// </summary>
        public bool IsPortOpened
        {
            get
            {
                return isPortOpened;
            }
            set
            {
                // Raises both names because IsPortClosed is computed from the same field.
                isPortOpened = value;
                RaisePropertyChanged("IsPortOpened");
                RaisePropertyChanged("IsPortClosed");
            }
        }

        /// <summary>
        /// デバッグ用途限定　シリアルポートが開いているかどうか (viewからbindingした時にConverterに直接食わないBooleanにするため)
        /// </summary>
        public bool IsPortClosed
        {
            get
            {
                // The inverse of isPortOpened, offered as its own bindable property.
                return !isPortOpened;
            }
            set
            {
                isPortOpened = !value;
                RaisePropertyChanged("IsPortClosed");
            }
        }

        /// <summary>
        /// Holds the stage center adjustment window while it is open. CanExecute requires it to be
        /// null, which allows one window at a time, and the Closed handler sets it back to null.
        /// </summary>
        private StageCenterAdjustView stageCenterAdjustView;

        private DelegateCommand stageCenterAdjustViewCommand;

        public ICommand StageCenterAdjustViewCommand
        {
            get
            {
                return this.stageCenterAdjustViewCommand ?? (this.stageCenterAdjustViewCommand = new DelegateCommand(() =>
                {
                    // The auto-focus unit flag is saved to tempIsAutoFocusUnit before being turned
                    // off, so StageCenterAdjustView_Closed can restore the earlier value. Swapping
                    // these two steps would lose it.
                    this.tempIsAutoFocusUnit = this.EquipmentConfiguration.OptionUnitsICM.IsAutoFocusUnit;
                    this.EquipmentConfiguration.OptionUnitsICM.IsAutoFocusUnit = false; //AF中止

                    // The live viewer and, further down, the Z range view model enter stage adjust
                    // mode; the Closed handler clears both.
                    this.ViewerViewModel.LiveViewerViewModel.IsStageAdjustMode = true;//AF中止

                    // The sample height passed to the window is the selected container's offset
                    // from the observation origin plus the general dish bottom offset, in mm; for
                    // example an offset of 2.0 mm and a bottom offset of 0.5 mm give 2.5 mm.
                    decimal sampletolem_mm = this.MeasurementContextViewModel.SelectedSampleContainer.OffsetFromObservOrigin_mm + Dish.GeneralDishesBottomOffset_mm;
                    var device = this.DeviceManager;
                    // The device utility memory is reloaded and the stage's per-coordinate AF
                    // offset dictionary is cleared before the adjustment window opens.
                    device.DeviceUtility.LoadMemory();
                    device.StageModel.CoordAFOffsetDicClear(true);

                    ZPositionMotorWrap.CurrentFieldsAFZeroPosition_mm = null;    // Do not move to AF zero position when LoadSample2WA
                    // The window is modeless and owned by the main window; the Closed handler is
                    // attached before Show so cleanup always runs.
                    this.stageCenterAdjustView = new StageCenterAdjustView(this.MeasurementViewModel, this.ViewerViewModel, sampletolem_mm) { Owner = Application.Current.MainWindow };
                    this.stageCenterAdjustView.Closed += StageCenterAdjustView_Closed;
                    this.stageCenterAdjustView.Show();

                    this.ZRangeViewModel.IsStageAdjustMode = true; //AF中止
                }, () =>
                {
                    // 本来は、MainViewModel.Current.CommonMessageDecision()を使用するのがベストであるが、このコマンドはメニューの方が先に起動しているため例外的に同等操作たればおｋ
                    bool isIdleOK = MainViewModel.Current.MeasurementViewModel.IsIdle && this.ProtocolOperationMode == EProtocolOperationMode.CellQuarryMode;

                    // isOK1 requires the selected container to be a Dish and no adjustment window
                    // to be open. isOK2 requires a Standard or CollectingStage96 attachment, and
                    // isOK3 requires an additional attachment whose ID is a center slide jig. The
                    // command is enabled when idle in CellQuarryMode with isOK1 and either isOK2
                    // or isOK3.
                    bool isOK1 = this.MeasurementContextViewModel.SelectedSampleContainer is Dish && (this.stageCenterAdjustView == null);

                    var attachment = MeasurementContextViewModel.AttachmentProvider.Attachment;
                    var additionalAttachment = MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;
                    bool isOK2 = attachment != null && (attachment.AttachmentType == EAttachmentType.Standard || attachment.AttachmentType == EAttachmentType.CollectingStage96);
                    bool isOK3 = additionalAttachment != null && AdditionalAttachment.IsCenterSlideJigID(additionalAttachment.ID);

                    return isIdleOK && isOK1 && (isOK2 || isOK3);
                }));
            }
        }

        /// <summary>
        /// JIG(Regarded as Jig同等操作)モードが有効ならばtrue
        /// </summary>
        public bool IsRegardedJIG
        {
            // The value lives on the context view model. Setting it clears the attachment, the
            // selected sample container and the attachment loading status, so the attachment has
            // to be loaded again after each change.
            get { return this.MeasurementContextViewModel.IsRegardedJIG; }
            set
            {
                this.MeasurementContextViewModel.IsRegardedJIG = value;
                this.RaisePropertyChanged("IsRegardedJIG");
                MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.SetAttachment(null, null);
                MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status = EChamjberLoadingStatus.Unloaded;
            }
        }

        /// <summary>
        /// Regard as Jigを実行するコマンド
        /// </summary>
        private DelegateCommand regardAsJIGCommand;

        /// <summary>
        /// Regard as Jigを実行するコマンド
        /// Unused
        /// </summary>
        public ICommand RegardAsJIGCommand
        {
            get
            {
                // The execute body is empty. CanExecute requires an idle measurement and a present
                // attachment whose type is JIG or CollectingStage96, or an additional attachment
                // that is a center slide jig.
                return this.regardAsJIGCommand ?? (this.regardAsJIGCommand = new DelegateCommand(() =>
                {
                }, () =>
                {
                    return MainViewModel.Current.MeasurementViewModel.IsIdle
                        && MeasurementContextViewModel.AttachmentProvider.Attachment != null
                        && (MeasurementContextViewModel.AttachmentProvider.AttachmentType == EAttachmentType.JIG
                        || MeasurementContextViewModel.AttachmentProvider.AttachmentType == EAttachmentType.CollectingStage96
                        || (MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment != null
                        && AdditionalAttachment.IsCenterSlideJigID(MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment.ID)));
                }));
            }
        }

        /// <summary>
        /// SaageAdjustモードを変える
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void StageCenterAdjustView_Closed(object sender, EventArgs args)
        {
            // Reverses the setup in the command: both stage adjust flags are cleared and the saved
            // auto-focus unit flag is restored.
            this.ZRangeViewModel.IsStageAdjustMode = false; //AF中止
            this.ViewerViewModel.LiveViewerViewModel.IsStageAdjustMode = false; //AF中止

            this.EquipmentConfiguration.OptionUnitsICM.IsAutoFocusUnit = this.tempIsAutoFocusUnit; //AF中止

            (sender as StageCenterAdjustView).Closed -= this.StageCenterAdjustView_Closed;
            // Unhooking and clearing the field lets StageCenterAdjustViewCommand become enabled
            // again.
            this.stageCenterAdjustView = null;
        }

        /// <summary>
        /// ステージセンター調整中に退避しておくAFユニット設定
        /// </summary>
        private bool tempIsAutoFocusUnit;

        /// <summary>
        /// JigModeを変更するコマンド
        /// </summary>
        private RelayCommand<object> jigModeChangeCommand;
        public ICommand JigModeChangeCommand
        {
            get
            {
                // The parameter's text is parsed as a JigModeType member name; a name that is not
                // a member makes Enum.Parse throw. Enabled only when idle in CellQuarryMode.
                return this.jigModeChangeCommand ?? (this.jigModeChangeCommand = new RelayCommand<object>((object item) =>
                {
                    this.JigMode = (JigModeType)Enum.Parse(typeof(JigModeType), item.ToString());
                }, (object item) =>
                {
                    return MainViewModel.Current.MeasurementViewModel.IsIdle && this.ProtocolOperationMode == EProtocolOperationMode.CellQuarryMode;
                }));
            }
        }

        /// <summary>
        /// もととなるオブジェクト変更
        /// </summary>
        public JigModeType JigMode
        {
            get
            {
                // A pass-through to the equipment status view model; this class stores no copy and
                // raises JigMode on itself after writing.
                return MainViewModel.Current.EquipmentStatusViewModel.JigMode;
            }
            set
            {
                MainViewModel.Current.EquipmentStatusViewModel.JigMode = value;
                this.RaisePropertyChanged("JigMode");
            }
        }

        /// <summary>
        /// Jigの使用が有効かどうかの取得
        /// </summary>
        public bool IsEnabledCenterJig
        {
            get
            {
                return MainViewModel.Current.MeasurementViewModel.IsIdle;
            }
        }

        /// <summary>
        /// 状態の取得
        /// </summary>
        public bool IsIdle
        {
            get
            {
                return MainViewModel.Current.MeasurementViewModel.IsIdle;
            }
        }

        /// <summary>
        /// Maintenanceメニュー表示ボタンコマンド
        /// </summary>
        private RelayCommand switchMaintenanceMenuVisibilityCommand;

        /// <summary>
        /// 親コマンドを保持する変数
        /// </summary>
        private SwitchMaintenanceMenuVisibilityCommand switchMaintenanceMenuVisibilityCommandBase;

        /// <summary>
        /// Switch Maintenance Menu Visibility
        /// </summary>
        public ICommand SwitchMaintenanceMenuVisibilityCommand
        {
            get
            {
                if (this.switchMaintenanceMenuVisibilityCommand == null)
                {
                    this.switchMaintenanceMenuVisibilityCommandBase = new SwitchMaintenanceMenuVisibilityCommand();
                    // The base object is created once and wrapped with its parameterless Execute
                    // and CanExecute.
                    this.switchMaintenanceMenuVisibilityCommand = new RelayCommand(this.switchMaintenanceMenuVisibilityCommandBase.Execute, this.switchMaintenanceMenuVisibilityCommandBase.CanExecute);
                }
                return this.switchMaintenanceMenuVisibilityCommand;
            }
        }

        #endregion

        #region Analysis

        /// <summary>
        /// IsAnalysisEnabled - AppConfig 値
        /// </summary>
        private bool isAnalysisEnabled;
        /// <summary>
        /// IsAnalysisEnabled - AppConfig 値
        /// </summary>
        public bool IsAnalysisEnabled
        {
            get { return this.isAnalysisEnabled; }
            set
            {
                // The analysis flags are plain notifying properties; their values are assigned
                // from outside this class.
                this.isAnalysisEnabled = value;
                this.RaisePropertyChanged("IsAnalysisEnabled");
            }
        }

        /// <summary>
        /// IsAnalysisFeatureEnabled - AnalysisFeatureの有効判定
        /// </summary>
        private bool isAnalysisFeatureEnabled;
        /// <summary>
        /// IsAnalysisFeatureEnabled - AnalysisFeatureの有効判定
        /// </summary>
        public bool IsAnalysisFeatureEnabled
        {
            get { return this.isAnalysisFeatureEnabled; }
            set
            {
                this.isAnalysisFeatureEnabled = value;
                this.RaisePropertyChanged("IsAnalysisFeatureEnabled");
            }
        }
        /// <summary>
        /// IsVisibleFeatureTable - FeatureTableの表示不可/可 - 判定
        /// </summary>
        private bool isVisibleFeatureTable;
        /// <summary>
        /// IsVisibleFeatureTable - FeatureTableの表示不可/可 - 判定
        /// </summary>
        public bool IsVisibleFeatureTable
        {
            get { return this.isVisibleFeatureTable; }
            set
            {
                this.isVisibleFeatureTable = value;
                this.RaisePropertyChanged("IsVisibleFeatureTable");
            }
        }

        #endregion
        /// <summary>
        /// IsExternalControlEnabled External Control Settingメニュの押下判定
        /// </summary>
        public bool IsExternalControlEnabled
        {
            get
            {
                // Read from the system setting on each get, with no change notification.
                return MainViewModel.Current.SystemSetting.ExternalControlSetting.IsEnabled;
            }
        }

        /// <summary>
        /// MeasurementMode
        /// </summary>
        private string measurementMode;
        /// <summary>
        /// MeasurementMode
        /// </summary>
        public string MeasurementMode
        {
            get { return this.measurementMode; }
            set
            {
                this.measurementMode = value;
                this.RaisePropertyChanged("MeasurementMode");
            }
        }
        /// <summary>
        /// シリアル通信モニタフィールド
        /// </summary>
        private SerialComToolWindow serialComToolView;
        /// <summary>
        /// The gas mixer monitor window is tracked in its own field so it can be open at the same
        /// time as the main serial monitor.
        /// </summary>
        private SerialComToolWindow gmComToolView;

        private RelayCommand serialComToolViewShowCommand;
        /// <summary>
        /// シリアル通信モニタ - 表示ボタンコマンド
        /// </summary>
        public ICommand SerialComToolViewShowCommand
        {
            get
            {
                if (this.serialComToolViewShowCommand == null)
                {
                    // Opens a modeless serial monitor on the device manager's remote device. The
                    // enable check allows one window at a time, and serialComTool_Closed clears
                    // the field.
                    this.serialComToolViewShowCommand = new RelayCommand(
                        () =>
                        {
                            //シリアル通信Tool
                            this.serialComToolView = new SerialComToolWindow(this.DeviceManager.RemoteDevice, false);
                            this.serialComToolView.Owner = Application.Current.MainWindow;
                            this.serialComToolView.Closed += this.serialComTool_Closed;
                            this.serialComToolView.Show();
                        },
                         () => { return this.serialComToolView == null; }
                    );
                }
                return this.serialComToolViewShowCommand;
            }
        }

        /// <summary>
        /// シリアル通信Tool閉じた時の処理
        /// </summary>
        private void serialComTool_Closed(object sender, System.EventArgs e)
        {
            // Unhooks itself and clears the field so the command is enabled again.
            var window = sender as SerialComToolWindow;
            window.Closed -= this.serialComTool_Closed;
            // 閉じた時に次回起動できるようにnullを設定する
            this.serialComToolView = null;
        }

        private RelayCommand cscmComToolViewShowCommand;
        /// <summary>
        /// CSCMシリアル通信モニタ - 表示ボタンコマンド
        /// </summary>
        public ICommand CSCMComToolViewShowCommand
        {
            get
            {
                if (this.cscmComToolViewShowCommand == null)
                {
                    this.cscmComToolViewShowCommand = new RelayCommand(
                        () =>
                        {
                            //CSCMシリアル通信Tool
                            this.MessengerInstance.Send<NotificationMessage>(new NotificationMessage("ShowCSCMComTool"));
                        },
                         () => { return this.serialComToolView == null; }
                    );
                }
                return this.cscmComToolViewShowCommand;
            }
        }

        private RelayCommand gmComToolViewShowCommand;
        /// <summary>
        /// GMシリアル通信モニタ - 表示ボタンコマンド
        /// </summary>
        public RelayCommand GMComToolViewShowCommand
        {
            get
            {
                return this.gmComToolViewShowCommand ?? (this.gmComToolViewShowCommand = new RelayCommand(
                        () =>
                        {
                            // The gas mixer comes from the handling device manager when one
                            // exists, otherwise from the extended device manager. It is unwrapped
                            // with ISerialDevice.GetDevice and cast to RemoteDeviceSerial.
                            RemoteDeviceSerial rd = null;
                            if (this.ConnectionManagerViewModel.Source.HandlingDeviceManager != null)
                            {
                                rd = (((IHandlingDeviceFunctions)this.ConnectionManagerViewModel.Source.HandlingDeviceManager).GasMixer as ISerialDevice).GetDevice() as RemoteDeviceSerial;
                            }
                            else if (this.ConnectionManagerViewModel.Source.ExtendedDeviceManager != null)
                            {
                                rd = (this.ConnectionManagerViewModel.Source.ExtendedDeviceManager.DeviceGasMixer as ISerialDevice).GetDevice() as RemoteDeviceSerial;
                            }

                            // When no serial remote device is found, nothing is shown and
                            // gmComToolView stays null.
                            if (rd != null)
                            {
                                //GMシリアル通信Tool
                                this.gmComToolView = new SerialComToolWindow(rd, true);
                                this.gmComToolView.Owner = Application.Current.MainWindow;
                                this.gmComToolView.Closed += this.GMComTool_Closed;
                                this.gmComToolView.Show();
                            }
                        },
                         () => { return this.gmComToolView == null && this.ConnectionManagerViewModel.Source.ExtendedDeviceManager?.DeviceGasMixer != null; }
                ));
            }
        }

        /// <summary>
        /// GMシリアル通信Tool閉じた時の処理
        /// </summary>
        private void GMComTool_Closed(object sender, System.EventArgs e)
        {
            // Unhooks itself and clears the field so the gas mixer monitor can be opened again.
            var window = sender as SerialComToolWindow;
            window.Closed -= this.GMComTool_Closed;

            // 閉じた時に次回起動できるようにnullを設定する
            this.gmComToolView = null;
        }

        /// <summary>
        /// ターゲット検索を行わず、現視野のターゲットのみ追加
        /// </summary>
        private RelayCommand addTargetsOfCurrentFieldCommand;
        /// <summary>
        /// ターゲット検索を行わず、現視野のターゲットのみ追加
        /// </summary>
        public RelayCommand AddTargetsOfCurrentFieldCommand
        {
            get
            {
                // Always enabled; the work is done in AddTargetsOfCurrentField.
                return this.addTargetsOfCurrentFieldCommand ?? (this.addTargetsOfCurrentFieldCommand = new RelayCommand(
                        () =>
                        {
                            this.AddTargetsOfCurrentField();
                        },
                        () =>
                        {
                            return true;
                        }
                ));
            }
        }

        /// <summary>
        /// エリアに入っている視野を順次List追加する
        /// </summary>
        private void AddTargetsOfCurrentField()
        {
            // All existing sampling targets are removed first, so the list ends up holding only
            // the fields collected here.
            MainViewModel.Current.CellSamplerViewModel.TargetRemoveAllCommand.Execute(null);

            // The current protocol is read in place and only read; the well plate data is not
            // changed here.
            ImagingProtocol protocol = MainViewModel.Current.MeasurementSetting.Protocol;  // Clone() なし: ウェルプレート情報は絶対に書き換えない
            List<Tuple<int, int, decimal, decimal>> targets = new List<Tuple<int, int, decimal, decimal>>();

            foreach (Well well in protocol.Wells)
            {
                // With UsesSameSettingParWell, each enabled well takes its areas from the shared
                // SameSetting while keeping its own number, and disabled wells are skipped.
                // Without it, each well's own areas are used whatever its IsEnabled value.
                Well targetWell = protocol.Wells.UsesSameSettingParWell ? protocol.Wells.SameSetting : well;  // 全視野共通設定
                if (protocol.Wells.UsesSameSettingParWell && !well.IsEnabled)
                {
                    continue; // UsesSameSettingParWellが有効で、Wellが無効の場合は何もしない
                }

                foreach (Area area in targetWell.Areas)
                {
                    // serialNumbers gives the well-wide serial field index for each field position
                    // in the area. If an area's three fields map to [4, 5, 6], the targets get
                    // field indexes 4, 5 and 6.
                    List<int> serialNumbers = targetWell.GetSerialFieldIndexesOnArea(area);

                    int fieldIndex = 0;
                    foreach (Field field in area.Fields)
                    {
                        // Each target holds the well number, the serial field index and the
                        // field's X and Y.
                        Tuple<int, int, decimal, decimal> target = new Tuple<int, int, decimal, decimal>(well.Number, serialNumbers[fieldIndex], field.X, field.Y);
                        targets.Add(target);

                        fieldIndex++;
                    }
                }
            }
            // Every target gets the same Z: the absolute center of the protocol's Z setting.
            var absZ = protocol.ZSetting.CenterAbs_um;
            foreach (var item in targets)
            {
                var iWellID = item.Item1;  //view側でWellID、WellIDはインデックスでは無い
                int iFldIndex = item.Item2; //既にインデックスな筈
                decimal pointX = item.Item3;
                decimal pointY = item.Item4;
                string barcode = "";
                // Only points that the sampling restriction model accepts as a center point are
                // added, each with an empty barcode and the current time.
                if (MainViewModel.Current.SamplingRestrictedModel.IsEnableCenterPoint(iWellID, pointX, pointY))
                {
                    MainViewModel.Current.CellSamplerViewModel.AddSamplingTarget(iWellID, iFldIndex, null, pointX, pointY, absZ, barcode, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// ボタン制御 -　検出チェック
        /// </summary>
        private RelayCommand tipDetectToolViewShowCommand;
        /// <summary>
        /// ボタンコマンド - 検出チェック
        /// </summary>
        public RelayCommand TipDetectToolViewShowCommand
        {
            get
            {
                return this.tipDetectToolViewShowCommand ?? (this.tipDetectToolViewShowCommand = new RelayCommand(
                        () =>
                        {
                            // The checks run in order and each failure shows a message and stops.
                            // First the target list must be non-empty; the tab then switches to
                            // index 2 before the holder type, container and sampling mode are
                            // checked.
                            if (CellSamplerViewModel.GetCurrentInstance().TargetList.Count == 0)
                            {
                                MessageBox.Show(Resources.MSG_MENU_TipDetectMSG1);
                                return;
                            }

                            // タブを取得済みリストに移動する
                            MainViewModel.Current.ControlPanelSelectedTabIndex = 2;

                            // Only 96- or 48-position tip holders are accepted.
                            if (MainViewModel.Current.TipSampleLoaderViewModel.SelectedHolder != EHandlingSampleContainerType.TipHolder96
                                && MainViewModel.Current.TipSampleLoaderViewModel.SelectedHolder != EHandlingSampleContainerType.TipHolder48)
                            {
                                MessageBox.Show(Resources.MSG_MENU_TipDetectMSG2);
                                return;
                            }

                            if (MainViewModel.Current.TipSampleLoaderViewModel.SelectedContainer == null)
                            {
                                MessageBox.Show(Resources.MSG_MENU_TipDetectMSG3);
                                return;
                            }

                            // サンプル指定採取、白金耳採取、ピンセット採取、懸濁液採取の場合は何もしない
                            if (!(MainViewModel.Current.CellSamplerViewModel.SamplingMode == CellSamplingMode.CanvasLoop || MainViewModel.Current.CellSamplerViewModel.SamplingMode == CellSamplingMode.Rescue)
                                    || !MainViewModel.Current.CellSamplerViewModel.DoPool)
                            {
                                MessageBox.Show(Resources.MSG_MENU_TipDetectMSG4);
                                return;
                            }

                            // 処理開始
                            var executeWindow = new TipDetectCheckerExecuteWindow();
                            var executeVM = new TipDetectCheckerExecuteViewModel();
                            executeWindow.Owner = Application.Current.MainWindow;
                            executeWindow.DataContext = executeVM;
                            executeWindow.ShowDialog();
                            executeVM.Dispose();
                        },
                         () => { return this.MeasurementViewModel.IsIdleAndConnected && this.MeasurementViewModel.IsSS && MainViewModel.Current.ChannelAcquisitionSettingViewModel.IsAvailableAllChannel; }
                ));
            }
        }


        /// <summary>
        /// ボタン制御 - 結果表示
        /// </summary>
        private RelayCommand tipDetectResultViewShowCommand;
        /// <summary>
        /// ボタンコマンド - 結果表示
        /// </summary>
        public RelayCommand TipDetectResultViewShowCommand
        {
            get
            {
                return this.tipDetectResultViewShowCommand ?? (this.tipDetectResultViewShowCommand = new RelayCommand(
                        () =>
                        {
                            // 結果表示
                            var resultWindow = new TipDetectCheckerResultWindow();
                            // Results are read from the "CellSamples" folder under the current
                            // experiment folder. When it does not exist, the view model gets null.
                            var experimentFolderPath = AppModel.CurrentInstance.Experiment.ExperimentFolderPath;
                            var collectingSampleDir = "CellSamples";
                            var folderPath = Path.Combine(experimentFolderPath, collectingSampleDir);

                            TipDetectCheckerResultViewModel resultVM;
                            if (Directory.Exists(folderPath))
                            {
                                resultVM = new TipDetectCheckerResultViewModel(folderPath);
                            }
                            else
                            {
                                resultVM = new TipDetectCheckerResultViewModel(null);
                            }

                            resultWindow.DataContext = resultVM;
                            // The window is modeless and the command is always enabled, so several
                            // result windows can be open; each one disposes its own view model
                            // when closed.
                            resultWindow.Closed += TipDetectCheckerResultWindow_Closed;
                            resultWindow.Show();
                        },
                         () => { return true; }
                ));
            }
        }

        /// <summary>
        /// 結果表示 - 閉じた時の処理
        /// </summary>
        private void TipDetectCheckerResultWindow_Closed(object sender, System.EventArgs e)
        {
            // Disposes the closed window's own view model and unhooks the handler.
            var window = sender as TipDetectCheckerResultWindow;
            (window.DataContext as TipDetectCheckerResultViewModel).Dispose();
            window.Closed -= TipDetectCheckerResultWindow_Closed;
        }

        /// <summary>
        /// ログビューワフィールド
        /// </summary>
        private LogViewer logViewer;

        /// <summary>
        /// ログビューワコマンド - 表示
        /// </summary>
        private DelegateCommand logViewerShowCommand;

        /// <summary>
        /// ログビューワ - 表示ボタンコマンド
        /// </summary>
        public ICommand LogViewerShowCommand
        {
            get
            {
                if (this.logViewerShowCommand == null)
                {
                    this.logViewerShowCommand = new DelegateCommand(
                        () =>
                        {
                            //ログビューワ
                            EquipmentProvider equipment = this.AppModel.EquipmentProvider;
                            // The log viewer is built on the equipment provider and is limited to
                            // one instance through the logViewer field.
                            this.logViewer = new LogViewer(equipment);
                            this.logViewer.Owner = Application.Current.MainWindow;
                            this.logViewer.Closed += this.logViewer_Closed;
                            this.logViewer.Show();
                        },
                         () => { return this.logViewer == null; }
                    );
                }
                return this.logViewerShowCommand;
            }
        }

        /// <summary>
        /// ログビューワ - 閉じた時の処理
        /// </summary>
        private void logViewer_Closed(object sender, System.EventArgs e)
        {
            (sender as LogViewer).Closed -= this.logViewer_Closed;
            // 閉じた時に次回起動できるようにnullを設定する
            this.logViewer = null;
        }

        /// <summary>
        /// Public field that refers to the AF wave window while it is open and is null otherwise;
        /// the command's CanExecute depends on it.
        /// </summary>
        public AFWaveShapeView aFWaveShapeView;

        /// <summary>
        /// AFWaveコマンド - 表示
        /// </summary>
        private DelegateCommand aFWaveShapeViewCommand;

        /// <summary>
        /// AFWave - 表示ボタンコマンド
        /// </summary>
        public ICommand AFWaveShapeViewCommand
        {
            get
            {
                if (this.aFWaveShapeViewCommand == null)
                {
                    this.aFWaveShapeViewCommand = new DelegateCommand(
                        () =>
                        {
                            EquipmentProvider equipment = this.AppModel.EquipmentProvider;

                            // The AF wave window is built from the AF device, the context view
                            // model and the equipment provider, and is limited to one instance.
                            this.aFWaveShapeView = new AFWaveShapeView(this.DeviceManager.DeviceAF, this.MeasurementContextViewModel, equipment);
                            this.aFWaveShapeView.Owner = Application.Current.MainWindow;
                            this.aFWaveShapeView.Closed += this.aFWaveShapeView_Closed;
                            this.aFWaveShapeView.Show();
                        },
                         () => { return this.aFWaveShapeView == null; }
                    );
                }
                return this.aFWaveShapeViewCommand;
            }
        }

        /// <summary>
        /// AFWave - 閉じた時の処理
        /// </summary>
        private void aFWaveShapeView_Closed(object sender, System.EventArgs e)
        {
            // Closing calls the view model's Close_Window, unhooks the handler, clears the field
            // and turns off both AF wave debug capture flags on the context view model.
            AFWaveShapeView aFWaveShapeView = sender as AFWaveShapeView;
            aFWaveShapeView.AFWaveShapeViewModel.Close_Window();
            aFWaveShapeView.Closed -= this.aFWaveShapeView_Closed;

            // 閉じた時に次回起動できるようにnullを設定する
            this.aFWaveShapeView = null;

            MeasurementContextViewModel.CanGetAFWaveDebug = false;
            MeasurementContextViewModel.CanGetAFWaveDebugEveryTime = false;
        }

        public SFShapeView sfShapeView;

        /// <summary>
        /// SFShapeコマンド - 表示
        /// </summary>
        private DelegateCommand sfShapeViewCommand;

        /// <summary>
        /// SFShape - 表示ボタンコマンド
        /// </summary>
        public ICommand SFShapeViewCommand
        {
            get
            {
                if (this.sfShapeViewCommand == null)
                {
                    this.sfShapeViewCommand = new DelegateCommand(
                        () =>
                        {
                            // The context view model's ShowSFAnalysisDataSimple is pointed at the
                            // window's draw method and automatic SF data capture is turned on
                            // before the window is shown.
                            this.sfShapeView = new SFShapeView(this.MeasurementContextViewModel);
                            this.sfShapeView.Owner = Application.Current.MainWindow;
                            this.sfShapeView.Closed += this.sfShapeView_Closed;
                            this.MeasurementContextViewModel.ShowSFAnalysisDataSimple = new Action<List<Point>, List<Point>, double, double[], string>(this.sfShapeView.DrawSFFromMeasurementContext);
                            this.MeasurementContextViewModel.CanAutoGetSFData = true;
                            this.sfShapeView.Show();
                        },
                         () => { return this.sfShapeView == null; }
                    );
                }
                return this.sfShapeViewCommand;
            }
        }

        /// <summary>
        /// SFShape - 閉じた時の処理
        /// </summary>
        private void sfShapeView_Closed(object sender, System.EventArgs e)
        {
            // Closing calls Close_Window on the view model, unhooks the handler, clears the field
            // and turns automatic SF data capture off again.
            SFShapeView closedView = sender as SFShapeView;
            closedView.SFShapeViewViewModel.Close_Window();
            closedView.Closed -= this.sfShapeView_Closed;

            // 閉じた時に次回起動できるようにnullを設定する
            this.sfShapeView = null;

            MeasurementContextViewModel.CanAutoGetSFData = false;
        }

        /// <summary>
        /// Reconnect時の処理
        /// </summary>
        private ICommand connectReaderCommand;

        /// <summary>
        /// ConnectReader - 
        /// </summary>
        public ICommand ConnectReaderCommand
        {
            get
            {
                if (this.connectReaderCommand == null)
                {
                    // The string parameter "True" or "False" selects reconnect or disconnect in
                    // both delegates.
                    this.connectReaderCommand = new DelegateCommand<string>(ConnectReaderCommand_Executed, ConnectReaderCommand_CanExecute);
                }
                return this.connectReaderCommand;
            }
        }

        /// <summary>
        /// Reconnect処理
        /// </summary>
        /// <param name="param"></param>
        private async void ConnectReaderCommand_Executed(string param)
        {
            // "True" reconnects through CheckAndTransit, but only when CheckAndTransitCanExecute
            // agrees at run time.
            if (Boolean.Parse(param))
            {
                if (ConnectionManagerViewModel.CheckAndTransitCanExecute())
                {
                    this.ConnectionManagerViewModel.CheckAndTransit();
                }
            }
            else
            {
                // Disconnect order is camera first, then reader shutdown, then the awaited
                // asynchronous reader disconnect.
                this.ConnectionManagerViewModel.DisconnectCamera();

                this.ConnectionManagerViewModel.ShutDownReader();

                await this.ConnectionManagerViewModel.DisconnectReaderAsync();
            }
        }

        /// <summary>
        /// リーダーの接続/切断を実行できるか判定する
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private bool ConnectReaderCommand_CanExecute(string param)
        {
            // Connect is enabled when the status is idle, paused or initial and the equipment is
            // NotConnected. Disconnect is enabled when idle or paused and the equipment is in
            // Error.
            if (Boolean.Parse(param))
            {
                // Disconnectしたとき。（viewの状態を更新するため）
                return this.AppModel.MeasurementContextViewModel.MeasurementStatus.Status.IsIdleOrPausedOrInitial() && this.AppModel.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.NotConnected;
            }
            else
            {
                // Disconnectする時
                // Retryに失敗したとき。
                return this.MeasurementViewModel.IsIdleOrPause && this.AppModel.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Error;
            }
        }


        /// <summary>
        /// Public field holding the laser exchange window while it is shown; CanExecute requires it
        /// to be null.
        /// </summary>
        public LaserExchangeView laserExchangeView;

        /// <summary>
        /// レーザー交換を実行するコマンド。
        /// </summary>
        private DelegateCommand laserExchangeViewCommand;

        /// <summary>
        /// - 表示ボタンコマンド
        /// </summary>
        public ICommand LaserExchangeViewCommand
        {
            get
            {
                if (this.laserExchangeViewCommand == null)
                {
                    this.laserExchangeViewCommand = new DelegateCommand(
                        () =>
                        {
                            // The window is shown modally, and the Closed handler clears the field
                            // so the command is enabled again. It is enabled only when the
                            // measurement status is idle.
                            this.laserExchangeView = new LaserExchangeView();
                            this.laserExchangeView.Owner = Application.Current.MainWindow;
                            this.laserExchangeView.Closed += this.laserExchangeView_Closed;
                            this.laserExchangeView.ShowDialog();
                        },
                         () => { return this.laserExchangeView == null && this.AppModel.MeasurementContextViewModel.MeasurementStatus.Status.IsIdle(); }
                    );
                }
                return this.laserExchangeViewCommand;
            }
        }

        /// <summary>
        /// 閉じた時の処理。
        /// </summary>
        private void laserExchangeView_Closed(object sender, System.EventArgs e)
        {
            // Unhooks and clears the field after the dialog closes.
            var viewer = sender as LaserExchangeView;
            viewer.Closed -= this.laserExchangeView_Closed;
            this.laserExchangeView = null;
        }

        /// <summary>
        /// Attached by the MeasurementContextViewModel setter; each protocol status change re-reads
        /// IsEnabledMeasurementMenu.
        /// </summary>
        private void ProtocolStatus_SatusChanged(object sender, SatusChangedEventArg<EProtocolStatus> e)
        {
            this.RaisePropertyChanged("IsEnabledMeasurementMenu");
        }


        /// <summary>
        /// ボタンコマンド-LoadMpeasurmentProtocolの結果を保持
        /// </summary>
        public CommandResult LoadMeasurementProtocolResultAtLast { get { return this.loadMeasurementProtocolResultAtLast; } }

        /// <summary>
        /// ボタンコマンド-Load Mpeasurment Protocol-の実行可能判断
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool LoadMeasurementProtocolCommand_CanExecute(string parameter)
        {
            // Enabled in two cases. In the live case the measurement is idle and connected, the
            // protocol is Idle, the interlock is Cleared and a lens is present. In the re-analysis
            // case the status is HDD and the viewer holds measurement data. Either one is enough.
            MeasurementContextViewModel measurementContextViewModel = MainViewModel.Current.MeasurementContextViewModel;
            return (MainViewModel.Current.MeasurementViewModel.IsIdleAndConnected
                    && measurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Idle
                    && measurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared
                    && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens != null)
                    || (measurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD
                    && MainViewModel.Current.ViewerViewModel.HasMeasurementData);
        }

        /// <summary>
        /// ボタンコマンド-load Mpeasurment Protocolを実体
        /// </summary>
        /// <param name="parameter"></param>
        public void LoadMeasurementProtocolCommand_Execute(string parameter)
        {
            // The trace log records the raw parameter, logging null as an empty string.
            FrameWorkService.Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });

            string path = (string)parameter;
            // Reset before the dialog, so a cancel leaves the result in its reset state.
            LoadMeasurementProtocolResultAtLast.Reset();

            if (string.IsNullOrEmpty(path))
            {
                var dlg = new OpenFileDialog();
                dlg.Title = "Load Measurement Protocol";
                // The dialog suggests MeasurementProtocol.xml as the default name and opens in the
                // previous protocol's folder, or on the desktop.
                dlg.FileName = "MeasurementProtocol.xml";
                dlg.Filter = "Measurement protocol files (*.xml)|*.xml";
                dlg.DefaultExt = ".xml";
                dlg.InitialDirectory = String.IsNullOrEmpty(this.previousMeasurementProtocolPath)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    : Path.GetDirectoryName(this.previousMeasurementProtocolPath);

                if ((bool)!dlg.ShowDialog())
                {
                    return;
                }
                path = dlg.FileName;
            }

            // LoadProtocol returns null for a file it cannot read, and that is handled right
            // below.
            MeasurementProtocol loadedMeasurementProtocol = ProtocolProvider.LoadProtocol(path);
            if (loadedMeasurementProtocol == null)
            {
                // An unreadable file is logged, shown in a dialog and stored as an Error result,
                // and nothing is loaded.
                FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = "MeasurementSetting.Load() has failed." + path ?? "" });
                MainViewModel.Current.ShowDialogMessage(this, "Is not valid Measurement protocol file." + Environment.NewLine + "[" + path + "]", "Protocol Load Error", delegate { }, MessageBoxButton.OK, MessageBoxImage.Exclamation, true);
                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.Error, "Is not valid Measurement protocol file." + Environment.NewLine + "[" + path + "]");
                return;
            }
            // The structure version must equal the string "4.0" exactly; any other value, such as
            // "3.0", is rejected with a mismatch error.
            if (loadedMeasurementProtocol.StructVersion != "4.0")
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = "File version mismatch at MeasurementSetting.Load() " + loadedMeasurementProtocol.StructVersion + "!=" + "4.0" });
                MainViewModel.Current.ShowDialogMessage(this, "File version mismatch." + Environment.NewLine + "[" + path + "]", "Protocol Load Error", delegate { }, MessageBoxButton.OK, MessageBoxImage.Exclamation, true);
                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.Error, "File version mismatch." + Environment.NewLine + "[" + path + "]");
                return;
            }

            // 前回のメジャメントプロトコルパスとして保存
            this.previousMeasurementProtocolPath = path;

            // The path is remembered once validation passes, before the actual load, so a load
            // that later fails inside CQMode still moves the dialog's start folder. The load
            // itself runs on the UI dispatcher with changeOperationMode true.
            Action operation = new Action(delegate
            {
                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    this.LoadMeasurementProtocolFromInstance(loadedMeasurementProtocol, path, true);
                }));
            });
            //--------------------------------------------------------
            MainViewModel.Current.RunActionWithDialogMessage(operation, Resources.MSG_LoadMeasurementSetting_NowLoading, true);
        }

        /// <summary>
        /// プロトコルをローダする
        /// </summary>
        /// <param name="loadedMeasurementProtocol"></param>
        /// <param name="suppressMessageWindow"></param>
        /// <param name="changeOperationMode"></param>
        public void LoadMeasurementProtocolFromInstance(MeasurementProtocol loadedMeasurementProtocol, bool suppressMessageWindow, bool changeOperationMode)
        {
            // Sets SuppressMessageWindow for the duration of the load and restores the saved value
            // afterwards. The private overload is called with a null path and changeOperationMode
            // false.
            bool saveWindow = MainViewModel.Current.SuppressMessageWindow;
            MainViewModel.Current.SuppressMessageWindow = suppressMessageWindow;
            this.LoadMeasurementProtocolFromInstance(loadedMeasurementProtocol, null, false);
            MainViewModel.Current.SuppressMessageWindow = saveWindow;
        }

        private void LoadMeasurementProtocolFromInstance(MeasurementProtocol loadedMeasurementProtocol, string path, bool changeOperationMode)
        {
            // Analysis settings are stripped first when analysis is disabled and maintenance mode
            // is off.
            UpdateProtocolForAnalysisEnabled(loadedMeasurementProtocol, AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled, MeasurementContextViewModel.IsMaintenanceMode);
            // With an Idle protocol status the full imaging load runs. Any other status, such as
            // HDD, allows only the analysis part.
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idle)
            {
                if (loadedMeasurementProtocol.ImagingProtocol != null)
                {
                    // The lens-change handler and the acquisition-setting callback are detached
                    // while CQMode runs, so the intermediate changes it makes do not fire them.
                    MeasurementViewModel.CurrentObjectiveLensChangeCompleted -= new EventHandler(MainViewModel.Current.ChannelAcquisitionSettingViewModel.OnCurrentObjectiveLensChangeCompleted);
                    MainViewModel.Current.ChannelAcquisitionSettingViewModel.AcquisitionSettingChanged = delegate { };
                    try
                    {
                        bool metadataLock;
                        // The out value is CQMode's canReadProtocolWells. In CellSampler mode, a
                        // protocol whose sample and attachment did not verify makes the selected
                        // sample container reset.
                        this.CQMode(loadedMeasurementProtocol, path, changeOperationMode, out metadataLock);
                        if (this.MeasurementContextViewModel.OperationMode.Status == EOperationMode.CellSampler && !metadataLock)
                        {
                            MainViewModel.Current.SampleContainerImfomationViewModel.ResetSelectedSampleContainer();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown inside CQMode, including the channel-setting failure
                        // it throws itself, end here: they are logged with the exception message,
                        // shown as a dialog and stored as an Error result.
                        FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = "MeasurementSetting.Load() has failed." + "[" + path + "][" + ex.Message + "]" });
                        var informationMessage = "Is not valid Measurement protocol file." + Environment.NewLine + "[" + path + "]";
                        MainViewModel.Current.ShowDialogMessage(this, informationMessage, "Protocol Load Error", delegate { }, MessageBoxButton.OK, MessageBoxImage.Exclamation, true);
                        LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.Error, informationMessage);
                    }
                    finally
                    {
                        // The frame rate is recalculated whether or not the load succeeded.
                        MainViewModel.Current.TimelapsConditionViewModel.ChangeFPS();
                    }
                    // The handlers are reattached after the try, so they are restored even after a
                    // caught failure.
                    MeasurementViewModel.CurrentObjectiveLensChangeCompleted += new EventHandler(MainViewModel.Current.ChannelAcquisitionSettingViewModel.OnCurrentObjectiveLensChangeCompleted);
                    MainViewModel.Current.ChannelAcquisitionSettingViewModel.AcquisitionSettingChanged = MainViewModel.Current.TimelapsConditionViewModel.ChangeFPS;
                }
                else
                {
                    // A protocol with no imaging part only updates the analysis settings.
                    this.SetAnalysisProtocolOnly(loadedMeasurementProtocol);
                }
            }
            else
            {
                if (loadedMeasurementProtocol.AnalysisProtocol == null)
                {
                    // In the re-analysis state a protocol without an analysis part cannot be used,
                    // so an Error result is recorded and nothing changes.
                    FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = "Nothing analysis protocol in measurement protocol." });

                    string informationMessage = "Nothing analysis protocol in measurement protocol." + Environment.NewLine + "[" + path + "]";
                    MainViewModel.Current.ShowDialogMessage(this, informationMessage, "Protocol Load Error", delegate { }, MessageBoxButton.OK, MessageBoxImage.Exclamation, true);
                    LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.Error, informationMessage);
                    return;
                }
                this.HDDMode(loadedMeasurementProtocol);
            }
        }

        /// <summary>
        /// HDD画像再解析時の処理
        /// <param name="loadedMeasurementProtocol">ロードするプロトコルインスタンス</param>
        /// </summary>
        private void HDDMode(MeasurementProtocol loadedMeasurementProtocol)
        {
            // In the HDD state only the analysis protocol is applied.
            this.SetAnalysisProtocolOnly(loadedMeasurementProtocol);
        }

        private void CQMode(MeasurementProtocol loadedMeasurementProtocol, string loadedPath, bool changeOperationMode, out bool canReadProtocolWells)
        {
            // Switches to CellQuarryMode only when the caller asks for it and the mode differs.
            if (changeOperationMode && MeasurementContextViewModel.ProtocolOperationMode.Status != EProtocolOperationMode.CellQuarryMode)
                MeasurementContextViewModel.ProtocolOperationMode.Status = EProtocolOperationMode.CellQuarryMode;

            // ex)HDDからLoadされたImageLayoutで上書きされているので、LoadAcqSetting以降ではCurrentWellのLayoutParameterはNGになる。
            if (MeasurementContextViewModel.OperationMode.Status != EOperationMode.CellSampler && this.MeasurementContextViewModel.ProtocolOperationMode.Status != EProtocolOperationMode.AutoExchange)
            {
                // Z bottoms in the areas are reset except in CellSampler operation or AutoExchange
                // protocol mode.
                loadedMeasurementProtocol.ImagingProtocol.Wells.ResetZBottomInArea();
            }

            // ここから先、Areas.CurrentField.AF~LaserIntensityがIMP設定に書き換わる可能性がある

            // ロードするファイルの検証保持用バックアップ
            string backUpName = loadedMeasurementProtocol.ProtocolInformation.Name;
            // A clone of the wells as loaded, taken before lens and camera checks can clear areas;
            // it is compared at the end to warn if the fields changed.
            Wells backUpWells = (Wells)loadedMeasurementProtocol.ImagingProtocol.Wells.Clone();

            // ウェルプレート変更および対物レンズの選択チェック
            ObjectiveLens objective = loadedMeasurementProtocol.ImagingProtocol.ObjectiveList.First();
            // The protocol's first objective must be selectable on the instrument. Otherwise the
            // user gets a Warning result and UpdateProtocolAtLensMismatch rewrites the protocol
            // for the lens that is mounted. An empty ObjectiveList makes First() throw, which ends
            // in the caller's catch.
            if (MainViewModel.Current.MeasurementViewModel.SelectObjectiveLens(objective, true) == false)
            {
                int? objectiveRevolverPositionCurrent = objective?.RevolverPosition;
                string productNameCurrent = objective?.ProductInformation.Name ?? "";

                string informationMessage = string.Format(Resources.MSG_LoadMeasurementSetting_ImportError_LensMSG, objectiveRevolverPositionCurrent, productNameCurrent);
                FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = informationMessage });
                MainViewModel.Current.ShowMessageBox(informationMessage, Resources.MSG_LoadMeasurementSetting_ImportError, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, true);

                //Update ALC
                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.Warning, informationMessage);

                //--MicroscopeのSetting更新
                this.UpdateProtocolAtLensMismatch(loadedMeasurementProtocol, objective);
            }
            //--▼【Acquisition Setting修正による影響】--プロトコルロードに伴うセットアップ処理- 各Channel 正当性 -SetAcquisitionSetting
            string errorType;
            // The protocol is passed by ref and may be replaced. A false return throws with the
            // error type, which the caller's catch turns into an Error result.
            if (!ProtocolProvider.CheckAndUpdateChannelAndAcquisitionSetting(ref loadedMeasurementProtocol, MainViewModel.Current.EquipmentProvider, MainViewModel.Current.UserSetting, out errorType))
            {
                //Update ALC(e Error)
                throw new Exception("Failed to load protocol because of protocol contains " + errorType + ".");
            }

            //--▼【Acquisition Setting修正による影響】--Camera使用数の確認 - 各Channel 正当性 - CanNotAssignedぶんのチャンネル削除
            var canNotAssignedCamKeys = CameraAssignManager.Current.GetCanNotAssignedCamKeys(loadedMeasurementProtocol.ImagingProtocol);
            // When some channels cannot get a camera, the first such key is named in a warning,
            // every area (SameSetting's included) is cleared, and each channel gets the
            // equipment's first camera key.
            if (canNotAssignedCamKeys.Count() > 0)
            {
                string unassignedChannelMessage = string.Format(Resources.MSG_LoadMeasurementSetting_ImportError_CamKeysMSG1, canNotAssignedCamKeys.First());

                var informationMessageBuilder = new StringBuilder();
                informationMessageBuilder.AppendLine(unassignedChannelMessage);
                informationMessageBuilder.AppendLine(Resources.MSG_LoadMeasurementSetting_ImportError_CamKeysMSG2);

                string informationMessage = informationMessageBuilder.ToString();
                FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = informationMessage });
                MainViewModel.Current.ShowMessageBox(informationMessage, Resources.MSG_LoadMeasurementSetting_ImportError, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, true);

                //Update ALC
                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.Warning, informationMessage);

                // Channel削除
                foreach (Well well in loadedMeasurementProtocol.ImagingProtocol.Wells)
                {
                    well.Areas.Clear();
                }
                loadedMeasurementProtocol.ImagingProtocol.Wells.SameSetting.Areas.Clear();

                CameraAssignManager.Current.SetEquipmentFirstKeyToChannelCameraKey(loadedMeasurementProtocol.ImagingProtocol);
            }

            // SampleおよびAttachmentの存在のチェック
            SampleContainer protocolSample;
            string attachmentMessage;
            string protocolErrorMessage;
            // True only when both the container and the attachment match; the out sample is the
            // container to select.
            canReadProtocolWells = VerifySampleContainer(loadedMeasurementProtocol, loadedPath, out protocolSample, out protocolErrorMessage, out attachmentMessage);

            // メッセージの表示と保存
            if (!canReadProtocolWells)
            {
                string title = Resources.MSG_LoadMeasurementSetting_ImportError;
                // An attachment mismatch message takes precedence; otherwise the container error
                // is shown with the import-error note added on the next line.
                string informationMessage = (attachmentMessage != null) ? attachmentMessage : protocolErrorMessage + Environment.NewLine + Resources.MSG_LoadMeasurementSetting_ImportErrorMSG;
                MainViewModel.Current.ShowDialogMessage(this, informationMessage, title, delegate { }, MessageBoxButton.OK, MessageBoxImage.Information, true);

                //Update ALC
                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.Warning, informationMessage);

                // Wellsの置き換えは発生しないので、とりあえずの上書きのために元に戻して初期化する
                CopyWellsCurrentToProtocol(loadedMeasurementProtocol);
            }
            // 共通容器の読み込み
            SetCollectionContainer(loadedMeasurementProtocol, loadedPath);

            // Snapshots taken after the checks above: the current provider protocol's wells (null
            // if there are none), the loaded wells and the loaded Z setting.
            var prot = (MainViewModel.Current.ProtocolProvider != null && MainViewModel.Current.ProtocolProvider.Imaging.Protocol != null) ? MainViewModel.Current.ProtocolProvider.Imaging.Protocol : null;
            var backupWellsFromProtocolprovider = (prot?.Wells != null) ? (Wells)prot.Wells.Clone() : null;
            var loadedWells = (Wells)loadedMeasurementProtocol.ImagingProtocol.Wells.Clone();
            Welbetor.LS.ICM.Models.ModelData.Schema.ZSetting protocolZsetting = (Welbetor.LS.ICM.Models.ModelData.Schema.ZSetting)loadedMeasurementProtocol.ImagingProtocol.ZSetting.Clone();

            // ICM3.2.1dでZRange.TopLimitAbs_um、ZRange.BottomLowerLimitAbs_umについては先読みしたプロトコルのものを用いることにする
            // 先のもの[-200,200]が先読みするの[-195,195]で上書きされたから
            // 標準観察系[Normal系]の[-10000,10000]もCV7K[-2000,2000]でオーバーラップさせる考え方
            // Wellsの先読み開始
            if (loadedMeasurementProtocol.ImagingProtocol.AcquisitionSetting == null || !loadedMeasurementProtocol.ImagingProtocol.AcquisitionSetting.IsValid(loadedMeasurementProtocol.ImagingProtocol.ChannelList))
            {
                // A missing acquisition setting, or one that is not valid for the channel list, is
                // regenerated using the number of camera ports.
                loadedMeasurementProtocol.ImagingProtocol.AcquisitionSetting = AcquisitionSetting.RegenerateSetting(loadedMeasurementProtocol.ImagingProtocol.AcquisitionSetting, loadedMeasurementProtocol.ImagingProtocol.ChannelList, MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count);
            }

            // The focus setting is cloned so its pre-AF part can be restored after the map is
            // reinitialized.
            Welbetor.LS.ICM.Models.ModelData.Schema.FocusSetting protocolFocusSetting = (Welbetor.LS.ICM.Models.ModelData.Schema.FocusSetting)loadedMeasurementProtocol.ImagingProtocol.FocusSetting.Clone();

            //　Wellsの先読み終了

            //ここで間違いに気づいたら、先読みしたWellsを破棄する
            loadedMeasurementProtocol.ImagingProtocol.Wells = backupWellsFromProtocolprovider;

            //【とりあえずのプロトコル設定】- 設定されている分のみWell数と先読みしたwell数が同じと判定想定
            //Zとwellのみを持った物を使いMeasurementSetting更新
            AppModel.CurrentInstance.OnMeasurementSettingUpdated(loadedMeasurementProtocol);

            //logviewの更新
            int gSlice = loadedMeasurementProtocol.ImagingProtocol.ZSetting.Slices;
            // The output file settings are refreshed with the slice count of the loaded Z setting.
            MainViewModel.Current.OutputFileSettingViewModel.UpdateFormLoadProtocol(gSlice);

            MainViewModel.Current.MeasurementViewModel.OnMeasurementSettingReloaded();

            // On a verified load, the sample is selected, stitch parameters are applied and the
            // loaded wells replace the temporary ones. Without verification, the current wells
            // stay.
            if (canReadProtocolWells)
            {
                // Restriction checks are skipped while the sample, stitch and well changes are
                // applied, and turned back on before the map is initialized.
                MainViewModel.Current.MapRestrictedModel.IsRestrictCheckSkip = true;
                MainViewModel.Current.SampleContainerImfomationViewModel.SelectSampleFromProtocol(protocolSample);
                MainViewModel.Current.MainCommands.UpdateStitchParameterCommand.Execute(loadedWells.StitchParameter);

                // 先読みしたWellsに置き換え、ウェル中心座標のみ現在のものを引き継ぐ
                Wells currentWells = (Wells)loadedMeasurementProtocol.ImagingProtocol.Wells.Clone();
                loadedMeasurementProtocol.ImagingProtocol.Wells = loadedWells;
                // Only the well center coordinates are carried over, by index. The loaded wells
                // need at least as many entries as the current wells: with 96 current wells,
                // indexes 0 to 95 are copied.
                for (int wellIndex = 0; wellIndex < currentWells.Count; wellIndex++)
                {
                    loadedMeasurementProtocol.ImagingProtocol.Wells[wellIndex].CenterCoord = currentWells[wellIndex].CenterCoord;
                }
                // The Z setting snapshot is put back, then the Z range limits from ZRangeViewModel
                // are applied to it.
                loadedMeasurementProtocol.ImagingProtocol.ZSetting = protocolZsetting;
                ProtocolProvider.UpdateZRange(loadedMeasurementProtocol.ImagingProtocol, this.ZRangeViewModel.TopLimitAbs_um, this.ZRangeViewModel.BottomLowerLimitAbs_um, this.ZRangeViewModel.RangeLimitAbs_um);
                MainViewModel.Current.MapRestrictedModel.IsRestrictCheckSkip = false;
                MainViewModel.Current.MapViewModel.Initialize(false, false);
                loadedMeasurementProtocol.ImagingProtocol.FocusSetting.RestorePreAFSetting(protocolFocusSetting);

                // When the loaded stitch parameters differ from those that were current, the user
                // is told and the message is kept as a Success result.
                if (!backupWellsFromProtocolprovider.StitchParameter.Equals(loadedWells.StitchParameter))
                {
                    string stitchMessage = Resources.MSG_LoadMeasurementSetting_Information_StitchMSG;
                    MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, stitchMessage, Resources.COMMON_MSG_Information, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, true);

                    //Update ALC
                    LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.Success, stitchMessage);
                }

                // The protocol name saved at the start is written back after all the replacements
                // above.
                loadedMeasurementProtocol.ProtocolInformation.Name = backUpName;
                MainViewModel.Current.MeasurementViewModel.OnMeasurementSettingReloaded();
                MainViewModel.Current.MapViewModel.RecSetViewModel.ReDefineAreaBYObjetiveLensChange();
                MainViewModel.Current.WellSelecterViewModel.WellPlateViewModel.ObjectiveLensChanged();

                // The wells are compared with the copy taken before the lens and camera checks.
                // Cleared or redefined fields produce a notice, kept as a Success result.
                if (!loadedMeasurementProtocol.ImagingProtocol.Wells.IsSameFiled(backUpWells))
                {
                    string fieldMessage = Resources.MSG_LoadMeasurementSetting_Information_FieldMSG1 + Environment.NewLine + Resources.MSG_LoadMeasurementSetting_Information_FieldMSG2;
                    MainViewModel.Current.ShowMessageBox(fieldMessage, MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, true);

                    //Update ALC
                    LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.Success, fieldMessage);
                }
            }
            else
            {
                // The temporary wells from the provider stay in place when the sample or
                // attachment did not match.
                loadedMeasurementProtocol.ImagingProtocol.Wells = backupWellsFromProtocolprovider;
                MainViewModel.Current.MeasurementViewModel.OnMeasurementSettingReloaded();
            }

            // From here both branches refresh the viewer, requery the start commands and reset the
            // displayed data.
            MainViewModel.Current.ViewerViewModel.UpdateMeasurementSetting();

            //実行ボタンのコマンド制御
            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
            // Start commands are requeried because their enabled state depends on the newly loaded
            // settings.
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();

            // Flagの更新
            MainViewModel.Current.ActionListMaker.MakeSetLightSourceAndCsuDeviceUsingImagingProtocol(MainViewModel.Current.EquipmentProvider, false).Exec();

            //標準ロードタイム　ProtocolとMachineType比較して、drop デバイスorQuit
            MainViewModel.Current.EquipmentStatusViewModel.SetEnvironmentSetting(WaterPumpCheck.ProtocolLoad.ToString());

            // Viewer models, object data, the feature table, well information and the three
            // thumbnail chart column lists are reset, and analysis status is reset last.
            MainViewModel.Current.ViewerViewModel.ResetModels();
            MainViewModel.Current.ViewerViewModel.ObjectDataReset();
            MainViewModel.Current.FeatureTableViewModel.ResetData();
            MainViewModel.Current.WellTableViewModel.InitializeWellInformation();

            MainViewModel.Current.ThumbnailChartViewModel1.ClearColumnList();
            MainViewModel.Current.ThumbnailChartViewModel2.ClearColumnList();
            MainViewModel.Current.ThumbnailChartViewModel3.ClearColumnList();

            // 検出フラグ初期化
            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);
        }

        /// <summary>
        /// 一時ロードしたMeasurementProtocolのObjectiveLensと、
        /// Microscopeオブジェクトに持たせているObjectiveLensが異なる場合、
        /// 一時ロードしたMeasurementProtocolの設定を変更する
        /// </summary>
        /// <param name="loadedMeasurementProtocol">一時ロードしたMeasurementProtocol</param>
        /// <param name="protocolLens">一時ロードしたMeasurementProtocolのObjectiveLens</param>
        private void UpdateProtocolAtLensMismatch(MeasurementProtocol loadedMeasurementProtocol, ObjectiveLens protocolLens)
        {
            // DsiplayLimitを計算し直すので、
            // 各ウェルから領域をクリアしておく
            foreach (Well well in loadedMeasurementProtocol.ImagingProtocol.Wells)
            {
                // Areas are cleared in every well and in SameSetting because the display limits
                // are recomputed for the mounted lens.
                well.Areas.Clear();
            }
            loadedMeasurementProtocol.ImagingProtocol.Wells.SameSetting.Areas.Clear();

            // Microscopeオブジェクトに持たせているObjectiveLensが
            // 一時ロードしたMeasurementProtocolのObjectiveLensと異なる場合は
            // プロトコルの対物レンズ情報と物理的な対物レンズ情報を同期する
            MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens = MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source;
            // The protocol's objective list is replaced by the single lens that is physically
            // mounted.
            loadedMeasurementProtocol.ImagingProtocol.ObjectiveList.Clear();
            loadedMeasurementProtocol.ImagingProtocol.ObjectiveList.Add(MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens);

            // StageSpeedを破棄する
            // NOTE: 今対応するのはタイドな話だが、良好な系、今後のバージョンで減った速度変更不可な場合、選択肢の中に存在しなくなった場合を対象
            XYStageControlParameter stageSpeedParameter = loadedMeasurementProtocol.MeasurementTarget.EnvironmentSetting.XYStageControlParameter;
            EquipmentStatusViewModel vm = MainViewModel.Current.EquipmentStatusViewModel;
            // If the protocol's stage move mode number is not in the available speed list, the
            // current XY stage speed is used; a list with duplicate numbers would make
            // SingleOrDefault throw.
            if (vm.SpeedSettingInfoList.SingleOrDefault(item => item.Number == (int)stageSpeedParameter.MoveMode) == null)
            {
                stageSpeedParameter.MoveMode = (XYStageControlParameter.EXYStageMoveMode)vm.XYStageSpeed;
            }
        }

        /// <summary>
        /// ロードしたCellSerchProtocolに添付情報や入れ物情報が書かれているかの判定及び適正な値かどうかのチェック
        /// </summary>
        /// <param name="loadedMeasurementProtocol">ロード対象</param>
        /// <param name="loadedPath">ロードしたプロトコルのパス</param>
        /// <param name="protocolSample">成功した場合に返却するサンプル容器</param>
        /// <param name="protocolErrorMessage">失敗時のコンテナ情報の失敗理由</param>
        /// <param name="attachmentMessage">失敗時のアタッチメント情報の失敗理由</param>
        /// <returns>成否</returns>
        private bool VerifySampleContainer(MeasurementProtocol loadedMeasurementProtocol, string loadedPath, out SampleContainer protocolSample, out string protocolErrorMessage, out string attachmentMessage)
        {
            // Attachmentの読込処理
            AttachmentsInformation attachmentsInformation = MainViewModel.Current.EquipmentProvider.AttachmentsInformation;
            // The folder of the protocol file is used to resolve relative paths; with a null path,
            // as from the public overload, it is null.
            ContainersInformation containersInformation = MainViewModel.Current.EquipmentProvider.ContainersInformation;
            string folderName = Path.GetDirectoryName(loadedPath);
            Attachment protocolAttachment = null;
            // The attachment is resolved only when the protocol names an attachment path;
            // otherwise it stays null and counts as "unloaded".
            if (loadedMeasurementProtocol.MeasurementTarget != null && loadedMeasurementProtocol.MeasurementTarget.AttachmentPath != null)
            {
                protocolAttachment = attachmentsInformation.GetAttachment(loadedMeasurementProtocol.MeasurementTarget.AttachmentPath, folderName);
            }
            Attachment currentAttachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment;
            AdditionalAttachment protocolAdditionalAttachment = null;
            if (loadedMeasurementProtocol.MeasurementTarget != null && loadedMeasurementProtocol.MeasurementTarget.AdditionalAttachmentPath != null)
            {
                protocolAdditionalAttachment = attachmentsInformation.GetAdditionalAttachment(loadedMeasurementProtocol.MeasurementTarget.AdditionalAttachmentPath, folderName);
            }
            AdditionalAttachment currentAdditionalAttachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;

            // SampleContainerの読込チェック
            protocolSample = null;
            protocolErrorMessage = null;
            // A container that fails to load, or one not supported in the current measurement
            // mode, sets the error message; in the unsupported case the sample is nulled.
            if (loadedMeasurementProtocol.MeasurementTarget != null && loadedMeasurementProtocol.MeasurementTarget.ContainerPath != null)
            {
                PathData loadPath = loadedMeasurementProtocol.MeasurementTarget.ContainerPath;
                protocolSample = containersInformation.GetSampleContainer(loadPath, folderName);
                if (protocolSample == null)
                {
                    protocolErrorMessage = "Sample container file [" + Path.GetFileName(loadPath.Value) + "] failed in load.";
                }
                else if (!containersInformation.CanUseContainer(protocolSample, this.MeasurementViewModel.IsSS))
                {
                    string operationClassString = this.MeasurementViewModel.MeasurementModeName;
                    protocolErrorMessage = "\"" + protocolSample.Manufacturer + " " + protocolSample.ProductID + "\" container is not supported in " + operationClassString + " mode.";
                    protocolSample = null;
                }
            }

            // いま何を使っていて、何を使おうとしたのかをメッセージに書き込む
            var currentAttachmentKeyAndName = this.DecisionAttachmentKeyAndName(currentAttachment, currentAdditionalAttachment);
            var protocolAttachmentKeyAndName = this.DecisionAttachmentKeyAndName(protocolAttachment, protocolAdditionalAttachment);
            // The mismatch is judged on keys, not display names. When both sides are "unloaded",
            // there is no message.
            attachmentMessage = (currentAttachmentKeyAndName.Item1 == protocolAttachmentKeyAndName.Item1) ? null :
                               "Attachment Mismatching" + Environment.NewLine + "Attachment: " + currentAttachmentKeyAndName.Item2 + " ≠ " + protocolAttachmentKeyAndName.Item2;

            // Both a matching attachment and a usable container are required.
            return (attachmentMessage == null && protocolErrorMessage == null);
        }

        /// <summary>
        /// 共通容器の読み込み。
        /// MeasurementTargetに共通容器のパスと共通容器を適対したAttachmentのパスがあったら、共通容器をセットする
        /// </summary>
        /// <param name="loadedMeasurementProtocol">ロードしたプロトコル</param>
        /// <param name="loadedPath">ロードしたプロフィールのパス</param>
        private static void SetCollectionContainer(MeasurementProtocol loadedMeasurementProtocol, string loadedPath)
        {
            AttachmentsInformation attachmentsInformation = MainViewModel.Current.EquipmentProvider.AttachmentsInformation;
            ContainersInformation containersInformation = MainViewModel.Current.EquipmentProvider.ContainersInformation;
            string folderName = Path.GetDirectoryName(loadedPath);
            CollectionAttachmentProvider collectionAttachmentProvider = MainViewModel.Current.MeasurementContextViewModel.CollectionAttachmentProvider;

            // Null-conditional reads pass a null path through when the protocol has no sampling
            // target.
            PathData protocolAttPath = loadedMeasurementProtocol?.CellSamplingTarget?.AttachmentPath;
            CollectionAttachment collectionAttachment = attachmentsInformation.GetCollectionAttachment(protocolAttPath, folderName);
            // The attachment is selected only if it is in the usable list, and its container only
            // if it is a known handling container; otherwise the selection is left as it was.
            if (collectionAttachmentProvider.UsableAttachmentList.Contains(collectionAttachment))
            {
                collectionAttachmentProvider.SelectedAttachment = collectionAttachment;
                PathData protocolAttContPath = loadedMeasurementProtocol?.CellSamplingTarget?.ContainerPath;
                HandlingSampleContainer handlingSampleContainer = containersInformation.GetCollectionContainer(protocolAttContPath, folderName);
                if (containersInformation.HandlingSampleContainers.Contains(handlingSampleContainer))
                {
                    MainViewModel.Current.MeasurementContextViewModel.SelectedCollectionSampleContainer = handlingSampleContainer;
                }
            }
        }

        /// <summary>
        /// アタッチメント情報を示すKeyとNameを取得。
        /// 付属品なかったらアタッチメント情報も返す
        /// </summary>
        /// <param name="loadedAttachment">アタッチメントのインスタンスモデル</param>
        /// <param name="loadedAdditionalAttachment">付属品のインスタンスモデル</param>
        /// <returns>アタッチメント情報を示すKeyとName</returns>
        private Tuple<string, string> DecisionAttachmentKeyAndName(Attachment loadedAttachment, AdditionalAttachment loadedAdditionalAttachment)
        {
            // An additional attachment takes precedence and its XML hash is the key. Otherwise the
            // base attachment's hash is used, or "unloaded" when there is neither, so two setups
            // with the same additional attachment compare equal whatever their base attachments.
            string attachmentKeyAndName = "unloaded";
            string printName = "unloaded";

            if (loadedAdditionalAttachment != null)
            {
                attachmentKeyAndName = loadedAdditionalAttachment.XMLDataHash.ToString();
                printName = AttachmentProvider.GetHolderName(loadedAttachment, loadedAdditionalAttachment, true);
            }
            else if (loadedAttachment != null)
            {
                attachmentKeyAndName = loadedAttachment.XMLDataHash.ToString();
                printName = AttachmentProvider.GetHolderName(loadedAttachment, loadedAdditionalAttachment, true);
            }
            return new Tuple<string, string>(attachmentKeyAndName, printName);
        }

        /// <summary>
        /// ウェルプレートを読み直し後に、初期化状態のウェルプレートに戻す
        /// </summary>
        /// <param name="loadedMeasurementProtocol">ロードしたプロトコル</param>
        private static void CopyWellsCurrentToProtocol(MeasurementProtocol loadedMeasurementProtocol)
        {
            // The current protocol's wells, sub-item dictionaries and, when present, current well
            // are assigned to the loaded protocol as references, not as copies.
            ImagingProtocol currentImgingProtocol = MainViewModel.Current.MeasurementSetting.Protocol;
            ImagingProtocol loadedImgingProtocol = loadedMeasurementProtocol.ImagingProtocol;

            loadedImgingProtocol.Wells = currentImgingProtocol.Wells;
            if (currentImgingProtocol.CurrentWell != null)
            {
                loadedImgingProtocol.CurrentWell = currentImgingProtocol.CurrentWell;
            }
            loadedImgingProtocol.WellSubItemDic = currentImgingProtocol.WellSubItemDic;
            loadedImgingProtocol.AreaSubItemDic = currentImgingProtocol.AreaSubItemDic;
            loadedImgingProtocol.MeasurementSettingSubItems = currentImgingProtocol.MeasurementSettingSubItems;
        }

        /// <summary>
        /// アナリシスが無効の場合、プロトコルのアナリシスパラメータのデータを空にする
        /// </summary>
        public static void UpdateProtocolForAnalysisEnabled(MeasurementProtocol measurementProtocol, bool analysisEnabled, bool isMaintenanceMode)
        {
            // Nothing changes when analysis is enabled or maintenance mode is on.
            if (analysisEnabled || isMaintenanceMode)
            {
                return;
            }

            // ここはプロパティをOffにする
            if (measurementProtocol.AnalysisProtocol != null)
            {
                measurementProtocol.AnalysisProtocol.DoAnalyze = false;
            }
            if (measurementProtocol.PostProcessList != null)
            {
                // Only CVPP post processes are turned off for analysis; the type check guards the
                // cast.
                foreach (var pp in measurementProtocol.PostProcessList.GetPostProcess(typeof(CVPPPostProcess)))
                {
                    if (pp is CVPPPostProcess)
                    {
                        (pp as CVPPPostProcess).ToAnalysis = false;
                    }
                }
            }
        }

        /// <summary>
        /// ボタンコマンド-LoadAnalysisSettingの実行可能判断
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool LoadAnalysisSettingCommand_CanExecute(string parameter)
        {
            // Uses the same enable rule as loading a full measurement protocol.
            return this.LoadMeasurementProtocolCommand_CanExecute(parameter);
        }

        /// <summary>
        /// ボタンコマンド-LoadAnalysisSettingの実体
        /// </summary>
        /// <param name="parameter"></param>
        public bool LoadAnalysisSettingCommand_Execute(string parameter)
        {
            // Returns true only when the analysis protocol was applied. Unlike the full load, it
            // does not remember the folder, reports errors through messenger dialog messages and
            // writes no CommandResult.
            FrameWorkService.Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });

            string path = (string)parameter;

            if (string.IsNullOrEmpty(path))
            {
                var dlg = new OpenFileDialog();
                dlg.Title = "Load Measurement Protocol (Analysis Protocol Only)";
                dlg.FileName = "MeasurementProtocol.xml";
                dlg.Filter = "Measurement protocol files (*.xml)|*.xml";
                dlg.DefaultExt = ".xml";

                if ((bool)!dlg.ShowDialog())
                {
                    return false;
                }
                path = dlg.FileName;
            }
            // ロードするファイルの検証保持用
            MeasurementProtocol loadedMeasurementProtocol = ProtocolProvider.LoadProtocol(path);
            if (loadedMeasurementProtocol == null)
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = "MeasurementSetting.Load() has failed." + path ?? "" });
                MessengerInstance.Send(new DialogMessage(this, "Is not valid Measurement protocol file." + Environment.NewLine + "[" + path + "]", delegate { }) { Caption = "Protocol Load Error", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Exclamation });
                return false;
            }
            // The same exact "4.0" version check as the full load.
            if (loadedMeasurementProtocol.StructVersion != "4.0")
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = "File version mismatch at MeasurementSetting.Load() " + loadedMeasurementProtocol.StructVersion + "!=" + "4.0" });
                MessengerInstance.Send(new DialogMessage(this, "File version mismatch." + Environment.NewLine + "[" + path + "]", delegate { }) { Caption = "Protocol Load Error", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Exclamation });
                return false;
            }
            if (loadedMeasurementProtocol.AnalysisProtocol == null)
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog { Information = "Nothing analysis protocol." });
                MessengerInstance.Send(new DialogMessage(this, "Nothing analysis protocol." + Environment.NewLine + "[" + path + "]", delegate { }) { Caption = "Protocol Load Error", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Exclamation });
                return false;
            }

            // Only the analysis part is applied; the imaging setup is left untouched.
            return this.SetAnalysisProtocolOnly(loadedMeasurementProtocol);
        }

        /// <summary>
        /// ロード関係処理。主にプロトコルを解析画面へセットする。
        /// </summary>
        /// <param name="loadedMeasurementProtocol">ロードするプロトコルインスタンス</param>
        private bool SetAnalysisProtocolOnly(MeasurementProtocol loadedMeasurementProtocol)
        {
            // Returns false for a missing protocol or analysis part.
            if (loadedMeasurementProtocol == null || loadedMeasurementProtocol.AnalysisProtocol == null)
            {
                return false;
            }

            // Analysis is switched on first, and the enable rule may then switch it off again.
            loadedMeasurementProtocol.AnalysisProtocol.DoAnalyze = true;
            UpdateProtocolForAnalysisEnabled(loadedMeasurementProtocol, AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled, MeasurementContextViewModel.IsMaintenanceMode);

            Measurement e;
            // With an Idle protocol status the current measurement is updated. Otherwise the
            // selected past measurement is updated, after checking Z targets and series against
            // its saved image information.
            if (MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idle)
            {
                e = MainViewModel.Current.ExperimentViewModel.Source.CurrentMeasurement;
            }
            else
            {
                e = MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement;

                CheckAndChangeAnalysisZTarget(ref loadedMeasurementProtocol, e.MeasurementContext.OutputImageInfo);
                CheckAndChangeAnalysisZSeries(ref loadedMeasurementProtocol, e.MeasurementContext.OutputImageInfo);
            }

            // プロトコルをアナリシスプロトコルで上書きする
            if (loadedMeasurementProtocol.ProtocolInformation != null)
            {
                e.Protocol.UpdateProtocolInformation(loadedMeasurementProtocol.ProtocolInformation);
            }
            // The protocol information is replaced only when the file has one, but the analysis
            // protocol is always replaced.
            e.Protocol.UpdateAnalysisProtocol(loadedMeasurementProtocol.AnalysisProtocol);

            //実行ボタンのコマンド制御　・・・有効無効可否がついて初めて、実行ボタンの有効無効が判定できるはず
            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();

            // 検出フラグ初期化
            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);

            return true;
        }

        /// <summary>
        /// RenalysisProtocolとImageInfoのZSzlice関連の設定をチェック、不正があれば変更する
        /// </summary>
        private void CheckAndChangeAnalysisZTarget(ref MeasurementProtocol protocol, SaveImageFileInfo imageInfo)
        {
            if (protocol.AnalysisProtocol == null)
            {
                return;
            }

            // The Z target is captured before the provider check so both values can be shown if
            // the provider changes it.
            ZTargetType beforeZTarget = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
            if (!ProtocolProvider.CheckAndChangeAnalysisZTarget(ref protocol, imageInfo))
            {
                ZTargetType afterZTarget = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
                // A false return from the provider means it changed the Z target, and the user
                // sees the before and after values.
                StartRecordingCommand.ShowChangeZAnalysisTypeMessage(beforeZTarget, afterZTarget, true);
            }
        }

        /// <summary>
        /// AnalysisProtocolのZSeriesの値がImageFileInfoのZSliceに記録されているか検証、
        /// 不整合(When file saving, only one section...)が発生した場合はAnalysisProtocolのZSeriesをALLに変更し
        /// 警告を出力する
        /// </summary>
        /// <param name="protocol">解析に使用する予定のAnalysisProtocol</param>
        /// <param name="imageInfo">HDD上の情報</param>
        private void CheckAndChangeAnalysisZSeries(ref MeasurementProtocol protocol, SaveImageFileInfo imageInfo)
        {
            // 3.0.0BでもAnalysisProtocolに仕様、予約が残っているので一応チェックを残しておくん
            if (!ProtocolProvider.CheckAndChangeAnalysisZSeries(ref protocol, imageInfo))
            {
                // The message box is shown only on a foreground thread, while the log entry is
                // always written.
                if (!System.Threading.Thread.CurrentThread.IsBackground)
                {
                    string msg = Resources.MSG_LoadAnalysisSetting_WarningMSG1 + Environment.NewLine + Resources.MSG_LoadAnalysisSetting_WarningMSG2;
                    MessageBox.Show(Application.Current.MainWindow, msg, Resources.COMMON_MSG_Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                FrameWorkService.Provider.Current.WriteLog(new TraceLog { Information = "CheckAndChangeAnalysisZSeries:Change  from Selected to ALL." });
            }
        }

        /// <summary>
        /// LoadTargetSearchProtocolの結果を記録保持しておくフィールド
        /// </summary>
        private CommandResult loadTargetSearchProtocolCommandResultAtLast = new CommandResult();

        /// <summary>
        /// LoadMeasurementProtocolの結果を記録保持しておくフィールド
        /// </summary>
        private CommandResult loadMeasurementProtocolResultAtLast = new CommandResult();
        #endregion
    }
}
