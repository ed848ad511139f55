using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Welbetor.LS.CVPP.CVPPSchema;
using Welbetor.LS.CVPP.MeasurementIPCModel;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using AnalysisProtocolInfo = Welbetor.LS.ICM.Models.ModelData.Data.AnalysisProtocolInfo;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Class for control cv post-acquisition controller.
    /// </summary>
    public class CVPostprocessController
    {
        /// <summary>
        /// Supporting exe run timeout(s).
        /// </summary>
        private const int run_exe_timeout = 5;

        /// <summary>
        /// Intarvar time of checking job(ms).
        /// </summary>
        private const int job_check_time_ms = 1000;

        /// <summary>
        /// Mrf file name.
        /// </summary>
        private const string mrf_file_name = "MeasurementDetail.mrf";

        /// <summary>
        /// Setting parameter file name.
        /// </summary>
        private const string postprocess_parametar_file_name = "CQ1Template.ppp";

        /// <summary>
        /// Post-acquisition  file name for chaining to cv post-acquisition.
        /// </summary>
        private const string postprocess_file_name = "PostProcess.ppf";

        #region Error message string
        /// <summary>
        /// Error message string. Failed to connection or execute CV post-processor.
        /// </summary>
        private const string error_failed_access_CVPostProcessor = "Failed to access CV PostProcessor";

        /// <summary>
        /// Error message string. Not set parameter.
        /// </summary>
        private const string error_parameter_does_not_exist = "Parameter does not exist";

        /// <summary>
        /// Error message string. The destination is not an absolute path.
        /// </summary>
        private const string error_destination_is_not_absolute_path = "The destination is not an absolute path";

        /// <summary>
        /// Error message string. The measurement data can not be moved to the save folder.
        /// </summary>
        private const string error_measurement_data_can_not_be_moved_to_the_saving_folder = "Measurement data can not be moved to the saving folder";

        /// <summary>
        ///  Error message string. Analysis software is not installed.
        /// </summary>
        private const string error_analysis_software_not_found = "Analysis software is not found";

        /// <summary>
        /// Error message string. Analysis protocol is not set (or not found).
        /// </summary>
        private const string error_analysis_protocol_not_set = "Analysis protocol is not set";

        /// <summary>
        /// Error message string suffix. Analysis protocol is not found.
        /// Add behind the protocol name.
        /// </summary>
        private const string error_analysis_protocol_not_found_suffix = " analysis protocol not found";

        #endregion

        #region Private variable
        /// <summary>
        /// Flag. Install or not.
        /// </summary>
        private bool isInstallede;

        /// <summary>
        /// Flag. Available or not.
        /// </summary>
        private bool isAvailablePostprocess;

        /// <summary>
        /// Flag. Force stop by user.
        /// </summary>
        private bool isStop;

        /// <summary>
        /// Flag. Post-acquisition window is active or not.
        /// </summary>
        private bool isActiveWindow;

        /// <summary>
        /// Settings.
        /// </summary>
        private ICM.Models.ModelData.Schema.CVPostProcessorSetting setting;

        /// <summary>
        /// Ref value of object accessor.
        /// </summary>
        private CVPPRefObjectAccessor Accessor { get { return CVPPRefObjectAccessor.Instance; } }
        #endregion

        #region Public property
        /// <summary>
        /// Gets a value indicating whether or not installed.
        /// </summary>
        public bool IsInstallede { get { return this.isInstallede; } }

        /// <summary>
        /// Gets a value indicating whether or not post-acquisition is available.
        /// </summary>
        public bool IsAvailablePostprocess { get { return this.isAvailablePostprocess; } }

        /// <summary>
        /// Gets or sets a value indicating whether or not to unconditionally stop.
        /// </summary>
        public bool IsStop { get { return this.isStop; } set { this.isStop = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether or not the widow is opened.
        /// </summary>
        public bool IsActiveWindow { get { return this.isActiveWindow; } set { this.isActiveWindow = value; } }

        /// <summary>
        /// Gets work job count.
        /// </summary>
        public int WorkJobCount
        {
            get
            {
                // Reports 0 when the service cannot be reached, which looks the same as an empty
                // queue.
                if (!this.CheckAccessorStatus())
                    return 0;
                return this.Accessor.WorkJobCount;
            }
        }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        public ICM.Models.ModelData.Schema.CVPostProcessorSetting Setting
        {
            get
            {
                return this.setting;
            }

            set
            {
                this.setting = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating the flag for creating a dummy mrf-file.
        /// </summary>
        public bool IsCreateDummyMRFFile
        {
            get
            {
                return this.setting.IsCreateDummyMRFFile;
            }

            set
            {
                this.setting.IsCreateDummyMRFFile = value;
            }
        }
        #endregion

        #region Public method
        /// <summary>
        /// Initialize the controller.
        /// </summary>
        /// <param name="setting">Settings.</param>
        /// <param name="resetMode">Flag. Is necessary reset mode(release suspending).</param>
        public void Initialize(ICM.Models.ModelData.Schema.CVPostProcessorSetting setting, bool resetMode = true)
        {
            // The installed state is read first. The availability check, restart or launch only
            // happen when the service is installed. Otherwise isAvailablePostprocess keeps its
            // previous value, which is false on a new instance.
            this.isInstallede = this.Accessor.IsInstalled;
            if (this.isInstallede)
            {
                // If the service is installed but cannot be reached yet, it is launched and waited
                // on for up to run_exe_timeout seconds instead of being restarted.
                if (this.Accessor.IsAvailable)
                {
                    this.isAvailablePostprocess = true;
                    // Restart resumes every pending suspension so that queued jobs run again. Pass
                    // resetMode as false to leave the service suspended.
                    if (resetMode)
                        this.ChangeStatus(CVPPMode.ForceNormal);
                }
                else
                    this.isAvailablePostprocess = this.Accessor.RunPostProcessor(run_exe_timeout);
            }

            // A null setting falls back to defaults, so IsCreateDummyMRFFile has a setting to read
            // after Initialize.
            this.Setting = (setting != null) ? setting : ICM.Models.ModelData.Schema.CVPostProcessorSetting.GenDefault();
        }

        /// <summary>
        /// Check validation of accessor status.
        /// </summary>
        /// <returns>OK or NG.</returns>
        private bool CheckAccessorStatus()
        {
            // This starts as success so that an accessor that is already available is not
            // refreshed. Only an unavailable accessor gets UpdateRefObject.
            var res = new ResultObj() { Result = true };
            if (!this.Accessor.IsAvailable)
                res = this.Accessor.UpdateRefObject();
            // Both the refresh result and availability after the refresh must hold. The cached
            // flag is overwritten on every call, so IsAvailablePostprocess reflects the last
            // check.
            this.isAvailablePostprocess = (res.Result && this.Accessor.IsAvailable);
            return this.isAvailablePostprocess;
        }

        /// <summary>
        /// Exists analysis devices or not.
        /// </summary>
        /// <returns>Exists or not.</returns>
        public bool ExistsAnalysisDevices()
        {
            if (!this.CheckAccessorStatus())
                return false;
            return this.Accessor.ExistsAnalysisDevices();
        }

        /// <summary>
        /// Gets the analysis protocol list.
        /// </summary>
        /// <returns>List of analysis protocol information.</returns>
        public List<AnalysisProtocolInfo> GetAnalysisProtocol()
        {
            // Returns null when the service is unreachable. An empty list means the service
            // answered with no protocols, or with a payload of another type.
            if (!this.CheckAccessorStatus())
                return null;
            var res = this.Accessor.GetAnalysisProtocols();
            var lst = new List<AnalysisProtocolInfo>();
            if (res.Result && res.Data is CVPP.MeasurementIPCModel.AnalysisProtocolInfo[])
            {
                foreach (var item in res.Data as CVPP.MeasurementIPCModel.AnalysisProtocolInfo[])
                {
                    var info = new AnalysisProtocolInfo()
                    {
                        Name = item.Name,
                        User = item.User,
                        Date = item.Date
                    };
                    lst.Add(info);
                }
            }

            return lst;
        }

        /// <summary>
        /// Validate parameter.
        /// </summary>
        /// <param name="experimentFolder">Experiment folder.</param>
        /// <param name="parameter">Parameter.</param>
        /// <returns>Validation result (OK or NG) and Error message if NG.</returns>
        public Tuple<bool, string> Validate(string experimentFolder, CVPPPostProcess parameter)
        {
            // A missing parameter counts as valid here, whereas AddJob rejects it.
            if (parameter == null)
                return Tuple.Create(true, (string)null);

            if (!this.CheckAccessorStatus())
                return Tuple.Create(false, error_failed_access_CVPostProcessor);

            // Move checks run first. Analysis checks run only if the move checks passed, so only
            // the first error message comes back.
            var res = Tuple.Create(true, "");
            if (parameter.HasMoveAction)
                res = this.ValidateMoveAction(experimentFolder, parameter);
            if (res.Item1 && parameter.ToAnalysis)
                res = this.ValidateAnalysis(parameter);
            return res;
        }

        /// <summary>
        /// Validate move action.
        /// </summary>
        /// <param name="experimentFolder">Experiment folder.</param>
        /// <param name="parameter">Parameter.</param>
        /// <returns>Validation result (OK or NG) and Error message if NG.</returns>
        private Tuple<bool, string> ValidateMoveAction(string experimentFolder, CVPPPostProcess parameter)
        {
            // Protocols are left out of this parameter because ValidateAnalysis checks them
            // separately.
            var param = this.CreateCVPPParameter(experimentFolder, parameter, false);

            var res = this.Accessor.ValidateParameter(param);

            //Check destination
            if (res.Result)
            {
                // Trailing separators and spaces are stripped from both sides before comparing, so
                // "Data\Run1\ " and "Data\Run1" count as the same folder. The comparison is exact
                // and case-sensitive.
                var expFolder = experimentFolder.TrimEnd(new char[] { Path.DirectorySeparatorChar, ' ' });
                // HasMoveAction is true on this path, so DestinationPath is parameter.DestFolder.
                var isOK = (param.DestinationPath.TrimEnd(new char[] { Path.DirectorySeparatorChar, ' ' }) != expFolder);
                res.Result = isOK;
                res.Message = isOK ? "" : error_measurement_data_can_not_be_moved_to_the_saving_folder;
            }
            if (res.Result)
            {
                // Each check overwrites Message and runs only if the earlier ones passed, so the
                // first failure is the one reported.
                var isOK = FolderUtil.CheckIsPathRooted(param.DestinationPath);
                res.Result = isOK;
                res.Message = isOK ? "" : error_destination_is_not_absolute_path;
            }
            return Tuple.Create(res.Result, res.Message);
        }

        /// <summary>
        /// Validate to analysis software action.
        /// </summary>
        /// <param name="parameter">Parameter.</param>
        /// <returns>Validation result (OK or NG) and Error message if NG.</returns>
        private Tuple<bool, string> ValidateAnalysis(CVPPPostProcess parameter)
        {
            //Check exists analysis
            if (!this.ExistsAnalysisDevices())
                return Tuple.Create(false, error_analysis_software_not_found);
            // An empty protocol list is rejected before the service is asked for its protocols.
            if (parameter.SendProtocolList.Count == 0)
                return Tuple.Create(false, error_analysis_protocol_not_set);

            //Check exists analysis protocol item
            bool hasNoItem = false;
            string name = null;
            // A null list, returned when the service is unreachable, makes the first requested
            // protocol count as not found.
            var lst = this.GetAnalysisProtocol();
            // Stops at the first requested name the service does not list, and the error names
            // only that one. Names must match exactly.
            foreach (var protocol in parameter.SendProtocolList)
            {
                if ((lst == null) || !lst.Any(item => item.Name == protocol))
                {
                    hasNoItem = true;
                    name = protocol;
                    break;
                }
            }

            return (!hasNoItem) ? 
                Tuple.Create(true, "") : Tuple.Create(false, name + error_analysis_protocol_not_found_suffix);
        }

        /// <summary>
        /// Add post-acquisition job.
        /// </summary>
        /// <param name="input">Input folder which has images.</param>
        /// <param name="parameter">Parameter.</param>
        /// <param name="progressAct">Progress function.</param>
        /// <returns>OK and error NG(with Message).</returns>
        public Tuple<bool, string> AddJob(string input, CVPPPostProcess parameter, Action<ProgressValue> progressAct)
        {
            // check argument
            if (parameter == null)
                return Tuple.Create(false, error_parameter_does_not_exist);
            // With a move action the input gains a trailing separator. Otherwise trailing
            // separators and spaces are removed, so "Data\Run1\ " becomes "Data\Run1".
            input = (parameter.HasMoveAction) ? input + Path.DirectorySeparatorChar : input.TrimEnd(new char[] { Path.DirectorySeparatorChar, ' ' });

            // call back submodule
            var ret = this.AddJob_Main(input, parameter);
            // Waits only when the job was queued and the parameter asks for synchronous waiting.
            // The window is shown before this thread blocks.
            if (ret.Item1 && parameter.GetIsSynchronizationWaiting())
            {
                this.Accessor.ShowPostProcessorWindow();
                // Passes the same input string that was queued, because SyncJob matches jobs by
                // source folder.
                this.SyncJob(input, progressAct);
            }

            return ret;
        }

        /// <summary>
        /// Add post-acquisition job.
        /// </summary>
        /// <param name="input">Input folder which has images.</param>
        /// <param name="parameter">Parameter.</param>
        /// <returns>OK and error NG(with Message).</returns>
        private Tuple<bool, string> AddJob_Main(string input, CVPPPostProcess parameter)
        {
            // Check accessor status
            if (!this.CheckAccessorStatus())
                return Tuple.Create(false, error_failed_access_CVPostProcessor);

            // Create Dummy
            if (this.IsCreateDummyMRFFile)
                this.CreateDummyMRFFile(input);

            // add post process job
            var dest = parameter.HasMoveAction ? parameter.DestFolder : input;
            var postparam = this.CreatePostProcessParameter(dest, parameter);
            var paramFilePath = Path.Combine(input, postparam.Name);
            // The parameter file is saved inside the input folder before queuing, because the
            // service receives its path rather than the object.
            postparam.Save(paramFilePath);
            var res = this.Accessor.AddPostProcess(input, paramFilePath);

            return Tuple.Create(res.Result, res.Message);
        }

        /// <summary>
        /// Synchronous controller for job.
        /// </summary>
        /// <param name="input">Input folder which has images.</param>
        /// <param name="progressAct">Progress function.</param>
        private void SyncJob(string input, Action<ProgressValue> progressAct)
        {
            // Polls once per job_check_time_ms. It ends when the queue is empty, on IsStop, when
            // the service drops, or when no job for this folder is left.
            while ((this.Accessor.WorkJobCount != 0) && !this.IsStop)
            {
                Thread.Sleep(job_check_time_ms);

                //Check accessor status
                if (!this.CheckAccessorStatus())
                    break;

                //Check job status (wait for end the exe)
                var info = this.Accessor.GetJobInformation();
                if (!info.Result)
                    break;
                // Trailing separators are removed on both sides, so the separator added for move
                // jobs does not block the match.
                var lst = (info.Data as JobInformation[])?.Where(item => item.SourceFolderPath.TrimEnd(new char[] { Path.DirectorySeparatorChar }) == input.TrimEnd(new char[] { Path.DirectorySeparatorChar }))
                    ?? null;
                // When several jobs share the folder, only the first one drives progress.
                var myinfo = lst?.FirstOrDefault() ?? null;

                //Adjust progress
                this.ChangeProgress(myinfo, progressAct);

                // A null or non-matching payload also ends the wait.
                if ((lst?.Count() ?? 0) == 0)
                    break;
            }
        }

        /// <summary>
        /// Change progress for synchronous waiting.
        /// </summary>
        /// <param name="info">Job information.</param>
        /// <param name="progressAct">Progress function.</param>
        private void ChangeProgress(JobInformation info, Action<ProgressValue> progressAct)
        {
            if (info == null)
                return;

            var progress = new ProgressValue
            {
                Status = "Post-Acquisition (CV Post-Processor)",
                MaxJobCount = 0,
                JobMessage = info.IsActive ? "Job is running" : "Job is waiting"
            };
            // progressAct must not be null. PostprocessProvider passes its own field, which
            // defaults to a no-op.
            progressAct.Invoke(progress);
        }

        /// <summary>
        /// Create dummy measurement result file(*.mrf).
        /// Check the file not exist, create and abort it.
        /// </summary>
        /// <param name="input">Input folder which has images.</param>
        private void CreateDummyMRFFile(string input)
        {
            var file = Path.Combine(input, mrf_file_name);
            // An empty file is created only when none exists, so an existing result file is never
            // overwritten.
            if (!File.Exists(file))
            {
                // The handle is released before the job is queued.
                var fs = File.Create(file);
                fs.Close();
                fs.Dispose();
            }
        }

        /// <summary>
        /// Create post-acquisition parameter.
        /// </summary>
        /// <param name="dest">Destination folder.</param>
        /// <param name="parameter">Parameter.</param>
        /// <returns>Post-acquisition parameter.</returns>
        private PostProcessParameter CreatePostProcessParameter(string dest, CVPPPostProcess parameter)
        {
            // One timestamp feeds both the file name and UpdateTime, so the two agree.
            var td = System.DateTime.Now;
            var filename = td.ToString("yyyyMMddhhmmss_") + postprocess_parametar_file_name;
            var param = PostProcessParameter.GetDefaultValue();
            param.SettingVersion = PostProcessParameter.Setting_Version;
            param.Name = filename;
            param.UpdateTime = td;
            param.DoMoveMeasurementData = parameter.HasMoveAction;
            param.DoCorrectImage = false;   //Image correction is excluded out of scope
            param.ToAnalysisSoft = parameter.ToAnalysis;
            param.Description = "CQ1Software Template Setting";
            
            // Everything under the input folder is moved or copied. RemoveSource decides whether
            // the source files are deleted.
            param.MoveSetting = new MoveSetting()
            {
                TargetInfo = TargetFolderTypeEnum.Everything,
                DestFolder = dest,
                FileFilter = "*.*",
                RemoveSource = parameter.RemoveSource,
            };
            // Correction stays off to match DoCorrectImage being false.
            param.CorrectSetting = new CorrectSetting()
            {
                CorrectImageMode = CorrectImageModeEnum.NoCorrection,
                ChannelRegistrationMode = ChannelRegistrationModeEnum.Disable,
                GeometricCorrectionMode = GeometricCorrectionModeEnum.NoCorrection,
                CorrectCrosstalk = false,
            };

            param.AnalysisSoftActionSetting = new AnalysisSoftActionSetting
            {
                ActionType = AnalysisActionTypeEnum.DataRegistrationAnalysis,
                ProtocolList = new List<AnalysisProtocol>(),
            };
            // Names keep their order. An empty SendProtocolList gives an empty ProtocolList.
            foreach (var protocol in parameter.SendProtocolList)
            {
                var item = new AnalysisProtocol()
                {
                    Name = protocol,
                };
                param.AnalysisSoftActionSetting.ProtocolList.Add(item);
            }

            return param;
        }

        /// <summary>
        /// Create CV post-processor parameter for validation.
        /// </summary>
        /// <param name="experimentFolder">Experiment folder.</param>
        /// <param name="parameter">Input parameter.</param>
        /// <param name="setAnalysisProtocol">Flag. The analysis protocol credential is needed for validation.</param>
        /// <returns>CV post-processor parameter.</returns>
        private CVPPParameter CreateCVPPParameter(string experimentFolder, CVPPPostProcess parameter, bool setAnalysisProtocol)
        {
            // The timestamped subpath of the experiment folder is used only for validation.
            // Without a move action the destination equals this source.
            var source = Path.Combine(experimentFolder, DateTime.Now.ToString("yyyyMMddTHHmmss_"));
            // Any action other than Move, including None, is validated as Copy.
            // AnalysisProtocolList is never null.
            var param = new CVPPParameter()
            {
                SourcePath = source,
                DestinationPath = (parameter.HasMoveAction) ? parameter.DestFolder : source,
                FileOperation = (parameter.FileMoveAction == CVPPFileMoveAction.Move) ? CVPP.MeasurementIPCModel.FileMode.Move : CVPP.MeasurementIPCModel.FileMode.Copy,
                ImageCorrection = new ImageCorrectionParameter()
                {
                    DarkShading = DarkShadingCorrectionMode.Invalid,
                    GeometricCorrection = GeometricCorrectionMode.Invalid,
                    ChannelRegistration = ChannelRegistrationMode.Invalid,
                    CrosstalkCorrection = new CrosstalkCorrectionParameter()
                    {
                        IsEnabled = false,
                    }
                },
                AnalysisProtocolList = (setAnalysisProtocol && parameter.ToAnalysis) ? parameter.SendProtocolList : new List<string>(),
                DataRegistration = null
            };
            
            return param;
        }

        /// <summary>
        /// Change status to suspend, resume or restart.
        /// </summary>
        /// <param name="mode">Suspend, Resume or Restart (release all suspending).</param>
        public void ChangeStatus(CVPPMode mode)
        {
            // Does nothing when the service is unreachable.
            if (!this.CheckAccessorStatus())
                return;

            if (mode == CVPPMode.Suspend)
            {
                // Suspend and Resume are sent only when they would change the state, so repeated
                // calls from here add at most one suspension.
                if (!this.Accessor.IsSuspend)
                {
                    this.Accessor.SuspendPostProcess();
                }
            }
            else if(mode == CVPPMode.Resume)
            {
                if (this.Accessor.IsSuspend)
                {
                    this.Accessor.ResumePostProcess();
                }
            }
            else
            {
                // Calls Resume every 100 ms until either SuspendCounter reaches 0 or the service
                // reports it is no longer suspended.
                while((this.Accessor.SuspendCounter > 0) && this.Accessor.IsSuspend)
                {
                    this.Accessor.ResumePostProcess();
                    Thread.Sleep(100);
                }
            }
        }
        #endregion
    }
}
