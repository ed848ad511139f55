/*
 * Runs the queue of post-processing jobs for measurement data folders and wires a
 * PostProcessWorker to a WorkListController through callbacks. Jobs are added through AddJob
 * overloads, each of which turns its input into a PostProcessParameter and registers it against a
 * source path. The worker then pulls items through GetNextWorkItem, reports start, end and
 * progress back into the shared model, and raises status changes that are mapped onto the
 * AppStatusManager. Every access to the model and the work list goes through one lock. Suspend and
 * Resume keep a nesting counter and apply the chosen SuspendMode only on the first suspend and the
 * last resume. Model, LogAccessWrapper and the delegate properties must be set before jobs are
 * added or the worker is started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Db = Welbetor.LS.CVPP.CVPPUtil.Logger;
using Welbetor.LS.CVPP.CVPPModel;
using Welbetor.LS.CVPP.CVPPSchema;
using Welbetor.LS.CVPP.CVPPUtil;
using Welbetor.LS.CVPP.CellLibrarianAgent;
using Welbetor.LS.ICT.AccessModel;
using Welbetor.LS.CVPP.MeasurementIPCModel;

namespace Welbetor.LS.CVPP.CVPPController
{
    class JobController : IDisposable
    {
        #region Private Members
        /// <summary>
        /// Single lock shared by the public API and the worker callbacks, so the work list and the
        /// model's working-job fields are never changed from two threads at once.
        /// </summary>
        private object sync_objct = new object();

        /// <summary>
        /// Holds the queued jobs. It shares the same model instance through the Model setter.
        /// </summary>
        private WorkListController workListController = new WorkListController();
        
        /// <summary>
        /// Runs the jobs. It only reaches the work list through the callbacks assigned in the
        /// constructor, each of which takes sync_objct.
        /// </summary>
        private PostProcessWorker postProcessWorker = new PostProcessWorker();
        
        private PostProcessJobWorkModel model;
        
        private AppStatusManager statusManager;
        
        private LogAccessWrapper logAccessWrapper;
        
        private GetAnalysisSoftInfoFromProtocolNameDelegate getAnalysisSoftInfoFromProtocolName;
        
        private GetAnalysisDeviceFromDeviceNameDelegate getAnalysisDeviceFromDeviceName;
        
        /// <summary>
        /// Starts as a lambda that returns null, so the getter never yields null before a real
        /// delegate is assigned. The worker receives a delegate only when the setter runs.
        /// </summary>
        private SendMessageToAnalysisDelegate sendMessageToAnalysis =
            (deviceName, msgNo, logon, data, info) => { return null; };
        #endregion

        #region public methods

        /// <param name="removeOutputFolder_CopyMode"></param>
        /// <param name="checkDiskSpace"></param>
        /// <param name="diskMarginMB"></param>
        /// <param name="verifyFiles"></param>
        public JobController(
            bool removeOutputFolder_CopyMode,
            bool checkDiskSpace, 
            int diskMarginMB,
            bool verifyFiles)
        {
            // The four settings are copied straight into the worker. Afterwards only VerifyFiles
            // can be changed again, through its property.
            postProcessWorker.RemoveOutputFolder_CopyMode = removeOutputFolder_CopyMode;
            postProcessWorker.CheckDiskSpace = checkDiskSpace;
            postProcessWorker.DiskMarginMB = diskMarginMB;
            postProcessWorker.VerifyFiles = verifyFiles;
            // The worker pulls its next job, removes or updates finished ones and reports start,
            // end and progress through these methods. They dereference model, so Model has to be
            // assigned before the worker runs.
            postProcessWorker.GetWorkingPostProcessFunc = GetNextWorkItem;
            postProcessWorker.RemoveWorkingPostProcessAction = RemoveWorkingPostProcess;
            postProcessWorker.UpdateWorkItemAction = UpdateWorkItemStatusToPostProcess;
            postProcessWorker.StartPostProcess = SetWorkingPostProcess;
            postProcessWorker.EndPostProcess = ResetWorkingPostProcess;
            postProcessWorker.ProgressChange = SetProgressValue;
            // The subscription is removed again in Dispose, together with the callbacks above.
            postProcessWorker.ChangeStatus += this.postProcessWorker_ChangeStatus;
        }
        #endregion

        #region Destructor
        ~JobController()
        {
            // Runs the same teardown as an explicit Dispose when the object is finalized without
            // being disposed.
            Dispose(); 
        }
        #endregion

        #region Properties
        public bool VerifyFiles
        {
            get { return postProcessWorker.VerifyFiles; }
            set { postProcessWorker.VerifyFiles = value; }
        }
        public PostProcessJobWorkModel Model
        {
            get { return this.model; }
            // The same model instance is handed to the work list, so the working-job fields seen
            // here and in WorkListController are the same state.
            set
            {
                model = value;
                workListController.Model = value;
            }
        }

        public AppStatusManager StatusManager
        {
            get { return this.statusManager; }
            set { this.statusManager = value; }
        }


        public LogAccessWrapper LogAccessWrapper
        {
            get { return this.logAccessWrapper; }
            // Passes the same logger on to the worker and the work list, so all three write to one
            // log.
            set
            {
                logAccessWrapper = value;
                postProcessWorker.LogAccessWrapper = logAccessWrapper;
                workListController.LogAccessWrapper = logAccessWrapper;
            }
        }

        public GetAnalysisSoftInfoFromProtocolNameDelegate GetAnalysisSoftInfoFromProtocolName
        {
            get { return this.getAnalysisSoftInfoFromProtocolName; }
            // Only the work list needs the protocol lookup. ValidateParameter reads it back
            // through the getter.
            set
            {
                this.getAnalysisSoftInfoFromProtocolName = value;
                workListController.GetAnalysisSoftInfoFromProtocolName = getAnalysisSoftInfoFromProtocolName;
            }
        }
        /// <summary>
        /// Only the worker receives this delegate. The class keeps a copy just for the getter.
        /// </summary>
        public SendMessageToAnalysisDelegate SendMessageToAnalysis
        {
            get { return this.sendMessageToAnalysis; }
            set
            {
                this.sendMessageToAnalysis = value;
                postProcessWorker.SendMessageToAnalysis = value;
            }
        }
        public GetAnalysisDeviceFromDeviceNameDelegate GetAnalysisDeviceFromDeviceName
        {
            get { return this.getAnalysisDeviceFromDeviceName; }
            set
            {
                this.getAnalysisDeviceFromDeviceName = value;
                postProcessWorker.GetAnalysisDeviceFromDeviceName = value;
            }
        }
        /// <summary>
        /// Invoked by ValidateParameter when a protocol name resolves to nothing. It is not
        /// null-checked, so it must be assigned before that validation runs.
        /// </summary>
        public Action CollectProtocols { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a job using the default post process parameter.
        /// </summary>
        /// <param name="dataPath">Measurement="D:\Measurement\MeasurementData"</param>
        public bool AddJob(string dataPath, out string message)
        {
            // The default parameter is only available after ChangeDefaultPostProcess has loaded
            // one. A null path means none is registered, and the job is refused with a message.
            message = null;
            lock (sync_objct)
            {
                if (model.DefaultPostProcessParameterPath != null)
                {
                    // The source path is the job's identity. A second job for a path that is
                    // already queued is rejected rather than replaced.
                    if (!workListController.ContainsWorkList(dataPath))
                    {
                        // The job records only the file name of the default parameter path, for
                        // example "Default.xml", together with the parameter object that was
                        // loaded earlier.
                        var protoName = Path.GetFileName(model.DefaultPostProcessParameterPath);
                        workListController.AddJob(
                            dataPath,
                            protoName,
                            model.DefaultPostProcessParameter);
                        message = MessageResource.Add_Post_Process;
                    }
                    else
                    {
                        message = MessageResource.Select_Measurement_Data_Already_Registered;
                        return false;
                    }
                }
                else
                {
                    message = MessageResource.Non_Registration_Default_Post_Process;
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// post process
        /// </summary>
        public bool AddJob(string dataPath, string postProcessPath, out string message)
        {
            // Unlike the default overload, this one reads the parameter file on every call, inside
            // the lock.
            message = null;
            lock (sync_objct)
            {
                if (!workListController.ContainsWorkList(dataPath))
                {
                    // On failure, ReadPostProcessParameter has already put the error text into
                    // message, so the method can return without setting it again.
                    var parameter = ReadPostProcessParameter(postProcessPath, out message);
                    if (parameter == null) { return false; }

                    var protoName = Path.GetFileName(postProcessPath);

                    workListController.AddJob(dataPath, protoName, parameter);
                    // Overwrites the Success text that ReadPostProcessParameter stored in message.
                    message = MessageResource.Add_Post_Process;
                }
                else
                {
                    message = MessageResource.Select_Measurement_Data_Already_Registered;
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// AddJob
        /// </summary>
        [Obsolete("Welbetor.LS.CVPP.MeasurementIPCModel.CVPPParameterオブジェクトを引数にとるAddJobメソッドを使用してください。")]
        public bool AddJob(string path, PostProcessAction actions, MeasurementIPCModel.FileMode fileMode,
            string destination, List<string> protocolNameList, out string message)
        {
            // Validation runs inside the lock, so a rejected request never touches the work list.
            message = null;
            lock (sync_objct)
            {
                var res = ValidateParameter(actions, destination, protocolNameList);
                if (!res.Result)
                {
                    message = res.Message;
                    return res.Result;
                }
                if (!workListController.ContainsWorkList(path))
                {
                    // 本メソッドからの呼び出しの場合は、テンプレートファイルのデフォルト値を入力処理に使用する
                    var protoName = EnvironmentModel.TemplatePostProcessParameterPath;

                    var param = ReadPostProcessParameter(protoName, out message);
                    if (param == null)
                    {
                        // ここは到達しないはず。テンプレートファイルは必ず存在する。
                        return false;
                    }

                    // 移動処理の設定
                    param.DoMoveMeasurementData = (((int)actions & (int)(PostProcessAction.FileOperation)) == (int)PostProcessAction.FileOperation);
                    param.MoveSetting.DestFolder = destination;
                    param.MoveSetting.RemoveSource = fileMode == MeasurementIPCModel.FileMode.MOVE;
                    // 画像補正の設定
                    param.DoCorrectImage = (((int)actions & (int)(PostProcessAction.ImageCorrection)) == (int)PostProcessAction.ImageCorrection);
                    // 解析への送信の設定
                    param.ToAnalysisSoft = (((int)actions & (int)(PostProcessAction.AnalysisMessageSend)) == (int)PostProcessAction.AnalysisMessageSend);
                    // The template's protocol list is cleared first, so only the names passed in
                    // end up in the job.
                    param.AnalysisSoftActionSetting.ProtocolList.Clear();
                    // A non-empty list switches analysis to protocol mode with one
                    // AnalysisProtocol per name. A null or empty list falls back to device mode.
                    if (protocolNameList != null && protocolNameList.Count > 0)
                    {
                        param.AnalysisSoftActionSetting.ActionType = AnalysisActionTypeEnum.Protocol;
                        foreach (var protocol in protocolNameList)
                        {
                            param.AnalysisSoftActionSetting.ProtocolList.Add(
                                new AnalysisProtocol { Name = protocol });
                        }
                    }
                    else
                    {
                        param.AnalysisSoftActionSetting.ActionType = AnalysisActionTypeEnum.Device;
                        // DeviceTypeの設定は行わない
                    }

                    // Validation is run on the finished object after every override has been
                    // applied.
                    param.Validate();

                    string paramNameWoExt = Path.GetFileNameWithoutExtension(protoName);
                    string paramExtension = Path.GetExtension(protoName);

                    // The job's parameter name is the 14-digit yyyyMMddHHmmss timestamp, an
                    // underscore, and the template's file name with its extension kept, so each
                    // job gets its own name.
                    workListController.AddJob(
                        path,
                        string.Format("{0}_{1}{2}",
                            DateTime.Now.ToString("yyyyMMddHHmmss"),
                            paramNameWoExt,
                            paramExtension),
                        param);
                    message = MessageResource.Add_Post_Process;
                }
                else
                {
                    message = MessageResource.Select_Measurement_Data_Already_Registered;
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// CVPPParamオブジェクトからジョブを追加します。
        /// </summary>
        /// <param name="ppParam">CVPPParamオブジェクト</param>
        /// <param name="message">エラー発生時のメッセージ</param>
        /// <returns>正常に追加出来たかどうか</returns>
        public bool AddJob(CVPPParameter ppParam, out string message)
        {
            // The whole add, validation included, happens under the lock. That makes the duplicate
            // check and the insert one step.
            message = null;

            lock (sync_objct)
            {
                var res = ValidateParameter(ppParam);
                if (!res.Result)
                {
                    message = res.Message;
                    return res.Result;
                }

                // A path already on the list is refused even when the parameters differ.
                if (!workListController.ContainsWorkList(ppParam.SourcePath))
                {
                    // Note:CVPPParameterの各パラメータのValidateチェックは、CVPPController.ValidateParameter()メソッドで実施済み

                    var nowTime = DateTime.Now;

                    // The parameter starts from the schema defaults and is then filled in field by
                    // field from the CVPPParameter.
                    var param = CVPPSchema.PostProcessParameter.GetDefaultValue();

                    param.Name = nowTime.ToString("yyyyMMddHHmmss") + "_" + "From_CVPPParam";
                    param.UpdateTime = nowTime;
                    param.Description = "This parameter file is created by CVPPParameter object";
                    param.SettingVersion = CVPPSchema.PostProcessParameter.Setting_Version;

                    // Moving is always switched on here. Whether the source is kept depends only
                    // on ppParam.FileOperation being MOVE or not.
                    param.DoMoveMeasurementData = true;
                    param.MoveSetting.DestFolder = ppParam.DestinationPath;
                    param.MoveSetting.RemoveSource = (ppParam.FileOperation == MeasurementIPCModel.FileMode.MOVE);

                    param.DoCorrectImage = ppParam.ImageCorrection.PerformCorrection;
                    // Each correction mode is parsed by name against the IPC enum and the result
                    // is cast to the schema enum. This only works if the two enums give their
                    // same-named members the same numeric values.
                    param.CorrectSetting.CorrectImageMode = (CVPPSchema.CorrectImageModeEnum)Enum.Parse(typeof(MeasurementIPCModel.DarkShadingCorrectionMode), ppParam.ImageCorrection.DarkShading.ToString());
                    param.CorrectSetting.GeometricCorrectionMode = (CVPPSchema.GeometricCorrectionModeEnum)Enum.Parse(typeof(MeasurementIPCModel.GeometricCorrectionMode), ppParam.ImageCorrection.GeometricCorrection.ToString());
                    param.CorrectSetting.ChannelRegistrationMode = (CVPPSchema.ChannelRegistrationModeEnum)Enum.Parse(typeof(MeasurementIPCModel.ChannelRegistrationMode), ppParam.ImageCorrection.ChannelRegistration.ToString());
                    param.CorrectSetting.CorrectCrosstalk = ppParam.ImageCorrection.PerformCrosstalkCorrection;

                    param.ToAnalysisSoft = ppParam.PerformAutoAnalysis;
                    param.AnalysisSoftActionSetting.ProtocolList.Clear();
                    // Protocol mode is chosen only when automatic analysis is requested. The
                    // protocol list was cleared just before, so only ppParam's names end up in it.
                    if (ppParam.PerformAutoAnalysis)
                    {
                        param.AnalysisSoftActionSetting.ActionType = AnalysisActionTypeEnum.Protocol;
                        foreach (var protocol in ppParam.AnalysisProtocolList)
                        {
                            param.AnalysisSoftActionSetting.ProtocolList.Add(
                                new AnalysisProtocol { Name = protocol });
                        }
                    }
                    else
                    {
                        param.AnalysisSoftActionSetting.ActionType = AnalysisActionTypeEnum.Device;
                        // DeviceTypeの設定は行わない
                    }

                    // Registration settings replace the default's only when registration is
                    // requested. Otherwise the default value stays in place.
                    if (ppParam.PerformDataRegistration)
                    {
                        param.DataRegistrationActionSetting = new DataRegistrationActionSetting
                        {
                            ServerHostName = ppParam.DataRegistration.ServerHostName,
                            LogonUserName = ppParam.DataRegistration.LogonUserName
                        };
                    }

                    param.Validate();

                    // The stored file name is the same timestamp, an underscore and the fixed
                    // CVPPParameterFileName. The parameter's Name uses the same timestamp with a
                    // "From_CVPPParam" suffix.
                    workListController.AddJob(ppParam.SourcePath, nowTime.ToString("yyyyMMddHHmmss") + "_" + EnvironmentModel.CVPPParameterFileName, param);

                    message = MessageResource.Add_Post_Process;
                }
                else
                {
                    message = MessageResource.Select_Measurement_Data_Already_Registered;
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// ValidateParameter
        /// <remarks>for PostProcess api.</remarks>
        /// </summary>
        /// <param name="actions">PostProcessAction</param>
        /// <param name="destination">
        /// Destination="D:\Measurement\Target"
        /// Destination="\\machinename\sharename\DestinationFolder"
        /// </param>
        /// <param name="protocolNameList">ProtocolName="Protocol1,Protocol2,Protocol3"</param>
        [Obsolete("Welbetor.LS.CVPP.MeasurementIPCModel.CVPPParameterオブジェクトを引数にとるValidateParameterメソッドを使用してください。")]
        public ResultObj ValidateParameter(
            PostProcessAction actions,
            string destination,
            List<string> protocolNameList)
        {
            // Starts out failed. Any exception inside is caught below and turned into Result false
            // with its message and the exception attached.
            ResultObj result = new ResultObj { Result = false };
            try
            {
                string protolNameString = protocolNameList == null ? "" : string.Join(",", protocolNameList.ToArray());
                LogAccessWrapper.WriteLogFile(
                    Db.Level.INFO,
                    "Validate Parameter::" + actions + ","
                        + destination + ", "
                        + protolNameString);

                // FileOperation is required. Without it the method throws, and the catch turns
                // that into a failed result with the File_Operation_Is_Not_Set text.
                if ((actions & PostProcessAction.FileOperation) == PostProcessAction.FileOperation)
                {
                    // destinationのドライブの存在確認
                    // ディスクスペースの存在確認
                    result.Result = DiskChecker.IsAccessPath(destination);
                }
                else
                {
                    throw new Exception(MessageResource.File_Operation_Is_Not_Set);
                }
                // Image correction does not change the result. It only throws when the correction
                // tool is not installed.
                if ((actions & PostProcessAction.ImageCorrection) == PostProcessAction.ImageCorrection)
                {
                    if (ICTAccessor.Instance.IsInstalled)
                    {
                        result.Result = result.Result;
                    }
                    else
                    {
                        throw new Exception(MessageResource.Correction_Tool_Is_Not_Installed);
                    }
                }
                // Sending to analysis also requires the destination to exist as a directory. That
                // result is combined with the earlier path check, so either one failing makes the
                // result false.
                if ((actions & PostProcessAction.AnalysisMessageSend) == PostProcessAction.AnalysisMessageSend)
                {
                    result.Result &= Directory.Exists(destination);
                    // A null protocolNameList here throws in the foreach, and the catch then
                    // reports a failed result.
                    foreach (string name in protocolNameList)
                    {
                        // Each name must resolve to at least one AnalysisSoftInfo. The first name
                        // that does not resolve sets Result to false and ends the loop.
                        IEnumerable<AnalysisSoftInfo> infoList = GetAnalysisSoftInfoFromProtocolName(name);
                        if (infoList == null || infoList.Count() < 1)
                        {
                            this.CollectProtocols();
                        }
                        if (infoList != null && infoList.Count() > 0)
                        {
                            result.Result = result.Result;
                        }
                        else
                        {
                            result.Result = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Message = ex.Message;
                result.Exception = ex;
                // Validation errors are logged as well as returned, so callers do not need to log
                // them again.
                LogAccessWrapper.WriteLogFile(MessageResource.Validation_Parameter_Error, ex);
            }
            return result;
        }
        /// <summary>
        /// ValidateParameterメソッドの引数がパラメータオブジェクトにかわっただけのメソッド
        /// </summary>
        /// <param name="cvPPParam">CVPPParamオブジェクト</param>
        /// <returns>バリデートが成功したかどうか</returns>
        public ResultObj ValidateParameter(CVPPParameter cvPPParam)
        {
            // Same flow as the obsolete overload, except that the destination is always checked,
            // with no FileOperation flag required, and data registration is checked last.
            ResultObj result = new ResultObj { Result = false };
            try
            {
                // The log line is built from the action text and the destination, plus the
                // registration and protocol details only when those features are enabled.
                string protolNameString = cvPPParam.GetActionText()
                                          + ", " + cvPPParam.DestinationPath;

                if (cvPPParam.PerformDataRegistration)
                {
                    protolNameString += string.Format(", DataRegistration=({0}, {1})", cvPPParam.DataRegistration.ServerHostName, cvPPParam.DataRegistration.LogonUserName);
                }

                if (cvPPParam.PerformAutoAnalysis)
                {
                    protolNameString += string.Format(", AnalysisProtocol=({0})", string.Join(",", cvPPParam.AnalysisProtocolList.ToArray()));
                }

                LogAccessWrapper.WriteLogFile(
                    Db.Level.INFO,
                    "Validate Parameter::" + protolNameString);

                // destinationのドライブの存在確認
                // ディスクスペースの存在確認
                result.Result = DiskChecker.IsAccessPath(cvPPParam.DestinationPath);

                if (cvPPParam.PerformImageCorrection)
                {
                    if (ICTAccessor.Instance.IsInstalled)
                    {
                        result.Result = result.Result;
                    }
                    else
                    {
                        throw new Exception(MessageResource.Correction_Tool_Is_Not_Installed);
                    }
                }
                // Requires the destination to be an existing directory and every protocol name to
                // resolve. Evaluation stops at the first name with no match.
                if (cvPPParam.PerformAutoAnalysis)
                {
                    result.Result &= Directory.Exists(cvPPParam.DestinationPath);
                    foreach (string name in cvPPParam.AnalysisProtocolList)
                    {
                        IEnumerable<AnalysisSoftInfo> infoList = GetAnalysisSoftInfoFromProtocolName(name);
                        if (infoList == null || infoList.Count() < 1)
                        {
                            CollectProtocols();
                        }
                        if (infoList != null && infoList.Count() > 0)
                        {
                            result.Result = result.Result;
                        }
                        else
                        {
                            result.Result = false;
                            break;
                        }
                    }
                }

                // ValidateDataRegistration reports a failure only by throwing, so a failed
                // registration check reaches the catch below and turns Result to false.
                if (cvPPParam.PerformDataRegistration)
                {
                    ValidateDataRegistration(cvPPParam.DestinationPath, cvPPParam.DataRegistration);
                }
            }
            catch (Exception ex)
            {
                result.Result = false;
                result.Message = ex.Message;
                result.Exception = ex;
                LogAccessWrapper.WriteLogFile(MessageResource.Validation_Parameter_Error, ex);
            }
            return result;
        }
        /// <summary>
        /// 後処理リストを取得します。
        /// </summary>
        public List<TargetFolder> GetWorkList()
        {
            // The list is read under the same lock the worker uses, so it is not read in the
            // middle of an update from the worker.
            lock (sync_objct)
            {
                return workListController.GetWorkList();
            }
        }
        /// <summary>
        /// 正常に後処理が終了していないジョブを取得します。
        /// </summary>
        public List<TargetFolder> GetErrorOrAbortJob()
        {
            lock (sync_objct)
            {
                return workListController.GetErrorOrAbortJob();
            }
        }
        /// <summary>
        /// 次の処理するジョブを取得します。優先度の高い順から取得します。
        /// </summary>
        public TargetFolder GetNextWorkItem()
        {
            // Also wired as the worker's GetWorkingPostProcessFunc, so the worker and outside
            // callers go through the same locked path.
            lock (sync_objct)
            {
                return workListController.GetNextWorkItem();
            }
        }
        /// <summary>
        /// 処理中の後処理を削除する
        /// </summary>
        public void RemoveWorkingPostProcess(TargetFolder target)
        {
            // Wired as the worker's RemoveWorkingPostProcessAction.
            lock (sync_objct)
            {
                this.workListController.RemoveWorkItem(target);
            }
        }
        /// <summary>
        /// 処理中の後処理に中止要求を出します。
        /// </summary>
        public void AbortWorkItem()
        {
            lock (sync_objct)
            {
                // An abort is requested only while a job is actually running. AbortWorkItems
                // further down asks the worker without this check.
                if (workListController.Model.WorkingPostProcess != null)
                {
                    postProcessWorker.Abort();
                }
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// 後処理リストのステータスを更新する
        /// </summary>
        private void UpdateWorkItemStatusToPostProcess(TargetFolder target)
        {
            lock (sync_objct)
            {
                // Wired as the worker's UpdateWorkItemAction.
                this.workListController.UpdateWorkItemStatus(target);
            }
        }
        /// <summary>
        /// Called by the worker when a job starts. It records the job as working with progress
        /// reset to zero, then announces the start after the lock is released.
        /// </summary>
        private void SetWorkingPostProcess(PostProcess postProcess)
        {
            lock (sync_objct)
            {
                model.WorkingPostProcess = postProcess;
                model.WorkingJobProgressValue = 0m;
            }

            CommandBase.Instance.StartPostProcess(postProcess);
        }
        /// <summary>
        /// Called by the worker when a job ends. It clears the working job and its progress, then
        /// announces the end outside the lock.
        /// </summary>
        private void ResetWorkingPostProcess(PostProcess postProcess)
        {
            lock (sync_objct)
            {
                model.WorkingPostProcess = null;
                model.WorkingJobProgressValue = 0m;
            }

            CommandBase.Instance.EndPostProcess(postProcess);
        }
        /// <summary>
        /// A null value keeps the last stored progress but still forwards the message, as long as a
        /// job is marked as working.
        /// </summary>
        private void SetProgressValue(decimal? value, string message)
        {
            lock (sync_objct)
            {
                if (value.HasValue)
                {
                    model.WorkingJobProgressValue = value.Value;
                }

                // Progress is broadcast only while a job is running. Once ResetWorkingPostProcess
                // has cleared the job, later updates are only stored.
                if (model.WorkingPostProcess != null)
                {
                    CommandBase.Instance.ProgressChange(
                        model.WorkingPostProcess.Key,
                        model.WorkingJobProgressValue,
                        message);
                }
            }
        }
        #endregion

        #region Thread Start/Terminate
        public void StartCheckPostProcess()
        {
            // The flag passed to Run is true only when the model is suspended and the suspend mode
            // is ThreadSuspend.
            postProcessWorker.Run(model.IsSuspend && Model.SuspendMode == SuspendMode.ThreadSuspend);
        }
        public void ExitCheckPostProcess()
        {
            postProcessWorker.Exit();
        }
        public void TerminateInWork()
        {
            postProcessWorker.TerminateInWork();
        }

        /// <summary>
        /// The worker is shut down only when it is not running a job. In that case it is first
        /// marked to terminate and then exited after the lock is released. Otherwise nothing
        /// happens and the method returns false.
        /// </summary>
        public bool TryExitPostProcess()
        {
            bool result = false;
            lock (sync_objct)
            {
                if (!postProcessWorker.DoWorkingJob)
                {
                    result = true;
                    postProcessWorker.TerminateInWork();
                }
            }

            if (result)
            {
                postProcessWorker.Exit();
            }

            return result;
        }
        #endregion

        #region 処理中指令放送、AbortJobbRequest

        /// <summary>
        /// Returns a snapshot taken under the lock, so the job and its progress come from the same
        /// moment. Message is always null.
        /// </summary>
        public WorkingPostProcessInfo GetWorkingPostProcessInfo()
        {
            WorkingPostProcessInfo info;
            lock (sync_objct)
            {
                info = new WorkingPostProcessInfo();
                info.PostProcess = model.WorkingPostProcess;
                info.ProgressValue = model.WorkingJobProgressValue;
                info.Message = null;
            }

            return info;
        }

        public void AbortWorkItems()
        {
            lock (sync_objct)
            {
                postProcessWorker.Abort();
            }
        }
        #endregion

        #region 一時停止、再開

        /// <summary>
        /// Resets the given items to the waiting status None, leaving out the job that is currently
        /// running and items that are already None.
        /// </summary>
        public void SetWaitingStatus_FromWorkList(List<TargetFolder> list)
        {
            lock (sync_objct)
            {
                // WorkListによる一覧作成
                List<TargetFolder> temp = new List<TargetFolder>(list);
                // The loop goes over the caller's list while removing from the copy, so removing
                // items does not disturb the enumeration.
                foreach (TargetFolder target in list)
                {
                    PostProcess process = this.workListController.Model.WorkingPostProcess;
                    // The running job is matched by Key and skipped with a warning in the log, so
                    // its status is not changed while it is being processed.
                    if (process != null && process.Key == target.Key)
                    {
                        LogAccessWrapper.WriteLog(
                            Welbetor.LS.CVPP.CVPPUtil.Logger.Level.WARN, "Skip Change Status",
                            MessageResource.This_Item_Is_Working + ":" + process.InputPath);
                        temp.Remove(target);
                        continue;
                    }
                    else
                    {
                        if (target.Status == StatusEnum.None)
                        {
                            temp.Remove(target);
                            // 処理中ではない　かつ　ステータスがWaitingならば、
                            // リストから除外する
                            continue;
                        }
                    }
                }

                // 直接取得したリストで、処理を行う
                this.workListController.UpdateWorkItemStatus(temp, StatusEnum.None);
            }
        }
        /// <summary>
        /// Removes the given items from the work list, except the one whose Key matches the running
        /// job, which is skipped with a warning.
        /// </summary>
        public void RemoveWorkList(List<TargetFolder> list)
        {
            lock (sync_objct)
            {
                // WorkListによる一覧作成
                List<TargetFolder> temp = new List<TargetFolder>(list);
                foreach (TargetFolder target in list)
                {
                    PostProcess process = this.workListController.Model.WorkingPostProcess;
                    if (process != null && process.Key == target.Key)
                    {
                        temp.Remove(target);
                        LogAccessWrapper.WriteLog(
                            Welbetor.LS.CVPP.CVPPUtil.Logger.Level.WARN, "Skip Removing",
                            MessageResource.This_Item_Is_Working + ":" + process.InputPath);
                        continue;
                    }
                }

                // 直接取得したリストで、処理を行う
                this.workListController.RemoveWorkItem(temp);
            }
        }
        public bool Suspend()
        {
            bool result = true;
            lock (sync_objct)
            {
                // Suspension nests. Only the call that finds the counter at zero applies the mode,
                // and every call increments the counter. For example, two Suspend calls leave the
                // counter at 2 with one actual suspension.
                this.LogAccessWrapper.WriteLogFile(Db.Level.INFO, string.Format("Suspend method is called. Current suspend counter={0}", model.SuspendCounter));

                if (model.SuspendCounter <= 0)
                {
                    // 実際に一時停止処理を行う
                    model.IsSuspend = true;

                    // BackgroundSuspend keeps the worker running at background priority and marks
                    // it so that Busy is reported as BackgroundBusy. ThreadSuspend stops the
                    // worker instead.
                    if (this.Model.SuspendMode == SuspendMode.BackgroundSuspend)
                    {
                        // バックグラウンド動作
                        result = this.ChangePriority(WinAPI.ProcessPriorityEnum.MODE_BACKGROUND_BEGIN,
                            PriorityEnum.BelowNormal);
                        postProcessWorker.IsBackgroundBusy = true;
                    }
                    else if (this.Model.SuspendMode == SuspendMode.ThreadSuspend)
                    {
                        // スレッド一時停止
                        result = this.Stop_Thread();
                    }
                    this.LogAccessWrapper.WriteLogFile(Db.Level.INFO, string.Format("Suspend procedure was done. result={0}", (result) ? "Success" : "Failed"));

                    // CommandBaseのイベントを発生させる(エラー時でもここで通知する)
                    CommandBase.Instance.EffectiveSuspendMode();
                }
                else
                {
                    this.LogAccessWrapper.WriteLogFile(Db.Level.INFO, string.Format("Suspend procedure was skipped. Current suspend counter={0}", model.SuspendCounter));
                }

                // カウンターを増やして返却
                model.SuspendCounter++;

                return result;
            }
        }
        /// <summary>
        /// Clears every nested suspend at once and resumes immediately, whatever the counter is.
        /// </summary>
        public bool ResumeForcibly()
        {
            lock (sync_objct)
            {
                this.LogAccessWrapper.WriteLogFile(Db.Level.INFO, string.Format("ResumeForcibly method is called. Current suspend counter={0}", model.SuspendCounter));

                return this.Resume(true);
            }
        }
        public bool Resume()
        {
            lock (sync_objct)
            {
                // Undoes one Suspend. The actual resume happens only when the counter reaches
                // zero.
                return this.Resume(false);
            }
        }
        /// <param name="forciblyResume"></param>
        private bool Resume(bool forciblyResume)
        {
            bool result = true;

            this.LogAccessWrapper.WriteLogFile(Db.Level.INFO, string.Format("Resume method is called. Current suspend counter={0}", model.SuspendCounter));

            // A resume without a pending suspend does nothing and returns true. The counter is
            // clamped to zero so it never goes negative.
            if (model.SuspendCounter <= 0)
            {
                // 予期せず再開処理が呼ばれたので、カウンターを0にして帰る
                model.SuspendCounter = 0;
                return result;
            }

            if (forciblyResume)
            {
                // 強制的に再開処理を行うので、カウンタをクリア
                model.SuspendCounter = 0;
            }
            else
            {
                model.SuspendCounter--;
            }

            if (model.SuspendCounter <= 0)
            {
                // Undoes whichever mode is currently selected: normal priority and clearing the
                // background flag, or restarting the worker thread.
                if (this.Model.SuspendMode == SuspendMode.BackgroundSuspend)
                {
                    // バックグラウンド動作解除
                    result = this.ChangePriority(WinAPI.ProcessPriorityEnum.NORMAL_PRIORITY_CLASS,
                        PriorityEnum.Normal);
                    postProcessWorker.IsBackgroundBusy = false;
                }
                else if (this.Model.SuspendMode == SuspendMode.ThreadSuspend)
                {
                    // スレッド再開
                    result = this.Resume_Thread();
                }

                // ここに来たら実際に再開処理を行う
                this.LogAccessWrapper.WriteLogFile(Db.Level.INFO, string.Format("Resuming procedure was done. result={0}", (result) ? "Success" : "Failed"));
                // Cleared whether or not the priority change or thread resume succeeded. The
                // end-of-suspend event is raised in both cases as well.
                this.model.IsSuspend = false;

                
                // 処理成功、失敗に関わらず、一時停止解除イベントを通知する
                CommandBase.Instance.UnEffectiveSuspendMode();
            }
            else
            {
                this.LogAccessWrapper.WriteLogFile(Db.Level.INFO, string.Format("Resuming procedure was skipped. Current suspend counter={0}", model.SuspendCounter));
            }

            return result;
        }

        #endregion

        #region 共通

        public bool ChangeDefaultPostProcess(string path, out string message)
        {
            lock (sync_objct)
            {
                // A null or empty path unregisters the default, so the single-argument AddJob
                // refuses jobs until a new default is set.
                if (path == null || path == "")
                {
                    this.Model.DefaultPostProcessParameter = null;
                    this.Model.DefaultPostProcessParameterPath = null;
                }
                else
                {
                    // On a failed load the previous default stays in place and the reader's error
                    // text is returned.
                    var param = this.ReadPostProcessParameter(path, out message);
                    if (param == null) { return false; }

                    this.Model.DefaultPostProcessParameter = param;
                    this.Model.DefaultPostProcessParameterPath = path;
                }
                message = MessageResource.Success;
                return true;
            }
        }
        public bool ChangeSuspendMode(SuspendMode mode)
        {
            bool result = true;
            // Checked before taking the lock. An unsupported background mode throws rather than
            // returning false.
            if (mode == SuspendMode.BackgroundSuspend
                && !JobControllerParameter.UsingBackgroundPriority())
            {
                throw new ArgumentException(MessageResource.Not_Available_BackgroundMode);
            }

            lock (sync_objct)
            {
                if (this.model.SuspendMode != mode)
                {
                    // While no suspend is in effect, only the mode is recorded, and it takes
                    // effect at the next Suspend.
                    if (this.model.SuspendCounter > 0)
                    {
                        // 現在一時停止処理が効いている状態なので、効いているやり方を変更する。
                        if (mode == SuspendMode.BackgroundSuspend)
                        {
                            postProcessWorker.IsBackgroundBusy = true;
                            result = this.ChangePriority(
                                WinAPI.ProcessPriorityEnum.MODE_BACKGROUND_BEGIN,
                                PriorityEnum.BelowNormal);
                            result = result && this.Resume_Thread();
                        }
                        else if (mode == SuspendMode.ThreadSuspend)
                        {
                            postProcessWorker.IsBackgroundBusy = false;
                            result = this.Stop_Thread();
                            result = result && this.ChangePriority(
                                WinAPI.ProcessPriorityEnum.NORMAL_PRIORITY_CLASS,
                                PriorityEnum.Normal);
                        }
                    }

                    this.model.SuspendMode = mode;
                }

                return result;
            }
        }
        #endregion

        #region Private  (User mode process)

        /// <summary>
        /// Always reports success. The worker's Stop returns nothing that could be checked.
        /// </summary>
        private bool Stop_Thread()
        {
            this.postProcessWorker.Stop();
            return true;
        }
        private bool Resume_Thread()
        {
            this.postProcessWorker.Resume();
            return true;
        }
        /// <summary>
        /// Priority切り替え
        /// </summary>
        private bool ChangePriority(WinAPI.ProcessPriorityEnum newPriority, PriorityEnum ictPriority)
        {
            // Ends background processing mode before any other priority class is set, so the
            // process leaves that mode when moving to a new priority.
            if (model.Priority == WinAPI.ProcessPriorityEnum.MODE_BACKGROUND_BEGIN)
            {
                WinAPI.SetPriorityClass(WinAPI.ProcessPriorityEnum.MODE_BACKGROUND_END);
            }

            // The model's priority is recorded and the correction tool's priority is changed even
            // when SetPriorityClass fails. Only the returned value shows the failure.
            var result = WinAPI.SetPriorityClass(newPriority);
            this.model.Priority = newPriority;
            ICTAccessor.Instance.ChangePriority(ictPriority);
            return result;
        }
        #endregion

        #region Post process parameter

        /// <summary>
        /// Returns null and sets an error message when the file is missing or cannot be loaded. On
        /// success the message is Success. Any exception from Load is reduced to the same
        /// read-failure text.
        /// </summary>
        private PostProcessParameter ReadPostProcessParameter(string path, out string message)
        {
            if (!File.Exists(path))
            {
                message = MessageResource.Not_Exist_Post_Process_Parameter;
                return null;
            }

            PostProcessParameter param = null;
            try
            {
                param = PostProcessParameter.Load(path);
            }
            catch
            {
                message = MessageResource.Failed_Read_Of_Post_Process_Parameter;
                return null;
            }
            message = MessageResource.Success;

            return param;
        }
        #endregion

        #region Event

        /// <summary>
        /// Maps the worker's status onto the application status. Either argument may be null, and
        /// then its part is skipped.
        /// </summary>
        private void postProcessWorker_ChangeStatus(PostProcessWorkerStatus? obj, bool? isTerminateInWork)
        {
            if (obj.HasValue)
            {
                if (obj.Value == PostProcessWorkerStatus.Wait)
                {
                    this.StatusManager.Status = AppStatus.Waiting;
                }
                else if (obj.Value == PostProcessWorkerStatus.Pause)
                {
                    this.StatusManager.Status = AppStatus.Paused;
                }
                else if (obj.Value == PostProcessWorkerStatus.Stop)
                {
                    this.StatusManager.Status = AppStatus.Stopped;
                    this.LogAccessWrapper.WriteLog(Db.Level.INFO, MessageResource.Stoped_Post_Process_Engine, "");
                }
                else if (obj.Value == PostProcessWorkerStatus.Busy)
                {
                    // Busy is reported as BackgroundBusy while a background suspension has set
                    // IsBackgroundBusy.
                    this.StatusManager.Status = (postProcessWorker.IsBackgroundBusy)
                        ? AppStatus.BackgroundBusy
                        : AppStatus.Busy;
                }
            }
            if (isTerminateInWork.HasValue)
            {
                this.StatusManager.IsPostProcessTerminateInWork = isTerminateInWork.Value;
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Data Registration機能のバリデート
        /// </summary>
        /// <param name="destinationPath">CSV保存先パス</param>
        /// <param name="dParam">Data Registrationのパラメータ</param>
        private void ValidateDataRegistration(string destinationPath, Welbetor.LS.CVPP.MeasurementIPCModel.DataRegistrationParameter dParam)
        {
            // The client is disposed on every path, including the throws below.
            using (AgentClient client = new AgentClient())
            {
                // The agent is given the UNC form of the destination, and both forms are logged.
                string uncPath = Win32Wrapper.GetUniversalName(destinationPath);
                this.LogAccessWrapper.WriteLogFile(Db.Level.INFO, string.Format("The UNC name of the destination path=\"{0}\" (specified path=\"{1}\")", uncPath, destinationPath));
                
                // Blank host or user names are rejected before the agent is asked anything.
                if (string.IsNullOrWhiteSpace(dParam.ServerHostName))
                {
                    throw new Exception(MessageResource.CLInvalidServerName_Error);
                }
                if (string.IsNullOrWhiteSpace(dParam.LogonUserName))
                {
                    throw new Exception(MessageResource.CLInvalidLoginUserName_Error);
                }
                CLDataRegistrationResult result = client.CheckDataRegistration(uncPath, dParam.ServerHostName, dParam.LogonUserName);
                string errMsg = "";

                // Only OK passes. Every other status, including values not listed here, becomes an
                // exception with a matching message, which ValidateParameter turns into a failed
                // result.
                switch (result.Status)
                {
                    case CLDataRegistrationCheckStatus.NotRunning:
                        errMsg = MessageResource.CLAgentSoftNotRunning_Error;
                        break;
                    case CLDataRegistrationCheckStatus.NotLogin:
                        errMsg = MessageResource.CLAgentSoftNotLogin_Error;
                        break;
                    case CLDataRegistrationCheckStatus.ServerNameDoesNotMatch:
                        errMsg = MessageResource.CLServerNameDoesNotMatch_Error;
                        break;
                    case CLDataRegistrationCheckStatus.LoginUserNameDoesNotMatch:
                        errMsg = MessageResource.CLLoginUserNameDoesNotMatch_Error;
                        break;
                    case CLDataRegistrationCheckStatus.DestinationPathIsNotCLServer:
                        errMsg = MessageResource.CLDestinationPathIsNotCLServer_Error;
                        break;
                    case CLDataRegistrationCheckStatus.OK:
                        break;
                    default:
                        errMsg = "Unknown status";
                        break;
                }
                if (errMsg != "")
                {
                    throw new Exception(errMsg);
                }
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // The worker is exited before its callbacks are detached.
            postProcessWorker.Exit();
            
            // The worker's callbacks are set to null and the status handler is unsubscribed, so
            // the worker no longer reaches this controller's lock or model.
            this.postProcessWorker.GetWorkingPostProcessFunc = null;
            this.postProcessWorker.RemoveWorkingPostProcessAction = null;
            this.postProcessWorker.UpdateWorkItemAction = null;
            this.postProcessWorker.StartPostProcess = null;
            this.postProcessWorker.EndPostProcess = null;
            this.postProcessWorker.ProgressChange = null;
            this.postProcessWorker.ChangeStatus -= this.postProcessWorker_ChangeStatus;
            
            postProcessWorker.Dispose();

            // Suppresses finalization, so after an explicit Dispose the finalizer does not run the
            // teardown again.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
