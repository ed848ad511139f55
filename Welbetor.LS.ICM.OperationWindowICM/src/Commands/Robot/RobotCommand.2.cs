/*
 * Lets an external controller drive the instrument through a pipe-hosted robot service. Execute
 * opens the host and blocks the UI behind a modal dialog until the session ends, then restores the
 * door lock, output folder and operation mode. While the dialog is up, the host calls back into
 * this object: SetParameters stores typed parameters, the lazily built checker tables validate
 * them per method, and ExecuteMethod, Abort, Pause, DoContinue, OpenDoor and CloseDoor run
 * commands. Commands reach the UI through synchronous Dispatcher.Invoke calls and read their
 * arguments from the shared Paramholder. They report through ReturnValueMaker as SiLAReturnValue
 * objects, and messages built by MakeMessage are also logged. Recording and pausing wait on two
 * AutoResetEvent properties that sequencer event handlers signal, polling status at TIMEOUT_MS
 * intervals.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Timers;
using System.Xml.Serialization;
using System.Xml.Schema;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.DBManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.IRobotService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Robot;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.ViewModels.AcquisitionInfo;
using Welbetor.LS.ICM.Model.ViewModels.Commands;
using Welbetor.LS.ICM.Model.ViewModels.Statuses;
using Welbetor.LS.ICM.Models.Command.File;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands.MicroPlate;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Point = System.Windows.Point;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Util.Device;
using Welbetor.LS.ICM.Util.Service;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands.Robot
{
    /// <summary>
    /// Acts as two things on one instance: a UI command (CanExecute/Execute) that starts an
    /// external-control session, and the IExternalDeviceControlable target the host calls during
    /// that session. Its stored parameters, recorded output folder and wait handles belong to this
    /// instance and live across calls within a session.
    /// </summary>
    public class RobotCommand : IExternalDeviceControlable
    {
        /// <summary>
        /// Command-line switch handed out by GetExternalControlArguments, so the external-control
        /// mode can be requested at start-up.
        /// </summary>
        public const string EXTERNAL_CONTROL_ARGUMENT = "/EXTCTRL";
        public const int EXTERNAL_CONTROL_ARGUMENT_COUNT = 2;
        /// <summary>
        /// Base folder for the session. SetOutPutPath(), or the first SetPlateID when no output
        /// path was set, records it, and SetPlateID nests plate folders under it. Execute applies
        /// it again when the session ends and then clears it. An empty value means nothing has been
        /// recorded in this session.
        /// </summary>
        private string previous_output_folderpath = string.Empty;
        /// <summary>
        /// Collects the redirected standard output of StartProgram's child process through
        /// DataReceived; it is cleared before and after each captured run.
        /// </summary>
        private StringBuilder databufSb = new StringBuilder();
        /// <summary>
        /// Backing fields for the lazily built checkers and the injected result factory; the
        /// properties of the same names create or distribute them.
        /// </summary>
        private ParamInfoChecker paramInfoChecker;
        private MethodInfoChecker methodInfoChecker;
        private ReturnValueMaker returnValueMaker;
        /// <summary>
        /// One second. ExecuteMethod waits this long before every command, and Pause and Rec use it
        /// as the poll interval while they wait for a sequencer signal or an Idle status.
        /// </summary>
        private const int TIMEOUT_MS = 1000;

        /// <summary>
        /// Must be assigned before CanExecute, Execute or any status-based method runs, since they
        /// dereference it without a null check; the getter is private, so only this class reads it.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel { private get; set; }

        /// <summary>
        /// Source of the current imaging protocol. The channel and field checks and their commands
        /// read Target.Imaging.Protocol from it on the UI thread.
        /// </summary>
        public AliasObject<ProtocolProvider> MeasurementSettingArias { private get; set; }


        // ICommandの方法
        public bool CanExecute(object parameter)
        {
            // A protocol that is still loading blocks the session outright, before the other
            // statuses are consulted.
            if (MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Loading)
            {
                return false;
            }
            else if (MeasurementContextViewModel.MeasurementStatus.Status != EMeasurementStatus.Idle
                || MeasurementContextViewModel.EcquipmentStatus.Status != EEcquipmentStatus.Available
                || MeasurementContextViewModel.InterlockStatus.Status != EInterlockStatus.Unlock)
            { 
                    return false;
            }

            // Reached only when the protocol is not loading, measurement is Idle, equipment is
            // Available and the interlock is Unlock; any one of these failing disables the
            // command.
            return true;
        }

        /// <summary>
        /// Sends every lock and unlock in this class through the main door command. Once
        /// IsExternalShutDown is set, which ApplicationExit does, each call here becomes a no-op.
        /// </summary>
        private void SetDoorLock(bool isLock)
        {
            if (!MeasurementContextViewModel.EquipmentStatusMonitor.IsExternalShutDown)
            {
                MainViewModel.Current.MainCommands.SetDoorLocked.Execute(isLock);
            }
        }

        /// <summary>
        /// Runs a whole external-control session on the UI thread. The modal dialog keeps this call
        /// blocked while the host serves requests, and the cleanup of door lock, folder and
        /// operation mode runs whether the dialog closes normally or an exception escapes.
        /// </summary>
        public void Execute(object parameter)
        {
            try
            {
                // The connection details are read into locals before the settings are cleared
                // below, so these locals are the only copy used for this session.
                int? processid = MainViewModel.Current.SystemSetting.ExternalControlSetting.ProcessID;
                string pipename = MainViewModel.Current.SystemSetting.ExternalControlSetting.PipeAddress;
                // The alarm-suppression setting selects the variant string passed to CreateFep:
                // true gives "V2" and false gives "V1".
                string v = MainViewModel.Current.SystemSetting.ExternalControlSetting.AutoSuppressAlarmMode ? "V2" : "V1";

                Provider.Current.WriteLog(new OperationLog { Information = "RobotCommand start. Process ID: " + processid + ", Pipe Address: " + pipename });

                // Clearing consumes the one-shot connection values, so a later Execute reads null
                // for both unless they are set again.
                MainViewModel.Current.SystemSetting.ExternalControlSetting.ProcessID = null;
                MainViewModel.Current.SystemSetting.ExternalControlSetting.PipeAddress = null;

                // The door stays locked for the whole session and is unlocked again on both the
                // normal and the exception path.
                SetDoorLock(true);

                // The using block disposes the host even if Open, CreateFep or the dialog throws.
                using (var host = new RobotServiceHost(pipename))
                {
                    // The mode is switched to ExternalControl before Open, so requests that arrive
                    // as soon as the host is open already see it; the finally block returns it to
                    // Manual.
                    MeasurementContextViewModel.OperationMode.Status = EOperationMode.ExternalControl;

                    host.Open();

                    // ServiceURI must parse as an absolute URI; otherwise the Uri constructor
                    // throws UriFormatException, which lands in the catch below and is shown to
                    // the user.
                    host.CreateFep(new Uri(MainViewModel.Current.SystemSetting.ExternalControlSetting.ServiceURI), processid, MainViewModel.Current.SystemSetting.ExternalControlSetting.CrlSerialNumberOfEventReceiver, v);

                    // The dialog offers only Abort, so the session lasts until the user aborts it
                    // or something else closes the dialog. The owner is the main window and it is
                    // not topmost.
                    var dialog = new CVMessageDialog()
                    {
                        Title = "Robot Service Hosting",
                        Message = "Please wait without any operation during processing.",
                        Buttons = new EDialogButton[]
                        {
                            EDialogButton.Abort
                        },
                        Owner = System.Windows.Application.Current.MainWindow,
                        Topmost = false
                    };

                    // Registering this object with the host before ShowDialog lets the host
                    // dispatch robot calls to it while the dialog blocks this thread.
                    host.SetDelig(this);
                    dialog.ShowDialog();
                    host.Close();
                }

                // If a robot command recorded a base folder during the session, it is applied once
                // more as the output folder without being recorded again. The field is then
                // cleared, so the next session starts with an empty base.
                if (!String.IsNullOrEmpty(previous_output_folderpath))
                {
                    this.SetOutPutPath(previous_output_folderpath, false);
                    previous_output_folderpath = String.Empty;
                }
                SetDoorLock(false);

            }
            catch (System.Exception ex)
            {

                // Any failure in the session is shown in a message box and logged as a handled
                // exception. It is followed by the same unlock and folder restore as the normal
                // path, done in the opposite order.
                var errorMessage = "Robo Error: " + ex.Message;
                System.Windows.MessageBox.Show(errorMessage);

                Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.HandledException { Information = errorMessage, InnerException = ex });

                SetDoorLock(false);
                if (!String.IsNullOrEmpty(previous_output_folderpath))
                {
                    this.SetOutPutPath(previous_output_folderpath, false);
                    previous_output_folderpath = String.Empty;
                }
            }
            finally
            {
                // Runs after both paths, so the operation mode is reset to Manual however Execute
                // ends.
                MeasurementContextViewModel.OperationMode.Status = EOperationMode.Manual;
            }
        }

        /// <summary>
        /// Stops a recording on a robot request: it pauses first and then stops, each only if that
        /// command can currently execute. A command that cannot execute is skipped and still yields
        /// NoErrors. Exceptions on the UI thread are captured and turned into an Error result.
        /// </summary>
        public SiLAReturnValue Abort()
        {
            Stopwatch sw = Stopwatch.StartNew();

            Exception ex = null;

            // Dispatcher.Invoke is synchronous, so the captured exception is already set when it
            // returns.
            System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
            {
                try
                {
                    if (MainViewModel.Current.MainCommands.PauseRecording.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.PauseRecording.Execute("");
                    }

                    if (MainViewModel.Current.MainCommands.StopRecording.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.StopRecording.Execute("");
                    }
                }
                catch (Exception _ex)
                {
                    ex = _ex;
                }
            }));
    
            // Reflection supplies the current method name, so the logged message reads
            // "RobotCommand_Abort,OK" on success or "RobotCommand_Abort,ERROR, [ ... ]" on
            // failure.
            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, ex, sw.Elapsed);
        }

        /// <summary>
        /// Resumes by running StartRecording when it can execute. When it cannot, nothing happens
        /// and the result is still NoErrors, with the elapsed time measured by the stopwatch.
        /// </summary>
        public SiLAReturnValue DoContinue()
        {
            Stopwatch sw = Stopwatch.StartNew();

            Exception ex = null;

            System.Windows.Application.Current.Dispatcher.Invoke(
                new Action(
            () =>
            {
                try
                {
                    if (MainViewModel.Current.MainCommands.StartRecording.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.StartRecording.Execute("");
                    }
                }
                catch (Exception _ex)
                {
                    ex = _ex;
                }             
            }));

            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, ex, sw.Elapsed);
        }

        /// <summary>
        /// Pauses recording and then blocks until the sequencer reports a pause, completion or
        /// stop, or until the measurement status turns Idle, checking once per TIMEOUT_MS. The
        /// signal comes through timelapseWorker_Paused, which AddEvent attaches when Rec starts a
        /// recording.
        /// </summary>
        public SiLAReturnValue Pause()
        {
            Exception ex = null;

            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                // The handle is published through the property so that timelapseWorker_Paused can
                // Set it; the using block disposes it when the wait ends.
                using (PauseWaitHandleForBatch = new AutoResetEvent(false))
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(
                        new Action(
                    () =>
                    {
                        try
                        {
                            if (MainViewModel.Current.MainCommands.PauseRecording.CanExecute(null))
                            {
                                MainViewModel.Current.MainCommands.PauseRecording.Execute("");
                            }
                        }
                        catch (Exception _ex)
                        {
                            ex = _ex;
                        }
                    }));

                    // Each WaitOne returns false after one second without a signal, which gives
                    // the loop a chance to check the status; a signal ends the loop at once.
                    while (!PauseWaitHandleForBatch.WaitOne(TIMEOUT_MS))
                    {
                        if (MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle)
                        {
                            break;// 計測動作が完了（Paused）していても I,Complete,B,PauseRecording,B,Complete,T:2018/06/12... などとなってイベント通知が来ないことがある("速いキー"が正因)。
                        }
                    }
                }
            }
            finally
            {
                // Setting the property to null after the wait makes later sequencer events skip
                // the Set in the handlers.
                PauseWaitHandleForBatch = null;
            }

            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, ex, sw.Elapsed);
        }

        /// <summary>
        /// Closes the loader on the UI thread, waits until the tray reports closed, then locks the
        /// door. The lock is applied even when the close command could not run or threw.
        /// </summary>
        public SiLAReturnValue CloseDoor()
        {
            Stopwatch sw = Stopwatch.StartNew();

            // 初期化
            Exception ex = null;

            // Set only when the close command actually ran, so the wait loop is skipped when it
            // did not.
            bool isOK = false;

            System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
            {
                try
                {
                    if (MainViewModel.Current.MainCommands.CloseLoaderCommand.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.CloseLoaderCommand.Execute(null);
                        isOK = true;
                    }
                }
                catch (Exception ex1)
                {
                    ex = ex1;
                }
            }));

            // トレイがClose状態になるまで待つ
            while (isOK)
            {
                // OpenLoaderCommand becoming executable is taken as the closed state. CanExecute
                // is polled from this thread, and the loop ends only through this break.
                if (MainViewModel.Current.MainCommands.OpenLoaderCommand.CanExecute(null))
                {
                    break;
                }

                // Sleeping blocks this thread, not the UI thread, which keeps driving the loader
                // between polls.
                System.Threading.Thread.Sleep(100);
            }

            // Locking follows the wait, so the door is locked only after the tray has closed, or
            // straight away if no close was started.
            SetDoorLock(true);

            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, ex, sw.Elapsed);
        }

        /// <summary>
        /// Built on first use and then cached. It maps each EParameterName text, for example
        /// "fieldnumber", to a check that validates one incoming Parameter. SetParameters and
        /// CheckParameter run whole ParameterSets through it, and the ReturnValueMaker setter
        /// forces it to be built.
        /// </summary>
        public ParamInfoChecker ParamInfoChecker
        {
            get
            {
                if (paramInfoChecker == null)
                {
                    // The type-only checks, CheckString and CheckBoolean, are used where no device
                    // state constrains the value. The others also consult the protocol, the
                    // experiment or the drives.
                    var chekers = new Dictionary<string, System.Func<IRobotService.Parameter, SiLAReturnValue>>();
                    chekers.Add(EParameterName.channelnumber.ToString(), CheckChannelNumber);
                    chekers.Add(EParameterName.fieldnumber.ToString(), CheckFieldNumber);
                    chekers.Add(EParameterName.outputpath.ToString(), CheckFolderPath);
                    chekers.Add(EParameterName.plateid.ToString(), CheckPlateID);
                    chekers.Add(EParameterName.plateid_addpath.ToString(), CheckBoolean);
                    chekers.Add(EParameterName.protocolname.ToString(), CheckProtocolName);
                    chekers.Add(EParameterName.StartProgram_fileName.ToString(), CheckString);
                    chekers.Add(EParameterName.StartProgram_argments.ToString(), CheckString);
                    chekers.Add(EParameterName.StartProgram_createNoWindow.ToString(), CheckBoolean);
                    chekers.Add(EParameterName.StartProgram_waitForExit.ToString(), CheckBoolean);

                    paramInfoChecker = new ParamInfoChecker { Chekers = chekers };
                }

                return paramInfoChecker;
            }
        }

        /// <summary>
        /// Built on first use and then cached. It maps each EMethodName text to the pre-execution
        /// check for that command. Commands without parameters share a check that always succeeds;
        /// the others re-validate the values stored in Paramholder, which this object also owns.
        /// </summary>
        public MethodInfoChecker MethodInfoChecker
        {
            get
            {
                if (methodInfoChecker == null)
                {
                    var chekers = new Dictionary<string, Func<SiLAReturnValue>>();

                    // The lambda reads ReturnValueMaker when it is called, not when it is built,
                    // so it uses whatever maker is current then. It reports NoErrors with a zero
                    // elapsed time.
                    Func<SiLAReturnValue> empty = () => ReturnValueMaker.MakeReturnValue(ReturnCodes.NoErrors, "no parameter", TimeSpan.Zero);

                    chekers.Add(EMethodName.OpenDoor.ToString(), empty);
                    chekers.Add(EMethodName.AboutExternalControl.ToString(), empty);
                    chekers.Add(EMethodName.GetSampleHolderStatus.ToString(), empty);
                    chekers.Add(EMethodName.GetStatusAsync.ToString(), empty);
                    chekers.Add(EMethodName.LoadMeasurementProtocol.ToString(), CheckLoadMeasurementProtocol);
                    chekers.Add(EMethodName.Rec.ToString(), empty);
                    chekers.Add(EMethodName.SampleSearch.ToString(), CheckSampleSearch);
                    chekers.Add(EMethodName.SetCurrentField.ToString(), CheckSetCurrentField);
                    chekers.Add(EMethodName.SetOutPutPath.ToString(), CheckSetOutPutPath);
                    chekers.Add(EMethodName.SetPlateID.ToString(), CheckSetPlateID);
                    chekers.Add(EMethodName.SetZCenter.ToString(), empty);
                    chekers.Add(EMethodName.StartProgram.ToString(), CheckStartProgram);
                
                    methodInfoChecker = new MethodInfoChecker { Chekers = chekers };
                }

                return methodInfoChecker;
            }
        }

        // PipeHostから呼ばれる(チャンネル番号のチェック)
        private SiLAReturnValue CheckChannelNumber(IRobotService.Parameter para)
        {
            // Accepts only a boxed int that matches the Number of a channel in the current
            // protocol's ChannelList. Example: with channel numbers 1, 2 and 3, an item of 2 gives
            // NoErrors, while 5, the string "2" or a null parameter gives HandledError. An
            // exception while reading the protocol gives Error instead.
            bool isok = false;
            var p = para?.Item;

            int channelid = 0;

            Exception _ex = null;

            if (p is int)
            {
                channelid = (int)p;

                // The protocol is read on the UI thread. Invoke blocks until the lookup finishes,
                // so isok and _ex are final afterwards.
                System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
              () =>
            {

                    try
                    {
                        if (MeasurementSettingArias.Target.Imaging.Protocol.ChannelList.Exists(elm => elm.Number == channelid))
                        {
                        isok = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _ex = ex;
                    }

                }));
            }

            // The check's own name becomes the message, here "CheckChannelNumber", so the caller
            // can tell which check rejected the value.
            var message = MethodBase.GetCurrentMethod().Name;

            // Exceptions take precedence: they become Error carrying the exception text, while a
            // plain mismatch is HandledError.
            if (_ex != null)
            {
                return MakeReturnValue(message, _ex, TimeSpan.Zero);
            }
            else
            {
                return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.NoErrors : ReturnCodes.HandledError, message);
            }
        }

        // PipeHostから呼ばれる(フィールド番号のチェック)
        private SiLAReturnValue CheckFieldNumber(IRobotService.Parameter para)
        {
            // Accepts a boxed int used as a 1-based index into the fields of the first area of the
            // current well. Example: 3 selects Fields[2]. A null anywhere along that chain gives
            // HandledError. An index outside the list, including 0, or an empty Areas sequence
            // throws and is reported as Error.
            bool isok = false;
            var p = para?.Item;

            int fieldid = 0;

            Exception _ex = null;

            if (p is int)
            {
                fieldid = (int)p;

                System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
                {
                    ImagingProtocol p1 = MeasurementSettingArias.Target.Imaging.Protocol;

                    try
                    {
                        // The null checks run left to right and stop at the first null. The last
                        // one indexes the field list, so that indexer is what enforces the range
                        // of fieldid.
                        if (p1 == null
                            || p1.CurrentWell == null
                            || p1.CurrentWell.Areas == null
                            || p1.CurrentWell.Areas.First().Fields == null
                            || p1.CurrentWell.Areas.First().Fields[fieldid - 1] == null)
                        {
                            // none
                        }
                        else
                        {
                            isok = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _ex = ex;
                    }
                }));
            }

            var message = MethodBase.GetCurrentMethod().Name;

            if (_ex != null)
            {
                return MakeReturnValue(message, _ex, TimeSpan.Zero);
            }
            else
            {
                return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.NoErrors : ReturnCodes.HandledError, message);
            }
        }

        // PipeHostから呼ばれる(Path)
        private SiLAReturnValue CheckStartProgramPath(IRobotService.Parameter para)
        {
            // Accepts a string path whose containing directory equals the application's startup
            // folder, with both upper-cased before comparing. Example: with startup folder
            // C:\Tools, "c:\tools\run.exe" passes, while "C:\Tools\sub\run.exe" fails with
            // HandledError. A relative name is first resolved against the current directory.
            bool isok = false;

            if (CheckString(para).returnCode == (int)ReturnCodes.NoErrors)
            {
                // FileInfo throws on a malformed path. This method does not catch that, so the
                // exception reaches the caller, where CheckStartProgramParameter catches it.
                var fileInfo = new FileInfo(para.Item as string);

                if (Welbetor.LS.ICM.Util.FolderUtil.GetAppStartupFolder().ToUpper() == fileInfo.DirectoryName.ToUpper())
                {
                    isok = true; // ICM実行フォルダの場合はスプーフィング(絶対パスが指定されたとき)（フルパスで指定してもらう仕様のため）
                }
            }

            var message = MethodBase.GetCurrentMethod().Name;

            return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.NoErrors : ReturnCodes.HandledError, message);
        }

        // PipeHostから呼ばれる(汎用文字列のチェック)
        private SiLAReturnValue CheckString(IRobotService.Parameter para)
        {
            // Type check only: any string passes, including an empty one, while null or any other
            // type gives HandledError.
            var p = para?.Item;

            var message = MethodBase.GetCurrentMethod().Name;

            if (p is string)
            {
                return ReturnValueMaker.MakeReturnValue(ReturnCodes.NoErrors, message);
            }
            else
            {
                return ReturnValueMaker.MakeReturnValue(ReturnCodes.HandledError, message);
            }
        }

        // PipeHostから呼ばれる(汎用Booleanチェック)
        private SiLAReturnValue CheckBoolean(IRobotService.Parameter para)
        {
            // Type check only: the parameter must carry a boxed bool. True and false both pass,
            // and null or any other type gives HandledError.
            var p = para?.Item;

            var message = MethodBase.GetCurrentMethod().Name;

            if (p is bool)
            {
                return ReturnValueMaker.MakeReturnValue(ReturnCodes.NoErrors, message);
            }
            else
            {
                return ReturnValueMaker.MakeReturnValue(ReturnCodes.HandledError, message);
            }
        }

        // PipeHostから呼ばれる(フォルダパスチェック)
        private SiLAReturnValue CheckFolderPath(IRobotService.Parameter para)
        {
            // Accepts a string folder path whose root names an existing drive and which
            // Experiment.CanSelectExperimentFolder allows. Rejections inside the try are raised as
            // ArgumentException so that their text reaches the result as an Error. A non-string
            // item gives HandledError with only the check name.
            bool isok = false;
            var p = para?.Item;
            string outputpath = string.Empty;

            Exception _ex = null;

            if (p is string)
            {
                outputpath = p as string;

                try
                {
                    // The root is compared as a plain string with each drive's RootDirectory.Name.
                    // Example: "D:\data\run1" has the root "D:\", which matches drive D. A UNC
                    // path such as \\server\share\x has the root "\\server\share", and a relative
                    // path has an empty root, so neither matches.
                    string root = Path.GetPathRoot(outputpath);
                    DirectoryInfo dr = new DirectoryInfo(outputpath);

                    DriveInfo di = DriveInfo.GetDrives().SingleOrDefault(d => d.RootDirectory.Name == root);
                    if (di == null)
                    {
                        string message = "Is not possible to record to [" + outputpath + "]. " + Environment.NewLine + "Please specify a fixed drive or a network drive to the root.";
                        throw new ArgumentException(message); ;
                    }

                    string err;
                    // The experiment rule returns its reason in err, and that reason becomes the
                    // exception message and so the reported text.
                    if (!Experiment.CanSelectExperimentFolder(outputpath, out err))
                    {
                        throw new ArgumentException(err);
                    }

                    isok = true;
                }
                catch (Exception ex)
                {
                    _ex = ex;
                }
            }

            var message1 = MethodBase.GetCurrentMethod().Name; 

            if (_ex != null)
            {
                return MakeReturnValue(message1, _ex, TimeSpan.Zero);
            }
            else
            {

                return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.NoErrors : ReturnCodes.HandledError, message1);
            }
        }

        // PipeHostから呼ばれる(PlateID複合チェック)
        private SiLAReturnValue CheckSetPlateIDParameter(IRobotService.Parameter[] parameters)
        {
            // Validates the pair of plate id and add-to-path flag. There must be exactly two
            // parameters, the first passing CheckPlateID and the second CheckBoolean. When the
            // flag is true, the experiment folder combined with the id must also be selectable;
            // for example, folder E:\exp with id "P01" checks E:\exp\P01. A different count gives
            // HandledError, and any exception, including a null array, gives Error.
            bool isok = false;

            Exception _ex = null;

            try
            {
                if (parameters.Length == 2)
                {
                    // Both checks always run, and the pair passes only when exactly two results
                    // carry NoErrors.
                    isok = new List<SiLAReturnValue>
                        {
                            CheckPlateID(parameters[0]),
                            CheckBoolean(parameters[1])
                        }.Where(a => a.returnCode == (int)ReturnCodes.NoErrors).Count() == 2;

                    // The cast is reached only after CheckBoolean succeeded, so Item holds a bool
                    // here.
                    if (isok && (bool)parameters[1].Item)
                    {
                        string err;
                        // The combined folder uses the experiment's folder path as read through
                        // the experiment property at this moment.
                        isok = Experiment.CanSelectExperimentFolder(Path.Combine(experiment.ExperimentFolderPath, (parameters[0].Item as string)), out err);
                        if (!isok)
                        {
                            throw new ArgumentException(err);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
                isok = false;
            }

            var message = MethodBase.GetCurrentMethod().Name;

            if (_ex != null)
            {
                return MakeReturnValue(message, _ex, TimeSpan.Zero);
            }
            else
            {

                return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.NoErrors : ReturnCodes.HandledError, message);
            }
        }

        // PipeHostから呼ばれる(PlateID)
        private SiLAReturnValue CheckPlateID(IRobotService.Parameter para)
        {
            // Accepts a string that the experiment allows as a plate id. A refusal's reason is
            // thrown and caught, so it is reported as Error with that text, while a non-string
            // item is HandledError.
            bool isok = false;
            var p = para?.Item;

            Exception _ex = null;

            if (p is string)
            {
                try
                {
                    string err;
                    isok = Experiment.CanSetPlateID((p as string), out err);
                    if (!isok)
                    {
                        throw new ArgumentException(err);
                    }
                }
                catch (Exception ex)
                {
                    _ex = ex;
                }
            }

            var message = MethodBase.GetCurrentMethod().Name;

            if (_ex != null)
            {
                return MakeReturnValue(message, _ex, TimeSpan.Zero);
            }
            else
            {
                return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.NoErrors : ReturnCodes.HandledError, message);
            }
        }
        // PipeHostから呼ばれる(StartProgram複合チェック)
        private SiLAReturnValue CheckStartProgramParameter(IRobotService.Parameter[] parameters)
        {
            // Validates the four StartProgram values in a fixed order: a file path that must sit
            // in the startup folder, an arguments string, and the create-no-window and
            // wait-for-exit flags. All four must pass. A different count is HandledError, and an
            // exception such as one from a malformed path is Error.
            bool isok = false;

            Exception _ex = null;

            try
            {
                if (parameters.Length == 4)
                {
                    if (new List<SiLAReturnValue>
                        {
                            CheckStartProgramPath(parameters[0]),
                            CheckString(parameters[1]),
                            CheckBoolean(parameters[2]),
                            CheckBoolean(parameters[3]),
                        }.Where(a => a.returnCode == (int)ReturnCodes.NoErrors).Count() == 4)
                    {
                        isok = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            var message = MethodBase.GetCurrentMethod().Name;

            if (_ex != null)
            {
                return MakeReturnValue(message, _ex, TimeSpan.Zero);
            }
            else
            {
                return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.NoErrors : ReturnCodes.HandledError, message);
            }
        }

        // PipeHostから呼ばれる(プロトコルチェック)
        private SiLAReturnValue CheckProtocolName(IRobotService.Parameter para)
        {
            // Accepts a string equal, by ordinal comparison, to the Name of a collected protocol.
            // The list is read as last gathered; this check does not call LookupProtocolFiles,
            // which GetMesurementProtocols does.
            bool isok = false;
            var p = para?.Item;
            string protocolName = string.Empty;

            Exception _ex = null;

            if (p is string)
            {
                protocolName = para.Item as string;

                System.Windows.Application.Current.Dispatcher.Invoke(
                new Action(
            () =>
            {
                        try
                        {
                            // Runs on the UI thread because the collected list belongs to the
                            // protocol view model.
                            if (MainViewModel.Current.ProtocolLoadViewModel.CollectedProtocols.Where(a => a.Name == protocolName).Count() > 0)
                            {
                                isok = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            _ex = ex;
                        }
                    }));
            }

            var message = MethodBase.GetCurrentMethod().Name;

            if (_ex != null)
            {
                return MakeReturnValue(message, _ex, TimeSpan.Zero);
            }
            else
            {                 
                return ReturnValueMaker.MakeReturnValue(isok ? ReturnCodes.NoErrors : ReturnCodes.HandledError, message);
            }           
        }
 
        // PipeHostから呼ばれる
        public SiLAReturnValue ExecuteMethod(string methodName, ref string data)
        {
            // Runs one named robot command on the host's thread. Any XML output comes back through
            // data, and the result is built from the command's own code (Rec,
            // LoadMeasurementProtocol) or else from whether it threw. An unrecognised name runs
            // nothing and reports NoErrors with empty data.
            Stopwatch sw = Stopwatch.StartNew();

            var xmlstr = string.Empty;

            Tuple<ReturnCodes, string> commandResult = null;

            // 各コマンドの処理
            Action act = () =>
            {
                // Names are compared with the EMethodName.ToString() text, so matching is exact
                // and case-sensitive; only the query commands assign xmlstr.
                if (methodName == EMethodName.AboutExternalControl.ToString())
                {
                    xmlstr = GetMesurementProtocols(methodName);

                }
                else if (methodName == EMethodName.OpenDoor.ToString())
                {
                    xmlstr = GetDoorStatus(methodName);
                }
                else if (methodName == EMethodName.SetOutPutPath.ToString())
                {
                    // The Set*, SampleSearch and StartProgram commands re-check their stored
                    // parameters and just return when the check fails; this method then reports
                    // NoErrors because nothing threw.
                    SetOutPutPath();
                }
                else if (methodName == EMethodName.SetPlateID.ToString())
                {
                    SetPlateID();
                }
                else if (methodName == EMethodName.SetCurrentField.ToString())
                {
                    SetCurrentField();
                }
                else if (methodName == EMethodName.SampleSearch.ToString())
                {
                    SampleSearch();
                }
                else if (methodName == EMethodName.SetZCenter.ToString())
                {
                    SetZCenter();
                }
                else if (methodName == EMethodName.GetSampleHolderStatus.ToString())
                {
                    xmlstr = GetSampleHolderStatus(methodName);
                }
                else if (methodName == EMethodName.Rec.ToString())
                {
                    // Rec and LoadMeasurementProtocol hand back their own code and message, which
                    // take the place of the plain success-or-exception mapping below.
                    Rec(out commandResult);
                }
                else if (methodName == EMethodName.LoadMeasurementProtocol.ToString())
                {
                    LoadMeasurementProtocol(out commandResult);
                }
                else if (methodName == EMethodName.GetStatusAsync.ToString())
                {
                    xmlstr = GetStatusAsync();
                }
                else if(methodName == EMethodName.StartProgram.ToString())
                {
                    StartProgram();
                }
            };

            // 各コマンドの実行
            Exception ex = null;

            try
            {
                // Every command starts after a fixed one-second pause on this thread, so each call
                // costs at least TIMEOUT_MS.
                Thread.Sleep(TIMEOUT_MS);

                // The action runs on the calling thread; the individual commands marshal to the UI
                // thread themselves where they need it.
                act.Invoke();
            }
            catch (Exception _ex)
            {
                ex = _ex;
            }

            // data is always assigned, so a failed command or one that is not a query returns an
            // empty string.
            data = xmlstr;
            SiLAReturnValue ret;
                       
            // Example: a Rec request is reported under the name "ExecuteMethod_Rec".
            var name = MethodBase.GetCurrentMethod().Name + "_" + methodName;
            
            // When a command result exists, its code is used even if an exception was also caught,
            // and MakeMessage still labels the text ERROR because an exception is present.
            if (commandResult != null)
            {
                ret = MakeReturnValue(name, commandResult.Item1, commandResult.Item2, ex, sw.Elapsed);
            }
            else
            {
                ret = MakeReturnValue(name, ex, sw.Elapsed);
            }

            return ret;
        }

        // PipeHostから呼ばれる(GetParameters)
        public SiLAReturnValue GetParameters(ref string data)
        {
            // Serializes every parameter currently held in Paramholder into a ResponseData XML
            // string. If that fails, data keeps the caller's value and the result is Error.
            Stopwatch sw = Stopwatch.StartNew();

            // 各コマンドの実行
            Exception ex = null;

            // 初期化
            try
            {
                var dat = new ResponseData
                {
                    Items = new object[] { Paramholder.AllParameters }
                };

                // The XML has the same ResponseData shape as the query commands' output, with the
                // parameter collection as its only item.
                data = IRobotService.Util.GetXMLSelializedString(typeof(ResponseData), dat);
            }
            catch (Exception _ex)
            {
                ex = _ex;
            }

            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, ex, sw.Elapsed);
        }


        // PipeHostから呼ばれる
        public SiLAReturnValue OpenDoor()
        {
            // Mirror of CloseDoor: unlock, run OpenLoaderCommand on the UI thread, then poll every
            // 100 ms until CloseLoaderCommand becomes executable, which is taken as the open
            // state. Exceptions from the open command become an Error result.
            Stopwatch sw = Stopwatch.StartNew();

            // 初期化
            Exception ex = null;
        
            bool isOK = false;

            // The unlock happens before the open command, and it happens whether or not that
            // command can run.
            SetDoorLock(false);

            System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
             {
                 try
                 {
                     if (MainViewModel.Current.MainCommands.OpenLoaderCommand.CanExecute(null))
                     {
                         MainViewModel.Current.MainCommands.OpenLoaderCommand.Execute(null);
                         isOK = true;
                     }
                 }
                 catch (Exception ex1)
                 {
                     ex = ex1;
                 }
             }));

            // トレイがOpen状態になるまで待つ
            while (isOK)
            {
                // The loop runs only if the open command executed, and it ends only through this
                // break.
                if (MainViewModel.Current.MainCommands.CloseLoaderCommand.CanExecute(null))
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }

            return MakeReturnValue(MethodBase.GetCurrentMethod().Name, ex, sw.Elapsed);
        }

        /// <summary>
        /// Parameter store owned by MethodInfoChecker. SetParameters writes it, the Check* and
        /// command methods read it, and ResetHoldingParamerter resets it. Reading it builds the
        /// method checker if that has not happened yet.
        /// </summary>
        public ParameterHolder Paramholder
        {
            get
            {
                return MethodInfoChecker.Paramholder;
            }

        }

        // PipeHostから呼ばれる(SetParameters)
        public SiLAReturnValue SetParameters(IRobotService.ParameterSet ps)
        {
            // Stores a parameter set only if the whole set passes ParamInfoChecker. On failure
            // nothing is stored and the checker's code and message are returned. Each stored entry
            // keeps the raw Parameter, which is re-checked before a command runs, and its typed
            // value.
            Stopwatch sw = Stopwatch.StartNew();

            // 各コマンドの処理
            Exception ex = null;

            SiLAReturnValue ret = new SiLAReturnValue();

            try
            {
                ret = ParamInfoChecker.CheckParameter(ps);

                if(ret.returnCode == (int)ReturnCodes.NoErrors)
                {
                    // Names without a branch below are skipped. The casts rely on the type checks
                    // that CheckParameter has just passed.
                    foreach (var para in ps.Parameter)
                    {
                        if(para.name == EParameterName.channelnumber.ToString())
                        {
                            // A later entry with the same name in one set overwrites the earlier
                            // one, since each branch replaces the holder field.
                            Paramholder.channelnumber = new GenericParameter<int>{ Item = para, Value = (int)para.Item };
                        }
                        else if (para.name == EParameterName.fieldnumber.ToString())
                        {
                            Paramholder.fieldnumber = new GenericParameter<int>{ Item = para, Value = (int)para.Item };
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
                            Paramholder.plateid_addpath = new GenericParameter<bool>{ Item = para, Value = (bool)para.Item };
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
            catch (Exception _ex)
            {
                ex = _ex;
            }

            // An exception becomes an Error result. Otherwise the checker's code and message pass
            // through with this call's elapsed time.
            if (ex != null)
            {
                return MakeReturnValue(MethodBase.GetCurrentMethod().Name, ex, sw.Elapsed);
            }
            else
            {
                return ReturnValueMaker.MakeReturnValue(ret.returnCode, ret.message, sw.Elapsed);
            }
        }

        /// <summary>
        /// Must be set before any check or command runs, because every result is built through it.
        /// The setter also pushes the maker into both checkers, building them first if they do not
        /// exist yet.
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
        /// Looked up on every access, so it reflects the application's current experiment at the
        /// moment of use.
        /// </summary>
        private Experiment experiment
        {
            get
            {
                return AppModel.CurrentInstance.Experiment;
            }
        }

        // 終了
        private static string GetSampleHolderStatus(string methodName)
        {
            // Starts from Exist, so Exist is also the answer when the autofocus command cannot
            // execute.
            var res = IRobotService.ESampleHolderStatus.Exist;
            // With an additional attachment present, the holder is reported as NoExist without
            // running any probe.
            if (MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment != null)
            {
                res = IRobotService.ESampleHolderStatus.NoExist;
            }
            else
            {
                //切り出し
                var cmd = MainViewModel.Current.MainCommands.AutoFocusExec;
                // The probe runs synchronously on the calling thread rather than through the
                // dispatcher.
                Action action = () =>
                {
                    var param = AFExecMode.CheckSampleHolder;
                    if (cmd.CanExecute(param))
                    {
                        cmd.Execute(param);

                        // A successful autofocus in CheckSampleHolder mode maps to NoExist and a
                        // failed one to Exist. IsLatestAfSuccessed is read after Execute has
                        // returned.
                        res = cmd.IsLatestAfSuccessed ? IRobotService.ESampleHolderStatus.NoExist : IRobotService.ESampleHolderStatus.Exist;
                    }
                };

                action();
            }
                 
            // The answer is a single string parameter named after the method, for example name
            // "GetSampleHolderStatus" and value "Exist", wrapped in a ParameterSet inside
            // ResponseData and serialized to XML.
            var paraList = new List<IRobotService.Parameter>();

            paraList.Add(new IRobotService.Parameter
            {
                Item = res.ToString(),
                ItemElementName = ItemChoiceType.strVal,
                name = methodName,
                parameterType = AllowedType.@string,
                parameterTypeSpecified = true
            });

            var data = new ResponseData
            {
                Items = new object[] { new ParameterSet { Parameter = paraList.ToArray() } }
            };

            return IRobotService.Util.GetXMLSelializedString(typeof(ResponseData), data);
        }


        // 終了
        private static void SetZCenter()
        {
            
            // Runs the searched-center command on the UI thread with Z auto-preview turned off. An
            // exception raised there is captured and rethrown on this thread, so ExecuteMethod
            // reports Error.
            Exception ex = null;

            System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
            {
                try
                {
                    // Z軸リミット値を設定
                    var zrange = MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode;
                    // The earlier preview flag is saved first and written back after the command,
                    // so the user's setting is kept once it finishes.
                    MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode = false;

                    if (MainViewModel.Current.MainCommands.SetSampleZSearchedCenterCommand.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.SetSampleZSearchedCenterCommand.Execute(null);
                    }
                    MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode = zrange;

                }
                catch (Exception _ex)
                {
                    ex = _ex;
                }
            }));

            if (ex != null)
            {
                throw ex;
            }
        }
        
        // 終了
        private SiLAReturnValue CheckSampleSearch()
        {
            // Re-validates the raw parameter stored for the channel number with the same check
            // SetParameters used.
            return CheckChannelNumber(Paramholder.channelnumber.Item);
        }
        // 終了
        private void SampleSearch()
        {
            // Selects the stored channel, then runs the Z sample search and blocks until that
            // command signals its handle. A failed channel check returns silently, and exceptions
            // from either UI step are rethrown to the caller.
            if (CheckSampleSearch().returnCode != (int)ReturnCodes.NoErrors)
            {
                return;
            }

            Exception ex2 = null;

            // チャンネル設定
            System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
             {
                 try
                 {
                     // The channel list is checked again on the UI thread; a channel missing here
                     // is skipped without error and the search still runs.
                     if (MeasurementSettingArias.Target.Imaging.Protocol.ChannelList.Exists(elm => elm.Number == Paramholder.channelnumber.Value))
                     {
                         MainViewModel.Current.ChannelAcquisitionSettingViewModel.SelectChannelFromIndex(Paramholder.channelnumber.Value);
                     }
                 }
                 catch (Exception ex1)
                 {
                     ex2 = ex1;
                 }
             }));

            if (ex2 != null)
            {
                throw ex2;
            }

            ex2 = null;

            // サンプルサーチ実行
            var szsc = MainViewModel.Current.MainCommands.SampleZSearchCommand;
            // The handle is installed on the search command before it executes, so the command can
            // signal completion to this thread; disposal follows the wait at the end of the using
            // block.
            using (szsc.WaitHandleForBatch = new AutoResetEvent(false))
            {
                ex2 = null;
                bool executed = false;

                System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
             {
                 try
                 {
                     if (szsc.CanExecute(null))
                     {
                         executed = true;
                         szsc.Execute(null);
                     }
                 }
                 catch (Exception ex3)
                 {
                     ex2 = ex3;
                 }
             }));

                if (ex2 != null)
                {
                    throw ex2;
                }

                // 終わるのを待つ(コモンダイアログなら終わるのを待つ)
                if (executed)
                {
                    // Waits with no timeout, on this thread rather than the UI thread, and only
                    // when the search actually started.
                    szsc.WaitHandleForBatch.WaitOne();
                }
            }

            szsc.WaitHandleForBatch = null;
        }

        // 終了
        private SiLAReturnValue CheckSetCurrentField()
        {
            return CheckFieldNumber(Paramholder.fieldnumber.Item);
        }

        // 終了
        private void SetCurrentField()
        {
            // Moves the field overview to the X and Y of the stored 1-based field in the first
            // area of the current well. Example: fieldnumber 4 uses Fields[3]. A null entry leaves
            // the position unchanged, and a UI-thread exception is rethrown.
            if (CheckSetCurrentField().returnCode != (int)ReturnCodes.NoErrors)
            {
                return;
            }

            Exception ex = null;
            System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
            {
                ImagingProtocol p = MeasurementSettingArias.Target.Imaging.Protocol;

                try
                {
                    // The robot counts fields from 1, so fieldnumber 1 maps to index 0.
                    Field f = p.CurrentWell.Areas.First().Fields[Paramholder.fieldnumber.Value - 1];
                    if (f != null)
                    {
                        MainViewModel.Current.FieldOverViewModel.XPos_um = f.X;
                        MainViewModel.Current.FieldOverViewModel.YPos_um = f.Y;
                    }
                }
                catch (Exception _ex)
                {
                    ex = _ex;
                }
            }));

            if (ex != null)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs the same drive and experiment checks on the stored output path as SetParameters
        /// did, this time at execution.
        /// </summary>
        private SiLAReturnValue CheckSetOutPutPath()
        {
            return CheckFolderPath(Paramholder.outputpath.Item);
        }

        /// <summary>
        /// Builds the two-element array that CheckSetPlateIDParameter expects, with the plate id
        /// first and the add-path flag second.
        /// </summary>
        private SiLAReturnValue CheckSetPlateID()
        {
            return CheckSetPlateIDParameter(new List<IRobotService.Parameter>
                        {
                            Paramholder.plateid.Item,
                            Paramholder.plateid_addpath.Item
                        }.ToArray());
        }

        /// <summary>
        /// The order matters: CheckStartProgramParameter treats position 0 as the path, 1 as the
        /// argument string, and 2 and 3 as flags.
        /// </summary>
        private SiLAReturnValue CheckStartProgram()
        {
            return CheckStartProgramParameter(new List<IRobotService.Parameter>
                        {
                            Paramholder.StartProgram_fileName.Item,
                            Paramholder.StartProgram_argments.Item,
                            Paramholder.StartProgram_createNoWindow.Item,
                            Paramholder.StartProgram_waitForExit.Item
                        }.ToArray());

        }

        /// <summary>
        /// Applies the stored output path and records it as the session's base folder, so later
        /// SetPlateID calls nest under it and Execute re-applies it at the end.
        /// </summary>
        private void SetOutPutPath()
        {
            if (CheckSetOutPutPath().returnCode != (int)ReturnCodes.NoErrors)
            {
                return;
            }

            this.SetOutPutPath(Paramholder.outputpath.Value, true);
        }
        
        // 終了
        private void SetOutPutPath(string outputpath, bool isUpdateOutputFolderPath)
        {
            // Creates the folder if it is missing; DirectoryInfo.Create also creates missing
            // parents. It then optionally records the folder as the session base. On the UI thread
            // it makes the folder the experiment folder and the user's root path, and saves the
            // user settings.
            DirectoryInfo dinfo = new DirectoryInfo(outputpath);

            if (!dinfo.Exists)
            {
                dinfo.Create();
            }

            // Only the robot's own SetOutPutPath records the path. The restore in Execute and the
            // plate sub-folder from SetPlateID pass false, so the base stays as it was.
            if (isUpdateOutputFolderPath)
            {
                previous_output_folderpath = outputpath;
            }

            System.Windows.Application.Current.Dispatcher.Invoke(
            new Action(
            () =>
            {
                // FullName is used, so a relative input is stored already resolved against the
                // current directory.
                string PathString = dinfo.FullName;

                AppModel.CurrentInstance.SettingProvider.User.UserFolderInfo.AddRootPathHistory(PathString);

                // 実験フォルダの更新
                MainViewModel.Current.ExperimentViewModel.ExperimentFolderPath = PathString;

                // ユーザ情報ファイルを更新
                AppModel.CurrentInstance.SettingProvider.User.UserFolderInfo.RootPath = PathString;
                // Saving here writes the new root path to the user setting file at once, not when
                // the application exits.
                AppModel.CurrentInstance.SettingProvider.User.Save(AppModel.CurrentInstance.UserSettingPath);
            }));
        }

        // 終了
        private void SetPlateID()
        {
            // Sets the plate id and, when the stored flag asks for it, switches the output to a
            // sub-folder named after the id.
            if (CheckSetPlateID().returnCode != (int)ReturnCodes.NoErrors)
            {
                return;
            }

            // If no robot output path was set, the first SetPlateID of a session records the
            // current experiment folder as the base. Example: with base E:\exp, ids P01 and then
            // P02 give E:\exp\P01 and then E:\exp\P02, not a nested P01\P02, because these calls
            // do not update the base.
            if (previous_output_folderpath.Equals(String.Empty))
            {
                previous_output_folderpath = experiment.ExperimentFolderPath;
            }

            System.Windows.Application.Current.Dispatcher.Invoke(
          new Action(
          () =>
          {
              MainViewModel.Current.ExperimentViewModel.PlateID = Paramholder.plateid.Value;

              if (Paramholder.plateid_addpath.Value)
              {
                  // SetOutPutPath creates the combined folder if it is missing and makes it the
                  // experiment folder without changing the base.
                  string outputpath = Path.Combine(previous_output_folderpath, Paramholder.plateid.Value);
                  SetOutPutPath(outputpath, false);
              }
          }));
        }

        /// <summary>
        /// Runs on a process reader thread. Lines are appended without separators, so output lines
        /// "a" and "b" end up as "ab", and the final null that marks the end of the stream appends
        /// nothing.
        /// </summary>
        private void DataReceived(object sender, DataReceivedEventArgs e)
        {
            databufSb.Append(e.Data);
        }

        // 終了
        private void StartProgram()
        {
            // 初期化
            if (CheckStartProgram().returnCode != (int)ReturnCodes.NoErrors)
            {
                // A failed check returns without starting anything, and ExecuteMethod then reports
                // NoErrors.
                return;
            }

            // パラメータの取得
            var fileName = Paramholder.StartProgram_fileName.Value;
            // The values are copied into locals before the task starts, so the task works with
            // these values even if the holder changes meanwhile.
            var argments = Paramholder.StartProgram_argments.Value;
            bool createNoWindow = Paramholder.StartProgram_createNoWindow.Value;
            bool waitforexit = Paramholder.StartProgram_waitForExit.Value;

            // コマンド実行　
            var task = Task.Run(() =>
            {
                Provider.Current.WriteLog(new TraceLog() { Information = "ProcessStart Start filename:" + fileName + ", arguments:" + argments + ", createNoWindow:" + createNoWindow.ToString() + ", waitforexit:" + waitforexit.ToString() });

                // Standard output is captured only when no window is created; otherwise the child
                // writes to its own console and nothing is collected.
                bool usestandardout = createNoWindow;

                ProcessStartInfo startInfo = new ProcessStartInfo(fileName, argments);
                startInfo.RedirectStandardOutput = usestandardout;
                startInfo.CreateNoWindow = createNoWindow;
                // UseShellExecute set to false is required for redirection, and it makes fileName
                // an executable to run rather than a document to open.
                startInfo.UseShellExecute = false;

                using (Process process = new Process())
                {
                    string standardOutputStr = String.Empty;
                    process.StartInfo = startInfo;
                    if (usestandardout)
                    {
                        try
                        {
                            // The shared buffer is cleared before subscribing so that text from an
                            // earlier run is not logged with this one.
                            databufSb.Clear();
                            process.OutputDataReceived += new DataReceivedEventHandler(DataReceived);
                            process.Start();
                            process.BeginOutputReadLine();
                            // The parameterless WaitForExit also waits for the asynchronous output
                            // reader to reach the end of the stream, so the buffer is complete
                            // when it is read.
                            process.WaitForExit();// 非Console出力がプロセス終了後も継続するケースを考慮し親プロセスではTree構造の標準出力は使用しない。
                            standardOutputStr = "standard output:" + databufSb.ToString();
                            databufSb.Clear();
                        }
                        finally
                        {
                            // Removing a newly created delegate works because delegates to the
                            // same method on the same target compare equal.
                            process.OutputDataReceived -= new DataReceivedEventHandler(DataReceived);
                        }
                    }
                    else
                    {
                        process.Start();
                        process.WaitForExit();
                    }
                    // The exit code and any captured output go to the trace log only; they are not
                    // returned to the robot.
                    Provider.Current.WriteLog(new TraceLog() { Information = "ProcessStart Exit ExitCode:" + process.ExitCode + (!String.IsNullOrEmpty(standardOutputStr) ? ", " + standardOutputStr : String.Empty) });
                }
            });

            // Without waitforexit the method returns at once, and an exception inside the task
            // does not reach the caller. With it, Wait rethrows as AggregateException and
            // ExecuteMethod reports Error.
            if (waitforexit)
            {
                task.Wait();// Syncdone()内の部分はThreadPoolの処理中のため結果を返すまでは最大でも<時間 * ThreadPoolのPoolSize>待つことになるので注意。
            }
        }


        /// <summary>
        /// Doorのステータスを返す
        /// </summary>
        /// <returns></returns>
        private string GetDoorStatus(string methodName)
        {
            // Only the DoorOpened measurement status is reported as Opened; every other status,
            // including Idle or recording, is reported as Closed.
            var paraList = new List<IRobotService.Parameter>();

            paraList.Add(new IRobotService.Parameter
            {
                Item = MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.DoorOpened ? IRobotService.ECoverDoorStatus.Opened.ToString() : IRobotService.ECoverDoorStatus.Closed.ToString(),
                ItemElementName = ItemChoiceType.strVal,
                name = methodName,
                parameterType = AllowedType.@string,
                parameterTypeSpecified = true
            });

            var data = new ResponseData
            {
                Items = new object[] { new ParameterSet { Parameter = paraList.ToArray() } }
            };

            return IRobotService.Util.GetXMLSelializedString(typeof(ResponseData), data);
        }

        /// <summary>
        /// プロトコルの一覧を取得
        /// </summary>
        /// <param name="methodName"></param>
        /// <returns></returns>
        private static string GetMesurementProtocols(string methodName)
        {
            // Returns every collected protocol name as a string parameter named after the method,
            // so the robot can pick a name that CheckProtocolName will accept.
            var paramList = new List<IRobotService.Parameter>();

            System.Windows.Application.Current.Dispatcher.Invoke(
            new Action(
            () =>
            {
                // The refresh runs first on the UI thread, so the names returned reflect the
                // protocol files found at this call.
                MainViewModel.Current.ProtocolLoadViewModel.LookupProtocolFiles();
                foreach (var p in MainViewModel.Current.ProtocolLoadViewModel.CollectedProtocols)
                {
                    paramList.Add(new IRobotService.Parameter
                    {
                        Item = p.Name.Clone(),
                        ItemElementName = ItemChoiceType.strVal,
                        name = methodName,
                        parameterType = AllowedType.@string,
                        parameterTypeSpecified = true
                    });
                }
            }));

            var data = new ResponseData
            {
                Items = new object[] { new ParameterSet { Parameter = paramList.ToArray() } }
            };

            return IRobotService.Util.GetXMLSelializedString(typeof(ResponseData), data);
        }

        /// <summary>
        /// Returns the current status-notice text as one string parameter with an empty name; the
        /// text is read on the calling thread.
        /// </summary>
        private static string GetStatusAsync()
        {
            var paraList = new List<IRobotService.Parameter>();

            paraList.Add(new IRobotService.Parameter
            {
                Item = MainViewModel.Current.StatusNoticeViewModel.StatusNoticeControlViewModel.StatusText,
                ItemElementName = ItemChoiceType.strVal,
                name = "",
                parameterType = AllowedType.@string,
                parameterTypeSpecified = true
            });

            var data = new ResponseData
            {
                Items = new object[] { new ParameterSet { Parameter = paraList.ToArray() } }
            };

            return IRobotService.Util.GetXMLSelializedString(typeof(ResponseData), data);
        }

        // PipeHostから呼ばれる(プロトコルチェック)
        private SiLAReturnValue CheckLoadMeasurementProtocol()
        {
            // Re-validates the stored protocol name against the collected list with the same check
            // SetParameters used.
            return CheckProtocolName(Paramholder.protocolname.Item);
        }

        // 終了
        private void LoadMeasurementProtocol(out Tuple<ReturnCodes, string> commandResult)
        {
            // 初期化
            SiLAReturnValue ret = CheckLoadMeasurementProtocol();
            // A failed check is passed through as the command result: its int code is converted
            // back to ReturnCodes and its message is kept, for example HandledError with
            // "CheckProtocolName".
            if (ret.returnCode != (int)ReturnCodes.NoErrors)
            {
                commandResult = new Tuple<ReturnCodes, string>((ReturnCodes)Enum.ToObject(typeof(ReturnCodes), ret.returnCode), ret.message);
                return;
            }

            // コマンド実行　ここから
            Exception ex = null;
            Tuple<ReturnCodes, string> tempCommandResult = null;

            System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
            {
                try
                {
                    // Matching is by exact name; when several protocols share a name, the first
                    // match's full file path is loaded.
                    IEnumerable<ProtocolFileInfo> targetProtocols =
                        MainViewModel.Current.ProtocolLoadViewModel.CollectedProtocols.Where(a => a.Name == Paramholder.protocolname.Value);
                    if (targetProtocols.Count() > 0)
                    {
                        if (MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.CanExecute(null))
                        {
                            // Message windows are suppressed only around the load call itself,
                            // then allowed again.
                            MainViewModel.Current.SuppressMessageWindow = true;
                            MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(targetProtocols.First().FileNameFullPath);
                            MainViewModel.Current.SuppressMessageWindow = false;

                            CommandResult result = MainViewModel.Current.MenuCommands.LoadMeasurementProtocolResultAtLast;

                            // Any outcome other than Success maps to MessageErrors with the
                            // command's message. A load command that cannot execute gives
                            // TimeOutErrors, and an unknown name gives HandledError.
                            ReturnCodes rc = (result.Result == CommandResultType.Success) ? ReturnCodes.NoErrors : ReturnCodes.MessageErrors;

                            tempCommandResult = new Tuple<ReturnCodes, string>(rc, result.Message);
                        }
                        else
                        {
                            tempCommandResult = new Tuple<ReturnCodes, string>(ReturnCodes.TimeOutErrors, "LoadMeasurementProtocol is not ready.");
                        }
                    }
                    else
                    {
                        tempCommandResult = new Tuple<ReturnCodes, string>(ReturnCodes.HandledError, "Protocol name is invalid.");
                    }

                }
                catch (Exception _ex)
                {
                    ex = _ex;
                }
            }));

            // A rethrown exception leaves ExecuteMethod's commandResult null, so ExecuteMethod
            // reports Error from the exception.
            if (ex != null)
            {
                throw ex;
            }

            commandResult = tempCommandResult;
 
            // コマンド実行終了
        }

        // PipeHostから呼ばれる(Rec)
        private void Rec(out Tuple<ReturnCodes, string> commandResult)
        {
                // Starts recording and blocks until recording ends, either signalled through
                // StartRecording_ExitRecording or seen as an Idle status, polling once per
                // TIMEOUT_MS. The reported result is StartRecording's immediate outcome, which the
                // finally block hands out even when an exception escapes.
                Tuple<ReturnCodes, string> tempCommandResult = null;

            try
            {
                // 初期化
                using (WaitHandleForBatch = new AutoResetEvent(false))
                {
                    // コマンド実行　ここから
                    Exception ex = null;
                    System.Windows.Application.Current.Dispatcher.Invoke(
                 new Action(
             () =>
             {
                 try
                 {
                     // Calling RemoveEvent before AddEvent keeps each handler subscribed only
                     // once, even if an earlier Rec left subscriptions in place.
                     if (MainViewModel.Current.MainCommands.StartRecording.CanExecute(null))
                     {
                        // 処理完了を受信するイベントを登録
                        RemoveEvent();
                        AddEvent();

                        // 記録開始
                        MainViewModel.Current.MainCommands.StartRecording.Execute("");
                        // ResultAtLast is read right after Execute returns on the UI thread, so it
                        // describes this start attempt.
                        CommandResult result = MainViewModel.Current.MainCommands.StartRecording.ResultAtLast;
                        ReturnCodes rc = (result.Result == CommandResultType.Success) ? ReturnCodes.NoErrors : ReturnCodes.MessageErrors;
                        tempCommandResult = new Tuple<ReturnCodes, string>(rc, result.Message);
                     }
                     else
                     {
                         // A StartRecording that cannot execute is reported as TimeOutErrors with
                         // a fixed message. The wait loop below still runs and ends once the
                         // status is Idle.
                         tempCommandResult = new Tuple<ReturnCodes, string>(ReturnCodes.TimeOutErrors, "Rec is not ready.");
                     }
                 }
                 catch (Exception _ex)
                 {
                     ex = _ex;
                 }
             }));

                    if (ex != null)
                    {
                        throw ex;
                    }

                // The loop ends only on the handle signal or an Idle status, and each WaitOne
                // returns after at most one second.
                do
                {
                    if (WaitHandleForBatch.WaitOne(TIMEOUT_MS))
                        break;// 計測からイベント通知が来たら
                    if (MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle)
                        break;// 計測動作が完了（Idle）していても I,Complete,B,RecordingStopped と遅延で後述イベントの通知が来ないことがある("速いキー"が正因)。
                }
                while (true);
                return;
            }
            }
            finally
            {
                // Setting the property to null lets StartRecording_ExitRecording skip the Set once
                // this wait is over.
                WaitHandleForBatch = null;
                commandResult = tempCommandResult;
            }
        }

        // 記録開始後のタイミング処理用のイベントに登録
        private void AddEvent()
        {
            // Routes the sequencer's Paused, Completed and StopCompleted events to
            // timelapseWorker_Paused, which releases a waiting Pause. ExitRecording goes to
            // StartRecording_ExitRecording, which releases a waiting Rec. The worker is fetched
            // again on each use of the property.
            worker.Paused += new EventHandler(timelapseWorker_Paused);
            worker.Completed += new EventHandler(timelapseWorker_Paused);

            worker.StopCompleted += new EventHandler(timelapseWorker_Paused);

            MainViewModel.Current.MainCommands.StartRecording.ExitRecording += StartRecording_ExitRecording;
        }

        // 記録終了後のタイミング処理用のイベントの登録を解除
        private void RemoveEvent()
        {
            // Removing a handler that is not attached has no effect, so this can run before any
            // AddEvent.
            worker.Paused -= new EventHandler(timelapseWorker_Paused);
            worker.Completed -= new EventHandler(timelapseWorker_Paused);

            worker.StopCompleted -= new EventHandler(timelapseWorker_Paused);

            MainViewModel.Current.MainCommands.StartRecording.ExitRecording -= StartRecording_ExitRecording;
        }


        // 記録開始後のタイミング処理用
        private AutoResetEvent WaitHandleForBatch { get; set; }

        // 記録中のタイミング処理用
        private AutoResetEvent PauseWaitHandleForBatch { get; set; }

        // 記録開始後のタイミング処理用
        private void timelapseWorker_Paused(object sender, EventArgs e)
        {
            // Signals Pause's handle only while Pause is waiting; with no waiter the property is
            // null and the event is ignored. Completion and stop are routed here too, so a
            // recording that finishes also releases Pause.
            if (PauseWaitHandleForBatch != null)
            {
                PauseWaitHandleForBatch.Set();
            }
        }

        // 記録開始後のタイミング処理用
        private void timelapseWorker_Completed(object sender, EventArgs e)
        {
            // Gives Pause's handle the same signal as timelapseWorker_Paused, guarded by the same
            // null check.
            if (PauseWaitHandleForBatch != null)
            {
                PauseWaitHandleForBatch.Set();
            }
        }

        // 記録開始後のタイミング処理用
        private void StartRecording_ExitRecording()
        {
            // Detaches all recording handlers first, so events after the recording ends no longer
            // reach this object, then releases a waiting Rec if there is one.
            RemoveEvent();

            if (WaitHandleForBatch != null)
            {
                WaitHandleForBatch.Set();
            }
        }

        private SiLAReturnValue MakeReturnValue(string name, System.Exception ex, TimeSpan elapsed)
        {
            // Maps a missing exception to NoErrors and any exception to Error, with no extra
            // message.
            ReturnCodes code = ex == null ? ReturnCodes.NoErrors : ReturnCodes.Error;
            return MakeReturnValue(name, code, null, ex, elapsed);
        }

        private SiLAReturnValue MakeReturnValue(string name, ReturnCodes code, string message, System.Exception ex, TimeSpan elapsed)
        {
            // The text comes from MakeMessage, which also writes it to the trace log before the
            // maker wraps it with the code and time.
            return ReturnValueMaker.MakeReturnValue(code, MakeMessage(name, code, message, ex), elapsed);
        }

        private string MakeMessage(string commandName, ReturnCodes result, string message, System.Exception ex)
        {
            // Formats "RobotCommand_<name>" plus a status. Without an exception, HandledError,
            // MessageErrors and TimeOutErrors give ",WARNING" and any other code gives ",OK",
            // followed by the message in brackets if there is one. Example: name
            // "ExecuteMethod_Rec", code MessageErrors and message "busy" give
            // "RobotCommand_ExecuteMethod_Rec,WARNING, [ busy ]". With an exception the code does
            // not affect the text, which reads ",ERROR" plus the ExceptionUtil text in brackets.
            string msg = string.Empty;

            if (ex == null)
            {

                string suffix = result == ReturnCodes.HandledError || result == ReturnCodes.MessageErrors || result == ReturnCodes.TimeOutErrors ? ",WARNING" : ",OK";
                msg = "RobotCommand_" + commandName + suffix + (!string.IsNullOrEmpty(message) ? ", [ " + message + " ]" : string.Empty);
            }
            else
            {
                msg = "RobotCommand_" + commandName + ",ERROR" + (ex != null ? ", [ " + ExceptionUtil.MakeExceptionAndInnerExceptionMessage(ex).ToString() + " ]" : string.Empty);
            }

            // Every message built here is logged, whatever its status.
            Provider.Current.WriteLog(new TraceLog() { Information = "RobotCommand MakeMessage. " + msg });

            return msg;
        }

        //---- IExternalDeviceControlableの実装　from ここから

        #region ExternalDeviceControlable

        /// <summary>
        /// ロボット排他中？　外部制御排他制御のためRobot本体が操作を禁止しているコマンド一覧があります。
        /// </summary>
        public bool IsInterLocked
        {
            get
            {
                // Reads the interlock status live; the setter discards any assigned value.
                return MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Lock;
            }

            set
            {
            }
        }

        /// <summary>
        /// 実装
        /// </summary>
        /// <param name="methodName"></param>
        /// <returns></returns>
        public SiLAReturnValue CheckMethodName(string methodName)
        {
            // Looks the name up in the method table built by MethodInfoChecker.
            return MethodInfoChecker.CheckMethodName(methodName);
        }

        /// <summary>
        /// 実装
        /// </summary>
        /// <param name="methodName"></param>
        /// <returns></returns>
        public SiLAReturnValue CheckMethodParameter(string methodName)
        {
            // Runs that method's entry from the same table, which re-validates the stored
            // parameters for commands that have them.
            return MethodInfoChecker.CheckMethodParameter(methodName);
        }

        /// <summary>
        /// 実装
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public SiLAReturnValue CheckParameter(IRobotService.ParameterSet ps)
        {
            // Validates a parameter set without storing it, unlike SetParameters.
            return ParamInfoChecker.CheckParameter(ps);
        }

        public void ResetHoldingParamerter()
        {
            MethodInfoChecker.ResetParamHolder();
        }

        #endregion

        //---- IExternalDeviceControlableの実装　to ここまで

        /// <summary>
        /// 実行可能か
        /// </summary>
        /// <returns></returns>
        public bool CanExecuteDevice()
        {
            // Reports ready when the measurement status, read on the UI thread, is Idle or
            // DoorOpened. Any exception is logged and the device is reported as not ready.
            var res = false;

            System.Windows.Application.Current.Dispatcher.Invoke(
            new Action(
            () =>
            {
                try
                {
                    var isready = MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle ||
                    MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.DoorOpened ;
                    res = isready;
                }
                catch (Exception ex4)
                {
                    Provider.Current.WriteLog(new HandledException() { InnerException = ex4 });
                }
            }));

            return res;
        }

        /// <summary>
        /// アプリケーションを終了する
        /// </summary>
        public void ApplicationExit()
        {
            // Returns immediately: the shutdown is queued on a thread-pool task that then blocks
            // on the UI thread. The external-shutdown flag is set before the main window closes,
            // and it also makes SetDoorLock skip any later lock change.
            Task task = Task.Run(new Action(() =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(
                new Action(
                 () =>
                 {
                     try
                     {
                         // ロボット制御によるシャットダウンである事をEquipmentStatusMonitorに通知
                         // 自動取り出し，自動収納によるシャットダウン時は，[Eject] ボタンによるシャットダウン時と同じ手順でシャットダウン処理が行われますが，
                         // ロボットを取り出し位置から動かさないとトレイを開閉することが出来く，この状態でシャットダウン処理を行うとエラー処理が発生するため
                         // ロボット制御によるシャットダウンである事を EquipmentStatusMonitorに通知し，トレイの開閉処理を行わないように設定しています．
                         MeasurementContextViewModel.EquipmentStatusMonitor.IsExternalShutDown = true;

                         System.Windows.Application.Current.MainWindow.Close();
                     }
                     catch (Exception ex4)
                     {
                         Provider.Current.WriteLog(new HandledException() { InnerException = ex4 });
                     }
                 }));

            }));
        }

        /// <summary>
        /// 引数取得
        /// </summary>
        /// <returns></returns>
        public string GetExternalControlArguments()
        {
            return EXTERNAL_CONTROL_ARGUMENT;
        }
        
        /// <summary>
        /// 製造者 
        /// </summary>
        public string DeviceManufacturer
        {
            get
            {
                // Manufacturer and product name come from the application's assembly attributes
                // through VersionInfoCollecter.
                return VersionInfoCollecter.AssemblyCompany;
            }
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string DeviceName
        {
            get
            {
                return VersionInfoCollecter.AssemblyProduct;
            }
        }

        /// <summary>
        /// シリアル番号
        /// </summary>
        public string DeviceSerialNumber
        {
            get
            {
                // Serial number and firmware version are read from AppModel's measurement context,
                // not from the MeasurementContextViewModel property set on this instance.
                return AppModel.CurrentInstance.MeasurementContextViewModel.SerialNumber;
            }
        }

        /// <summary>
        /// ファームバージョン。
        /// </summary>
        public string DeviceFirmwareVersion
        {
            get
            {
                return AppModel.CurrentInstance.MeasurementContextViewModel.FirmwareVersion;
            }
        }

        private IRecordable worker
        {
            get
            {
                // Resolved from the main commands on every access, so AddEvent and RemoveEvent act
                // on whichever time-lapse sequencer is registered at that moment.
                return MainViewModel.Current.MainCommands.GetMeasurementSequencer(typeof(TimeLapseWorker));
            }
        }
    }
}
