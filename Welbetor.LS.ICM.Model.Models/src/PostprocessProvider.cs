using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;
using System.Windows;
using System.Threading;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Provider of perform post-process controller.
    /// </summary>
    public class PostprocessProvider
    {
        /// <summary>
        /// Flag. Initialized or not.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Flag. This process is running or not.
        /// </summary>
        private bool isRunning;

        /// <summary>
        /// Flag. Forced stop by user.
        /// </summary>
        private bool isStop;

        /// <summary>
        /// Gets or sets a value indicating whether or not initialize is completed.
        /// </summary>
        public bool IsInitialized { get { return this.isInitialized; } set { this.isInitialized = value; } }

        /// <summary>
        /// Gets a value indicating whether or not the post-acquisition has been installed.
        /// </summary>
        public bool IsInstalledePostprocess { get { return this.cvPostprocess.IsInstallede; } }

        /// <summary>
        /// Gets a value indicating whether or not the post-acquisition is available.
        /// </summary>
        public bool IsAvailablePostprocess { get { return this.cvPostprocess.IsAvailablePostprocess; } }

        /// <summary>
        /// Gets or sets the action for closing measurement result data.
        /// </summary>
        public Action<string> CloseMeasurementAct { get { return this.closeMeasurementAct; } set { this.closeMeasurementAct = value; } }

        /// <summary>
        /// Gets or sets the progress value function.
        /// </summary>
        public Action<ProgressValue> ProgressAct { get { return this.progressAct; } set { this.progressAct = value; } }

        /// <summary>
        /// Gets a value indicating whether or not this process is running.
        /// </summary>
        public bool IsRunning { get { return this.isRunning; } }

        /// <summary>
        /// Gets a value indicating whether or not to forced stop.
        /// </summary>
        public bool IsStop { get { return this.isStop; } }

        /// <summary>
        /// Initialize provider.
        /// </summary>
        /// <param name="setting">Setting information.</param>
        public void Initialize(PostProcessorSetting setting)
        {
            // The controller is initialized before IsInitialized is set and the event is raised,
            // so handlers see current installed and available flags. setting must not be null, but
            // its CVPostProcessorSetting may be.
            this.cvPostprocess.Initialize(setting.CVPostProcessorSetting);

            this.IsInitialized = true;
            // The event starts as a no-op, so raising it needs no null check.
            this.Initialized();               
        }
        /// <summary>
        /// Initialized event. Is it complete?
        /// </summary>
        public event Action Initialized = () => { };

        /// <summary>
        /// CV post-processor controller instance.
        /// </summary>
        private Model.Models.CVPostprocessController cvPostprocess = new CVPostprocessController();

        /// <summary>
        /// Dictionary of executable process functions.
        /// [key] : Post-acquisition parameter type.
        /// [value] : Corresponding executable function for post-acquisition.
        /// </summary>
        private Dictionary<Type, Func<string, PostProcess, Tuple<bool, string>>> execProcessDic = new Dictionary<Type, Func<string, PostProcess, Tuple<bool, string>>>();

        /// <summary>
        /// Dictionary of validation process functions.
        /// [key] : Post-acquisition parameter type.
        /// [value] : Corresponding validate function for post-acquisition.
        /// </summary>
        private Dictionary<Type, Func<string, PostProcess, Tuple<bool, string>>> validateProcessDic = new Dictionary<Type, Func<string, PostProcess, Tuple<bool, string>>>();

        /// <summary>
        /// Action for closing measurement data. (Remove folder from iPower).
        /// </summary>
        private Action<string> closeMeasurementAct = path => { };

        /// <summary>
        /// Action for display progress.
        /// </summary>
        private Action<ProgressValue> progressAct = progress => { };

        /// <summary>
        /// Default constructor of this class.
        /// </summary>
        public PostprocessProvider()
        {
            // Only CVPPPostProcess entries are run or validated, and other types are skipped. Both
            // dictionaries need the same keys, because Validate checks execProcessDic but invokes
            // validateProcessDic.
            this.execProcessDic.Add(typeof(CVPPPostProcess), this.AddJob);
            this.validateProcessDic.Add(typeof(CVPPPostProcess), this.ValidateCVPPParameter);
        }

        /// <summary>
        /// Change CV post-processor status to suspend, resume or restart.
        /// </summary>
        /// <param name="mode">Suspend, Resume or Restart.</param>
        public void ChangeCVPPStatus(CVPPMode mode)
        {
            //Force suspend only wait jobs exists
            if ((mode != CVPPMode.Suspend) || (this.cvPostprocess.WorkJobCount > 0))
            {
                // Suspend is skipped when WorkJobCount is 0, which also covers an unreachable
                // service. Resume and Restart always pass through.
                this.cvPostprocess.ChangeStatus(mode);
                Provider.Current.WriteLog(new TraceLog() { Information = "ChangeCVPPStatus:" + mode.ToString() });
            }
            else
            {
                Provider.Current.WriteLog(new TraceLog() { Information = "SkipChangeCVPPStatus:" + mode.ToString() });
            }
        }

        /// <summary>
        /// Get flag value that exists analysis devices.
        /// </summary>
        /// <returns>true:exists analysis devices.</returns>
        public bool ExistsAnalysisDevices()
        {
            return this.cvPostprocess.ExistsAnalysisDevices();
        }

        /// <summary>
        /// Gets the analysis protocol list.
        /// </summary>
        /// <returns>List of analysis protocol information.</returns>
        public List<AnalysisProtocolInfo> GetAnalysisProtocol()
        {
            return this.cvPostprocess.GetAnalysisProtocol();
        }

        /// <summary>
        /// Validate.
        /// </summary>
        /// <param name="experimentFolder">Experiment folder.</param>
        /// <param name="processList">Post-acquisition process list.</param>
        /// <param name="message">Output message parameter.</param>
        /// <returns>true:valid.</returns>
        public bool Validate(string experimentFolder, List<PostProcess> processList, out string message)
        {
            message = null;
            if (processList == null)
                return true;
            var valid = true;
            foreach (var item in processList)
            {
                if (!item.IsValid)
                    continue;

                var type = item.GetType();
                if (this.execProcessDic.ContainsKey(type))
                {
                    // Each validated entry overwrites message. The loop stops at the first
                    // failure, so the message is either that failure's or the last success's.
                    var validate = validateProcessDic[type].Invoke(experimentFolder, item);
                    valid = validate.Item1;
                    message = validate.Item2;
                    if (!valid)
                        break;
                }
            }

            // Null and empty messages are both left out of the log.
            var msg = (message != null && message != "") ? ", message:" + message : "";
            Provider.Current.WriteLog(new TraceLog() { Information = "Validate Post-Acquisition:" + valid.ToString() + msg });
            return valid;
        }

        /// <summary>
        /// Execute post-acquisition list. (Asynchronous)
        /// </summary>
        /// <param name="input">Input folder which has images.</param>
        /// <param name="processList">Perform post-process list.</param>
        /// <param name="exitCallback">Call back action to Main window when the worker is completed.</param>
        public void ExecPostprocess(string input, List<PostProcess> processList, System.Action exitCallback)
        {
            // The flags are set on the caller's thread before the worker starts, so a Stop call
            // made right after is not ignored.
            this.isRunning = true;
            this.SetStopFlag(false);

            var worker = this.InitializeWorker();
            // The order is input, list, callback. worker_DoWork unpacks them by index.
            var args = new object[] { input, processList, exitCallback };
            worker.RunWorkerAsync(args);
        }

        /// <summary>
        /// Execute post-acquisition list.
        /// </summary>
        /// <param name="input">Input folder which has images.</param>
        /// <param name="processList">Process list.</param>
        private void ExecPostprocess_Main(string input, List<PostProcess> processList)
        {
            if (processList == null)
                return;
            foreach (var item in processList)
            {
                // Stop is seen only between entries. A synchronous wait in progress ends through
                // the controller's IsStop.
                if (this.isStop)
                    return;
                if (!item.IsValid)
                    continue;

                var type = item.GetType();
                if (this.execProcessDic.ContainsKey(type))
                {
                    var index = processList.IndexOf(item);
                    Provider.Current.WriteLog(new TraceLog() { Information = "Start Post-Acquisition[" + index.ToString() + "]:" + item.ToJobStartMessage() });
                    // For entries that ask for it, the measurement is closed before the job is
                    // queued.
                    if (item.IsCloseMeasurementData())
                    {
                        this.CloseMeasurement(input);
                    }

                    // A failed job is only logged, and the loop goes on to the next entry.
                    var res = execProcessDic[type].Invoke(input, item);
                    var msg1 = (res.Item2 != null && res.Item2 != "") ? ", message:" + res.Item2 : "";
                    Provider.Current.WriteLog(new TraceLog() { Information = "End Post-Acquisition[" + index.ToString() + "]:" + res.Item1.ToString() + msg1 });
                }
            }
        }

        /// <summary>
        /// Close measurement result data. Force close in main window.
        /// </summary>
        /// <param name="input">Measurement result data.</param>
        private void CloseMeasurement(string input)
        {
            // On a background thread the close action is marshalled to the WPF dispatcher, and
            // this call blocks until it finishes. Otherwise it runs directly.
            if ((Application.Current != null) && Thread.CurrentThread.IsBackground)
            {
                Application.Current.Dispatcher.Invoke(
                    () => { this.CloseMeasurementAct.Invoke(input); });
            }
            else
            {
                this.CloseMeasurementAct.Invoke(input);
            }
        }

        /// <summary>
        /// Initialize worker contextual.
        /// </summary>
        /// <returns>Backround worker.</returns>
        private BackgroundWorker InitializeWorker()
        {
            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            // These handlers are detached again in DisposeWorker once the worker completes.
            worker.DoWork += this.worker_DoWork;
            worker.RunWorkerCompleted += this.worker_RunWorkerCompleted;
            return worker;
        }

        /// <summary>
        /// Dispose worker contextual.
        /// </summary>
        /// <param name="worker">Target worker.</param>
        private void DisposeWorker(BackgroundWorker worker)
        {
            if (worker == null)
                return;
            worker.DoWork -= this.worker_DoWork;
            worker.RunWorkerCompleted -= this.worker_RunWorkerCompleted;
            worker.Dispose();
        }

        /// <summary>
        /// Event of DoWork method.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Arguments.</param>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var args = e.Argument as object[];
            Provider.Current.WriteLog(new TraceLog() { Information = "Start Post-Acquisition Worker" });

            var isok = true;
            Exception ex = null;
            // Exceptions are caught and carried in Result so that RunWorkerCompleted still
            // receives the exit callback.
            try
            {
                this.ExecPostprocess_Main((string)args[0], (List<PostProcess>)args[1]);
            }
            catch(Exception exception)
            {
                isok = false;
                ex = exception;
            }
            e.Result = Tuple.Create(isok, ex, (Action)args[2]);
        }

        /// <summary>
        /// Event of RunWorkerCompleted method.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Arguments.</param>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var result = e.Result != null ? e.Result as Tuple<bool, Exception, System.Action> : null;
            var worker = sender as BackgroundWorker;
            // The worker is disposed before isRunning is cleared and the callback runs.
            this.DisposeWorker(worker);

            this.isRunning = false;
            if (result != null && !result.Item1)
            {
                var error = result.Item2 != null ? result.Item2.ToString() : "";
                Provider.Current.WriteLog(new TraceLog() { Information = "Error Post-Acquisition Worker:" + error });
            }
            var status = (result != null && !result.Item1) ? "Error" : (this.isStop ? "Stop" : "Exit");
            Provider.Current.WriteLog(new TraceLog() { Information = status + " Post-Acquisition Worker" });
            // BackgroundWorker raises this on the context that started it, so a start from the UI
            // thread runs the callback on the UI thread.
            result.Item3.Invoke();
        }

        /// <summary>
        /// Add job for in post-acquisition controller.
        /// </summary>
        /// <param name="input">Input folder which has images.</param>
        /// <param name="param">Perform post-acquisition parameter.</param>
        /// <returns>Result. (Succeeded or failed, Error message if failed.)</returns>
        private Tuple<bool, string> AddJob(string input, PostProcess param)
        {
            // A non-CVPP entry arrives as null and is rejected with "Parameter does not exist".
            return cvPostprocess.AddJob(input, param as CVPPPostProcess, progressAct);
        }

        /// <summary>
        /// Validate CV Post-Processor parameter.
        /// </summary>
        /// <param name="experimentFolder">Experiment folder.</param>
        /// <param name="param">Validate target post-acquisition parameter.</param>
        /// <returns>Result. (Succeeded or failed, Error message if failed.)</returns>
        private Tuple<bool, string> ValidateCVPPParameter(string experimentFolder, PostProcess param)
        {
            // A non-CVPP entry arrives as null and counts as valid.
            return cvPostprocess.Validate(experimentFolder, param as CVPPPostProcess);
        }

        /// <summary>
        /// Request force stop to post-acquisition process method.
        /// </summary>
        public void Stop()
        {
            // A stop request outside a run is ignored. ExecPostprocess clears the flag at every
            // start anyway.
            if (!this.isRunning)
                return;

            Provider.Current.WriteLog(new TraceLog() { Information = "Stopping Post-Acquisition Worker" });
            this.SetStopFlag(true);
        }

        /// <summary>
        /// Set stop flag to all related module.
        /// </summary>
        /// <param name="val">Value.</param>
        private void SetStopFlag(bool val)
        {
            // Provider and controller flags change together, so both the job loop and the
            // synchronous wait stop.
            this.isStop = val;
            this.cvPostprocess.IsStop = val;
        }

        /// <summary>
        /// Add job template.
        /// </summary>
        /// <param name="input">Input folder which has images.</param>
        public void AddJobTest(string input, string dest)
        {
            //Get analysis protocol list
            var protocolDic = this.GetAnalysisProtocol();

            var dirname = new DirectoryInfo(input).Name;
            this.AddJob(input, this.CreateTestProcess(null, CVPPFileMoveAction.Nothing, protocolDic, 2));
            var destdir2 = Path.Combine(dest, "PP_Copy");
            this.AddJob(input, this.CreateTestProcess(destdir2, CVPPFileMoveAction.Copy, protocolDic, 0));
            var destdir3 = Path.Combine(dest, "PP_CopyAnalysis");
            // Only this destination is created beforehand.
            Directory.CreateDirectory(destdir3);
            this.AddJob(input, this.CreateTestProcess(destdir3, CVPPFileMoveAction.Copy, protocolDic, 1));
        }

        /// <summary>
        /// Create post-acquisition parameter test template.
        /// </summary>
        /// <param name="dest">Dest folder.</param>
        /// <param name="act">Controller action.</param>
        /// <param name="protocolList">AnaLysis protocol list.</param>
        /// <param name="addProtocolCount">Add protocol count from list.</param>
        /// <returns>Post-acquisition parameter.</returns>
        private CVPPPostProcess CreateTestProcess(string dest, CVPPFileMoveAction act, List<AnalysisProtocolInfo> protocolList, int addProtocolCount)
        {
            var param = new CVPPPostProcess()
            {
                FileMoveAction = act,
                DestFolder = dest,
                ToAnalysis = (addProtocolCount > 0),
            };
            // Takes at most addProtocolCount names from the front. protocolList must not be null.
            for (int i = 0; i < protocolList.Count && i < addProtocolCount; i++)
            {
                param.SendProtocolList.Add(protocolList[i].Name);
            }
            return param;
        }
    
        #region CellPathfinder

        private CellPathfinderSetting CellPathfinderSetting => AppModel.CurrentInstance?.SettingProvider?.System?.CellPathfinderSetting ?? CellPathfinderSetting.GenDefault();

        private static Welbetor.LS.PFAnalysis.Model.CellPathfinderApplication CellPathfinder => Welbetor.LS.PFAnalysis.Model.CellPathfinderApplication.Instance;

        /// <summary>
        /// Whether the CellPathfinder program is installed. The message says why not; with
        /// showMessage it is also shown.
        /// </summary>
        public Tuple<bool, string> CheckAvailableCellPathfinder(bool showMessage)
        {
            bool available = CellPathfinder.IsInstalled;
            string message = available ? null : Welbetor.LS.PFAnalysis.Model.CellPathfinderApplication.Not_Installed;
            if (!available && showMessage && Application.Current != null)
            {
                MessageBox.Show(Application.Current.MainWindow, message, "CellPathfinder", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return Tuple.Create(available, message);
        }

        /// <summary>
        /// The CellPathfinder protocols on disk: the files of the user's analysis protocol folder,
        /// then those of the system's.
        /// </summary>
        public IEnumerable<CellPathfinderProtocolInfo> GetCPfProtocol()
        {
            var folders = new[] { Tuple.Create(ETargetFolder.User, FolderUtil.GetUserAnalysisProtocol()), Tuple.Create(ETargetFolder.System, FolderUtil.GetSystemTemplateAnalysisProtocolFolder()) };
            foreach (var folder in folders)
            {
                if (!Directory.Exists(folder.Item2))
                    continue;
                foreach (var file in Directory.GetFiles(folder.Item2))
                {
                    yield return new CellPathfinderProtocolInfo
                    {
                        ProtocolPath = new PathData { Name = Path.GetFileNameWithoutExtension(file), Target = folder.Item1, Value = Path.GetFileName(file) },
                        FolderInfo = folder.Item1.ToString(),
                    };
                }
            }
        }

        /// <summary>
        /// A cell search needs its protocol file and the object link that picks the cells; no gate
        /// means all objects of the link.
        /// </summary>
        public Tuple<bool, string> ValidationCellSearchPostProcess(CellSearchPostProcess postProcess)
        {
            if (postProcess == null)
                return Tuple.Create(false, "No cell search setting.");
            string path = CellPathfinderSetting.GetPath(postProcess.ProtocolPath);
            if (path == null || !File.Exists(path))
                return Tuple.Create(false, "The analysis protocol is not found." + Environment.NewLine + "[" + (path ?? "") + "]");
            if (string.IsNullOrEmpty(postProcess.LinkName))
                return Tuple.Create(false, "Select the object link.");
            return Tuple.Create(true, (string)null);
        }

        /// <summary>
        /// Opens a measurement (and an analysis of it) in the CellPathfinder window. With wait the
        /// call returns when the window is closed. A protocol given is opened with it.
        /// </summary>
        public void RunCellPathfinderWindowMode(string measurementFolderPath, string analysisFolderName, bool isEditProtocol = false,
            CellPathfinderPostProcess postProcess = null, bool wait = false)
        {
            if (!CheckAvailableCellPathfinder(true).Item1)
                return;
            string protocol = postProcess != null ? CellPathfinderSetting.GetPath(postProcess.ProtocolPath) : null;
            var result = CellPathfinder.OpenWindow(measurementFolderPath, analysisFolderName, protocol, isEditProtocol, wait);
            Provider.Current.WriteLog(new OperationLog() { Information = "Run CellPathfinder: " + measurementFolderPath + (result.Item1 ? "" : ": " + result.Item2) });
        }

        /// <summary>
        /// Before a measurement folder is deleted: CellPathfinder is asked to close it. A folder
        /// it still holds fails to delete with its own message.
        /// </summary>
        public void CloseMeasurementCQAnalysis(string measurementFolderPath)
        {
            var result = CellPathfinder.CloseMeasurement(measurementFolderPath);
            Provider.Current.WriteLog(new OperationLog() { Information = "Close in CellPathfinder: " + measurementFolderPath + (result.Item1 ? "" : ": " + result.Item2) });
        }

        #endregion
}
}
