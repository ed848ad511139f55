/*
 * Lets an external program drive the instrument. Execute opens a pipe-based RobotServiceHost and
 * holds the UI on a modal dialog, while the host calls the public methods here: door control,
 * pause, abort and continue, parameter exchange and named commands through ExecuteMethod.
 * Parameters arrive through SetParameters and are checked by name-keyed validator tables in
 * ParamInfoChecker and MethodInfoChecker. They are stored in Paramholder and then read by
 * ExecuteMethod's branches, which rerun the same checks before acting. View-model work is sent to
 * the WPF dispatcher, and long recording or target-search steps block the calling thread on
 * AutoResetEvents set by worker and provider events. previousOutputFolder takes a snapshot of the
 * output folders when a session starts and restores them when it ends; every result is built
 * through ReturnValueMaker, so it has to be assigned before any call.
 */
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.IRobotService;


using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Robot;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;

using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.Robot;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Util.Service;


using System;

using System.Collections;

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using static Welbetor.LS.ICM.Model.Models.EMeasurementStatusExtensions;
using static Welbetor.LS.ICM.Model.Models.EProtocolOperationMode;
using LocalizeResources = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;
using RobotServiceUtil = Welbetor.LS.ICM.IRobotService.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands.Robot
{
    /// <summary>
    /// State is held in instance fields shared by the service callbacks and the UI thread.
    /// WaitHandleForBatch and PauseWaitHandleForBatch are single slots, so starting a second Rec or
    /// pause wait replaces the handle the first one installed.
    /// </summary>
    public class RobotCommand : IExternalDeviceControlable
    {
        /// <summary>
        /// RobotCommand固有の処理
        /// </summary>
        #region RobotCommand固有の処理

        /// <summary>
        /// 出力パス
        /// ExperimentFolderは長さ1以上必要
        /// （UpdateTargetSearchFolderで参照されるため）
        /// </summary>
        private class PreviousOutputFolder
        {
            /// <summary>
            /// Output folder for experiment recording, kept as an array. SetExperimentFolderPath
            /// stores its whole input here, but UpdateTargetSearchFolder, SetExperimentPlateID and
            /// ChangeProtocolOperationMode read element 0 only.
            /// </summary>
            public string[] ExperimentFolder { get; set; }

            /// <summary>
            /// One entry per target-search output as returned by GetOutputFolderList. The string[]
            /// overload of UpdateTargetSearchFolder changes entries in place and never resizes the
            /// array.
            /// </summary>
            public string[] TargetSearchFolder { get; set; }

            /// <summary>
            /// Any mode other than ExperimentRecording gets the target-search list.
            /// CheckSetPlateIDParameter uses this to choose the base folders that plate-ID
            /// subfolders are validated against.
            /// </summary>
            public string[] GetCacheFolder(EProtocolOperationMode mode)
            {
                if (mode == ExperimentRecording)
                {
                    return ExperimentFolder;
                }
                else
                {
                    return TargetSearchFolder;
                }
            }

            /// <summary>
            /// Called once at the start of Execute. Order matters: the target-search list is
            /// derived from ExperimentFolder[0], so the experiment folder is written first.
            /// </summary>
            public void UpdateFolder(Experiment experiment, TargetSearchSettingControlViewModel targetSearchVM)
            {
                ExperimentFolder = new[] { experiment.ExperimentFolderPath };
                // ExperimentFolderの値に基づいて算出
                UpdateTargetSearchFolder(targetSearchVM);
            }

            public void UpdateTargetSearchFolder(TargetSearchSettingControlViewModel targetSearchVM)
            {
                // When ExperimentFolder is empty, null is passed and the view model decides the
                // list without a base experiment folder.
                TargetSearchFolder =
                    targetSearchVM.GetOutputFolderList(
                        ExperimentFolder.Length >= 1 ? ExperimentFolder[0] : null);
            }

            /// <summary>
            /// Writes non-empty entries over existing slots. Empty or null entries keep the old
            /// value, and input past the cached length is dropped. Example: cache {"A","B"} with
            /// input {"", "C", "D"} gives {"A","C"}. TargetSearchFolder must already have been set
            /// by one of the other update methods.
            /// </summary>
            public void UpdateTargetSearchFolder(string[] outputFolder)
            {
                // The loop runs over the shorter of the two arrays, so a longer input cannot index
                // past the cached array.
                for (int i = 0; (i < outputFolder.Length) && (i < TargetSearchFolder.Length); i++)
                {
                    if (!string.IsNullOrEmpty(outputFolder[i]))
                    {
                        TargetSearchFolder[i] = outputFolder[i];
                    }
                }
            }
        }

        /// <summary>
        /// The snapshot taken when Execute starts. Robot calls to SetOutPutPath also write into it,
        /// so later plate-ID subfolders are joined to the latest base folder and not to a previous
        /// plate folder.
        /// </summary>
        private PreviousOutputFolder previousOutputFolder =
            new PreviousOutputFolder();
        /// <summary>
        /// Multi-valued parameters (output path, plate ID, folder suffix) are split on ';'. For
        /// example "D:\x;D:\y" becomes two entries that line up by position with the target-search
        /// outputs.
        /// </summary>
        private readonly char[] parameter_delimiter = ";".ToCharArray(); // 複数指定時の区切り文字
        #endregion

        /// <summary>
        /// External Device Interface 必須処理
        /// </summary>
        #region External Device Interface 必須処理

        private const int query_command_wait_time = 200;

        /// <summary>
        /// Returned by GetExternalControlArguments.
        /// </summary>
        public const string EXTERNAL_CONTROL_ARGUMENT = "/EXTCTRL";

        public const int EXTERNAL_CONTROL_ARGUMENT_COUNT = 2;

        /// <summary>
        /// Used two ways: ExecuteMethod waits this many milliseconds before dispatching, and
        /// WaitRecAction waits on its event in slices of this length, checking the break condition
        /// between slices.
        /// </summary>
        private const int TIMEOUT_MS = 1000;

        /// <summary>
        /// Created lazily by the ParamInfoChecker property; a null value means it has not been
        /// built yet.
        /// </summary>
        private ParamInfoChecker paramInfoChecker;

        /// <summary>
        /// Created lazily by the MethodInfoChecker property. It also owns the ParameterHolder
        /// exposed as Paramholder.
        /// </summary>
        private MethodInfoChecker methodInfoChecker;

        /// <summary>
        /// Backing field for ReturnValueMaker. Every MakeReturnValue path dereferences it.
        /// </summary>
        private ReturnValueMaker returnValueMaker;

        /// <summary>
        /// Read only by GetProtocolFiles, where a user setting decides whether target-search
        /// protocol files are offered.
        /// </summary>
        public SettingProvider SettingProvider { private get; set; }

        /// <summary>
        /// Most members dereference this without a null check, so it must be assigned before the
        /// host starts calling in. ProtocolOperationMode is the only member here that tolerates
        /// null.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel { private get; set; }

        /// <summary>
        /// Falls back to the enum's default value when no context is set. Every mode branch in this
        /// class compares against ExperimentRecording, and all other values go down the
        /// target-search path.
        /// </summary>
        public EProtocolOperationMode ProtocolOperationMode => MeasurementContextViewModel == null ? default : MeasurementContextViewModel.ProtocolOperationMode.Status;

        // プロトコル設定 (命令転送直前ののもの)
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }

        /// <summary>
        /// Its IsIdle flag is part of the target-search break conditions. Its paused event is
        /// subscribed by AddTargetSearchEvent.
        /// </summary>
        public TargetSearchProvider TargetSearchProvider { private get; set; }

        /// <summary>
        /// Ready only when no protocol is in progress, the measurement is idle, the equipment is
        /// connected and the interlock is cleared. All four must hold.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Progress)
            {
                // 測定中の場合にはロボット使用不可（ロボット起動で測定状態に移行しない前提）
                return false;
            }

            // Each status is read directly from the context; none is cached here.
            return (MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle && MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected && MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared);
        }

        /// <summary>
        /// Runs the shared door-lock command with IsForceExecution raised, then puts the earlier
        /// flag value back so other users of the same command keep their own setting. The call is
        /// skipped once IsExternalShutDown has been set, for example by ApplicationExit.
        /// </summary>
        private void SetDoorLock(bool isLocked)
        {
            if (!MeasurementContextViewModel.EquipmentStatusMonitor.IsExternalShutDown)
            {
                var opCommand = MainViewModel.Current.MainCommands.SetDoorLocked;
                var isForceExecution = opCommand.IsForceExecution;
                opCommand.IsForceExecution = true;
                opCommand.Execute(isLocked);
                opCommand.IsForceExecution = isForceExecution;
            }
        }
        /// <summary>
        /// Runs one hosted session: read the connection settings, lock the door, open the host in
        /// Calibration operation mode, take the folder snapshot, then wait on a modal dialog until
        /// it closes. Afterwards the snapshot folders are restored if the measurement is idle, and
        /// the door lock follows the measurement state. The finally block puts the operation mode
        /// back to Measurement on every path.
        /// </summary>
        public void Execute(object parameter)
        {
            try
            {
                var pid = MainViewModel.Current.SystemSetting.ExternalControlSetting.ProcessID;
                var pipeAddress = MainViewModel.Current.SystemSetting.ExternalControlSetting.PipeAddress;
                // The boolean setting is passed to CreateFep as the string "V2" when set and "V1"
                // otherwise.
                var autoSuppressAlarmMode = MainViewModel.Current.SystemSetting.ExternalControlSetting.AutoSuppressAlarmMode ? "V2" : "V1";

                // The process ID and pipe address are logged before they are cleared below, so the
                // log keeps the values this session used.
                Provider.Current.WriteLog(
                    new OperationLog { Information = "RobotCommand start. Process ID: " + pid + ", Pipe Address: " + pipeAddress }
                );

                // Process ID and pipe address are used once: they are cleared right after being
                // read, so a later Execute does not reuse them.
                MainViewModel.Current.SystemSetting.ExternalControlSetting.ProcessID = null;
                MainViewModel.Current.SystemSetting.ExternalControlSetting.PipeAddress = null;
                SetDoorLock(true);

                using (var serviceHost = new RobotServiceHost(pipeAddress))
                {
                    // The operation mode changes before the host opens, so robot calls are served
                    // in Calibration mode. The finally block resets it even if Open or CreateFep
                    // throws.
                    MeasurementContextViewModel.OperationMode.Status = EOperationMode.Calibration;
                    serviceHost.Open();
                    serviceHost.CreateFep(new Uri(MainViewModel.Current.SystemSetting.ExternalControlSetting.ServiceURI), pid, MainViewModel.Current.SystemSetting.ExternalControlSetting.CrlSerialNumberOfEventReceiver, autoSuppressAlarmMode);
                    // The snapshot must come before SetDelig, so any output path the robot changes
                    // during the session can be rolled back from it afterwards.
                    previousOutputFolder.UpdateFolder(experiment, MainViewModel.Current.TargetSearchSettingControlViewModel);
                    var dialog = new CVMessageDialog
                    {
                        Title = "Robot Service Hosting",
                        Message = "Please wait without any operation during processing.",
                        Buttons = new[] { EDialogButton.Cancel },  // Cancel
                        Owner = Application.Current.MainWindow,
                        Topmost = false
                    };

                    // The host receives this instance just before the dialog opens. During
                    // ShowDialog the UI thread runs a nested message loop, so Dispatcher.Invoke
                    // calls from service threads are still processed.
                    serviceHost.SetDelig(this);
                    dialog.ShowDialog();
                    // Reached once the dialog closes. Closing the host ends the session before the
                    // folders are restored below.
                    serviceHost.Close();
                }

                // Folders are restored only when the measurement is idle or initial. Passing false
                // keeps these writes from changing the snapshot itself.
                if (MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial())
                {
                    SetExperimentFolderPath(previousOutputFolder.ExperimentFolder, false);
                    SetTargetSearchFolderPath(previousOutputFolder.TargetSearchFolder, false);
                }
                // The door stays locked unless the measurement is idle or paused, so a recording
                // the robot started keeps the door locked after the session.
                var lockDoor = !MeasurementContextViewModel.MeasurementStatus.Status.IsIdleOrPaused();
                SetDoorLock(lockDoor);
            }
            catch (Exception ex)
            {
                // Any failure, including a host that cannot open, is shown in a message box,
                // logged as a handled exception, and followed by the same door-lock rule as the
                // success path.
                var message = LocalizeResources.MSG_ROBOT_Error + ex.Message;
                MessageBox.Show(message);
                Provider.Current.WriteLog(new HandledException { Information = message, InnerException = ex });
                SetDoorLock(!MeasurementContextViewModel.MeasurementStatus.Status.IsIdleOrPaused());
            }
            finally
            {
                // Runs on every exit path, so Calibration mode never outlives Execute.
                MeasurementContextViewModel.OperationMode.Status = EOperationMode.Measurement;
            }
        }
        #endregion

        /// <summary>
        /// 外部プログラムによる制御のために定義しているRobotServiceの実行メソッド
        /// </summary>
        #region 外部プログラムによる制御のために定義しているRobotServiceの実行メソッド

        public SiLAReturnValue Abort()
        {
            // The method name is passed down so the logged message reads RobotCommand_Abort, not
            // the name of the helper.
            if (ProtocolOperationMode == EProtocolOperationMode.ExperimentRecording)
            {
                return AbortRecording(MethodBase.GetCurrentMethod().Name);
            }
            else
            {
                return AbortTargetSearch(MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// On the UI thread it pauses the recording if allowed, then stops it if allowed; both
        /// steps can run in one call. An exception is captured and turned into the Unknown code by
        /// MakeReturnValue, otherwise the result is Ok.
        /// </summary>
        public SiLAReturnValue AbortRecording(string name)
        {
            var timer = Stopwatch.StartNew();
            Exception excep = null;
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                try
                {
                    if (MainViewModel.Current.MainCommands.PauseRecording.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.PauseRecording.Execute("");
                    }
                    if (MainViewModel.Current.MainCommands.StopRecording.CanExecute(null))
                    {
                        // 停止
                        MainViewModel.Current.MainCommands.StopRecording.Execute("");
                    }
                }
                catch (Exception ex)
                {
                    excep = ex;
                }
            }));

            // The elapsed time covers the dispatcher call and is returned with the result.
            return MakeReturnValue(name, excep, timer.Elapsed);
        }

        /// <summary>
        /// First pauses the target search once on the UI thread. It then polls about every 200 ms,
        /// up to 20 times, until the stop command has executed or everything is already idle. After
        /// 20 polls it returns anyway, so the wait stays under roughly 4 seconds of sleeping plus
        /// dispatcher time.
        /// </summary>
        public SiLAReturnValue AbortTargetSearch(string name)
        {
            var timer = Stopwatch.StartNew();
            Exception excep = null;

            Action act = (() =>
            {
                try
                {
                    if (MainViewModel.Current.MainCommands.PauseTargetSearch.CanExecute(null))
                    {
                        //停止するわけではないので、1度だけ実行する
                        MainViewModel.Current.MainCommands.PauseTargetSearch.Execute("");
                    }
                }
                catch (Exception ex)
                {
                    excep = ex;
                }
            });

            // The pause runs in its own dispatcher call, so the UI can update state between
            // pausing and the stop checks.
            Application.Current.Dispatcher.Invoke(act);

            // Stays true until either the stop command ran or the provider and measurement are
            // both idle; it is the loop's exit condition.
            var isRecheckStopCommand = true;
            Action act2 = (() =>
            {
                try
                {
                    // StopTargetSearch runs at most once, because the flag is cleared as soon as
                    // it executes.
                    if (MainViewModel.Current.MainCommands.StopTargetSearch.CanExecute(null))
                    {
                        // 停止
                        MainViewModel.Current.MainCommands.StopTargetSearch.Execute("");
                        isRecheckStopCommand = false;
                    }
                    //Windowsを起動して待機状態の初期化が起動が保留されていた場合など
                    else if (TargetSearchProvider.IsIdle 
                        && MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle)
                    {
                        // Stop is not allowed but everything is idle, so the search already counts
                        // as stopped.
                        isRecheckStopCommand = false;
                    }
                }
                catch (Exception ex)
                {
                    // An exception here replaces one captured by the pause step, since both write
                    // to excep.
                    excep = ex;
                }
            });

            // The do-while always makes at least one check. Each pass sleeps 200 ms before
            // checking, so a stop that becomes possible on the third pass is issued about 600 ms
            // after the pause.
            var reCheckLoopCount = 0;

            do
            {
                // 待機状態の遷移を確認する
                Thread.Sleep(query_command_wait_time);
                Application.Current.Dispatcher.Invoke(act2);
                reCheckLoopCount++;
            } while (isRecheckStopCommand && (reCheckLoopCount < 20));

            return MakeReturnValue(name, excep, timer.Elapsed);
        }

        /// <summary>
        /// Restarts whichever run fits the current mode, if its start command is allowed, and
        /// returns without waiting for progress. Exceptions come back through
        /// ExecuteActionInMainThread and are reported as Unknown.
        /// </summary>
        public SiLAReturnValue DoContinue()
        {
            var timer = Stopwatch.StartNew();
            Action act = (() =>
            {
                if (ProtocolOperationMode == ExperimentRecording)
                {
                    if (MainViewModel.Current.MainCommands.StartRecording.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.StartRecording.Execute("");
                    }
                }
                else
                {
                    if (MainViewModel.Current.MainCommands.StartTargetSearch.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.StartTargetSearch.Execute("");
                    }
                }
            });

            Exception exception;
            // Runs synchronously on the UI thread; the exception is returned through the out
            // parameter, not thrown.
            ExecuteActionInMainThread(act, out exception);
            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, exception, timer.Elapsed);
        }

        public SiLAReturnValue Pause()
        {
            // Same mode dispatch as Abort; the public method's name is passed so it appears in the
            // log.
            if (ProtocolOperationMode == ExperimentRecording)
            {
                return PauseRecording(MethodBase.GetCurrentMethod().Name);
            }
            else
            {
                return PauseTargetSearch(MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Installs PauseWaitHandleForBatch before issuing the pause, so a paused, completed or
        /// stopped event from the worker can set it. It then blocks until the handle is set or the
        /// measurement reports Idle, checking about once a second. The handle is set only if
        /// StartRecording subscribed those events earlier; otherwise the Idle check alone ends the
        /// wait.
        /// </summary>
        public SiLAReturnValue PauseRecording(string name)
        {
            Exception exception = null;
            var timer = Stopwatch.StartNew();
            try
            {
                // The assignment inside using both publishes the new event to the property and
                // disposes it at the end of the block.
                using (var pauseWaitHandle = PauseWaitHandleForBatch = new AutoResetEvent(false))
                {
                    Action act = (() =>
                    {
                        if (MainViewModel.Current.MainCommands.PauseRecording.CanExecute(null))
                        {
                            MainViewModel.Current.MainCommands.PauseRecording.Execute("");
                        }
                    });

                    ExecuteActionInMainThread(act, out exception);

                    // Checked only between one-second waits. If the measurement is already idle,
                    // the call returns after at most one wait slice.
                    Func<bool> breakFunc = () =>
                        MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle; //中断できない場合は処理をしない
                    WaitRecAction(PauseWaitHandleForBatch, breakFunc);
                }
            }
            finally
            {
                // Clearing the property after disposal makes late worker events find null and skip
                // Set on a disposed handle.
                PauseWaitHandleForBatch = null;
            }

            return MakeReturnValue(name, exception, timer.Elapsed);
        }

        /// <summary>
        /// Same pattern as PauseRecording, for target search. The handle is set by the provider's
        /// paused event or by EndSequentialMeasurementEvent, both subscribed only by
        /// StartTargetSearch. The fallback condition needs the provider and the measurement to be
        /// idle at the same time.
        /// </summary>
        public SiLAReturnValue PauseTargetSearch(string name)
        {
            Exception exception = null;
            var timer = Stopwatch.StartNew();
            try
            {
                using (var pauseWaitHandle = PauseWaitHandleForBatch = new AutoResetEvent(false))
                {
                    Action act = (() =>
                    {
                        if (MainViewModel.Current.MainCommands.PauseTargetSearch.CanExecute(null))
                        {
                            MainViewModel.Current.MainCommands.PauseTargetSearch.Execute("");
                        }
                    });

                    ExecuteActionInMainThread(act, out exception);

                    // The provider's IsIdle is required as well as the measurement status, so a
                    // Z-center recording inside a target search is not mistaken for the end of the
                    // pause.
                    Func<bool> breakFunc = () =>
                        TargetSearchProvider.IsIdle && MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle; //中断できない場合は処理をしない。（TargetSearch中にRecを行うsetZcenterの時）
                    WaitRecAction(PauseWaitHandleForBatch, breakFunc);
                }
            }
            finally
            {
                PauseWaitHandleForBatch = null;
            }

            return MakeReturnValue(name, exception, timer.Elapsed);
        }
        /// <summary>
        /// Closes the loader on the UI thread, then blocks the calling thread until the open
        /// command becomes available, which is taken as the sign that closing finished. It then
        /// locks the door unless IsCQV is set, and after a successful close waits for the
        /// sample-holder status update. Exceptions are reported as Unknown.
        /// </summary>
        public SiLAReturnValue CloseDoor()
        {
            var timer = Stopwatch.StartNew();

            Exception excep = null;
            var isOK = false;
            var dm = MainViewModel.Current.DeviceManager;
            dm.DeviceAttachment.GetType((int)DeviceType.IncubatorDevice);
            dm.DeviceAttachment.GetType((int)DeviceType.LoaderDevice);

            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (MainViewModel.Current.MainCommands.CloseLoaderCommand.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.CloseLoaderCommand.Execute(null);
                        // isOK is set only when the close command actually ran; it gates both the
                        // wait loop and the follow-up steps.
                        isOK = true;
                    }
                }
                catch (Exception ex)
                {
                    excep = ex;
                }
            });

            // Polls every 100 ms on the calling thread, not on the dispatcher. When the close did
            // not run, isOK is false and the loop is skipped.
            while (isOK)
            {
                if (MainViewModel.Current.MainCommands.OpenLoaderCommand.CanExecute(null))
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }

            // Door locking is skipped on equipment where IsCQV is set, which matches the unlock
            // rule in OpenDoor.
            if (!MainViewModel.Current.EquipmentProvider.IsCQV)
            {
                SetDoorLock(true);
            }
            //DockPaz Homeへの移動をさせるために２つってのは冷静に考えるとおかしいけど
            //IUlocコマンドはシステムの液晶に加えて　ConmMacroに操作が指示されるのでFWサービス上からはコマンド送信完了と見做される
            //DockPaz HomeにはIucコマンドの起動がトリガになっているため　IUlocコマンドとは別に呼ぶ必要がある。
            //Battery Chargerも別途呼び出し処理が必要
            if (isOK)
            {
                dm.DeviceAttachment.GetType((int)DeviceType.IncubatorDevice);
                dm.DeviceAttachment.GetType((int)DeviceType.LoaderDevice);
                var nowtime = System.DateTime.Now;
                // The current time is passed so the status view model can wait for a sample-holder
                // update newer than this close.
                MainViewModel.Current.EquipmentStatusViewModel.WaitUpdateSampleHolderInIncubator(nowtime);
            }
            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, excep, timer.Elapsed);
        }

        #endregion
        /// <summary>
        /// 外部プログラムによる制御のために定義しているRobotServiceのパラメータチェック
        /// </summary>
        #region 外部プログラムによる制御のために定義しているRobotServiceのパラメータチェック

        public ParamInfoChecker ParamInfoChecker
        {
            // Built once on first access. The table maps each EParameterName string to a validator
            // for a single Parameter, so SetParameters can check every incoming parameter by its
            // name.
            get
            {
                if (paramInfoChecker == null)
                {
                    // Plain string and boolean parameters share CheckString and CheckBoolean.
                    // Folder destination uses the one-argument overload, which accepts an empty
                    // value so it can be sent before the move action.
                    var cks = new Dictionary<string, Func<Parameter, SiLAReturnValue>>()
                    {
                        { EParameterName.channelnumber.ToString(), CheckChannelNumber },
                        { EParameterName.fieldnumber.ToString(), CheckFieldNumber },
                        { EParameterName.wellnumber.ToString(), CheckWellNumber },
                        { EParameterName.outputpath.ToString(), CheckFolderPath },
                        { EParameterName.plateid.ToString(), CheckPlateID },
                        { EParameterName.plateid_addpath.ToString(), CheckBoolean },
                        { EParameterName.foldersuffix.ToString(), CheckFolderSuffix },
                        { EParameterName.file_move_action.ToString(), CheckFileMoveAction },
                        { EParameterName.folder_destination.ToString(), CheckFolderDestination },
                        { EParameterName.synchronization_waiting.ToString(), CheckBoolean },
                        { EParameterName.protocolname.ToString(), CheckProtocolName },
                        { EParameterName.StartProgram_fileName.ToString(), CheckString },
                        { EParameterName.StartProgram_argments.ToString(), CheckString },
                        { EParameterName.StartProgram_createNoWindow.ToString(), CheckBoolean },
                        { EParameterName.StartProgram_waitForExit.ToString(), CheckBoolean },
                    };
                    // The built table is cached in the field, so later calls reuse the same
                    // checker and its ReturnValueMaker.
                    paramInfoChecker = new ParamInfoChecker() { Chekers = cks };
                }
                return paramInfoChecker;
            }
        }

        public MethodInfoChecker MethodInfoChecker
        {
            // Built once on first access. It maps each EMethodName string to a check run before
            // the method executes. Methods without parameters return Ok with "no parameter"; the
            // others validate what is currently stored in Paramholder.
            get
            {
                if (methodInfoChecker == null)
                {
                    // The lambdas call ReturnValueMaker when they run, not when the table is
                    // built, so a ReturnValueMaker assigned later is still used.
                    var cks = new Dictionary<string, Func<SiLAReturnValue>>()
                    {
                        { EMethodName.GetStatus.ToString(), () => ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok,"no parameter") },
                        { EMethodName.RefreshSampleHolder.ToString(), () => ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok,"no parameter") },
                        { EMethodName.GetDoorStatus.ToString(), () => ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok,"no parameter") },
                        { EMethodName.GetMesurementProtocols.ToString(), () => ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok,"no parameter") },
                        { EMethodName.LoadMeasurementProtocol.ToString(), CheckLoadMeasurementProtocol },
                        { EMethodName.GetFolderPath.ToString(), () => ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok,"no parameter") },
                        { EMethodName.SampleSearch.ToString(), CheckSampleSearch },
                        { EMethodName.SetCurrentField.ToString(), CheckSetCurrentField },
                        { EMethodName.SetCurrentWell.ToString(), CheckSetCurrentWell },
                        { EMethodName.SetOutPutPath.ToString(), CheckSetOutPutPath },
                        { EMethodName.SetZCenter.ToString(), () => ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok,"no parameter") },
                        { EMethodName.SetPlateID.ToString(), CheckSetPlateID },
                        { EMethodName.SetFolderSuffix.ToString(), CheckSetFolderSuffix },
                        { EMethodName.SetPostAcquisitionSetting.ToString(), CheckSetPostAcquisitionSetting },
                        { EMethodName.Rec.ToString(), () => ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok,"no parameter") },
                        { EMethodName.StartProgram.ToString(), CheckStartProgram },
                    };
                    // Creating the checker here also creates the Paramholder that the Check...
                    // methods below read.
                    methodInfoChecker = new MethodInfoChecker() { Chekers = cks };
                }
                return methodInfoChecker;
            }
        }

        /// <summary>
        /// Accepts only an int, matched on the UI thread against the Number of a channel in the
        /// loaded protocol, not against its list position. A missing or non-int item gives
        /// InvalidData, and an exception while reading the protocol gives Unknown.
        /// </summary>
        private SiLAReturnValue CheckChannelNumber(Parameter para)
        {
            var isok = false;
            var item = para?.Item;
            var channelid = 0;
            Exception excep = null;
            if (item is int)
            {
                channelid = (int)item;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        if (MeasurementSettingArias.Target.Imaging.Protocol.ChannelList.Exists(p => p.Number == channelid))
                        {
                            isok = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        excep = ex;
                    }
                }));
            }
            // Used only in the returned message; for a checker the elapsed time is not measured.
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);

        }

        /// <summary>
        /// Treats the number as one-based within the first area of the current well: field 3 is
        /// checked as Fields[2]. Null steps along the way give InvalidData, but a number outside
        /// the range makes the indexer throw, and that is reported as Unknown with the exception's
        /// message.
        /// </summary>
        private SiLAReturnValue CheckFieldNumber(Parameter para)
        {
            var isok = false;
            var item = para?.Item;
            var fieldid = 0;
            Exception excep = null;
            if (item is int)
            {
                fieldid = (int)item;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var imp = MeasurementSettingArias.Target.Imaging.Protocol;
                    try
                    {
                        // First() throws on an empty Areas collection, which is also caught below.
                        if (imp != null && imp.CurrentWell != null && imp.CurrentWell.Areas != null && imp.CurrentWell.Areas.First().Fields != null && imp.CurrentWell.Areas.First().Fields[fieldid - 1] != null)
                        {
                            isok = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        excep = ex;
                    }
                }));
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);

        }

        /// <summary>
        /// Treats the number as a one-based position in the protocol's enabled wells, not as a well
        /// number. With three enabled wells, 1 to 3 pass, while 0 and 4 give InvalidData.
        /// </summary>
        private SiLAReturnValue CheckWellNumber(Parameter para)
        {
            var isok = false;
            var item = para?.Item;
            var wellid = 0;
            Exception excep = null;
            if (item is int)
            {
                wellid = (int)item;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var imp = MeasurementSettingArias.Target.Imaging.Protocol;
                    try
                    {
                        if (imp != null && imp.EnabledWells.Count() > 0 && wellid > 0 && imp.EnabledWells.Count() >= wellid)
                        {
                            isok = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        excep = ex;
                    }
                }));
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);

        }

        /// <summary>
        /// Accepts only a string path whose folder is the application's startup folder, compared
        /// case-insensitively through ToUpper. A file in a subfolder of the startup folder, or in
        /// any other folder, gives InvalidData. A relative name is resolved against the current
        /// directory by FileInfo.
        /// </summary>
        private SiLAReturnValue CheckStartProgramPath(Parameter para)
        {
            var isok = false;
            // The string check runs first, so the cast below never sees a non-string item.
            if (CheckString(para).returnCode == (int)ReturnCodes.Ok)
            {
                var directoryinfo = new FileInfo(para.Item as string);
                if (FolderUtil.GetAppStartupFolder().ToUpper() == directoryinfo.DirectoryName.ToUpper())//いったん保存ディレクトリのみに許可する。将来よりセキュアな処理が求められたら書き換える。
                {
                    isok = true;
                }
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);
        }

        /// <summary>
        /// Checks the type only: an empty string passes, and a null parameter or item fails.
        /// </summary>
        private SiLAReturnValue CheckString(Parameter para)
        {
            var item = para?.Item;
            string methodname = MethodBase.GetCurrentMethod().Name;
            return ReturnValueMaker.MakeReturnValue(item is string ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);

        }

        /// <summary>
        /// Checks the type only; a boolean parameter sent as text fails.
        /// </summary>
        private SiLAReturnValue CheckBoolean(Parameter para)
        {
            var item = para?.Item;
            string methodname = MethodBase.GetCurrentMethod().Name;
            return ReturnValueMaker.MakeReturnValue(item is bool ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);

        }

        /// <summary>
        /// Splits the value on ';' and judges each non-empty segment. In experiment mode only the
        /// first segment is judged. In target-search mode segments are judged until one fails, and
        /// the last judged segment decides the result. A failing segment always carries an
        /// exception, so bad paths come back as Unknown with a message. InvalidData is returned
        /// only for a non-string item, or when every judged segment was empty.
        /// </summary>
        private SiLAReturnValue CheckFolderPath(Parameter para)
        {
            var isok = false;
            var item = para?.Item;
            Exception excep = null;
            if (item is string)
            {
                var strs = ((string)item).Split(parameter_delimiter);
                foreach (var eachStr in strs)
                {
                    var tempResult = CheckFolderPath(eachStr, ref excep);
                    if (tempResult != null)
                    {
                        // Empty segments return null and leave isok unchanged. ";D:\x" in
                        // experiment mode stops on the empty first segment and gives InvalidData.
                        isok = (bool)tempResult;
                    }
                    var isExperimentMode = ProtocolOperationMode == ExperimentRecording;
                    var isValidFolderPath = !(tempResult != null && (bool)tempResult == false);
                    if (isExperimentMode || !isValidFolderPath)
                    {
                        break;
                    }
                }
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);
        }

        /// <summary>
        /// Returns null for an empty path, true for a usable path, and false only after recording
        /// an exception. Constructing DirectoryInfo raises the framework's path-format errors. The
        /// path root must match the root name of a drive present on the machine, so a relative
        /// path, whose root is empty, is rejected. Experiment.CanSelectExperimentFolder makes the
        /// final decision.
        /// </summary>
        private bool? CheckFolderPath(string path, ref Exception exception)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var ret = false;
            try
            {
                var pathRoot = Path.GetPathRoot(path);
                new DirectoryInfo(path);

                var drives = DriveInfo.GetDrives();
                // SingleOrDefault expects at most one drive with a given root name; no match means
                // the drive does not exist.
                var rootDriver = drives.SingleOrDefault(d => d.RootDirectory.Name == pathRoot);
                if (rootDriver == null)
                {
                    var msg = string.Format(LocalizeResources.EXEC_RobotCommand_notRecord, path) +
                              Environment.NewLine + LocalizeResources.EXEC_RobotCommand_notRecord_Specify; 
                    throw new ArgumentException(msg);
                }

                ret = Experiment.CanSelectExperimentFolder(path, out var message);
                if (!ret)
                {
                    throw new ArgumentException(message);
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return ret;
        }

        /// <summary>
        /// Expects exactly two parameters: the plate ID text and the add-to-path flag. Any other
        /// count gives InvalidData. When both pass and the flag is true, each accepted ID is also
        /// checked as a subfolder of the cached output folder at the same position. A failure there
        /// throws and is reported as Unknown.
        /// </summary>
        private SiLAReturnValue CheckSetPlateIDParameter(Parameter[] parameters)
        {
            var isok = false;
            Exception excep = null;
            try
            {
                if (parameters.Length == 2)
                {
                    List<string> plateIDList = new List<string>();
                    var results = new List<SiLAReturnValue>
                    {
                        CheckPlateID(parameters[0],out plateIDList),
                        CheckBoolean(parameters[1])
                    };

                    // Both individual checks must return Ok; the count is compared with the number
                    // of checks.
                    isok = results.Where(a => a.returnCode == (int)ReturnCodes.Ok).Count() == 2;

                    if (isok)
                    {
                        // The cast through Boolean? keeps a null or non-bool item from passing as
                        // true.
                        if (parameters[1].Item as Boolean? == true)
                        {
                            CheckAddPlateIDFolder(previousOutputFolder.GetCacheFolder(ProtocolOperationMode)
                                                    , plateIDList);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                excep = ex;
                isok = false;
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);
        }

        /// <summary>
        /// Used by the parameter table, where the list of IDs is not needed.
        /// </summary>
        private SiLAReturnValue CheckPlateID(Parameter para)
        {
            List<string> plateIDList;
            return CheckPlateID(para, out plateIDList);
        }

        /// <summary>
        /// Splits on ';' and collects the non-empty IDs it judged, stopping after the first one
        /// that fails. In experiment mode it stops after the first segment. The list feeds
        /// CheckAddPlateIDFolder. As in CheckFolderPath, an invalid ID carries an exception and
        /// comes back as Unknown.
        /// </summary>
        private SiLAReturnValue CheckPlateID(Parameter para , out List<string> plateIDList)
        {
            var isok = false;
            var item = para?.Item;
            Exception excep = null;
            plateIDList = new List<string>();

            if (item is string)
            {
                var plateIDs = ((string)item).Split(parameter_delimiter);
                foreach (string item_plateID in plateIDs)
                {
                    var tempResult = CheckPlateID(item_plateID, ref excep);
                    if (tempResult != null)
                    {
                        // The ID is added before the stop test, so a failing ID also ends up in
                        // the list. The add-path check is skipped in that case because isok is
                        // false.
                        plateIDList.Add(item_plateID);
                        isok = (bool)tempResult;
                    }
                    if(ProtocolOperationMode == ExperimentRecording || (tempResult != null && (bool)tempResult == false))
                    {
                        break;
                    }
                }
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);
        }

        /// <summary>
        /// Returns null for an empty ID. Otherwise it returns the result of
        /// Experiment.CanSetPlateID and turns a refusal into a captured ArgumentException carrying
        /// the refusal message.
        /// </summary>
        private bool? CheckPlateID(string plateID, ref Exception exception)
        {
            if (string.IsNullOrEmpty(plateID))
            {
                return null;
            }

            var ret = false;
            try
            {
                ret = Experiment.CanSetPlateID(plateID, out var message);
                if (!ret)
                {
                    throw new ArgumentException(message);
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return ret;
        }

        /// <summary>
        /// Pairs IDs and folders by position and either returns true or throws; it never returns
        /// false. Example: folders {"D:\a","D:\b"} and IDs {"P1","P2"} check D:\a\P1 and D:\b\P2.
        /// Three IDs against two folders throw before any path is checked.
        /// </summary>
        private bool CheckAddPlateIDFolder(string[] previousOutputFolder, List<string> plateIDList)
        {
            if (previousOutputFolder.Length < plateIDList.Count)
            {
                throw new ArgumentException("Unable to concatenate output path.");
            }
            for (int i = 0; i < plateIDList.Count; i++)
            {
                string plateID = plateIDList[i];
                if (!Experiment.CanSelectExperimentFolder(Path.Combine(previousOutputFolder[i], plateID), out var message))
                {
                    throw new ArgumentException(message);
                }
            }

            return true;
        }

        /// <summary>
        /// Validates the whole value through Experiment.CanSetFolderSuffix without splitting it,
        /// while SetFolderSuffix later splits it on ';'. A refusal is rethrown so its message
        /// reaches the result as Unknown.
        /// </summary>
        private SiLAReturnValue CheckFolderSuffix(Parameter para)
        {
            var isok = false;
            var item = para?.Item;
            var message = string.Empty;
            Exception excep = null;
            if (item is string)
            {
                try
                {
                    isok = Experiment.CanSetFolderSuffix(item as string, out message);
                    if (!isok)
                    {
                        throw new ArgumentException(message);
                    }
                }
                catch (Exception ex)
                {
                    excep = ex;
                }
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);

        }

        /// <summary>
        /// Expects exactly three parameters in the order move action, destination, synchronization
        /// flag; any other count gives InvalidData. The destination check also receives the action,
        /// so it can skip the destination when nothing is moved.
        /// </summary>
        private SiLAReturnValue CheckSetPostAcquisitionSettingParameter(Parameter[] parameters)
        {
            var isok = false;
            Exception excep = null;
            try
            {
                if (parameters.Length == 3)
                {
                    var results = new List<SiLAReturnValue>
                    {
                        CheckFileMoveAction(parameters[0]),
                        CheckFolderDestination(parameters[0], parameters[1]),
                        CheckBoolean(parameters[2])
                    };

                    // All three individual checks must return Ok.
                    isok = results.Where(a => a.returnCode == (int) ReturnCodes.Ok).Count() == 3;
                }
            }
            catch (Exception ex)
            {
                excep = ex;
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);
        }

        /// <summary>
        /// A non-string item gives InvalidData. A string is judged by
        /// CVPPPostProcess.CanSetFileMoveAction, and a refusal is reported as Unknown with its
        /// message.
        /// </summary>
        private SiLAReturnValue CheckFileMoveAction(Parameter para)
        {
            var isok = false;
            var item = para?.Item;
            var message = string.Empty;
            Exception excep = null;
            if (item is string)
            {
                try
                {
                    isok = CVPPPostProcess.CanSetFileMoveAction(item as string, out message);
                    if (!isok)
                    {
                        throw new ArgumentException(message);
                    }
                }
                catch (Exception ex)
                {
                    excep = ex;
                }
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);
        }

        /// <summary>
        /// When the action text equals CVPPFileMoveAction.Nothing, the destination is accepted
        /// without any check. For any other action it goes through the full destination check.
        /// </summary>
        private SiLAReturnValue CheckFolderDestination(Parameter para, Parameter para2)
        {
            // disable
            if (para?.Item as string == CVPPFileMoveAction.Nothing.ToString())
            {
                var methodname = MethodBase.GetCurrentMethod().Name;
                return ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok, methodname);
            }
            else
            {
                return CheckFolderDestination_main(para2);
            }
        }

        /// <summary>
        /// Used when the destination is checked alone as it arrives. An empty or missing
        /// destination is accepted here and judged again with its action in
        /// CheckSetPostAcquisitionSettingParameter.
        /// </summary>
        private SiLAReturnValue CheckFolderDestination(Parameter para)
        {
            if (string.IsNullOrEmpty(para?.Item as string))
            {
                var methodname = MethodBase.GetCurrentMethod().Name;
                return ReturnValueMaker.MakeReturnValue(ReturnCodes.Ok, methodname);
            }
            else
            {
                return CheckFolderDestination_main(para);
            }
        }

        /// <summary>
        /// Judges the destination with the maximum folder length from the post-processor system
        /// settings. A refusal is rethrown so its message reaches the result.
        /// </summary>
        private SiLAReturnValue CheckFolderDestination_main(Parameter para)
        {
            var isok = false;
            var item = para?.Item;
            var message = string.Empty;
            Exception excep = null;
            if (item is string)
            {
                try
                {
                    isok = CVPPPostProcess.CanSetFolderDestination(item as string, MainViewModel.Current.SystemSetting.PostProcessorSetting.CVPostProcessorSetting.MaxFolderLength, out message);
                    if (!isok)
                    {
                        throw new ArgumentException(message);
                    }
                }
                catch (Exception ex)
                {
                    excep = ex;
                }
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);
        }

        /// <summary>
        /// Expects four parameters in the order file name, arguments, create-no-window,
        /// wait-for-exit; any other count gives InvalidData. The file name must pass the
        /// startup-folder rule in CheckStartProgramPath.
        /// </summary>
        private SiLAReturnValue CheckStartProgramParameter(Parameter[] parameters)
        {
            var isok = false;
            Exception excep = null;
            try
            {
                if (parameters.Length == 4)
                {
                    var results = new List<SiLAReturnValue>
                    {
                        CheckStartProgramPath(parameters[0]),
                        CheckString(parameters[1]),
                        CheckBoolean(parameters[2]),
                        CheckBoolean(parameters[3])
                    };

                    // All four individual checks must return Ok.
                    isok = results.Where(a => a.returnCode == (int)ReturnCodes.Ok).Count() == 4;
                }
            }
            catch (Exception ex)
            {
                excep = ex;
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);
        }

        /// <summary>
        /// On the UI thread, looks for a protocol file whose IdentificationName equals the given
        /// name and whose Attachment equals the loaded holder name, with the additional attachment
        /// included. No match gives InvalidData, and an exception while reading files gives
        /// Unknown.
        /// </summary>
        private SiLAReturnValue CheckProtocolName(Parameter para)
        {
            var isok = false;
            var item = para?.Item;
            var protocolName = string.Empty;
            Exception excep = null;
            if (item is string)
            {
                protocolName = para.Item as string;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        // true includes the additional attachment in the holder name, the same
                        // choice LoadMeasurementProtocol makes when it picks the file.
                        string loadedAttachment = GetLoadedAttachmentname(true);
                        var matchProtocol = from protocol in GetProtocolFiles()
                                            where protocol.Attachment == loadedAttachment
                                            where protocol.IdentificationName == protocolName
                                            select protocol;
                        if (matchProtocol.Count() > 0)
                        {
                            isok = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        excep = ex;
                    }
                }));
            }
            string methodname = MethodBase.GetCurrentMethod().Name;
            if (excep != null)
            {
                return MakeReturnValue(methodname, excep, TimeSpan.Zero);
            }
            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.Ok : ReturnCodes.InvalidData, methodname);
        }

        #endregion

        /// <summary>
        /// getStatus、getDorStatus、getParameterList、refreshSampleHlder、getFolder_Path
        /// で使用するデータをXmlでシリアライズした文字列を返す
        /// </summary>
        /// <param name="methodName"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public SiLAReturnValue ExecuteMethod(string methodName, ref string data)
        {
            // The timer starts before the fixed wait below, so the reported time always includes
            // that second.
            var timer = Stopwatch.StartNew();

            var xmlstr = string.Empty;
            Tuple<ReturnCodes, string> commandResult = null;
            // Dispatches on the method name. Getters write XML into xmlstr, and commands that
            // report an outcome write commandResult. The plain setters return quietly when their
            // stored parameters fail validation, so ExecuteMethod then reports Ok. A name that
            // matches no branch also does nothing and returns Ok with empty data.
            Action act = (() =>
            {
                if (methodName == EMethodName.GetStatus.ToString())
                {
                    xmlstr = GetStatusAsync();
                }
                else if (methodName == EMethodName.GetDoorStatus.ToString())
                {
                    xmlstr = GetDoorStatus(methodName);
                }
                else if (methodName == EMethodName.SetOutPutPath.ToString())
                {
                    SetOutPutPath();
                }
                else if (methodName == EMethodName.GetFolderPath.ToString())
                {
                    xmlstr = GetFolderPath(methodName);
                }
                else if (methodName == EMethodName.SetPlateID.ToString())
                {
                    SetPlateID();
                }
                else if (methodName == EMethodName.SetFolderSuffix.ToString())
                {
                    SetFolderSuffix();
                }
                else if (methodName == EMethodName.SetPostAcquisitionSetting.ToString())
                {
                    SetPostAcquisitionSetting(ref commandResult);
                }
                else if (methodName == EMethodName.SetCurrentField.ToString())
                {
                    SetCurrentField(ref commandResult);
                }
                else if (methodName == EMethodName.SetCurrentWell.ToString())
                {
                    SetCurrentWell(ref commandResult);
                }
                else if (methodName == EMethodName.SampleSearch.ToString())
                {
                    SampleSearch(ref commandResult);
                }
                else if (methodName == EMethodName.SetZCenter.ToString())
                {
                    SetZCenter(ref commandResult);
                }
                else if (methodName == EMethodName.RefreshSampleHolder.ToString())
                {
                    xmlstr = GetSampleHolderStatus(methodName);
                }
                else if (methodName == EMethodName.Rec.ToString())
                {
                    Rec(out commandResult);
                }
                else if (methodName == EMethodName.LoadMeasurementProtocol.ToString())
                {
                    LoadMeasurementProtocol(out commandResult);
                }
                else if (methodName == EMethodName.GetMesurementProtocols.ToString())
                {
                    xmlstr = GetMesurementProtocols(methodName);
                }
                else if (methodName == EMethodName.StartProgram.ToString())
                {
                    StartProgram();
                }
            });
            Exception exception = null;
            try
            {
                // Waits TIMEOUT_MS and then runs the dispatch on the calling thread. Branches that
                // touch view models invoke the dispatcher themselves.
                Thread.Sleep(TIMEOUT_MS);
                act.Invoke();
            }
            catch (Exception ex)
            {
                // An exception from any branch, including ones rethrown by the helpers, becomes
                // the Unknown code with an ERROR message.
                exception = ex;
            }
            // data is assigned on every path, so a failed call returns an empty string or whatever
            // the branch produced before failing.
            data = xmlstr;

            SiLAReturnValue returnValue;
            // Combined name used in the log and message, e.g. "ExecuteMethod_Rec".
            string methodname = MethodBase.GetCurrentMethod().Name + "_" + methodName;
            if (commandResult != null)
            {
                // A command result carries its own code and message, such as Timeout with "Rec is
                // not ready."; an exception, if any, still switches the message label to ERROR.
                returnValue = MakeReturnValue(methodname, commandResult.Item1, commandResult.Item2, exception, timer.Elapsed);
            }
            else
            {
                returnValue = MakeReturnValue(methodname, exception, timer.Elapsed);
            }
            return returnValue;
        }

        /// <summary>
        /// Serializes every parameter currently held, wrapped in one ResponseData item, into XML
        /// for the caller. Serialization errors are reported as Unknown and leave data unchanged.
        /// </summary>
        public SiLAReturnValue GetParameters(ref string data)
        {
            var timer = Stopwatch.StartNew();
            Exception exception = null;
            try
            {
                var res = new ResponseData();
                res.Items = new object[] { Paramholder.AllParameters };
                data = RobotServiceUtil.GetXMLSelializedString(typeof(ResponseData), res);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, exception, timer.Elapsed);
        }

        /// <summary>
        /// Mirror of CloseDoor: unlocks first (unless IsCQV is set) so the loader can move, opens
        /// it on the UI thread, then polls every 100 ms until the close command becomes available.
        /// If the open command could not run, it returns at once.
        /// </summary>
        public SiLAReturnValue OpenDoor()
        {
            var timer = Stopwatch.StartNew();

            Exception excep = null;
            var isOK = false;
            if (!MainViewModel.Current.EquipmentProvider.IsCQV)
            {
                SetDoorLock(false);
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (MainViewModel.Current.MainCommands.OpenLoaderCommand.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.OpenLoaderCommand.Execute(null);
                        isOK = true;
                    }
                }
                catch (Exception ex)
                {
                    excep = ex;
                }
            });

            while (isOK)
            {
                if (MainViewModel.Current.MainCommands.CloseLoaderCommand.CanExecute(null))
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, excep, timer.Elapsed);
        }

        /// <summary>
        /// The holder lives inside MethodInfoChecker, so the stored parameters and the method
        /// checks always see the same instance.
        /// </summary>
        public ParameterHolder Paramholder => MethodInfoChecker.Paramholder;

        /// <summary>
        /// Validates the whole set first and stores nothing if any parameter fails. On success each
        /// parameter is stored by name, keeping the original Parameter beside its typed value.
        /// Names that match no branch are ignored, and a name repeated in the set keeps its last
        /// value. The returned code and message are the checker's.
        /// </summary>
        public SiLAReturnValue SetParameters(ParameterSet ps)
        {
            var timer = Stopwatch.StartNew();
            Exception exception = null;
            SiLAReturnValue checkResult = default(SiLAReturnValue);
            try
            {
                // The casts in the loop below rely on this check having confirmed each item's
                // type.
                checkResult = ParamInfoChecker.CheckParameter(ps);
                if (checkResult.returnCode == (int)ReturnCodes.Ok)
                {
                    foreach (var para in ps.Parameter)
                    {
                        if (para.name == EParameterName.channelnumber.ToString())
                        {
                            Paramholder.channelnumber = new GenericParameter<int> { Item = para, Value = (int)para.Item };
                        }
                        else if (para.name == EParameterName.fieldnumber.ToString())
                        {
                            Paramholder.fieldnumber = new GenericParameter<int> { Item = para, Value = (int)para.Item };
                        }
                        else if (para.name == EParameterName.wellnumber.ToString())
                        {
                            Paramholder.wellnumber = new GenericParameter<int> { Item = para, Value = (int)para.Item };
                        }
                        else if (para.name == EParameterName.outputpath.ToString())
                        {
                            Paramholder.outputpath = new GenericParameter<string> { Item = para, Value = para.Item as string };
                        }
                        else if (para.name == EParameterName.plateid.ToString())
                        {
                            Paramholder.plateid = new GenericParameter<string> { Item = para, Value = para.Item as string };
                        }
                        else if (para.name == EParameterName.plateid_addpath.ToString())
                        {
                            Paramholder.plateid_addpath = new GenericParameter<bool> { Item = para, Value = (bool)para.Item };
                        }
                        else if (para.name == EParameterName.foldersuffix.ToString())
                        {
                            Paramholder.foldersuffix = new GenericParameter<string> { Item = para, Value = para.Item as string };
                        }
                        else if (para.name == EParameterName.file_move_action.ToString())
                        {
                            Paramholder.file_move_action = new GenericParameter<string> { Item = para, Value = para.Item as string };
                        }
                        else if (para.name == EParameterName.folder_destination.ToString())
                        {
                            Paramholder.folder_destination = new GenericParameter<string> { Item = para, Value = para.Item as string };
                        }
                        else if (para.name == EParameterName.synchronization_waiting.ToString())
                        {
                            Paramholder.synchronization_waiting = new GenericParameter<bool> { Item = para, Value = (bool)para.Item };
                        }
                        else if (para.name == EParameterName.protocolname.ToString())
                        {
                            Paramholder.protocolname = new GenericParameter<string> { Item = para, Value = para.Item as string };
                        }
                        else if (para.name == EParameterName.StartProgram_fileName.ToString())
                        {
                            Paramholder.StartProgram_fileName = new GenericParameter<string> { Item = para, Value = para.Item as string };
                        }
                        else if (para.name == EParameterName.StartProgram_argments.ToString())
                        {
                            Paramholder.StartProgram_argments = new GenericParameter<string> { Item = para, Value = para.Item as string };
                        }
                        else if (para.name == EParameterName.StartProgram_createNoWindow.ToString())
                        {
                            Paramholder.StartProgram_createNoWindow = new GenericParameter<bool> { Item = para, Value = (bool)para.Item };
                        }
                        else if (para.name == EParameterName.StartProgram_waitForExit.ToString())
                        {
                            Paramholder.StartProgram_waitForExit = new GenericParameter<bool> { Item = para, Value = (bool)para.Item };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (exception != null)
            {
                // Only an exception thrown by the check or by the storing loop reaches this
                // branch, which reports Unknown.
                return MakeReturnValue(MethodBase.GetCurrentMethod().Name, exception, timer.Elapsed);
            }
            return ReturnValueMaker.MakeReturnValue(checkResult.returnCode, checkResult.message, timer.Elapsed);
        }

        /// <summary>
        /// Assigning propagates the same instance to both checkers. This forces both lazily built
        /// tables into existence, so their checks produce results the same way as this class.
        /// </summary>
        public ReturnValueMaker ReturnValueMaker
        {
            get
            {
                return returnValueMaker;
            }
            set
            {
                returnValueMaker = value;
                MethodInfoChecker.ReturnValueMaker = value;
                ParamInfoChecker.ReturnValueMaker = value;
            }
        }

        /// <summary>
        /// The device counts as usable when the measurement is idle or in error. The status is read
        /// on the UI thread; an exception is logged and the answer stays false.
        /// </summary>
        public bool CanExecuteDevice()
        {
            var res = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    res = MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                        || MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Error;
                }
                catch (Exception ex)
                {
                    Provider.Current.WriteLog(new HandledException { InnerException = ex });
                }
            });
            return res;
        }

        /// <summary>
        /// Returns at once; a thread-pool task marshals the shutdown to the UI thread.
        /// IsExternalShutDown is set before the window closes, so later SetDoorLock calls, such as
        /// those at the end of Execute, skip the door command.
        /// </summary>
        public void ApplicationExit()
        {
            Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        MeasurementContextViewModel.EquipmentStatusMonitor.IsExternalShutDown = true;
                        Application.Current.MainWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Provider.Current.WriteLog(new HandledException { InnerException = ex });
                    }
                });
            });
        }

        #region Method agree that should replace Class RobotService

        /// <summary>
        /// Reports Absent whenever an additional attachment is mounted. Otherwise it runs autofocus
        /// in CheckSampleHolder mode and maps a successful latest run to Absent and a failed one to
        /// Present. When autofocus cannot run, the default Present is returned.
        /// </summary>
        private static string GetSampleHolderStatus(string methodName)
        {
            ESampleHolderStatus status = ESampleHolderStatus.Present;

            if (MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment != null)
            {
                status = ESampleHolderStatus.Absent;
            }
            else
            {
                var cmd = MainViewModel.Current.MainCommands.AutoFocusExec;
                var mode = AFExecMode.CheckSampleHolder;
                if (cmd.CanExecute(mode))
                {
                    cmd.Execute(mode);
                    status = cmd.IsLatestAfSuccessed ? ESampleHolderStatus.Absent : ESampleHolderStatus.Present;
                }
            }

            var ps = new List<Parameter>();
            // A single string parameter named after the requested method carries the status text.
            ps.Add(new Parameter { Item = status.ToString(), ItemElementName = ItemChoiceType.ParaValue, name = methodName, parameterType = AllowedType.ParaString, parameterTypeSpecified = true });

            var res = new ResponseData();
            res.Items = new object[] { new ParameterSet { Parameter = ps.ToArray() } };

            //IRobotService.GetStatus 返値
            var returnValue = RobotServiceUtil.GetXMLSelializedString(typeof(ResponseData), res);
            return returnValue;
        }
        /// <summary>
        /// Refused in target-search mode with the Timeout code and a localized message. Otherwise,
        /// on the UI thread, it turns off Z auto-preview while the set-center command runs and then
        /// restores the previous setting. Exceptions are rethrown to ExecuteMethod.
        /// </summary>
        private void SetZCenter(ref Tuple<ReturnCodes, string> commandResult)
        {
            commandResult = GetErrorTargetSearchMode();
            if (commandResult != null) { return; }
            Exception exception = null;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    bool beforeStatus = MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode;
                    MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode = false;
                    if (MainViewModel.Current.MainCommands.SetSampleZSearchedCenterCommand.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.SetSampleZSearchedCenterCommand.Execute(null);
                    }
                    MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode = beforeStatus;
                }
                catch (Exception ex)
                {
                    exception = ex;
                }

            }));
            if (exception != null) { throw exception; }
        }
        /// <summary>
        /// Reuses the channel check on the stored channel parameter.
        /// </summary>
        private SiLAReturnValue CheckSampleSearch()
        {
            return CheckChannelNumber(Paramholder.channelnumber.Item);
        }

        /// <summary>
        /// Refused in target-search mode; returns quietly if the stored channel fails its check.
        /// Otherwise it selects the channel on the UI thread, then runs the Z search with a wait
        /// handle installed and blocks the calling thread until the command sets it. The block has
        /// no timeout.
        /// </summary>
        private void SampleSearch(ref Tuple<ReturnCodes, string> commandResult)
        {
            commandResult = GetErrorTargetSearchMode();
            if (commandResult != null) { return; }
            if (CheckSampleSearch().returnCode != (int)ReturnCodes.Ok) { return; }//ここでエラーが出るのはおかしい
            Exception exception = null;


            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (MeasurementSettingArias.Target.Imaging.Protocol.ChannelList.Exists(p => p.Number == Paramholder.channelnumber.Value))
                    {
                        MainViewModel.Current.ChannelAcquisitionSettingViewModel.SelectChannelFromIndex(Paramholder.channelnumber.Value);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }));

            // Channel-selection errors are rethrown before the search starts, so the Z search
            // never runs on the wrong channel.
            if (exception != null) { throw exception; }
            exception = null;
            SampleZSearchCommand szsc = MainViewModel.Current.MainCommands.SampleZSearchCommand;
            // The handle is installed on the command before Execute, so the command's completion
            // can set it.
            using (var spezsc = szsc.WaitHandleForBatch = new AutoResetEvent(false))
            {
                var isExecuted = false;
                Application.Current.Dispatcher.Invoke(new Action(() =>
               {
                   try
                   {
                       if (szsc.CanExecute(null))
                       {
                           szsc.Execute(null);
                           isExecuted = true;
                       }
                   }
                   catch (Exception ex)
                   {
                       exception = ex;
                   }
               }));
                if (exception != null) { throw exception; }
                if (isExecuted)
                {
                    // Blocks only when the command actually ran; otherwise nothing would ever set
                    // the handle.
                    szsc.WaitHandleForBatch.WaitOne();
                }
            }
            szsc.WaitHandleForBatch = null;

        }

        /// <summary>
        /// Reuses the field check on the stored field parameter.
        /// </summary>
        private SiLAReturnValue CheckSetCurrentField()
        {
            return CheckFieldNumber(Paramholder.fieldnumber.Item);
        }

        /// <summary>
        /// Refused in target-search mode; returns quietly on a bad field number. Otherwise it moves
        /// the field overview to the X and Y of the one-based field in the first area of the
        /// current well.
        /// </summary>
        private void SetCurrentField(ref Tuple<ReturnCodes, string> commandResult)
        {
            commandResult = GetErrorTargetSearchMode();
            if (commandResult != null) { return; }
            if (CheckSetCurrentField().returnCode != (int)ReturnCodes.Ok) { return; }
            Exception exception = null;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var imp = MeasurementSettingArias.Target.Imaging.Protocol;
                try
                {
                    // Same one-based rule as CheckFieldNumber: field number 1 reads Fields[0].
                    var field = imp.CurrentWell.Areas.First().Fields[Paramholder.fieldnumber.Value - 1];
                    if (field != null)
                    {
                        MainViewModel.Current.FieldOverViewModel.XPos_um = field.X;
                        MainViewModel.Current.FieldOverViewModel.YPos_um = field.Y;
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }));
            if (exception != null) { throw exception; }

        }

        /// <summary>
        /// Reuses the well check on the stored well parameter.
        /// </summary>
        private SiLAReturnValue CheckSetCurrentWell()
        {
            return CheckWellNumber(Paramholder.wellnumber.Item);
        }

        /// <summary>
        /// Refused in target-search mode; returns quietly on a bad index. The one-based position is
        /// turned into the well's own Number before the current well changes. Example: enabled
        /// wells numbered {5, 9, 12} and wellnumber 2 select well 9.
        /// </summary>
        private void SetCurrentWell(ref Tuple<ReturnCodes, string> commandResult)
        {
            commandResult = GetErrorTargetSearchMode();
            if (commandResult != null) { return; }
            if (CheckSetCurrentWell().returnCode != (int)ReturnCodes.Ok) { return; }
            Exception exception = null;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var imp = MeasurementSettingArias.Target.Imaging.Protocol;
                try
                {
                    var well = imp.EnabledWells[Paramholder.wellnumber.Value - 1];
                    if (well != null)
                    {
                        int newWellNumber = well.Number;
                        MainViewModel.Current.WellSelecterViewModel.WellPlateViewModel.CurrentWellChangedExcute(newWellNumber);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;

                }
            }));
            if (exception != null) { throw exception; }
        }

        /// <summary>
        /// The wrappers below pass the original Parameter objects kept in Paramholder to the
        /// parameter-level checks. Array order must match what those checks index.
        /// </summary>
        private SiLAReturnValue CheckSetOutPutPath()
        {
            return CheckFolderPath(Paramholder.outputpath.Item);
        }

        private SiLAReturnValue CheckSetPlateID()
        {
            return CheckSetPlateIDParameter(new Parameter[] {
                Paramholder.plateid.Item,
                Paramholder.plateid_addpath.Item });
        }

        private SiLAReturnValue CheckSetFolderSuffix()
        {
            return CheckFolderSuffix(Paramholder.foldersuffix.Item);
        }

        private SiLAReturnValue CheckSetPostAcquisitionSetting()
        {
            return CheckSetPostAcquisitionSettingParameter(new Parameter[] {
                Paramholder.file_move_action.Item,
                Paramholder.folder_destination.Item,
                Paramholder.synchronization_waiting.Item
            });

        }

        private SiLAReturnValue CheckStartProgram()
        {
            return CheckStartProgramParameter(new Parameter[] {
                Paramholder.StartProgram_fileName.Item,
                Paramholder.StartProgram_argments.Item,
                Paramholder.StartProgram_createNoWindow.Item,
                Paramholder.StartProgram_waitForExit.Item
            });

        }

        /// <summary>
        /// Validates the stored path text, splits it on ';' and applies it with the snapshot update
        /// turned on, so robot-set paths become the new base for plate-ID subfolders.
        /// </summary>
        private void SetOutPutPath()
        {
            if (CheckSetOutPutPath().returnCode != (int)ReturnCodes.Ok)
            {
                return;
            }

            var splitStr = Paramholder.outputpath.Value.Split(parameter_delimiter);
            SetOutPutPath(splitStr, true);
        }

        /// <summary>
        /// Experiment mode uses the experiment folder; every other mode sends the whole array to
        /// target search.
        /// </summary>
        private void SetOutPutPath(string[] outputpath, bool isUpdateOutputFolderPath)
        {
            if (ProtocolOperationMode == ExperimentRecording)
            {
                SetExperimentFolderPath(outputpath, isUpdateOutputFolderPath);
            }
            else
            {
                SetTargetSearchFolderPath(outputpath, isUpdateOutputFolderPath);
            }
        }

        /// <summary>
        /// Uses only the first path. It creates the directory on the calling thread if missing,
        /// optionally stores the whole array in the snapshot, then switches the experiment folder
        /// on the UI thread. Errors from the UI step are rethrown.
        /// </summary>
        private void SetExperimentFolderPath(string[] outputpath, bool isUpdateOutputFolderPath)
        {
            // SetOutPutPathの値が空白指定や「null」表記では値を変更しない
            if (outputpath.Length == 0 || string.IsNullOrEmpty(outputpath[0]))
            {
                return;
            }
            var path = outputpath[0];

            //実験フォルダを作成
            var directoryinfo = new DirectoryInfo(path);
            // The directory is created before the view model sees the path, so the experiment
            // never points at a folder that does not exist yet.
            if (!directoryinfo.Exists)
            {
                directoryinfo.Create();
            }

            if (isUpdateOutputFolderPath)
            {
                previousOutputFolder.ExperimentFolder = outputpath;
            }

            Action act = (() =>
            {
                UpdateExperimentFolderPath(directoryinfo.FullName);
            });

            Exception exception;
            ExecuteActionInMainThread(act, out exception);
            if (exception != null) { throw exception; }

        }

        /// <summary>
        /// Sends every path to the target-search view model on the UI thread. The snapshot is
        /// merged only after that succeeds, because an exception is rethrown before the update.
        /// </summary>
        private void SetTargetSearchFolderPath(string[] outputpath, bool isUpdateOutputFolderPath)
        {

            Action act = (() =>
            {
                MainViewModel.Current.TargetSearchSettingControlViewModel.SetOutputFolderPath(outputpath);
            });

            Exception exception;
            ExecuteActionInMainThread(act, out exception);
            if (exception != null) { throw exception; }

            if (isUpdateOutputFolderPath)
            {
                previousOutputFolder.UpdateTargetSearchFolder(outputpath);
            }
        }

        /// <summary>
        /// Does nothing when the path is unchanged. Otherwise it adds the path to the root-path
        /// history, updates the view model and user root path, and saves user settings to disk.
        /// Callers run it on the UI thread.
        /// </summary>
        private void UpdateExperimentFolderPath(string path)
        {
            if (MainViewModel.Current.ExperimentViewModel.ExperimentFolderPath != path)
            {
                AppModel.CurrentInstance.SettingProvider.User.UserFolderInfo.AddRootPathHistory(path);
                MainViewModel.Current.ExperimentViewModel.ExperimentFolderPath = path;
                AppModel.CurrentInstance.SettingProvider.User.UserFolderInfo.RootPath = path;
                AppModel.CurrentInstance.SettingProvider.User.Save(AppModel.CurrentInstance.UserSettingPath);
            }

        }
        //GetFolder_Path Method
        /// <summary>
        /// 出力先フォルダパスの取得
        /// </summary>
        /// <param name="methodName"></param>
        /// <returns>出力先フォルダパス</returns>
        /// 
        private static string GetFolderPath(string methodName)
        {
            // The folder text goes into a single string parameter named after the method.
            var ps = new List<Parameter>();
            ps.Add(new Parameter { Item = GetFolderPath(), ItemElementName = ItemChoiceType.ParaValue, name = methodName, parameterType = AllowedType.ParaString, parameterTypeSpecified = true });

            var res = new ResponseData();
            res.Items = new object[] { new ParameterSet { Parameter = ps.ToArray() } };

            //GetStatus 返値
            var returnValue = RobotServiceUtil.GetXMLSelializedString(typeof(ResponseData), res);
            return returnValue;
        }

        /// <summary>
        /// Chooses by the last recording operation, not the current mode, so the folder of the run
        /// that actually finished last is reported. Target-search folders come back joined with
        /// ';', the same delimiter the setters accept.
        /// </summary>
        private static string GetFolderPath()
        {
            if (AppModel.CurrentInstance.MeasurementContextViewModel.LastRecordingOperation == ExperimentRecording)
            {
                return AppModel.CurrentInstance.Experiment.CurrentMeasurement.LastMeasurementFolderPath;
            }
            else
            {
                return AppModel.CurrentInstance.TargetSearchMeasurementProvider.GetLastMeasurementFolderPath(";");
            }
        }

        /// <summary>
        /// Validation includes the subfolder check when the add-path flag is set. The IDs are then
        /// split on ';' and applied for the current mode.
        /// </summary>
        private void SetPlateID()
        {
            if (CheckSetPlateID().returnCode != (int)ReturnCodes.Ok)
            {
                return;
            }

            var plateIDList = Paramholder.plateid.Value.Split(parameter_delimiter);
            if (ProtocolOperationMode == ExperimentRecording)
            {
                SetExperimentPlateID(plateIDList , Paramholder.plateid_addpath.Value);
            }
            else
            {
                SetTargetSearchPlateID(plateIDList, Paramholder.plateid_addpath.Value);
            }
        }

        /// <summary>
        /// Only the first ID is used; an empty list or empty first ID changes nothing. With the
        /// add-path flag the output becomes the snapshot folder joined with the ID, and the
        /// snapshot is not updated. So "P1" then "P2" gives base\P2, not base\P1\P2.
        /// </summary>
        private void SetExperimentPlateID(string[] plateID, Boolean isAddOutputFolder)
        {
            if (plateID.Length == 0 
                || string.IsNullOrEmpty(plateID[0]))
            {
                return;
            }

            Action act = (() =>
            {
                MainViewModel.Current.ExperimentViewModel.PlateID = plateID[0];
                if (isAddOutputFolder)
                {
                    string path = Path.Combine(previousOutputFolder.ExperimentFolder[0], plateID[0]);
                    // This runs inside a UI-thread action, and SetOutPutPath's own dispatcher call
                    // runs inline on the same thread.
                    SetOutPutPath(new string[] { path }, false);
                }
            });

            Exception exception;
            ExecuteActionInMainThread(act, out exception);
            if (exception != null) { throw exception; }
        }

        /// <summary>
        /// Sends the snapshot folders, all IDs and the flag to the target-search view model, which
        /// does the pairing; errors are rethrown.
        /// </summary>
        private void SetTargetSearchPlateID(string[] plateID, Boolean isAddOutputFolder)
        {

            Action act = (() =>
            {
 
                MainViewModel.Current.TargetSearchSettingControlViewModel
                    .SetPlateID(
                            previousOutputFolder.TargetSearchFolder,
                            plateID,
                                isAddOutputFolder);
            });


            Exception exception;
            ExecuteActionInMainThread(act, out exception);
            if (exception != null) { throw exception; }
        }

        /// <summary>
        /// Validates the whole suffix, splits it on ';' and applies it for the current mode.
        /// </summary>
        private void SetFolderSuffix()
        {
            if (CheckSetFolderSuffix().returnCode != (int)ReturnCodes.Ok)
            {
                return;
            }

            var splitStr = Paramholder.foldersuffix.Value.Split(parameter_delimiter);
            if (ProtocolOperationMode == ExperimentRecording)
            {
                SetExperimentFolderSuffix(splitStr);
            }
            else
            {
                SetTargetSearchFolderSuffix(splitStr);
            }
        }

        /// <summary>
        /// Only the first suffix is used. Errors from this Dispatcher.Invoke propagate directly to
        /// ExecuteMethod.
        /// </summary>
        private void SetExperimentFolderSuffix(string[] suffix)
        {
            if (suffix.Length == 0)
            {
                return;
            }

            // 変更する
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MainViewModel.Current.ExperimentViewModel.RecordingMeasurementUserFolderName = suffix[0] == null ? "" : suffix[0];
            }));
        }

        /// <summary>
        /// All suffixes go to the target-search view model; errors are rethrown.
        /// </summary>
        private void SetTargetSearchFolderSuffix(string[] splitStr)
        {
            Action act = (() =>
            {
                MainViewModel.Current.TargetSearchSettingControlViewModel
                    .SetFolderSuffix(splitStr);
            });

            Exception exception;
            ExecuteActionInMainThread(act, out exception);
            if (exception != null) { throw exception; }
        }
        /// <summary>
        /// Refused in target-search mode; returns quietly on invalid stored values. Any action text
        /// other than Move or Copy maps to Nothing. With Nothing, the destination and
        /// synchronization settings already present are left unchanged.
        /// </summary>
        private void SetPostAcquisitionSetting(ref Tuple<ReturnCodes, string> commandResult)
        {
            commandResult = GetErrorTargetSearchMode();
            if (commandResult != null) { return; }
            if (CheckSetPostAcquisitionSetting().returnCode != (int)ReturnCodes.Ok) { return; }
            var action = CVPPFileMoveAction.Nothing;
            if (Paramholder.file_move_action.Value == CVPPFileMoveAction.Move.ToString())
            {
                action = CVPPFileMoveAction.Move;
            }
            else if (Paramholder.file_move_action.Value == CVPPFileMoveAction.Copy.ToString())
            {
                action = CVPPFileMoveAction.Copy;
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The action is set first, so the destination and synchronization values below are
                // written only when files will actually be moved or copied.
                MainViewModel.Current.AnalysisProtocolViewModel.CVPPSettingViewModel.FileMoveAction = action;
                if (action != CVPPFileMoveAction.Nothing)
                {
                    MainViewModel.Current.AnalysisProtocolViewModel.CVPPSettingViewModel.DestFolder = Paramholder.folder_destination.Value;
                    MainViewModel.Current.AnalysisProtocolViewModel.CVPPSettingViewModel.IsSynchronizationWaiting = Paramholder.synchronization_waiting.Value;
                }

            }));


        }
        /// <summary>
        /// Collects redirected standard output of the most recent StartProgram run. StartProgram
        /// clears it before and after each run.
        /// </summary>
        private StringBuilder databufSb = new StringBuilder();

        /// <summary>
        /// Appends each line without a separator, so lines "a" and "b" are logged as "ab".
        /// </summary>
        private void DataReceived(object sender, DataReceivedEventArgs e)
        {
            databufSb.Append(e.Data);
        }

        /// <summary>
        /// After validation the process runs on a thread-pool task, which logs the start, waits for
        /// the process to exit, and logs the exit code and any captured output. Standard output is
        /// redirected only when no window is created. The caller blocks only when wait-for-exit is
        /// set; otherwise ExecuteMethod returns while the program is still running.
        /// </summary>
        private void StartProgram()
        {
            if (CheckStartProgram().returnCode != (int)ReturnCodes.Ok)
            {
                return;
            }
            var fileName = Paramholder.StartProgram_fileName.Value;
            var argments = Paramholder.StartProgram_argments.Value;
            var createNoWindow = Paramholder.StartProgram_createNoWindow.Value;
            var waitforexit = Paramholder.StartProgram_waitForExit.Value;
            var task =  Task.Run(() =>
            {
                Provider.Current.WriteLog(new TraceLog()
                {
                    Information = "ProcessStart Start filename:" + fileName + ", arguments:" + argments + ", createNoWindow:" + createNoWindow.ToString() + ", waitforexit:" + waitforexit.ToString(),
                });
                var redirectStandardOutput = createNoWindow;
                ProcessStartInfo processStartInfo = new ProcessStartInfo(fileName, argments);
                processStartInfo.RedirectStandardOutput = redirectStandardOutput;
                processStartInfo.CreateNoWindow = createNoWindow;
                // UseShellExecute must be false for output redirection with ProcessStartInfo.
                processStartInfo.UseShellExecute = false;

                using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                {
                    var output = string.Empty;
                    process.StartInfo = processStartInfo;
                    if (redirectStandardOutput)
                    {
                        try
                        {
                            databufSb.Clear();
                            // The handler is attached before Start and reading starts right after
                            // it, so no output line is lost.
                            process.OutputDataReceived += new DataReceivedEventHandler(DataReceived);
                            process.Start();
                            process.BeginOutputReadLine();
                            // The parameterless WaitForExit also waits for asynchronous output
                            // reading to finish, so the buffer is complete when read on the next
                            // line.
                            process.WaitForExit();
                            output = "standard output:" + databufSb.ToString();
                            databufSb.Clear();
                        }
                        finally
                        {
                            // Removing a new delegate instance works because delegates with the
                            // same target and method compare equal.
                            process.OutputDataReceived -= new DataReceivedEventHandler(DataReceived);
                        }
                    }
                    else
                    {
                        process.Start();
                        process.WaitForExit();
                    }
                    Provider.Current.WriteLog(new TraceLog()
                    {
                        Information = "ProcessStart Exit ExitCode:" + process.ExitCode.ToString() + (string.IsNullOrEmpty(output)? string.Empty: ", " + output),
                    });

                }
            });

            if (waitforexit)
            {
                // With wait-for-exit, an exception inside the task reaches ExecuteMethod here
                // (wrapped by Wait) and is reported as Unknown.
                task.Wait();
            }

        }
        //GetDoorStatus Method
        /// <summary>
        /// ドア状態を取得
        /// </summary>
        /// <returns></returns>
        private string GetDoorStatus(string methodName)
        {
            // The status comes from the interlock alone: Cleared is reported as Close and any
            // other state as Open.
            var ps = new List<Parameter>();
            ps.Add(new Parameter { Item = MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared ? ECoverDoorStatus.Close.ToString() : ECoverDoorStatus.Open.ToString(), ItemElementName = ItemChoiceType.ParaValue, name = methodName, parameterType = AllowedType.ParaString, parameterTypeSpecified = true });

            var res = new ResponseData();
            res.Items = new object[] { new ParameterSet { Parameter = ps.ToArray() } };

            //GetStatus 返値
            var returnValue = RobotServiceUtil.GetXMLSelializedString(typeof(ResponseData), res);
            return returnValue;
        }

        //GetMesurementProtocols Method
        /// <summary>
        /// プロトコー番号を取得
        /// </summary>
        /// <param name="methodName"></param>
        /// <returns>プロトコー番号</returns>
        /// 
        private string GetMesurementProtocols(string methodName)
        {
            // Built on the UI thread, where equipment with IsCQ1 set first refreshes the protocol
            // lookup. Protocols are listed by AttachmentName, using the holder name without the
            // additional attachment. No match gives an empty parameter set.
            var paramList = new List<Parameter>();
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if (MainViewModel.Current.EquipmentProvider.IsCQ1)
                {
                    //Dockの測定後移動後の測定再開を見据えるとcq1の場合測定毎にLook up Protocol
                    MainViewModel.Current.ProtocolLoadViewModel.LookupProtocolFiles();
                }
                string loadedAttachment = GetLoadedAttachmentname(false);
                foreach (var protocolFile in GetProtocolFiles().Where((protocolFile) =>
                       protocolFile.AttachmentName == loadedAttachment))
                {
                    paramList.Add(new Parameter { Item = protocolFile.IdentificationName, ItemElementName = ItemChoiceType.ParaValue, name = methodName, parameterType = AllowedType.ParaString, parameterTypeSpecified = true });
                }
            }));


            var res = new ResponseData();
            res.Items = new object[] { new ParameterSet { Parameter = paramList.ToArray() } };

            //GetStatus 返値
            var returnValue = RobotServiceUtil.GetXMLSelializedString(typeof(ResponseData), res);
            return returnValue;
        }

        private static string GetStatusAsync()
        {
            var ps = new List<Parameter>();
            // The current status notice text is returned as one string parameter with an empty
            // name.
            ps.Add(new Parameter { Item = MainViewModel.Current.StatusNoticeViewModel.StatusNoticeControlViewModel.StatusText, ItemElementName = ItemChoiceType.ParaValue, name = "", parameterType = AllowedType.ParaString, parameterTypeSpecified = true });

            var res = new ResponseData();
            res.Items = new object[] { new ParameterSet { Parameter = ps.ToArray() } };

            //GetStatus 返値
            var returnValue = RobotServiceUtil.GetXMLSelializedString(typeof(ResponseData), res);
            return returnValue;
        }

        private SiLAReturnValue CheckLoadMeasurementProtocol()
        {
            return CheckProtocolName(Paramholder.protocolname.Item);
        }

        /// <summary>
        /// Validation failure is passed back as a command result with the checker's code and
        /// message. Otherwise it picks the first matching file on the UI thread and routes
        /// target-search protocol files to the target-search loader and every other file to the
        /// measurement loader. Exceptions are rethrown.
        /// </summary>
        private void LoadMeasurementProtocol(out Tuple<ReturnCodes, string> commandResult)
        {
            var result = CheckLoadMeasurementProtocol();
            if (result.returnCode != (int)ReturnCodes.Ok)
            {
                commandResult = new Tuple<ReturnCodes, string>(
                    (ReturnCodes)Enum.ToObject(typeof(ReturnCodes), result.returnCode)
                    , result.message);
                return;
            }

            Exception exception = null;
            Tuple<ReturnCodes, string> tempCommandResult = null;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    string loadedAttachment = GetLoadedAttachmentname(true);
                    // GetProtocolFiles lists templates, then user protocols, then target-search
                    // files, so First prefers a template when names collide.
                    var sameFilename = from item in GetProtocolFiles()
                                       where item.Attachment == loadedAttachment
                                       where item.IdentificationName == Paramholder.protocolname.Value
                                       select item;

                    if (sameFilename.Count() > 0)
                    {
                        var CVPPProtocolFile = sameFilename.First();
                        if (CVPPProtocolFile is TargetSearchProtocolFileInfo)
                        {
                            tempCommandResult = LoadTargetSearchProtocol(CVPPProtocolFile);
                        }
                        else
                        {
                            tempCommandResult = LoadMeasurementProtocol(CVPPProtocolFile);
                        }
                    }
                    else
                    {
                        tempCommandResult = new Tuple<ReturnCodes, string>(ReturnCodes.InvalidData, "Protocol name is invalid.");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }));
            if (exception != null) { throw exception; }
            commandResult = tempCommandResult;
        }

        /// <summary>
        /// Switches to experiment recording if needed, then loads the file with message windows
        /// suppressed so no dialog waits for input, and restores the previous suppression flag.
        /// Success maps to Ok and any other result to Other. If switching or loading is not
        /// possible, it returns Timeout with a not-ready message.
        /// </summary>
        private Tuple<ReturnCodes, string> LoadMeasurementProtocol(ProtocolFileInfo targetProtocol)
        {
            Tuple<ReturnCodes, string> commandResult = null;
            if (ChangeProtocolOperationMode(ExperimentRecording)
                && MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.CanExecute(null))
            {
                bool before = MainViewModel.Current.SuppressMessageWindow;
                MainViewModel.Current.SuppressMessageWindow = true;
                MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(targetProtocol.FileNameFullPath);
                MainViewModel.Current.SuppressMessageWindow = before;
                var executionResult = MainViewModel.Current.MenuCommands.LoadMeasurementProtocolResultAtLast;
                commandResult = new Tuple<ReturnCodes, string>(
                    executionResult.Result == CommandResultType.Success ? ReturnCodes.Ok : ReturnCodes.Other,
                    executionResult.Message);
            }
            else
            {
                commandResult = new Tuple<ReturnCodes, string>(ReturnCodes.Timeout, "LoadMeasurementProtocol is not ready.");
            }
            return commandResult;
        }

        /// <summary>
        /// Same flow for target-search protocols. After a successful load the cached target-search
        /// folders are rebuilt from the new protocol's output list, which replaces any folders the
        /// robot set earlier.
        /// </summary>
        private Tuple<ReturnCodes, string> LoadTargetSearchProtocol(ProtocolFileInfo targetProtocol)
        {
            Tuple<ReturnCodes, string> commandResult = null;
            if (ChangeProtocolOperationMode(TargetSearch)
                && MainViewModel.Current.MenuCommands.LoadTargetSearchProtocol.CanExecute(null))
            {
                var before = MainViewModel.Current.SuppressMessageWindow;
                MainViewModel.Current.SuppressMessageWindow = true;
                MainViewModel.Current.MenuCommands.LoadTargetSearchProtocol.Execute(targetProtocol.FileNameFullPath);
                MainViewModel.Current.SuppressMessageWindow = before;
                var executionResult = MainViewModel.Current.MenuCommands.LoadTargetSearchProtocolCommandResultAtLast;
                commandResult = new Tuple<ReturnCodes, string>(
                    executionResult.Result == CommandResultType.Success ? ReturnCodes.Ok : ReturnCodes.Other,
                    executionResult.Message);
            }
            else
            {
                commandResult = new Tuple<ReturnCodes, string>(ReturnCodes.Timeout, "LoadMeasurementProtocol is not ready.");
            }

            if (commandResult.Item1 == ReturnCodes.Ok)
            {
                previousOutputFolder.UpdateTargetSearchFolder(MainViewModel.Current.TargetSearchSettingControlViewModel);
            }
            return commandResult;
        }

        /// <summary>
        /// Returns true at once when already in the target mode. A switch is allowed only while one
        /// of the load commands can execute. Switching to experiment recording first restores the
        /// snapshot experiment folder; the exception from that step is not checked.
        /// </summary>
        private bool ChangeProtocolOperationMode(EProtocolOperationMode targetMode)
        {
            bool result = true;
            if (targetMode == ProtocolOperationMode)
            {
                return result;
            }

            var commands = MainViewModel.Current.MenuCommands;
            if (commands.LoadMeasurementProtocol.CanExecute(null) || commands.LoadTargetSearchProtocol.CanExecute(null))
            {
                if (targetMode == ExperimentRecording)
                {
                    Action act = (() =>
                    {
                        UpdateExperimentFolderPath(previousOutputFolder.ExperimentFolder[0]);
                    });

                    Exception exception;
                    ExecuteActionInMainThread(act, out exception);

                }
                MainViewModel.Current.ProtocolCVViewModel.ProtocolOperationMode = targetMode;
            }
            else
            {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Rec starts whichever run matches the current mode and returns only after that run ends,
        /// pauses, or reaches idle.
        /// </summary>
        private void Rec(out Tuple<ReturnCodes, string> commandResult)
        {
            if (ProtocolOperationMode == ExperimentRecording)
            {
                StartRecording(out commandResult);
            }
            else
            {
                StartTargetSearch(out commandResult);
            }
        }
        /// <summary>
        /// Installs WaitHandleForBatch, then on the UI thread reattaches the worker events and
        /// starts recording, keeping the command's immediate result. It then blocks until
        /// ExitRecording sets the handle, or until the measurement is found idle at a one-second
        /// check. If recording could not start, the result is Timeout with "Rec is not ready." and
        /// the wait normally ends after one slice because the measurement is idle.
        /// </summary>
        private void StartRecording(out Tuple<ReturnCodes, string> commandResult)
        {
            Tuple<ReturnCodes, string> tempCommandResult = null;
            try
            {
                using (var waitEvent = WaitHandleForBatch = new AutoResetEvent(false))
                {
                    Exception exception = null;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            if (MainViewModel.Current.MainCommands.StartRecording.CanExecute(null))
                            {
                                // Removing before adding leaves exactly one subscription per
                                // event, even after earlier runs.
                                RemoveEvent();
                                AddEvent();

                                MainViewModel.Current.MainCommands.StartRecording.Execute("");
                                tempCommandResult =
                                    GetRecResult(MainViewModel.Current.MainCommands.StartRecording.ResultAtLast);
                            }
                            else
                            {
                                tempCommandResult =
                                    new Tuple<ReturnCodes, string>(ReturnCodes.Timeout
                                        , "Rec is not ready.");
                            }
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                        }
                    }));
                    if (exception != null) { throw exception; }

                    Func<bool> breakFunc = () =>
                        MeasurementContextViewModel.MeasurementStatus.Status ==
                        EMeasurementStatus.Idle;

                    WaitRecAction(WaitHandleForBatch, breakFunc);
                }
            }
            finally
            {
                WaitHandleForBatch = null;
                // Assigned in finally, so the out value is set even when the start throws; it is
                // then still null.
                commandResult = tempCommandResult;
            }
        }
        /// <summary>
        /// The worker's paused, completed and stop-completed events all route to the handler that
        /// releases a pending pause wait. ExitRecording releases the Rec wait.
        /// </summary>
        private void AddEvent()
        {
            worker.Paused += timelapseWorker_Paused;
            worker.Completed += timelapseWorker_Paused;
            worker.StopCompleted += timelapseWorker_Paused;
            MainViewModel.Current.MainCommands.StartRecording.ExitRecording += StartRecording_ExitRecording;
        }
        private void RemoveEvent()
        {
            worker.Paused -= timelapseWorker_Paused;
            worker.Completed -= timelapseWorker_Paused;
            worker.StopCompleted -= timelapseWorker_Paused;
            MainViewModel.Current.MainCommands.StartRecording.ExitRecording -= StartRecording_ExitRecording;
        }
        /// <summary>
        /// Non-null only while StartRecording or StartTargetSearch is waiting; the exit and end
        /// handlers set it.
        /// </summary>
        private AutoResetEvent WaitHandleForBatch
        {
            get;
            set;
        }
        /// <summary>
        /// Looked up from the main commands on every access. The as-cast yields null when no
        /// recordable time-lapse sequencer is present.
        /// </summary>
        private IRecordable worker => MainViewModel.Current.MainCommands.GetMeasurementSequencer(typeof(TimeLapseWorker)) as IRecordable;
        /// <summary>
        /// Runs for pause, completion and stop alike; when no pause wait is active the handle is
        /// null and nothing happens.
        /// </summary>
        private void timelapseWorker_Paused(object sender, EventArgs e)
        {
            if (PauseWaitHandleForBatch != null)
            {
                PauseWaitHandleForBatch.Set();
            }
        }
        /// <summary>
        /// Detaches all recording events before releasing the waiter, so a later run starts with no
        /// stale subscriptions.
        /// </summary>
        private void StartRecording_ExitRecording()
        {
            RemoveEvent();
            if (WaitHandleForBatch != null)
            {
                WaitHandleForBatch.Set();
            }
        }
        /// <summary>
        /// Same pattern as StartRecording, using the target-search events and break condition. If
        /// the immediate result was Ok, the result is read again after the wait, so Rec reports how
        /// the whole sequence ended, not just whether it started.
        /// </summary>
        private void StartTargetSearch(out Tuple<ReturnCodes, string> commandResult)
        {
            Tuple<ReturnCodes, string> tempCommandResult = null;
            try
            {
                using (var waitEvent = WaitHandleForBatch = new AutoResetEvent(false))
                {
                    Exception exception = null;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                if (MainViewModel.Current.MainCommands.StartTargetSearch.CanExecute(null))
                                {
      
                                    // Removing before adding leaves exactly one subscription to
                                    // each provider and base event.
                                    RemoveTargetSearchEvent();
                                    AddTargetSearchEvent();

                                    MainViewModel.Current.MainCommands.StartTargetSearch.Execute(null);
                                    tempCommandResult = GetRecResult(MainViewModel.Current.MainCommands.startTargetSearchBase.ResultAtLast);
                                }
                                else
                                {
                                    tempCommandResult = new Tuple<ReturnCodes, string>(
                                        ReturnCodes.Timeout
                                        , "Rec is not ready.");
                                }
                            }
                            catch (Exception ex)
                            {
                                exception = ex;
                            }
                        }));
                    if (exception != null) { throw exception; }

                    Func<bool> breakFunc = () =>
                        TargetSearchProvider.IsIdle
                        && MeasurementContextViewModel.MeasurementStatus.Status
                            == EMeasurementStatus.Idle;

                    WaitRecAction(WaitHandleForBatch, breakFunc);


                    if (tempCommandResult.Item1 == ReturnCodes.Ok)
                    {
                        tempCommandResult =
                            GetRecResult(MainViewModel.Current.MainCommands.startTargetSearchBase.ResultAtLast);
                    }
                }
            }
            finally
            {
                WaitHandleForBatch = null;
                commandResult = tempCommandResult;
            }
        }
        /// <summary>
        /// The provider's pause event releases a pending pause wait; the base command's end event
        /// releases both waiters.
        /// </summary>
        private void AddTargetSearchEvent()
        {
            TargetSearchProvider.PausedSequentialMeasurementEvent += TargetSearchProvider_PausedSequentialMeasurementEvent;
            MainViewModel.Current.MainCommands.startTargetSearchBase.EndSequentialMeasurementEvent += EndSequentialMeasurementEvent;
        }
        private void RemoveTargetSearchEvent()
        {
            TargetSearchProvider.PausedSequentialMeasurementEvent -= TargetSearchProvider_PausedSequentialMeasurementEvent;
            MainViewModel.Current.MainCommands.startTargetSearchBase.EndSequentialMeasurementEvent -= EndSequentialMeasurementEvent;
        }
        /// <summary>
        /// A pause wait is released only if PauseTargetSearch has installed its handle.
        /// </summary>
        private void TargetSearchProvider_PausedSequentialMeasurementEvent()
        {
            if (PauseWaitHandleForBatch != null)
            {
                PauseWaitHandleForBatch.Set();
            }
        }
        /// <summary>
        /// Detaches both events, then releases a pending pause first and waits 200 ms before
        /// releasing the Rec waiter, so a pause caller is released before the Rec caller.
        /// </summary>
        private void EndSequentialMeasurementEvent()
        {
            RemoveTargetSearchEvent();

            if (PauseWaitHandleForBatch != null)
            {
                PauseWaitHandleForBatch.Set();
                Thread.Sleep(query_command_wait_time);
            }

            if (WaitHandleForBatch != null)
            {
                WaitHandleForBatch.Set();
            }

        }

        /// <summary>
        /// Waits in slices of TIMEOUT_MS and checks the break condition only after a slice times
        /// out, on the calling thread. Example: set at 2.5 s, it returns at 2.5 s; never set but
        /// idle from 3.2 s, it returns at the 4 s check.
        /// </summary>
        private void WaitRecAction(AutoResetEvent waitEvent, Func<bool> breakFunc)
        {
            while (!waitEvent.WaitOne(TIMEOUT_MS))
            {
                if (breakFunc.Invoke())
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Success maps to Ok and every other result type to Other, with the command's message
        /// kept.
        /// </summary>
        private Tuple<ReturnCodes, string> GetRecResult(CommandResult excuteResult)
        {
            return new Tuple<ReturnCodes, string>
                (excuteResult.Result == CommandResultType.Success ?
                    ReturnCodes.Ok : ReturnCodes.Other
                , excuteResult.Message);
        }

        /// <summary>
        /// Non-null only inside PauseRecording or PauseTargetSearch; the worker and provider pause
        /// handlers set it.
        /// </summary>
        private AutoResetEvent PauseWaitHandleForBatch
        {
            get;
            set;
        }

        /// <summary>
        /// Without an exception the code is Ok, otherwise Unknown; no extra message is attached.
        /// </summary>
        private SiLAReturnValue MakeReturnValue(string name, Exception ex, TimeSpan elapsed)
        {
            var code = ex == null ? ReturnCodes.Ok : ReturnCodes.Unknown;
            return MakeReturnValue(name, code, null, ex, elapsed);
        }

        /// <summary>
        /// Builds the logged message first and passes it with the code and elapsed time to
        /// ReturnValueMaker.
        /// </summary>
        private SiLAReturnValue MakeReturnValue(string name, ReturnCodes code, string message
            , Exception ex, TimeSpan elapsed)
        {
            return ReturnValueMaker.MakeReturnValue(code, MakeMessage(name, code, message, ex), elapsed);
        }

        /// <summary>
        /// Labels Other, InvalidData and Timeout as WARNING, and any other code without an
        /// exception as OK. With an exception the label is ERROR whatever the code. Example:
        /// "RobotCommand_ExecuteMethod_Rec,WARNING, [ Rec is not ready. ]". The text is also
        /// written to the trace log before it is returned.
        /// </summary>
        private string MakeMessage(string commandName, ReturnCodes result, string message, Exception ex)
        {
            var log = string.Empty;
            if (ex == null)
            {
                var type = (result == ReturnCodes.Other) || (result == ReturnCodes.InvalidData) || (result == ReturnCodes.Timeout) ? ",WARNING":",OK";
                log = "RobotCommand_" + commandName + type
                                + (!string.IsNullOrEmpty(message) ? ", [ " + message + " ]" : string.Empty);
            }
            else
            {
                log = "RobotCommand_" + commandName + ",ERROR"
                                + (ex != null ? ", [ " + ExceptionUtil.MakeExceptionAndInnerExceptionMessage(ex) + " ]" : string.Empty);
            }
            Provider.Current.WriteLog(new TraceLog { Information = "RobotCommand MakeMessage. " + log });
            return log;
        }
        #endregion

        #region IExternalDeviceControlable のRobotService実装クラスでしか使わない実装
        /// <summary>
        /// IExternalDeviceControlableのRobotService実装クラスでしか使わない実装（お行儀が悪くそうな設計。笑）
        /// </summary>

        public bool IsInterLocked
        {
            // Reports locked only for the Locked interlock state; other states read as not locked.
            get
            {
                return MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Locked;
            }
            // Assignments are ignored; the value is always read from the interlock status.
            set
            {

            }
        }

        /// <summary>
        /// Checks go to MethodInfoChecker, which holds the per-method table and the stored
        /// parameters.
        /// </summary>
        public SiLAReturnValue CheckMethodName(string methodName)
        {
            return MethodInfoChecker.CheckMethodName(methodName);
        }

        /// <summary>
        /// Runs the stored-parameter check registered for the method name.
        /// </summary>
        public SiLAReturnValue CheckMethodParameter(string methodName)
        {
            return MethodInfoChecker.CheckMethodParameter(methodName);
        }

        /// <summary>
        /// Checks a parameter set without storing it; SetParameters stores only after this check
        /// passes.
        /// </summary>
        public SiLAReturnValue CheckParameter(ParameterSet ps)
        {
            return ParamInfoChecker.CheckParameter(ps);
        }

        /// <summary>
        /// Clears the stored parameters, so a later method check fails until SetParameters runs
        /// again.
        /// </summary>
        public void ResetHoldingParamerter()
        {
            MethodInfoChecker.ResetParamHolder();
        }
        #endregion

        #region 汎用部品
        /// <summary>
        /// Lists measurement protocols (templates first, then user files), then target-search
        /// protocols when the user setting enables them. Callers that take the first match depend
        /// on this order.
        /// </summary>
        private List<ProtocolFileInfo> GetProtocolFiles()
        {
            var protocols = new List<ProtocolFileInfo>();
            foreach (var item in GetMeasurementProtocolFiles())
            {
                protocols.Add(item);
            }
            if (SettingProvider.User.OtherUserParameters.IsUsingImagingRangeSearchEnabled)
            {
                foreach (var item in GetTargetSearhProtocolFiles())
                {
                    protocols.Add(item);
                }
            }
            return protocols;
        }
        private static IEnumerable<ProtocolFileInfo> GetMeasurementProtocolFiles()
        {
            // Template files get true in FromFileName and user files get false, separating system
            // templates from user protocols.
            var templateFolderPath = FolderUtil.GetSystemTemplateProtocol();
            var templateFiles = MainViewModel.Current.ProtocolLoadViewModel.LookupProtocolFiles(templateFolderPath, "*.xml")
                .Select((fn) => ProtocolFileInfo.FromFileName(fn, true));
            foreach (var item in templateFiles)
            {
                yield return item;
            }

            var userFolderPath = FolderUtil.GetUserProtocol();
            var userFiles = MainViewModel.Current.ProtocolLoadViewModel.LookupProtocolFiles(userFolderPath, "*.xml")
                .Select((fn) => ProtocolFileInfo.FromFileName(fn, false));
            foreach (var item in userFiles)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Only user target-search protocols with the .tpr extension are listed; there is no
        /// template folder for them here.
        /// </summary>
        private static IEnumerable<ProtocolFileInfo> GetTargetSearhProtocolFiles()
        {
            var userFolderPath = FolderUtil.GetUserTargetSearchProtocol();
            var userFiles = MainViewModel.Current.TargetSearchProtocolLoadViewModel.LookupProtocolFiles(userFolderPath, "*.tpr")
                .Select((fn) => TargetSearchProtocolFileInfo.FromFileName(fn, false));
            foreach (var item in userFiles)
            {
                yield return item;
            }
        }
        /// <summary>
        /// true includes the additional attachment in the holder name and false ignores it;
        /// CheckProtocolName and LoadMeasurementProtocol use true, GetMesurementProtocols uses
        /// false.
        /// </summary>
        private static string GetLoadedAttachmentname(bool useAdditionalAttachment)
        {
            Attachment attachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment;
            AdditionalAttachment additionalAttachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;
            if (useAdditionalAttachment)
            {
                return AttachmentProvider.GetHolderName(attachment, additionalAttachment, false);
            }
            else
            {
                return AttachmentProvider.GetHolderName(attachment, null, false);
            }
        }
        /// <summary>
        /// Runs the action synchronously on the UI thread and returns any exception through the out
        /// parameter, leaving the caller to decide whether to rethrow. On the UI thread itself
        /// Dispatcher.Invoke runs the action inline, which allows the nested call in
        /// SetExperimentPlateID.
        /// </summary>
        private void ExecuteActionInMainThread(Action act, out Exception exception)
        {
            Exception tempException = null;
            Application.Current.Dispatcher.Invoke(() => {
                try
                {
                    act.Invoke();
                }
                catch (Exception ex)
                {
                    tempException = ex;
                }
            });
            exception = tempException;
        }

        /// <summary>
        /// Returns null when the command may proceed. In target-search mode it returns a Timeout
        /// code with a localized message; the Z-center, sample-search, field, well and
        /// post-acquisition commands use it.
        /// </summary>
        private Tuple<ReturnCodes, string> GetErrorTargetSearchMode()
        {
            Tuple<ReturnCodes, string> commandResult = null;
            if (ProtocolOperationMode == TargetSearch)
            {
                commandResult = new Tuple<ReturnCodes, string>(
                     ReturnCodes.Timeout
                     , LocalizeResources.EXEC_RobotCommand_FailedToExecuteInTargetSearchMode);
            }

            return commandResult;
        }

        /// <summary>
        /// Returns the command-line switch constant defined above.
        /// </summary>
        public string GetExternalControlArguments()
        {
            return EXTERNAL_CONTROL_ARGUMENT;
        }

        /// <summary>
        /// Manufacturer and product name come from the assembly's company and product attributes
        /// through VersionInfoCollecter.
        /// </summary>
        public string DeviceManufacturer => VersionInfoCollecter.AssemblyCompany;

        public string DeviceName => VersionInfoCollecter.AssemblyProduct;

        /// <summary>
        /// Serial number and firmware version are read from the current measurement context on
        /// every access.
        /// </summary>
        public string DeviceSerialNumber => AppModel.CurrentInstance.MeasurementContextViewModel.SerialNumber;

        public string DeviceFirmwareVersion => AppModel.CurrentInstance.MeasurementContextViewModel.FirmwareVersion;

        /// <summary>
        /// Read again on every access, so Execute takes its snapshot from whatever experiment is
        /// current when it starts.
        /// </summary>
        private Experiment experiment => AppModel.CurrentInstance.Experiment;

        #endregion
    }
}
