/*
 * Exposes the operation window's menu actions as ICommand properties that a view can bind to. Most
 * getters build their command on first read and cache it. Many wrap a separate command object's
 * Execute and CanExecute in a RelayCommand or DelegateCommand; others are inline lambdas that open
 * modal dialogs, or open a single modeless tool window whose Closed handler clears the cached
 * reference. The largest part loads a measurement protocol file: it validates the file and its
 * StructVersion, then either merges the imaging protocol into the current device state through
 * CQMode or applies only the analysis protocol. Every load records its outcome in
 * loadMeasurementProtocolResultAtLast. The command getters read AppModel,
 * MeasurementContextViewModel, MeasurementViewModel and the MainViewModel.Current singleton, so
 * these must be assigned before a getter that uses them is first read.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.AdjustmentTool.View;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.OperationWindowICM.Commands.Robot;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;
using Microsoft.Win32;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Derives from the MvvmLight ViewModelBase, which supplies the RaisePropertyChanged and
    /// MessengerInstance members used throughout for change notification and the About dialog
    /// message.
    /// </summary>
    public class MenuCommands : ViewModelBase
    {
        #region field

        /// <summary>
        /// Most commands below come in pairs: the wrapping RelayCommand that views bind to, and the
        /// underlying command object whose Execute and CanExecute it forwards to. Each pair is
        /// created together in the property getter.
        /// </summary>
        private RelayCommand<string> saveMeasurementProtocol;
        private SaveMeasurementProtocolCommand saveMeasurementProtocolCommand;
        private RelayCommand<string> loadMeasurementProtocol;
        private ICommand deleteMeasurementProtocol;
        private RelayCommand saveContrastSettingCommand;
        private SaveContrastSettingCommand saveContrastSettingCommandBase;
        private RelayCommand saveAnalysisViewSettingCommand;
        private SaveAnalysisViewSettingCommand saveAnalysisViewSettingCommandBase;
        private RelayCommand saveContrastAndAnalysisViewSettingCommand;
        private RelayCommand exitCommand;
        private RelayCommand showSystemSettingWindowCommand;
        private DelegateCommand<bool> showActivationSettingWindowCommand;
        /// <summary>
        /// Kept as a field so the ActivationCompleted callback attached in the getter and the
        /// DelegateCommand wrapping Execute and CanExecute refer to the same model instance.
        /// </summary>
        private ActivationSettingCommandModel makeActivationSettingCommandModel;
        private RelayCommand showChannelSettingWindowCommand;
        private RelayCommand showStitchParameterWindowCommand;
        private RelayCommand showEditFlatFieldCorrectionParameterWindowCommand;
        private FlatFieldCalibrationStartCommand flatFieldCalibrationStartCommandBase;
        private RelayCommand<object> flatFieldCalibrationStartCommand;
        private DarkFrameAcquisitionStartCommand darkFrameAcquisitionStartCommandBase;
        private RelayCommand<object> darkFrameAcquisitionStartCommand;
        private AffineParameterCalculationStartCommand affineParameterCalculationStartCommandBase;
        private RelayCommand<object> affineParameterCalculationStartCommand;
        private BatchCalibrationStartCommand batchCalibrationStartCommandBase;
        private RelayCommand<object> batchCalibrationStartCommand;
        private DelegateCommand<DockManagerContent> addControlToDockMangerCommand;
        private DelegateCommand<string> changeLayoutCommand;
        private ICommand showAboutDialogCommand;
        private ICommand showIMCommand;
        private ICommand setSerialPortCommand;
        /// <summary>
        /// Non-null only while the stage center adjust window is open.
        /// StageCenterAdjustViewCommand's CanExecute requires it to be null, and
        /// StageCenterAdjustView_Closed resets it. At most one such window is opened through this
        /// command at a time.
        /// </summary>
        private StageCenterAdjustView stageCenterAdjustView;
        private DelegateCommand stageCenterAdjustViewCommand;
        private DelegateCommand regardAsJIGCommand;
        private RelayCommand<object> jigModeChangeCommand;
        private RelayCommand switchMaintenanceMenuVisibilityCommand;
        private SwitchMaintenanceMenuVisibilityCommand switchMaintenanceMenuVisibilityCommandBase;
        private ICommand connectReaderCommand;

        #endregion

        #region property

        /// <summary>
        /// Source of SettingProvider for the system setting, flat-field and About commands. It must
        /// be set before those commands execute, because their lambdas dereference it without a
        /// null check.
        /// </summary>
        public AppModel AppModel { get; set; }
        MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// The setter moves the ProtocolStatus.SatusChanged subscription from the old context to
        /// the new one. IsEnabledMeasurementMenu notifications then follow whichever context is
        /// current, and a replaced context no longer calls back into this object. Assigning the
        /// same instance twice unsubscribes and resubscribes, so the handler stays attached once.
        /// Assigning null only detaches it.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return measurementContextViewModel;
            }
            set
            {
                if (measurementContextViewModel != null)
                {
                    // Removing with a freshly created delegate works because delegate equality
                    // compares the target object and method, not the delegate instance.
                    measurementContextViewModel.ProtocolStatus.SatusChanged -= new EventHandler<SatusChangedEventArg<EProtocolStatus>>(ProtocolStatus_SatusChanged);
                }

                measurementContextViewModel = value;

                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.ProtocolStatus.SatusChanged += new EventHandler<SatusChangedEventArg<EProtocolStatus>>(ProtocolStatus_SatusChanged);
                }
            }
        }

        // 装置内の機器へのアクセス用プロパティ
        public IDeviceManageable DeviceManager { get; set; }

        //------------------------------------------------
        public ViewModels.ConnectionManagerViewModel ConnectionManagerViewModel { get; set; }
        /// <summary>
        /// The calibration, robot and stage-adjust getters dereference
        /// MeasurementViewModel.SourceMesurementSettingArias and ZRangeViewModel directly, so these
        /// properties must be assigned before those commands are first read or executed.
        /// </summary>
        public ViewModels.MeasurementViewModel MeasurementViewModel { get; set; }
        public ViewModels.ZRangeViewModel ZRangeViewModel { get; set; }
        public ViewModels.ViewerViewModel ViewerViewModel { get; set; }

        #endregion

        #region Save Protocol
        /// <summary>
        /// Gets the SaveMeasurementProtocol.
        /// </summary>
        public ICommand SaveMeasurementProtocol
        {
            get
            {
                // The null test is on the underlying command object, but both fields are assigned
                // in the same block, so the wrapper is never returned as null once the getter has
                // run.
                if (saveMeasurementProtocolCommand == null)
                {
                    saveMeasurementProtocolCommand = new SaveMeasurementProtocolCommand();
                    saveMeasurementProtocol = new RelayCommand<string>(
                        saveMeasurementProtocolCommand.Execute,
                        saveMeasurementProtocolCommand.CanExecute);
                }
                return saveMeasurementProtocol;
            }
        }
        //--------------------------------------------------
        /// <summary>
        /// Gets the LoadMeasurementProtocol.
        /// </summary>
        public ICommand LoadMeasurementProtocol
        {
            get
            {
                // Created on the first read through the null-coalescing assignment. Later reads
                // return the same RelayCommand, whose string parameter is an optional file path
                // passed to LoadMeasurementProtocolCommand_Execute.
                return loadMeasurementProtocol ?? (loadMeasurementProtocol
                    = new RelayCommand<string>(LoadMeasurementProtocolCommand_Execute, LoadMeasurementProtocolCommand_CanExecute));
            }
        }
        //--------------------------------------------------
        /// <summary>
        /// Gets the DeleteMeasurementProtocol.
        /// </summary>
        public ICommand DeleteMeasurementProtocol
        {
            get
            {
                // DeleteMeasurementProtocolCommand is itself used as the ICommand with no
                // RelayCommand wrapper, so its own CanExecute logic applies unchanged.
                deleteMeasurementProtocol = deleteMeasurementProtocol ?? new DeleteMeasurementProtocolCommand();
                return deleteMeasurementProtocol;
            }
        }

        /// <summary>
        /// Reads the protocol status from MainViewModel.Current rather than from the
        /// measurementContextViewModel field. ProtocolStatus_SatusChanged raises the change
        /// notification for this property whenever the field's context reports a status change.
        /// </summary>
        public bool IsEnabledMeasurementMenu
        {
            get
            {
                return MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.LIVE;
            }
        }
        #endregion
        #region Save Contrast Setting

        /// <summary>
        /// Gets the SaveContrastSettingCommand.
        /// </summary>
        public ICommand SaveContrastSettingCommand
        {
            get
            {
                if (saveContrastSettingCommand == null)
                {
                    saveContrastSettingCommandBase = new SaveContrastSettingCommand();
                    saveContrastSettingCommand = new RelayCommand(
                        saveContrastSettingCommandBase.Execute,
                        saveContrastSettingCommandBase.CanExecute);
                }
                return saveContrastSettingCommand;
            }
        }
        #endregion

        #region Save AnalysisView Setting

        /// <summary>
        /// Gets the SaveAnalysisViewSettingCommand.
        /// </summary>
        public ICommand SaveAnalysisViewSettingCommand
        {
            get
            {
                if (saveAnalysisViewSettingCommand == null)
                {
                    saveAnalysisViewSettingCommandBase = new SaveAnalysisViewSettingCommand();
                    saveAnalysisViewSettingCommand = new RelayCommand(
                        saveAnalysisViewSettingCommandBase.Execute,
                        saveAnalysisViewSettingCommandBase.CanExecute);
                }
                return saveAnalysisViewSettingCommand;
            }
        }
        #endregion

        #region Save ContrastAndAnalysisView Setting

        /// <summary>
        /// Gets the SaveContrastAndAnalysisViewSettingCommand.
        /// </summary>
        public ICommand SaveContrastAndAnalysisViewSettingCommand
        {
            get
            {
                if (saveContrastAndAnalysisViewSettingCommand == null)
                {
                    saveContrastAndAnalysisViewSettingCommand = new RelayCommand(
                        Execute_SaveContrastAndAnalysisViewSettingCommand,
                        CanExecute_SaveContrastAndAnalysisViewSettingCommand);
                }
                return saveContrastAndAnalysisViewSettingCommand;
            }
        }


        /// <summary>
        /// Enabled when at least one of the two save commands can run. Reading the two properties
        /// also creates those commands if they have not been read yet.
        /// </summary>
        private bool CanExecute_SaveContrastAndAnalysisViewSettingCommand()
        {
            return this.SaveContrastSettingCommand.CanExecute(null) || this.SaveAnalysisViewSettingCommand.CanExecute(null);
        }

        /// <summary>
        /// Each save is checked and run on its own, so an unavailable contrast save does not stop
        /// the analysis view save. The contrast setting is always attempted first.
        /// </summary>
        private void Execute_SaveContrastAndAnalysisViewSettingCommand()
        {
            if (this.SaveContrastSettingCommand.CanExecute(null))
            {
                this.SaveContrastSettingCommand.Execute(null);
            }

            if (this.SaveAnalysisViewSettingCommand.CanExecute(null))
            {
                this.SaveAnalysisViewSettingCommand.Execute(null);
            }
        }

        #endregion

        #region Exit Command
        /// <summary>
        /// Gets the ExitCommand.
        /// </summary>
        public ICommand ExitCommand
        {
            get
            {
                if (exitCommand == null)
                {
                    // Closing the main window is how the application exits from this menu.
                    // CanExecute guards against Application.Current or MainWindow being null,
                    // since Execute dereferences both.
                    exitCommand = new RelayCommand(() =>
                    {
                        Application.Current.MainWindow.Close();
                    },
                        () => { return Application.Current != null && Application.Current.MainWindow != null; });
                }
                return exitCommand;
            }
        }
        #endregion

        #region ShowSystemSettingWindowCommand

        public ICommand ShowSystemSettingWindowCommand
        {
            get
            {
                if (showSystemSettingWindowCommand == null)
                {
                    showSystemSettingWindowCommand = new RelayCommand(
                        () =>
                        {
                            // ShowDialog blocks until the window closes. Setting Owner to the main
                            // window keeps the dialog above it and disables the owner while the
                            // dialog is open.
                            var v = new SystemSettingWindow(this.AppModel.SettingProvider);
                            v.Owner = Application.Current.MainWindow;
                            v.ShowDialog();
                        },
                        () =>
                        {
                            // Available only when no measurement is running, that is in the IDLE
                            // or RECORDING_DONE state. Any other measurement status disables the
                            // menu item.
                            return MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IDLE
                                || MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.RECORDING_DONE;
                        });
                }
                return showSystemSettingWindowCommand;
            }
        }
        #endregion

        #region ShowActivationSettingWindowCommand
        public ICommand ShowActivationSettingWindowCommand
        {
            get
            {
                if (showActivationSettingWindowCommand == null)
                {
                    // The model receives the current measurement context. Its completion callback
                    // receives an activation result and a shutdown flag.
                    makeActivationSettingCommandModel = new ActivationSettingCommandModel()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel,
                    };
                    // The shutdown flag is always stored in the equipment monitor first. A
                    // non-null result copies the offline viewer, fast time-lapse and fast-100
                    // time-lapse flags into the user settings. Only a null result combined with
                    // isShutDown == true shuts the application down; a non-null result never does
                    // here.
                    makeActivationSettingCommandModel.ActivationCompleted = (actires, isShutDown) =>
                    {
                        MeasurementContextViewModel.EquipmentStatusMonitor.IsLicenseLockShutDown = isShutDown;
                        if(actires != null)
                        {
                            this.AppModel.SettingProvider.User.OtherUserParameters.IsOffLineViewerMode = actires.UseOffline;
                            this.AppModel.SettingProvider.User.OtherUserParameters.IsUsingFastTimeLapseEnabled = actires.IsFastEnabled;
                            this.AppModel.SettingProvider.User.OtherUserParameters.IsUsingFast100TimeLapseEnabled = actires.IsFast100Enabled;
                        }
                        
                        else
                        {
                            if(isShutDown)
                            {
                                Application.Current.Shutdown();
                            }
                        }
                    };
                    // DelegateCommand<bool> means the bound command parameter must be convertible
                    // to bool for Execute and CanExecute to receive it.
                    showActivationSettingWindowCommand = new DelegateCommand<bool>(makeActivationSettingCommandModel.Execute, makeActivationSettingCommandModel.CanExecute);
                }
                return showActivationSettingWindowCommand;
            }
        }

        #endregion

        #region ShowChannelSettingWindowCommand
        public ICommand ShowChannelSettingWindowCommand
        {
            get
            {
                if (showChannelSettingWindowCommand == null)
                {
                    showChannelSettingWindowCommand = new RelayCommand(
                        () =>
                        {

                            // Opens the channel settings for the map view's recording setting view
                            // model as a modal dialog owned by the main window.
                            var v = new ChannelSettingWindow(ViewModels.MainViewModel.Current.MapViewModel.RecSetViewModel);
                            v.Owner = Application.Current.MainWindow;
                            v.ShowDialog();
                        },
                        () =>
                        {
                            // Requires three conditions together: no measurement running (IDLE),
                            // equipment READY, and a protocol status other than LIVE. The first
                            // two come from this object's context and the third from
                            // MainViewModel.Current.
                            return MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IDLE
                                && MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.READY
                                && ViewModels.MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status != EProtocolStatus.LIVE;

                        }
                    );
                }
                return showChannelSettingWindowCommand;
            }
        }
        #endregion

        #region ShowStitchParameterWindowCommand

        public ICommand ShowStitchParameterWindowCommand
        {
            get
            {
                if (showStitchParameterWindowCommand == null)
                {
                    showStitchParameterWindowCommand = new RelayCommand(
                        () =>
                        {
                            // The stitch parameter dialog edits the shared protocol provider and
                            // system setting taken from MainViewModel.Current. It is modal and is
                            // gated by the same three-part condition as the channel settings.
                            var w = new StitchParameterWindow(ViewModels.MainViewModel.Current.ProtocolProvider, ViewModels.MainViewModel.Current.SystemSetting);
                            w.Owner = Application.Current.MainWindow;
                            w.ShowDialog();
                        },
                        () =>
                        {
                            return MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IDLE
                                && MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.READY
                                && ViewModels.MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status != EProtocolStatus.LIVE;
                        }
                        );
                }
                return showStitchParameterWindowCommand;
            }
        }
        #endregion

        #region ShowEditFlatFieldCorrectionParameterWindowCommand
        public ICommand ShowEditFlatFieldCorrectionParameterWindowCommand
        {
            get
            {
                /* NOTE:

                - Shows a dialog to edit flat field parameter without flat field correction image acquisition.
                */

                if (showEditFlatFieldCorrectionParameterWindowCommand == null)
                {
                    showEditFlatFieldCorrectionParameterWindowCommand = new RelayCommand(
                        () =>
                        {
                            // Passes the objective lens currently on the revolver. CanExecute
                            // requires this lens to be non-null, so the dialog never receives a
                            // null lens through this command.
                            var v = new FlatFieldParameterWindow(AppModel.SettingProvider,
                                ViewModels.MainViewModel.Current.EquipmentProvider,
                                ViewModels.MainViewModel.Current.ProtocolProvider,
                                ViewModels.MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens);
                            v.Owner = Application.Current.MainWindow;
                            v.ShowDialog();
                        },
                        () =>
                        {
                            // Disabled when measuring.
                            return MeasurementContextViewModel.ProtocolStatus.Status != EProtocolStatus.LIVE
                                && ViewModels.MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens != null
                            ? MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IDLE
                            || MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.RECORDING_DONE
                            : false;
                        }
                        );
                }
                return showEditFlatFieldCorrectionParameterWindowCommand;
            }
        }

        /// <summary>
        /// Reads the flag from settings on every access. This class raises no change notification
        /// for it, so bindings see a new value only when they re-read it.
        /// </summary>
        public bool IsFlatFieldCorrectionEnabled
        {
            get
            {
                return AppModel.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter.IsFlatFieldCorrectionEnabled;
            }
        }
        #endregion
        #region FlatFieldCalibrationStartCommand
        /// <summary>
        /// Exposes the underlying calibration command through IBatchExecutabule. It stays null
        /// until the FlatFieldCalibrationStartCommand getter has been read once.
        /// </summary>
        public IBatchExecutabule FlatFieldCalibrationStartCommandBase
        {
            get
            {
                return flatFieldCalibrationStartCommandBase;
            }
        }

        public ICommand FlatFieldCalibrationStartCommand
        {
            get
            {
                if (flatFieldCalibrationStartCommand == null)
                {
                    // The underlying command receives the context, the measurement setting areas
                    // and the measurement view model at creation. Later reassignment of these
                    // properties on this class is not propagated to it.
                    flatFieldCalibrationStartCommandBase = new FlatFieldCalibrationStartCommand()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = MeasurementViewModel
                    };
                    // Re-raises CanExecuteChanged whenever the measurement or loader status
                    // changes, so bound menu items re-query availability. The handlers read the
                    // wrapper field when they run, not when they are attached.
                    MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                    {
                        flatFieldCalibrationStartCommand.RaiseCanExecuteChanged();
                    };
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (sender, arg) =>
                    {
                        flatFieldCalibrationStartCommand.RaiseCanExecuteChanged();
                    };
                    flatFieldCalibrationStartCommand = new RelayCommand<object>(
                        flatFieldCalibrationStartCommandBase.Execute,
                        flatFieldCalibrationStartCommandBase.CanExecute);
                }
                return flatFieldCalibrationStartCommand;
            }
        }
        #endregion

        #region DarkFrameAcquisitionStartCommand

        public ICommand DarkFrameAcquisitionStartCommand
        {
            get
            {
                if (darkFrameAcquisitionStartCommand == null)
                {
                    // Same construction as the flat-field command: the underlying dark frame
                    // command gets the context, setting areas and measurement view model, and
                    // status changes re-query its availability.
                    darkFrameAcquisitionStartCommandBase = new DarkFrameAcquisitionStartCommand()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = MeasurementViewModel
                    };

                    // Measurement status and loader status changes both trigger a re-query,
                    // because the underlying CanExecute is evaluated again only when
                    // CanExecuteChanged is raised.
                    MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                    {
                        darkFrameAcquisitionStartCommand.RaiseCanExecuteChanged();
                    };
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (sender, arg) =>
                    {
                        darkFrameAcquisitionStartCommand.RaiseCanExecuteChanged();
                    };
                    darkFrameAcquisitionStartCommand = new RelayCommand<object>(
                        darkFrameAcquisitionStartCommandBase.Execute,
                        darkFrameAcquisitionStartCommandBase.CanExecute);
                }
                return darkFrameAcquisitionStartCommand;
            }
        }
        #endregion


        #region AffineParameterCalculationStartCommand
        /// <summary>
        /// Exposes the underlying affine calculation command for batch use. It is null until
        /// AffineParameterCalculationStartCommand has been read.
        /// </summary>
        public IBatchExecutabule AffineParameterCalculationStartCommandBase
        {
            get
            {
                return affineParameterCalculationStartCommandBase;
            }
        }
        public ICommand AffineParameterCalculationStartCommand
        {
            get
            {
                if (affineParameterCalculationStartCommand == null)
                {
                    // Built the same way as the other calibration commands, with re-query hooks on
                    // measurement and loader status changes.
                    affineParameterCalculationStartCommandBase = new AffineParameterCalculationStartCommand()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = MeasurementViewModel
                    };
                    MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                    {
                        affineParameterCalculationStartCommand.RaiseCanExecuteChanged();
                    };
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (sender, arg) =>
                    {
                        affineParameterCalculationStartCommand.RaiseCanExecuteChanged();
                    };
                    affineParameterCalculationStartCommand = new RelayCommand<object>(
                        affineParameterCalculationStartCommandBase.Execute,
                        affineParameterCalculationStartCommandBase.CanExecute);
                }
                return affineParameterCalculationStartCommand;
            }
        }




        #endregion

        #region BatchCalibrationStartCommand
        public ICommand BatchCalibrationStartCommand
        {
            get
            {
                if (batchCalibrationStartCommand == null)
                {
                    // The batch calibration command follows the same pattern: the underlying
                    // object is configured once, and its availability is refreshed on each
                    // measurement or loader status change.
                    batchCalibrationStartCommandBase = new BatchCalibrationStartCommand()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                        MeasurementViewModel = MeasurementViewModel
                    };
                    MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                    {
                        batchCalibrationStartCommand.RaiseCanExecuteChanged();
                    };
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (sender, arg) =>
                    {
                        batchCalibrationStartCommand.RaiseCanExecuteChanged();
                    };
                    batchCalibrationStartCommand = new RelayCommand<object>(
                        batchCalibrationStartCommandBase.Execute,
                        batchCalibrationStartCommandBase.CanExecute);
                }
                return batchCalibrationStartCommand;
            }
        }

        #endregion

        #region AddControlToDockMangerCommand
        /// <summary>
        /// Supplied by the owner of this object. The command below invokes it with no null check,
        /// so it must be assigned before the command executes.
        /// </summary>
        public System.Action<DockManagerContent> AddControlToDockManger { get; set; }

        public ICommand AddControlToDockMangerCommand
        {
            get
            {
                if (addControlToDockMangerCommand == null)
                {
                    // No CanExecute delegate is given, so the command is always enabled and
                    // forwards its DockManagerContent parameter unchanged.
                    addControlToDockMangerCommand = new DelegateCommand<DockManagerContent>(
                        (paramter) =>
                        {
                            AddControlToDockManger(paramter);
                        });
                }
                return addControlToDockMangerCommand;
            }
        }
        #endregion

        #region ChaneLayoutCommand
        /// <summary>
        /// Receives the list of panels built by ChangeLayout. Like AddControlToDockManger, it must
        /// be set before the command runs.
        /// </summary>
        public System.Action<List<DockManagerContent>> ChangeLayoutToDockManeger { get; set; }

        public ICommand ChangeLayoutCommand
        {
            get
            {
                if (changeLayoutCommand == null)
                {
                    // CanExecute always returns true, so layout switching is never disabled by
                    // state.
                    changeLayoutCommand = new DelegateCommand<string>(
                       (string para) =>
                       {
                           ChangeLayout(para);
                       },
                       (string para) =>
                       {
                           return true;
                       }
                   );
                }
                return changeLayoutCommand;
            }
        }
        /// <summary>
        /// Maps a layout name to an ordered panel list and hands it to ChangeLayoutToDockManeger.
        /// Matching is exact and case-sensitive. Example: "Chart" yields intensity, scatter,
        /// statistics and analysis; an unrecognized name passes an empty list.
        /// </summary>
        private void ChangeLayout(string para)
        {
            var param = new List<DockManagerContent>();
            if (para == "ImageMap")
            {
                param.Add(DockManagerContent.VIEW_VIEWER);
                param.Add(DockManagerContent.VIEW_MAP);
            }
            else if (para == "ImageChart")
            {
                param.Add(DockManagerContent.VIEW_VIEWER);
                param.Add(DockManagerContent.VIEW_INTENSITY);
                param.Add(DockManagerContent.VIEW_ANALYSIS);
                param.Add(DockManagerContent.VIEW_SUMMARY);
            }
            else if (para == "Chart")
            {
                param.Add(DockManagerContent.VIEW_INTENSITY);
                param.Add(DockManagerContent.VIEW_SCATTER);
                param.Add(DockManagerContent.VIEW_STATISTICS);
                param.Add(DockManagerContent.VIEW_ANALYSIS);
            }
            else if (para == "Info")
            {
                param.Add(DockManagerContent.VIEW_CONSOLE_LOG);
            }
            ChangeLayoutToDockManeger(param);
        }

        #endregion

        #region ShowAboutDialog
        /// <summary>
        /// Message payload for the About dialog, carrying the collected version information and the
        /// window title. It is broadcast through the Messenger, so whichever recipient is
        /// registered for this type shows it.
        /// </summary>
        public class ShowAboutDialogMessage : MessageBase
        {
            public VersionInfoCollecter VIC { get; set; }
            public string Title { get; set; }
        }
        public ICommand ShowAboutDialogCommand
        {
            get
            {
                if (showAboutDialogCommand == null)
                {
                    showAboutDialogCommand = new DelegateCommand(
                    ShowAboutDialogCommand_Executed);
                }
                return showAboutDialogCommand;
            }
        }

        private void ShowAboutDialogCommand_Executed()
        {
            // Reads the offline mode from AppModel.CurrentInstance but the product name from this
            // object's AppModel.
            var vic = new VersionInfoCollecter()
            {
                IsOffLineViewerMode = Model.Models.AppModel.CurrentInstance.SettingProvider.User.OtherUserParameters.IsOffLineViewerMode,
                ProductName = this.AppModel.SettingProvider.System.DeploySetting.ProductName,

            };

            // The 100 fps option takes precedence over the 20 fps option. Example: with both
            // enabled, only "(100fps)" is appended. The += appends to whatever
            // StrFastTimelapseOption already holds.
            if (Model.Models.AppModel.CurrentInstance.SettingProvider.User.OtherUserParameters.IsUsingFast100TimeLapseEnabled)
            {
                vic.IsFastTimelapse = true;
                vic.StrFastTimelapseOption += "(100fps)";
            }
            else
            {
                if (Model.Models.AppModel.CurrentInstance.SettingProvider.User.OtherUserParameters.IsUsingFastTimeLapseEnabled)
                {
                    vic.IsFastTimelapse = true;
                    vic.StrFastTimelapseOption += "(20fps)";

                }
                else
                {
                    vic.IsFastTimelapse = false;
                }
            }

            // Picks the first resource whose name equals the AboutThis feature name. Later matches
            // are ignored because ResourcePict is no longer null.
            foreach (var r in this.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (r.Name == EResourceFeature.AboutThis.ToString())
                {
                    if (vic.ResourcePict == null)
                    {
                        vic.ResourcePict = "../../Resources/" + r.FileName;
                    }
                }
            }

            // Falls back to the bundled default logo when no AboutThis resource is configured.
            if (vic.ResourcePict == null)
            {
                vic.ResourcePict = "../../Resources/DefaultLogo_W260.png";  //set default Logo
            }

            // The title is the product name followed by " Version Information".
            var mes = new ShowAboutDialogMessage()
            {
                VIC = vic,
                Title = this.AppModel.SettingProvider.System.DeploySetting.ProductName + @" Version Information"
            };

            // Fire-and-forget: nothing is returned, and if no recipient is registered for
            // ShowAboutDialogMessage, no dialog appears.
            MessengerInstance.Send<ShowAboutDialogMessage>(mes);
        }

        #endregion







        #region MakeSystemAnalysisReport
        private MakeSystemAnalysisReportCommand makeSystemAnalysisReportCommand;

        /// <summary>
        /// Unlike most entries, this property exposes the concrete command type. It is created once
        /// on first read.
        /// </summary>
        public MakeSystemAnalysisReportCommand MakeSystemAnalysisReport
        {
            get
            {
                if (makeSystemAnalysisReportCommand == null)
                {
                    makeSystemAnalysisReportCommand = new MakeSystemAnalysisReportCommand();
                }
                return makeSystemAnalysisReportCommand;
            }
        }
        #endregion





        #region ShowIMCommand
        public ICommand ShowIMCommand
        {
            get
            {
                if (showIMCommand == null)
                {
                    // Both delegates call GetIMDir, so the desktop is searched again each time the
                    // command state is re-evaluated and again on execution.
                    showIMCommand = new DelegateCommand(
                        ShowIMCommand_Executed,
                        ShowIMCommand_CanExecuted);
                }
                return showIMCommand;
            }
        }

        /// <summary>
        /// Searches the desktop for immediate subfolders whose names match "*Manual*" and returns
        /// the first one found, or null when none exist. The order of Directory.GetDirectories
        /// results is not specified, so with several matches the chosen folder is not fixed.
        /// </summary>
        private static string GetIMDir()
        {
            var availableManuals = Directory.GetDirectories(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                "*Manual*");

            if (availableManuals.Length == 0)
            {
                return null;
            }
            else
            {
                return availableManuals[0];
            }
        }

        private void ShowIMCommand_Executed()
        {
            // Execute reruns the search instead of reusing the result from CanExecute, so the
            // launched folder reflects the desktop at the moment of execution.
            ExplorerLauncher.Launch(GetIMDir());
        }

        private bool ShowIMCommand_CanExecuted()
        {
            return !string.IsNullOrEmpty(GetIMDir());
        }
        #endregion










        #region Switch DebugMenu Visibility

        public ICommand SwitchDebugMenuVisibilityCommand
        {
            get
            {
                if (switchDebugMenuVisibilityCommand == null)
                {
                    // Each execution flips the flag. The HasDebugMenuShow setter raises the
                    // notification that updates bound menu visibility.
                    switchDebugMenuVisibilityCommand = new DelegateCommand(
                        () =>
                        {
                            this.HasDebugMenuShow = !this.HasDebugMenuShow;
                        });
                }
                return switchDebugMenuVisibilityCommand;
            }
        }

        ICommand switchDebugMenuVisibilityCommand;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value does not
        /// change.
        /// </summary>
        public bool HasDebugMenuShow
        {
            get
            {
                return hasDebugMenuShow;
            }
            set
            {
                hasDebugMenuShow = value;
                RaisePropertyChanged("HasDebugMenuShow");
            }
        }

        bool hasDebugMenuShow = false;

        #endregion






        #region ShowDebugWindowCommand

        public ICommand ShowDebugWindowCommand
        {
            get
            {
                if (showDebugWindowCommand == null)
                {
                    showDebugWindowCommand = new DelegateCommand(
                        () =>
                        {
                            // A window that has been closed reports IsLoaded false. A closed WPF
                            // Window cannot be shown again, so a new one is built in that case.
                            // Calling Show on an already visible window just keeps it, so repeated
                            // clicks do not open duplicates.
                            if (debugWindow == null || debugWindow.IsLoaded == false)
                            {
                                debugWindow = new DebugWindow();
                                debugWindow.ShowInTaskbar = false;
                                debugWindow.Owner = Application.Current.MainWindow;
                            }

                            debugWindow.Show();
                        });
                }
                return showDebugWindowCommand;
            }
        }

        private ICommand showDebugWindowCommand;
        private DebugWindow debugWindow;

        #endregion

        #region RobotCommand

        public ICommand RobotCommand
        {
            get
            {
                if (robotCommand == null)
                {
                    // Built like the calibration commands but without MeasurementViewModel.
                    // Measurement and loader status changes re-query its availability.
                    robotCommandBase = new RobotCommand()
                    {
                        MeasurementContextViewModel = this.MeasurementContextViewModel,
                        MeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias,
                    };
                    MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                    {
                        robotCommand.RaiseCanExecuteChanged();
                    };
                    MeasurementContextViewModel.LoaderStatus.SatusChanged += (sender, arg) =>
                    {
                        robotCommand.RaiseCanExecuteChanged();
                    };
                    robotCommand = new RelayCommand<object>(
                        robotCommandBase.Execute,
                        robotCommandBase.CanExecute);
                }
                return robotCommand;
            }
        }

        private RobotCommand robotCommandBase;
        private RelayCommand<object> robotCommand;


        #endregion

        #region SetSerialPortCommand

        public ICommand SetSerialPortCommand
        {
            get
            {
                if (setSerialPortCommand == null)
                {
                    // There is no CanExecute delegate. The string parameter must parse as a bool
                    // ("True" or "False", case-insensitive); bool.Parse throws for any other text.
                    setSerialPortCommand = new DelegateCommand<string>(SetSerialPortCommand_Executed);
                }
                return setSerialPortCommand;
            }
        }

        private void SetSerialPortCommand_Executed(string param)
        {
            // Does nothing until the connection source reports initialization, so IsPortOpened
            // keeps its value.
            if (!this.ConnectionManagerViewModel.Source.IsIntialized)
            {
                return;
            }

            if (bool.Parse(param))
            {
                // Port name and baud rate come from the system serial communication settings. The
                // site is initialized first and the environment watch starts only after it.
                string port = AppModel.CurrentInstance.SettingProvider.System.SerialCommunication.SerialPort;
                int baud = AppModel.CurrentInstance.SettingProvider.System.SerialCommunication.BaudRate;

                this.ConnectionManagerViewModel.Source.InitMeasurementSite(port, baud);
                MainViewModel.Current.EquipmentStatusViewModel.StartWatchEnvironment();

                this.IsPortOpened = true;
            }
            else
            {
                // Closing runs in the reverse order: the environment watch stops before the port
                // closes.
                MainViewModel.Current.EquipmentStatusViewModel.StopWatchEnvironment();
                this.ConnectionManagerViewModel.Source.PortClose();

                this.IsPortOpened = false;
            }

        }

        private bool isPortOpened = false;

        /// <summary>
        /// Raises notifications for both properties because IsPortClosed is derived from the same
        /// backing field.
        /// </summary>
        public bool IsPortOpened
        {
            get
            {
                return isPortOpened;
            }
            set
            {
                isPortOpened = value;
                RaisePropertyChanged("IsPortOpened");
                RaisePropertyChanged("IsPortClosed");
            }
        }

        /// <summary>
        /// The inverse view of isPortOpened. Its setter writes the same field negated, so
        /// IsPortOpened also changes when this one is set.
        /// </summary>
        public bool IsPortClosed
        {
            get
            {
                return !isPortOpened;
            }
            set
            {
                isPortOpened = !value;
                RaisePropertyChanged("IsPortClosed");
            }
        }

        #endregion


        #region StageCenterAdjustViewCommand

        public ICommand StageCenterAdjustViewCommand
        {
            get
            {
                // Executing this enters stage adjust mode. It sets the live viewer flag, computes
                // the window's height offset, reloads registered plate data, clears AF-Z tracking
                // corrections, resets the stored AF zero position, then opens the window modeless
                // and finally sets the Z range flag. StageCenterAdjustView_Closed undoes both mode
                // flags.
                return stageCenterAdjustViewCommand ?? (stageCenterAdjustViewCommand = new DelegateCommand(
                    () =>
                    {
                        /* 1) ステージ調整画面が開くときのトリガー */

                        ViewerViewModel.LiveViewerViewModel.IsStageAdjustMode = true;

                        //スライーカバーガラスのディッシュ底上げオフセット距離
                        var height_mm = (this.MeasurementContextViewModel.SelectedSampleContainer.OffsetFromObservOrigin_mm
                                      + Dish.GeneralDishesBottomOffset_mm);
                        this.DeviceManager.DeviceUtility.LoadMemory();                    //登録済みウェルプレート構成情報をメモリに展開

                        this.DeviceManager.StageModel.CoordAFOffsetDicClear();            //AF-Zトラッキング補正値をクリア

                        //OL切り替え不可制限の残存値をクリア（リセットするが、どのみち直後にこの値は設定される）
                        Welbetor.LS.ICM.Model.Models.ZPositionMotorWrap.CurrentFieldsAFZeroPosition_mm = null;

                        // height_mm is the selected container's offset from the observation origin
                        // plus the general dish bottom offset. Example: offsets of 1.0 mm and 0.5
                        // mm give 1.5 mm.
                        this.stageCenterAdjustView = new StageCenterAdjustView(this.MeasurementViewModel, this.ViewerViewModel, height_mm);
                        this.stageCenterAdjustView.Owner = Application.Current.MainWindow;
                        // Subscribing before Show ensures the close notification is received even
                        // if the window is closed at once.
                        this.stageCenterAdjustView.Closed += new EventHandler(StageCenterAdjustView_Closed);
                        this.stageCenterAdjustView.Show();

                        ZRangeViewModel.IsStageAdjustMode = true;
                    },
                    () =>
                    {
                        /* 2) ステージ調整画面が表示できる条件 */

                        // バックグラウンド測定中ではなく、
                        bool isIdle =
                            MainViewModel.Current.MeasurementViewModel.IsIdle
                            &&
                            (
                                // ◇：ディッシュ学習では、ステージ調整画面を表示できることが前提
                                MeasurementContextViewModel.SelectedSampleContainer is Dish
                                    && !MainViewModel.Current.EquipmentProvider.Config.OptionUnitsICM.IsAutoFocusUnit

                                    // 画面が表示中ではない
                                    && this.stageCenterAdjustView == null
                            );

                        // Either attachment slot may be null, and each check below handles that
                        // case before reading the slot's members.
                        var attachment = MeasurementContextViewModel.AttachmentProvider.Attachment;
                        var additionalAttachment = MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;

                        // ◆：センター調整用のアタッチメント、またはセンター調整ジグが設定されている
                        bool isCenterAdjustmentAttachment = attachment != null
                            && (attachment.AttachmentType == default(EAttachmentType)
                                || attachment.AttachmentType == EAttachmentType.CenterAdjustment_HLD_MODEL);
                        bool isCenterSlideJig = additionalAttachment != null
                            && additionalAttachment.ID == AdditionalAttachment.ID_Center_Slide_Jig;

                        // The non-short-circuit | gives the same result as || here, since both
                        // operands are already computed bools. Example: idle with a Dish, no
                        // attachment and the slide jig set gives true.
                        return isIdle && (isCenterAdjustmentAttachment | isCenterSlideJig);
                    }
                ));
            }
        }

        #endregion

        #region RegardAsJIGCommand

        /// <summary>
        /// Stores the flag in the measurement context. Every assignment, true or false, then clears
        /// the attachment, the selected sample container and the attachment loading status through
        /// MainViewModel.Current.
        /// </summary>
        public bool IsRegardedJIG
        {
            get { return this.MeasurementContextViewModel.IsRegardedJIG; }
            set
            {
                this.MeasurementContextViewModel.IsRegardedJIG = value;

                RaisePropertyChanged("IsRegardedJIG");

                // 関連パラメータを既定値に戻す

                MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.SetAttachment(null, null);
                MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status = EChamjberLoadingStatus.UNDEFINED;   // マニュアル操作でないのでアタッチメント状態がUndefinedになる
            }
        }

        public ICommand RegardAsJIGCommand
        {
            get
            {
                // Execute has an empty body, so running the command has no effect. The command
                // contributes only its CanExecute result.
                return regardAsJIGCommand ?? (regardAsJIGCommand = new DelegateCommand(
                    () =>
                    {
                    },
                    () =>
                    {
                        // バックグラウンド測定中ではなく、
                        return MainViewModel.Current.MeasurementViewModel.IsIdle
                               && (MeasurementContextViewModel.AttachmentProvider.Attachment != null &&

                                  // Regardadという表現になっているのは、センター調整ジグはステージにセットしていないから。

                                  (MeasurementContextViewModel.AttachmentProvider.AttachmentType == EAttachmentType.CenterAdjustmentType ||
                                   MeasurementContextViewModel.AttachmentProvider.AttachmentType == EAttachmentType.CenterAdjustment_HLD_MODEL ||
                                   (MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment != null &&
                                    MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment.ID == AdditionalAttachment.ID_Center_Slide_Jig)));
                    }
                ));
            }
        }

        #endregion

        #region StageCenterAdjustViewCommand

        // ステージ調整画面を閉じるとCloseされ、Close前にここに通知が来る
        public void StageCenterAdjustView_Closed(object sender, EventArgs args)
        {
            // Clears both stage adjust flags that the open command set, so the Z range and live
            // viewer leave adjust mode.
            ZRangeViewModel.IsStageAdjustMode = false;
            ViewerViewModel.LiveViewerViewModel.IsStageAdjustMode = false;

            // The sender is the window that raised Closed. Unsubscribing releases its reference to
            // this handler.
            var win = (sender as StageCenterAdjustView);
            win.Closed -= new EventHandler(StageCenterAdjustView_Closed);

            // Resetting the field lets StageCenterAdjustViewCommand become executable again.
            this.stageCenterAdjustView = null;
        }

        #endregion

        #region JigModeChangeCommand

        public ICommand JigModeChangeCommand
        {
            get
            {
                // The parameter's ToString text must be a JigModeType member name, matched
                // case-sensitively by Enum.Parse. Other text throws ArgumentException and a null
                // parameter throws before parsing. Executing stores the parsed mode through
                // JigMode.
                return jigModeChangeCommand ?? (jigModeChangeCommand = new RelayCommand<object>(
                    item =>
                    {
                        JigMode = (JigModeType)Enum.Parse(typeof(JigModeType), item.ToString());
                    },
                    item =>
                    {
                        // Center mode additionally requires that no autofocus unit is configured;
                        // all other modes need only an idle measurement view model.
                        JigModeType state = (JigModeType)Enum.Parse(typeof(JigModeType), item.ToString());

                        if (state == JigModeType.Center)
                        {
                            return (IsIdle && !MainViewModel.Current.EquipmentProvider.Config.OptionUnitsICM.IsAutoFocusUnit); // 各ビューの情報をもとにステータスを制限し、モード変更出来ないよう、Disabledへ変更する
                        }
                        else
                        {
                            return IsIdle;
                        }
                    }
                ));
            }
        }

        /// <summary>
        /// The value lives in EquipmentStatusViewModel. This class raises its JigMode notification
        /// only when the value is set through this property.
        /// </summary>
        public JigModeType JigMode
        {
            get
            {
                return MainViewModel.Current.EquipmentStatusViewModel.JigMode;
            }
            set
            {
                MainViewModel.Current.EquipmentStatusViewModel.JigMode = value;
                RaisePropertyChanged("JigMode");
            }
        }

        /// <summary>
        /// Same rule that JigModeChangeCommand applies to Center mode, exposed for binding.
        /// </summary>
        public bool IsEnabledCenterJig
        {
            get
            {
                // バックグラウンド測定中ではなく、
                return MainViewModel.Current.MeasurementViewModel.IsIdle && !MainViewModel.Current.EquipmentProvider.Config.OptionUnitsICM.IsAutoFocusUnit;
            }
        }

        /// <summary>
        /// A pass-through to the main measurement view model with no change notification of its
        /// own.
        /// </summary>
        public bool IsIdle
        {
            get
            {
                return MainViewModel.Current.MeasurementViewModel.IsIdle;
            }
        }
        #endregion
        #region SwitchMaintenanceMenuVisibilityCommand

        public ICommand SwitchMaintenanceMenuVisibilityCommand
        {
            get
            {
                if (switchMaintenanceMenuVisibilityCommand == null)
                {
                    // The visibility toggle is delegated entirely to the underlying command
                    // object, and both objects are created together on first read.
                    switchMaintenanceMenuVisibilityCommandBase = new SwitchMaintenanceMenuVisibilityCommand();
                    switchMaintenanceMenuVisibilityCommand = new RelayCommand(
                        switchMaintenanceMenuVisibilityCommandBase.Execute,
                        switchMaintenanceMenuVisibilityCommandBase.CanExecute);

                }
                return switchMaintenanceMenuVisibilityCommand;
            }
        }

        #endregion

        #region IsMaintenanceMode

        /// <summary>
        /// Plain notifying properties; each assignment raises PropertyChanged with the property
        /// name.
        /// </summary>
        public bool IsAnalysisEnabled
        {
            get
            {
                return this.isAnalysisEnabled;
            }
            set
            {
                this.isAnalysisEnabled = value;
                RaisePropertyChanged("IsAnalysisEnabled");
            }
        }

        public string MeasurementMode
        {
            get
            {
                return this.measurementMode;
            }
            set
            {
                this.measurementMode = value;
                RaisePropertyChanged("MeasurementMode");
            }
        }

        #endregion

        private bool isAnalysisEnabled = false;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string measurementMode = "";

        #region SerialComToolViewShowCommand

        /// <summary>
        /// Non-null while the serial communication tool window is open. CanExecute below requires
        /// null, so only one window is opened at a time.
        /// </summary>
        private SerialComToolWindow serialComToolView;
        private RelayCommand serialComToolViewShowCommand;

        public ICommand SerialComToolViewShowCommand
        {
            get
            {
                return serialComToolViewShowCommand ?? (serialComToolViewShowCommand = new RelayCommand(
                    () =>
                    {
                        // The tool window operates on the device manager's remote device, so
                        // DeviceManager must be set before execution.
                        serialComToolView = new SerialComToolWindow(DeviceManager.RemoteDevice);
                        serialComToolView.Owner = Application.Current.MainWindow;

                        serialComToolView.Closed += new EventHandler(serialComTool_Closed);

                        serialComToolView.Show();
                    },
                    () =>
                    {
                        return serialComToolView == null;
                    }
                ));
            }
        }

        /// <summary>
        /// Detaches the handler and clears the field so the command can open the window again.
        /// </summary>
        private void serialComTool_Closed(object sender, EventArgs e)
        {
            (sender as SerialComToolWindow).Closed -= new EventHandler(serialComTool_Closed);

            serialComToolView = null;
        }

        #endregion

        #region LogViewerShowCommand

        /// <summary>
        /// The log viewer follows the same single-instance pattern: the field is set on open and
        /// cleared by logViewer_Closed.
        /// </summary>
        private LogViewer logViewer;
        private DelegateCommand logViewerShowCommand;

        public ICommand LogViewerShowCommand
        {
            get
            {
                return logViewerShowCommand ?? (logViewerShowCommand = new DelegateCommand(
                    () =>
                    {
                        logViewer = new LogViewer();
                        logViewer.Owner = Application.Current.MainWindow;

                        logViewer.Closed += new EventHandler(logViewer_Closed);

                        logViewer.Show();
                    },
                    () =>
                    {
                        return logViewer == null;
                    }
                ));
            }
        }

        private void logViewer_Closed(object sender, EventArgs e)
        {
            (sender as LogViewer).Closed -= new EventHandler(logViewer_Closed);

            logViewer = null;
        }

        #endregion

        #region AFWaveShapeViewCommand

        /// <summary>
        /// Public so other code can reach the open waveform view. It is null whenever no view is
        /// open.
        /// </summary>
        public AFWaveShapeView aFWaveShapeView;
        private DelegateCommand aFWaveShapeViewCommand;

        public ICommand AFWaveShapeViewCommand
        {
            get
            {
                return aFWaveShapeViewCommand ?? (aFWaveShapeViewCommand = new DelegateCommand(
                    () =>
                    {
                        // Built from the device manager's AF device and the current measurement
                        // context.
                        aFWaveShapeView = new AFWaveShapeView(this.DeviceManager.DeviceAF, this.MeasurementContextViewModel);
                        aFWaveShapeView.Owner = Application.Current.MainWindow;

                        aFWaveShapeView.Closed += new EventHandler(aFWaveShapeView_Closed);

                        aFWaveShapeView.Show();
                    },
                    () =>
                    {
                        return aFWaveShapeView == null;
                    }
                ));
            }
        }

        /// <summary>
        /// Lets the view model close first, then detaches the handler, clears the field, and turns
        /// off both AF waveform debug acquisition flags on the context.
        /// </summary>
        private void aFWaveShapeView_Closed(object sender, EventArgs e)
        {
            AFWaveShapeView view = sender as AFWaveShapeView;
            view.AFWaveShapeViewModel.Close_Window();

            view.Closed -= new EventHandler(aFWaveShapeView_Closed);

            aFWaveShapeView = null;
            MeasurementContextViewModel.CanGetAFWaveDebug = false;
            MeasurementContextViewModel.CanGetAFWaveDebugEveryTime = false;
        }
        #endregion

        #region SFShapeViewCommand

        /// <summary>
        /// Null whenever no SF shape view is open; the command's CanExecute depends on this.
        /// </summary>
        public SFShapeView sfShapeView;
        private DelegateCommand sfShapeViewCommand;

        public ICommand SFShapeViewCommand
        {
            get
            {
                return sfShapeViewCommand ?? (sfShapeViewCommand = new DelegateCommand(
                    () =>
                    {
                        sfShapeView = new SFShapeView(this.MeasurementContextViewModel);
                        sfShapeView.Owner = Application.Current.MainWindow;

                        sfShapeView.Closed += new EventHandler(sfShapeView_Closed);

                        // Routes the context's SF analysis callback to the new view's drawing
                        // method and enables automatic SF data acquisition before the window is
                        // shown.
                        MeasurementContextViewModel.ShowSFAnalysisDataSimple = sfShapeView.DrawSFFromMeasurementContext;
                        MeasurementContextViewModel.CanAutoGetSFData = true;

                        sfShapeView.Show();
                    },
                    () =>
                    {
                        return sfShapeView == null;
                    }
                ));
            }
        }

        /// <summary>
        /// Closes the view model, detaches the handler, clears the field, and stops automatic SF
        /// data acquisition.
        /// </summary>
        private void sfShapeView_Closed(object sender, EventArgs e)
        {
            SFShapeView view = sender as SFShapeView;
            view.SFShapeViewViewModel.Close_Window();

            view.Closed -= new EventHandler(sfShapeView_Closed);

            sfShapeView = null;
            MeasurementContextViewModel.CanAutoGetSFData = false;
        }
        #endregion

        #region ConnectReaderCommand

        public ICommand ConnectReaderCommand
        {
            get
            {
                if (connectReaderCommand == null)
                {
                    // The string parameter selects connect ("True") or disconnect ("False"). Both
                    // delegates parse it with bool.Parse.
                    connectReaderCommand = new DelegateCommand<string>(
                        ConnectReaderCommand_Executed,
                        ConnectReaderCommand_CanExecute);
                }

                return connectReaderCommand;
            }
        }

        /// <summary>
        /// async void, so callers cannot await the disconnect. On connect, the transition runs only
        /// when CheckAndTransitCanExecute allows it.
        /// </summary>
        private async void ConnectReaderCommand_Executed(string param)
        {
            if (bool.Parse(param))
            {
                if (this.ConnectionManagerViewModel.CheckAndTransitCanExecute())
                {
                    this.ConnectionManagerViewModel.CheckAndTransit();
                }
            }
            else
            {
                // Disconnect order: camera first, then reader shutdown, then the awaited reader
                // disconnect.
                this.ConnectionManagerViewModel.DisconnectCamera();
                this.ConnectionManagerViewModel.ShutDownReader();
                await this.ConnectionManagerViewModel.DisconnectReaderAsync();
            }
        }

        /// <summary>
        /// true: Connect command / false: Disconnect command
        /// </summary>
        private bool ConnectReaderCommand_CanExecute(string param)
        {
            // Connect needs the measurement status IDLE, RECORDING_DONE or ACTIVATION_ERROR, and
            // the equipment powered off. Disconnect needs IDLE or ACTIVATION_ERROR, and the
            // equipment READY. Both read the context through AppModel, not through this object's
            // field.
            if (bool.Parse(param))
            {
                return (AppModel.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IDLE
                       || AppModel.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.RECORDING_DONE
                       || AppModel.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.ACTIVATION_ERROR)
                       && AppModel.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.POWEROFF;
            }
            else
            {
                return (AppModel.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IDLE
                       || AppModel.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.ACTIVATION_ERROR)
                       && AppModel.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.READY;
            }
        }



        #endregion



        /// <summary>
        /// Subscribed and unsubscribed by the MeasurementContextViewModel setter, so it fires only
        /// for the current context.
        /// </summary>
        void ProtocolStatus_SatusChanged(object sender, SatusChangedEventArg<EProtocolStatus> e)
        {
            this.RaisePropertyChanged("IsEnabledMeasurementMenu");
        }

        /// <summary>
        /// Outcome of the most recent LoadMeasurementProtocolCommand_Execute. Each run resets it,
        /// then every error or notice along the way calls UpdateResult with NG, SkipRequired or OK
        /// and the message shown.
        /// </summary>
        internal CommandResult LoadMeasurementProtocolResultAtLast
        {
            get { return loadMeasurementProtocolResultAtLast; }
        }



        /// <summary>
        /// Two allowed situations. In the first, the system is idle in FREERUN with equipment
        /// READY, the interlock released and an objective lens selected. In the second, the
        /// protocol status is LIVE and the viewer holds measurement data, so the analysis part can
        /// be applied to it.
        /// </summary>
        public bool LoadMeasurementProtocolCommand_CanExecute(string parameter)
        {
            //in measurement status can not load other measurement
            return ((ViewModels.MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IDLE)
                && (ViewModels.MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.READY)
                && (ViewModels.MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.FREERUN)
                && (ViewModels.MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.RELEASED)
                && (ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens != null))
                ||
                (ViewModels.MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.LIVE
                && ViewModels.MainViewModel.Current.ViewerViewModel.HasMeasurementData);
        }
        public void LoadMeasurementProtocolCommand_Execute(string parameter)
        {
            // Every invocation is traced with the given parameter, or an empty string when it is
            // null.
            FrameWorkService.Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "Execute()", Information = string.Format("{0}", parameter ?? "") });

            string path = parameter;
            // Resetting before the file dialog means a cancelled dialog leaves the result in its
            // reset state.
            LoadMeasurementProtocolResultAtLast.Reset();

            // A null or empty parameter prompts for an XML file. A non-empty parameter is used as
            // the path directly, with no dialog.
            if (string.IsNullOrEmpty(path))
            {
                //------------------
                var open = new OpenFileDialog();
                open.Title = "Load Measurement Protocol";
                open.FileName = @"MeasurementProtocol.xml";
                open.Filter = "Measurement protocol files (*.xml)|*.xml";
                open.DefaultExt = ".xml";

                if ((bool)open.ShowDialog() == false)
                {
                    return;
                }
                path = open.FileName;
            }

            // LoadMeasurementSetting yields null for a file it cannot read as a protocol; that
            // case is reported and recorded as NG.
            var loadedMeasurementProtocol = AppModel.CurrentInstance.LoadMeasurementSetting(path);
            if (loadedMeasurementProtocol == null)
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = @"MeasurementSetting.Load() has failed." + path });
                string mesLoadFailed = "Is not valid Measurement protocol file." + Environment.NewLine + "[" + path + "]";

                ViewModels.MainViewModel.Current.ShowDialogMessage(this, mesLoadFailed, "Protocol Load Error", (r) => { }, 
                    MessageBoxButton.OK, MessageBoxImage.Exclamation, isSendMessageToGlowBar:true);

                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.NG, mesLoadFailed);
                return;
            }
            // Only the exact StructVersion "4.0" is accepted. Any other value, including null, is
            // rejected with an NG result.
            if (loadedMeasurementProtocol.StructVersion != "4.0")
            {
                //Note: In the case of a 3.0 format, ChannelMagnificationValue is 100 times smaller.
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = @"File version mismatch at MeasurementSetting.Load() " + loadedMeasurementProtocol.StructVersion + @"!=4.0" });
                string mesVersionMissatch = "File version mismatch." + Environment.NewLine + "[" + path + "]";

                ViewModels.MainViewModel.Current.ShowDialogMessage(this, mesVersionMissatch, "Protocol Load Error", (r) => { }, 
                    MessageBoxButton.OK, MessageBoxImage.Exclamation, isSendMessageToGlowBar:true);

                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.NG, mesVersionMissatch);
                return;
            }


            if (loadedMeasurementProtocol.AnalysisProtocol != null)
            {
                // Keeps the file's DoAnalyze when analysis is enabled in the deploy settings;
                // otherwise keeps it only in maintenance mode. Example: analysis disabled,
                // maintenance off and DoAnalyze true in the file gives false.
                loadedMeasurementProtocol.AnalysisProtocol.DoAnalyze =
                   AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled ?
                      loadedMeasurementProtocol.AnalysisProtocol.DoAnalyze :
                      this.MeasurementContextViewModel.IsMaintenanceMode && loadedMeasurementProtocol.AnalysisProtocol.DoAnalyze;  //if not returning evaluation version.//2016/02/14:Bug#1551
            }


            // プロトコルがフリーランのとき

            if (ViewModels.MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.FREERUN)
            {
                // In FREERUN a protocol with an imaging part is merged through CQMode. Without
                // one, only the analysis part is applied; SetAnalysisProtocolOnly's result is
                // ignored and it does nothing when the analysis part is also missing.
                if (loadedMeasurementProtocol.ImagingProtocol != null)
                {
                    this.CQMode(loadedMeasurementProtocol, path);
                    return;  //This method is not use measurements in progress.
                }
                else  //In the case of the analysis protocol only.
                {
                    this.SetAnalysisProtocolOnly(loadedMeasurementProtocol);
                    return;
                }
            }


            // プロトコルがライブモードのとき

            if(loadedMeasurementProtocol.AnalysisProtocol == null)
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = @"Nothing analysis protocol in measurement protocol." });
                string errorMessage = "Nothing analysis protocol in measurement protocol." + Environment.NewLine + "[" + path + "]";

                ViewModels.MainViewModel.Current.ShowDialogMessage(this, errorMessage, "Protocol Load Error", (r) => { }, 
                    MessageBoxButton.OK, MessageBoxImage.Exclamation, isSendMessageToGlowBar:true);

                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.NG, errorMessage);
                return;
            }

            this.HDDMode(loadedMeasurementProtocol);
        }

        /// <summary>
        /// Applies only the analysis protocol; the imaging protocol in the file is not used on this
        /// path.
        /// </summary>
        private void HDDMode(MeasurementProtocol loadedMeasurementProtocol)
        {
            SetAnalysisProtocolOnly(loadedMeasurementProtocol);
        }

        /// <summary>
        /// Merges a loaded imaging protocol with the device's current state. It checks the
        /// objective lens, camera keys, attachments and sample container. It then rebuilds the
        /// shared protocol from clones of the current and loaded wells, and refreshes the dependent
        /// view models and devices. Mismatches are reported and recorded as SkipRequired.
        /// </summary>
        private void CQMode(MeasurementProtocol loadedMeasurementProtocol, string loadedPath)
        {
            if (MeasurementContextViewModel.OperationMode.Status != EOperationMode.NO_IMAGING)
            {
                // Z bottoms in the areas are reset unless the operation mode is NO_IMAGING.
                loadedMeasurementProtocol.ImagingProtocol.Wells.ResetZBottomInArea();
            }

            // Snapshot of the wells as loaded. It is compared at the end with IsSameFiled to
            // detect fields moved or recounted by the lens calibration.
            var copyCurrentWells = (Wells)loadedMeasurementProtocol.ImagingProtocol.Wells.Clone();

            // Only the first listed objective is considered; First() throws if the protocol's
            // objective list is empty.
            var selectedObjectiveLensFromLoadedProtocol = loadedMeasurementProtocol.ImagingProtocol.ObjectiveList.First();

            // When the lens cannot be selected, the error names the selection held in
            // MeasurementSetting. The selection then switches to the currently mounted lens, all
            // areas are cleared, and the objective list is replaced by that single lens.
            if (!MainViewModel.Current.MeasurementViewModel.SelectObjectiveLens(selectedObjectiveLensFromLoadedProtocol))
            {
                var orgLens = ViewModels.MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens;

                string errorMessage = @"Objective lens missmatch.  #"
                    + orgLens.RevolverPosition + @": " + orgLens.ProductInformation.Name + " is not mounted on this system now.";

                FrameWorkService.Provider.Current.WriteLog(
                    new OperationLog()
                    {
                        Information = errorMessage
                    });

                ViewModels.MainViewModel.Current.ShowMessageBox(errorMessage, "Import Error", MessageBoxButton.OK, MessageBoxImage.Asterisk, isSendMessageToGlowBar:true);

                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.SkipRequired, errorMessage);

                ViewModels.MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens = MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source;

                // Objective lens doesn't mounted.
                foreach (var item in loadedMeasurementProtocol.ImagingProtocol.Wells)
                {
                    item.Areas.Clear();
                }

                loadedMeasurementProtocol.ImagingProtocol.Wells.SameSetting.Areas.Clear();
                loadedMeasurementProtocol.ImagingProtocol.ObjectiveList.Clear();
                loadedMeasurementProtocol.ImagingProtocol.ObjectiveList.Add(ViewModels.MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens);
            }

            // Only the first unassignable key appears in the message. Areas are cleared and the
            // system's first camera key is registered so channels can still be resolved by camera
            // name.
            var notAssignedKeyList = CameraAssignManager.Current.GetCanNotAssignedCamKeys(loadedMeasurementProtocol.ImagingProtocol);
            if (notAssignedKeyList.Count() > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine(@"Imported camera key [" + notAssignedKeyList.First() + @"] does not match the camera device on the system.");
                sb.AppendLine(@"Instead, the camera device on the system will be used.");
                FrameWorkService.Provider.Current.WriteLog(new OperationLog()
                {
                    Information = sb.ToString()
                });
                ViewModels.MainViewModel.Current.ShowMessageBox(sb.ToString(), @"Import Error", MessageBoxButton.OK, MessageBoxImage.Asterisk, isSendMessageToGlowBar:true);

                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.SkipRequired, sb.ToString());

                //カメラが保持されていないのでImportできない
                foreach (var area in loadedMeasurementProtocol.ImagingProtocol.Wells)
                {
                    area.Areas.Clear();
                }
                loadedMeasurementProtocol.ImagingProtocol.Wells.SameSetting.Areas.Clear();

                // カメラ名でクエリするために、最初の一つのキーのカメラ名をCameraAssignManagerへ登録
                CameraAssignManager.Current.SetEquipmentFirstKeyToChannelCameraKey(loadedMeasurementProtocol.ImagingProtocol);
            }


            // Attachment, additional attachment and container paths in the protocol are resolved
            // relative to the folder holding the loaded file.
            AttachmentsInformation attachmentsInformation = MainViewModel.Current.EquipmentProvider.AttachmentsInformation;
            ContainersInformation containersInformation = MainViewModel.Current.EquipmentProvider.ContainersInformation;

            var loadedFolder = Path.GetDirectoryName(loadedPath);
            Attachment loadAttachment = null;

            if (loadedMeasurementProtocol.MeasurementTarget != null &&
                loadedMeasurementProtocol.MeasurementTarget.AttachmentPath != null)
            {
                loadAttachment = attachmentsInformation.GetAttachment(loadedMeasurementProtocol.MeasurementTarget.AttachmentPath, loadedFolder);
            }

            Attachment currentAttachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment;

            AdditionalAttachment loadAdditionalAttachment = null;
            if (loadedMeasurementProtocol.MeasurementTarget != null &&
               loadedMeasurementProtocol.MeasurementTarget.AdditionalAttachmentPath != null)
            {
                // 読込むプロトコルに追加アタッチメント設定があるとき
                loadAdditionalAttachment = attachmentsInformation.GetAdditionalAttachment(loadedMeasurementProtocol.MeasurementTarget.AdditionalAttachmentPath, loadedFolder);
            }

            AdditionalAttachment currentAdditionalAttachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;

            SampleContainer loadSampleContainer = null;
            string containerErrorMessage = null;
            if (loadedMeasurementProtocol.MeasurementTarget != null &&
               loadedMeasurementProtocol.MeasurementTarget.ContainerPath != null)
            {
                var containerPath = loadedMeasurementProtocol.MeasurementTarget.ContainerPath;
                loadSampleContainer = containersInformation.GetSampleContainer(containerPath, loadedFolder);
                if (loadSampleContainer == null)
                {
                    // A container path that fails to load leaves loadSampleContainer null and
                    // produces the message used in the import error below.
                    containerErrorMessage = "Sample container file [" + System.IO.Path.GetFileName(containerPath.Value) + "] failed in load.";
                }
            }

            // m1 describes what is mounted now and m2 what the file expects. Only the keys are
            // compared; the names appear in the message. Example: with nothing mounted and nothing
            // in the file, both keys are "unloaded", so no mismatch is reported.
            var m1 = this.DecisionAttachmentKeyAndName(currentAttachment, currentAdditionalAttachment);
            var m2 = this.DecisionAttachmentKeyAndName(loadAttachment, loadAdditionalAttachment);

            string mesAttachementMissmatch =
                m1.Item1 == m2.Item1 ? null :
                "Attachment Missmatching"
                + Environment.NewLine
                + @"Attachment: " + m1.Item2 + " ≠ " + m2.Item2;

            if (mesAttachementMissmatch != null || containerErrorMessage != null)
            {
                //アタッチメント不一致時とサンプルコンテナ読込み失敗時は
                //プロトコルに保存されたウエルプレート情報が現在装置に登録済みのウエルプレート情報と不一致と判定される
                //ウエルプレート不一致時は、プロトコルに保存されたウエルプレート情報を現在装置に登録されているウエルプレート情報で上書きしている

                //ウエルプレート情報不一致時に、現在のウエルプレート情報をプロトコルに保存されているウエルプレート情報で上書きすると
                //レーザ照射位置情報(STIMULATION)が、現在のウエルプレート情報 引き継がれるように振舞う仕様になっている
                 string cap = "Import Error";
                 // An attachment mismatch takes precedence in the message; the container error is
                 // shown only when the attachments match.
                 string mes =
                     mesAttachementMissmatch != null
                     ? mesAttachementMissmatch
                     : containerErrorMessage + Environment.NewLine + "Wells and fields does not read.";  //25 compound dish
                ViewModels.MainViewModel.Current.ShowDialogMessage(this, mes, cap, (r) =>　{ }, 
                    MessageBoxButton.OK, MessageBoxImage.Asterisk, isSendMessageToGlowBar:true);
                LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.SkipRequired, mes);

                // On either failure the loaded protocol's wells and sub-item tables are replaced
                // by the current protocol's values, so the clones taken below start from the
                // device's plate.
                CopyWellsCurrentToProtocol(loadedMeasurementProtocol);
            }

            // Null when there is no protocol provider or no current imaging protocol;
            // copyProCurWells is then null as well.
            var pro = (MainViewModel.Current.ProtocolProvider != null
                  && MainViewModel.Current.ProtocolProvider.Imaging.Protocol != null)
                  ? MainViewModel.Current.ProtocolProvider.Imaging.Protocol : null;

            var copyProCurWells = (pro != null && pro.Wells != null
                ? (pro.Wells.Clone() as Wells) : null);
            // Cloned after any CopyWellsCurrentToProtocol call, so on a mismatch this copy
            // reflects the current plate rather than the file.
            var copyProWells = (loadedMeasurementProtocol.ImagingProtocol.Wells.Clone() as Wells);
            var copyMeasurementZSetting = (loadedMeasurementProtocol.ImagingProtocol.ZSetting.Clone() as ZSetting);  //ZTopの値をクローンする。AreaまたはWellごとの設定値がPartialChangeされてくると、2spシリーズの2回目以降の測定で異常な不正Z値範囲設定が発生し、トップがボトムよりも下にあるようなWellが生成される。Wellフィルタで修正が不可能となっている

            // 操作元装置上のウエルプレートの情報に保存時のウエルプレート状態を上書きをして、
            // 共有するMeasurementSetting.ImagingProtocolを構成する

            loadedMeasurementProtocol.ImagingProtocol.Wells = copyProCurWells; // < -- check ★★ shallow copy

            //---------------------------------------
            AppModel.CurrentInstance.OnMeasurementSettingUpdated(loadedMeasurementProtocol);  //2016/07/05 Wellsが更新される
                                                                                                         //---------------------------------------

            int measurementSlice = loadedMeasurementProtocol.ImagingProtocol.ZSetting.Slices;

            // The slice count is read after OnMeasurementSettingUpdated, so the output file
            // setting sees the updated Z setting.
            MainViewModel.Current.OutputFileSettingViewModel.UpdateFormLoadProtocol(measurementSlice);

            MainViewModel.Current.MeasurementViewModel.OnMeasurementSettingReloaded();

            //Note:プロトコルのアタッチメント、サンプルコンテナ情報が現在情報と一致する場合の処理
            if (mesAttachementMissmatch == null && containerErrorMessage == null)
            {
                // Runs only when attachments match and the container loaded. It selects the
                // container, applies the file's stitch parameter, and then restores the file's
                // wells and Z setting on top of the updated protocol.
                MainViewModel.Current.SampleContainerImfomationViewModel.SelectSampleFromProtocol(loadSampleContainer); //Dishの90x95/90x150の分岐

                //---------------------------
                MainViewModel.Current.MainCommands.UpdateStitchParameterCommand.Execute(copyProWells.StitchParameter);
                //---------------------------

                //プロトコルのウエルプレート情報と現在のコピーで、Wellの中心座標の違いを調べて、Wellプロパティに再適用する
                var furthernew = (loadedMeasurementProtocol.ImagingProtocol.Wells.Clone() as Wells);
                loadedMeasurementProtocol.ImagingProtocol.Wells = copyProWells;

                //中心座標部分の相対情報の更新
                for (int i = 0; i < furthernew.Count; i++)
                {
                    loadedMeasurementProtocol.ImagingProtocol.Wells[i].CenterCoord = furthernew[i].CenterCoord; // ★Copy Center
                }
                //Wellsの中心座標部分の更新終わり

                //ここでZ範囲の情報をコピー　//ZSetting部分の相対情報の更新 //2016/07/09 異常なZ値範囲設定の読込み不具合対応
                loadedMeasurementProtocol.ImagingProtocol.ZSetting = copyMeasurementZSetting; // <-- dangerous

                // Z range limits come from ZRangeViewModel's absolute top and bottom limits and
                // its limit range.
                ProtocolProvider.UpdateZRange(loadedMeasurementProtocol.ImagingProtocol, ZRangeViewModel.TopLimitAbs_um, ZRangeViewModel.BottomLowerLimitAbs_um, ZRangeViewModel.GetLimitRange()); //2016/07/09 Z補正値の現地位に応じたリアルタイム変更

                //クリップリストは見向きもせず、変更後のウエルプレートの値とプロトコル読評価部分の値を比較するだけ
                if (!copyProCurWells.StitchParameter.Equals(copyProWells.StitchParameter))  //画角が変更になった場合
                {
                    string mes2 = "Trimming parameter is changed.";
                    MainViewModel.Current.ShowMessageBox(System.Windows.Application.Current.MainWindow, mes2, "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk, true);

                    LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.OK, mes2);
                }

                // The second reload applies the restored wells and Z setting. The area and well
                // plate views are then recomputed for the lens.
                MainViewModel.Current.MeasurementViewModel.OnMeasurementSettingReloaded(); //2016/07/14:Bug#1574 ImagingProtocolとchannel設定の再反映

                MainViewModel.Current.MapViewModel.RecSetViewModel.ReDefineAreaBYObjetiveLensChange();
                MainViewModel.Current.WellSelecterViewModel.WellPlateViewModel.ObjectiveLensChanged();

                // Compares the final fields with the snapshot taken at the start of CQMode. Any
                // difference is reported and recorded as OK with the message.
                if (!loadedMeasurementProtocol.ImagingProtocol.Wells.IsSameFiled(copyCurrentWells))
                {
                    string messageb = "Position or number of Fields are changed" + Environment.NewLine + "because of objective lens calibration.";
                    ViewModels.MainViewModel.Current.ShowMessageBox(messageb, MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation, isSendMessageToGlowBar:true);
                    LoadMeasurementProtocolResultAtLast.UpdateResult(CommandResultType.OK, messageb);
                }
            }
            else  //Note:プロトコルの編成情報、サンプルコンテナ情報が誤った情報である場合の処理
            {
                // On a mismatch the wells become the clone of the plate that was current before
                // loading, followed by a reload.
                loadedMeasurementProtocol.ImagingProtocol.Wells = copyProCurWells;  //読込んだプロトコルのウエルプレートを建屋上のプレートで置換する

                MainViewModel.Current.MeasurementViewModel.OnMeasurementSettingReloaded();  //ウエルプレート変更時の後始末処理
            }

            // These final refreshes run on both branches: viewer setting, recording command
            // availability, light source and CSU settings from the imaging protocol, environment
            // settings, viewer model reset, and analysis status reset.
            MainViewModel.Current.ViewerViewModel.UpdateMeasurementSetting();
            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.ActionListMaker.MakeSetLightSourceAndCsuDeviceUsingImagingProtocol(MainViewModel.Current.EquipmentProvider, false).Exec();  //2016/05/11
            MainViewModel.Current.EquipmentStatusViewModel.SetEnvironmentSetting();  //2016/06/02 温度湿度計の設定を即戯

            MainViewModel.Current.ViewerViewModel.ResetModels();  //Resetting the Imaging view. 2016/11/21 since it is difficult to confirm

            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);

        }

        /// <summary>
        /// Create measurement target file key and create file name for one end.
        /// </summary>
        /// <param name="loadedAttachment"></param>
        /// <param name="loadedAdditionalAttachment"></param>
        /// <returns>Item1=file key, Item2==file name</returns>
        private Tuple<string, string> DecisionAttachmentKeyAndName(Attachment loadedAttachment, AdditionalAttachment loadedAdditionalAttachment)
        {
            // Key and name both default to "unloaded" when neither attachment is given.
            string key = @"unloaded";
            string name = @"unloaded";

            // An additional attachment takes precedence for the key; the holder name is built from
            // both attachments either way.
            if (loadedAdditionalAttachment != null)
            {
                key = loadedAdditionalAttachment.XMLDataHash.ToString();
                name = AttachmentProvider.GetHolderName(loadedAttachment, loadedAdditionalAttachment, true);
            }
            else if (loadedAttachment != null)
            {
                key = loadedAttachment.XMLDataHash.ToString();
                name = AttachmentProvider.GetHolderName(loadedAttachment, loadedAdditionalAttachment, true);
            }

            return new Tuple<string, string>(key, name);
        }



        /// <summary>
        /// Copy the 'current Wells' obtained from the device to loadedMeasurementProtocol.ImagingProtocol.
        /// </summary>
        /// <param name="loadedMeasurementProtocol"></param>
        private static void CopyWellsCurrentToProtocol(MeasurementProtocol loadedMeasurementProtocol)
        {
            // 向かう先のプロトコル項目

            var toProto = MainViewModel.Current.MeasurementSetting.Protocol;

            // 取出元のプロトコルor作業用のプロトコル項目
            var fromProto = loadedMeasurementProtocol.ImagingProtocol;

            //以下は実質CurrentWellsの情報コピー
            fromProto.Wells = toProto.Wells; // ★reference
            // CurrentWell is taken only when the current protocol has one, so a loaded value is
            // not replaced by null.
            if (toProto.CurrentWell != null)
            {
                fromProto.CurrentWell = toProto.CurrentWell; // ★csv値からXml値へおきかわる
            }

            // The three sub-item tables are taken from the current protocol as well, so the loaded
            // protocol carries the device's well and area settings.
            fromProto.WellSubItemDic = toProto.WellSubItemDic; // ★supports
            fromProto.AreaSubItemDic = toProto.AreaSubItemDic; // ★supports
            fromProto.MeasurementSettingSubItems = toProto.MeasurementSettingSubItems; // ★supports
        }

        #region LoadAnalysisProtocolCommand:Pair With Save Measurement Protocol

        /// <summary>
        /// Uses the same availability rule as the full protocol load.
        /// </summary>
        public bool LoadAnalysisSettingCommand_CanExecute(string parameter)
        {
            return LoadMeasurementProtocolCommand_CanExecute(parameter);
        }

        /// <summary>
        /// Applies only the analysis part of a protocol file and returns whether it was applied.
        /// Errors are sent as Messenger DialogMessages instead of ShowDialogMessage, and
        /// LoadMeasurementProtocolResultAtLast is not touched.
        /// </summary>
        public bool LoadAnalysisSettingCommand_Execute(string parameter)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "Execute()", Information = string.Format("{0}", parameter ?? "") });

            string path = parameter;

            if (string.IsNullOrEmpty(path))
            {
                //------------------
                var open = new OpenFileDialog();
                open.Title = "Load Measurement Protocol (Analysis Protocol Only)";
                open.FileName = @"MeasurementProtocol.xml";
                open.Filter = "Measurement protocol files (*.xml)|*.xml";
                open.DefaultExt = ".xml";

                if ((bool)open.ShowDialog() == false)
                {
                    return false;
                }
                path = open.FileName;
            }

            var loadedMeasurementProtocol = AppModel.CurrentInstance.LoadMeasurementSetting(path);
            if (loadedMeasurementProtocol == null)
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = @"MeasurementSetting.Load() has failed." + path });
                MessengerInstance.Send<DialogMessage>(new DialogMessage(this, "Is not valid Measurement protocol file." + Environment.NewLine + "[" + path + "]", r => { })
                {
                    Caption = "Protocol Load Error",
                    Button = MessageBoxButton.OK,
                    Icon = MessageBoxImage.Exclamation
                });
                return false;
            }

            if (loadedMeasurementProtocol.StructVersion != "4.0")
            {
                //Note: In the case of a 3.0 format, ChannelMagnificationValue is 100 times smaller.
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = @"File version mismatch at MeasurementSetting.Load() " + loadedMeasurementProtocol.StructVersion + @"!=4.0" });
                MessengerInstance.Send<DialogMessage>(new DialogMessage(this, "File version mismatch." + Environment.NewLine + "[" + path + "]", r => { })
                {
                    Caption = "Protocol Load Error",
                    Button = MessageBoxButton.OK,
                    Icon = MessageBoxImage.Exclamation
                });
                return false;
            }

            // Unlike the full load, the analysis protocol is required whatever the protocol status
            // is.
            if(loadedMeasurementProtocol.AnalysisProtocol == null)
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = @"Nothing analysis protocol." });
                MessengerInstance.Send<DialogMessage>(new DialogMessage(this, "Nothing analysis protocol." + Environment.NewLine + "[" + path + "]", r => { })
                {
                    Caption = "Protocol Load Error",
                    Button = MessageBoxButton.OK,
                    Icon = MessageBoxImage.Exclamation
                });
                return false;
            }

            // Same DoAnalyze rule as the full load: kept when analysis is deployed, otherwise kept
            // only in maintenance mode.
            loadedMeasurementProtocol.AnalysisProtocol.DoAnalyze =
                AppModel.SettingProvider.System.DeploySetting.AnalysisEnabled ?
                loadedMeasurementProtocol.AnalysisProtocol.DoAnalyze :
                this.MeasurementContextViewModel.IsMaintenanceMode && loadedMeasurementProtocol.AnalysisProtocol.DoAnalyze;  //if not returning evaluation version.//2016/02/14:Bug#1551

            return this.SetAnalysisProtocolOnly(loadedMeasurementProtocol);
        }

        #endregion

        private bool SetAnalysisProtocolOnly(MeasurementProtocol loadedMeasurementProtocol)
        {

            // Returns false without any change when there is nothing to apply.
            if (loadedMeasurementProtocol == null || loadedMeasurementProtocol.AnalysisProtocol == null)
            {
                return false;
            }

            Measurement mes;
            // In FREERUN the protocol goes to the current measurement. Otherwise it goes to the
            // selected past measurement, analysis is forced on, and the Z target and Z series are
            // adjusted to the image data that measurement saved.
            if (ViewModels.MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.FREERUN)
            {
                mes = ViewModels.MainViewModel.Current.ExperimentViewModel.Source.CurrentMeasurement;  //現在時刻
            }
            else
            {
                mes = ViewModels.MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement; //選択時刻
                loadedMeasurementProtocol.AnalysisProtocol.DoAnalyze = true;
                CheckAndChangeAnalysisZTarget(ref loadedMeasurementProtocol, mes.MeasurementContext.OutputImageInfo);
                CheckAndChangeAnalysisZSeries(ref loadedMeasurementProtocol, mes.MeasurementContext.OutputImageInfo);
            }

            // Protocol information is optional; when absent, the measurement keeps its existing
            // information.
            if (loadedMeasurementProtocol.ProtocolInformation != null)
            {
                mes.Protocol.UpdateProtocolInformation(loadedMeasurementProtocol.ProtocolInformation);
            }


            // After the analysis protocol is updated, recording command availability is re-queried
            // and the analysis status is reset.
            mes.Protocol.UpdateAnalysisProtocol(loadedMeasurementProtocol.AnalysisProtocol);
            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.ResetAnalysisStatusCommand.Execute(true);

            return true;
        }

        /// <summary>
        /// Keeps the Z target from before the check. When ProtocolProvider returns false, the
        /// protocol has been changed, and a confirmation message shows the old and new targets.
        /// </summary>
        private void CheckAndChangeAnalysisZTarget(ref MeasurementProtocol protocol, SaveImageFileInfo imageInfo)
        {
            ZTargetType sourceZTarget
                = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;

            if (!ProtocolProvider.CheckAndChangeAnalysisZTarget(ref protocol, imageInfo))
            {
                ZTargetType targetZTarget
                    = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
                StartRecordingCommand.ShowChangeZAnalysisTypeMessage(
                    sourceZTarget, targetZTarget, needsConfirmation: true);
            }
        }

        private void CheckAndChangeAnalysisZSeries(ref MeasurementProtocol protocol, SaveImageFileInfo imageInfo)
        {
            ZTargetType currentZTarget
                = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
            ZSeriesType currentZSeries
                = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries;

            // When ProtocolProvider returns false, the series has been changed from Selected to
            // ALL. The warning box appears only on a non-background thread, but the trace log
            // entry is always written.
            if (!ProtocolProvider.CheckAndChangeAnalysisZSeries(ref protocol, imageInfo))
            {
                ZTargetType targetZSeries
                    = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;

                // This messge should be shown only in GUI thread.
                if (!System.Threading.Thread.CurrentThread.IsBackground)
                {
                    var message =
                        "Measurement data does not have Z slices, "
                        + Environment.NewLine
                        + "It changes the \"Z Analysis Series Setting\" from Selected to ALL.";
                    MessageBox.Show(
                        Application.Current.MainWindow,
                        message,
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                FrameWorkService.Provider.Current.WriteLog(new TraceLog()
                {
                    Information = @"CheckAndChangeAnalysisZSeries:Change "
                    + " from Selected to ALL."
                });
            }
        }

        /// <summary>
        /// Initialized here, so LoadMeasurementProtocolResultAtLast is never null when Reset is
        /// called.
        /// </summary>
        private CommandResult loadMeasurementProtocolResultAtLast = new CommandResult();
    }
}
