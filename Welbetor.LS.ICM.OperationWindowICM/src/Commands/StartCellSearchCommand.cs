/*
 * Runs a one-shot Cell Search. CanExecute gates it on device, interlock, selection and protocol
 * state. Execute validates the settings, then, on the UI thread, rewrites the live measurement
 * protocol so that only the Cell Search post-process stays enabled, and starts the regular
 * recording command with a marker parameter. The command subscribes to the recording's
 * ExitRecording event; when recording ends, it restores the saved post-process list and user
 * folder name. If acquisition completed, a worker thread opens the newest analysis database,
 * records its folder in ImagingResult.xml and refreshes the chart and well views while a
 * cancelable wait dialog is shown. Status moves from Busy to Error or Idle, and ResultAtLast
 * carries the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class StartCellSearchCommand : ICommand, Model.Models.ICanExecutUpdate
    {
        /// <summary>
        /// Passed as the parameter of StartRecording.Execute, and recognised by
        /// UpdateValidParamOfCellSearchPostProcess, which leaves CellSearchPostProcess enabled only
        /// when this exact string is the parameter.
        /// </summary>
        public const string start_recording_command_parameter = "Acquire for Cell Search";
        /// <summary>
        /// Caption for every message box this command shows; end_act declares a local of the same
        /// name, so it refers to this one as StartCellSearchCommand.title.
        /// </summary>
        private const string title = "Cell Search";
        /// <summary>
        /// Backing field for CancelBtnPushed; it is read and written only through that locked
        /// property.
        /// </summary>
        private bool cancelBtnPushed;


        #region ICommand

        /// <summary>
        /// Starting with an empty handler lets RaiseCanExecuteChanged invoke the event without a
        /// null check.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, arg) => { };

        /// <summary>
        /// Setter-only dependency; CanExecute dereferences it, so it must be assigned before the
        /// command is queried.
        /// </summary>
        public Model.ViewModels.MeasurementContextViewModel MeasurementContextViewModel { private get; set; }

        /// <summary>
        /// MeasurementSetting and ProtocolProvider both resolve through this alias's Target, so it
        /// must also be set before CanExecute runs.
        /// </summary>
        public Model.Primitive.AliasObject<Model.Models.ProtocolProvider> MeasurementSettingArias { private get; set; }

        public MeasurementViewModel MeasurementViewModel { private get; set; }
        /// <summary>
        /// These expression-bodied properties look up the current singletons on every access rather
        /// than caching them, so they follow any later replacement of the main view model or
        /// experiment.
        /// </summary>
        private Models.ModelData.Schema.SystemSetting SystemSetting => MainViewModel.Current.SystemSetting;
        private ImagingProtocolProvider ProtocolProvider => MeasurementSettingArias.Target.Imaging;
        private StartRecordingCommand recCommand => MainViewModel.Current.MainCommands.StartRecording;
        private ImagingProtocol MeasurementSetting => MeasurementSettingArias.Target.Imaging.Protocol;
        private Experiment experiment => AppModel.CurrentInstance.Experiment;
        /// <summary>
        /// Returns false as soon as one gate fails, checking cheap state first; the final
        /// expression requires every listed condition to hold.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // Judging the state of the State machine is ready to accept this command
            if (this.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.Progress)
            {
                return false;
            }

            // Any channel that is not available disables the command.
            if (!MainViewModel.Current.ChannelAcquisitionSettingViewModel.IsAvailableAllChannel) return false;

            PostProcessList postprocessList = MainViewModel.Current.ProtocolProvider.MeasurementProtocol.PostProcessList;
            // A null list yields null; SingleOrDefault also throws if more than one
            // CellSearchPostProcess is present, so a usable protocol holds exactly one.
            CellSearchPostProcess cspp = postprocessList != null ? postprocessList.GetPostProcess(typeof(CellSearchPostProcess)).SingleOrDefault() as CellSearchPostProcess : null;
            if (cspp is null) return false;

            // With Auto Field on, one enabled, non-ignored well is enough, because fields are
            // generated from the map later; with it off, the command is only available when
            // StartRecording itself could run with the same parameter. Timelapse must be Normal,
            // and the analysis protocol name must be non-empty.
            return this.MeasurementViewModel.IsIdleAndConnected // Connected device in an IDLE state
                && MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared // No interlock
                && MeasurementContextViewModel.SelectedSampleContainer != null // Slide is select
                && MeasurementViewModel.CurrentObjectiveLens != null // Objective lens is available
                && !MainViewModel.Current.MapViewModel.HasFieldSizeError // Imaging field is available
                && experiment.CurrentMeasurement.ImagingProtocol.Protocol.ChannelList.Where(val => CellSearchPostProcess.IsCellSearchExecutable(val)).Count() > 0 // At least one acquisition channel is enabled. 
                && MeasurementSetting.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal // TimeLaps is not available
                && cspp.ProtocolPath?.Name != null && cspp.ProtocolPath.Name != ""  // Analysis protocol is selected
                && (cspp.MeasureParameter.IsAutoField
                    ? experiment.CurrentMeasurement.ImagingProtocol.Protocol.Wells.Any(well => (well.IsEnabled && !well.IsIgnore)) // 「Auto Field」のチェックがonでも一つ以上のWell（well.IsIgnore: Exclude From List で一つも選択されていない場合はボタンdisabled）
                    : MainViewModel.Current.MainCommands.StartRecording.CanExecute(parameter));
        }

        #endregion

        #region ICanExecutUpdate
        public void RaiseCanExecuteChanged()
        {
            // Called by whoever tracks the state that CanExecute reads, so bound buttons re-query
            // it.
            CanExecuteChanged(this, EventArgs.Empty);
        }

        #endregion


        #region Methods

        /// <summary>
        /// Exposes the single CommandResult instance, which Execute resets at the start of each run
        /// and later steps update in place.
        /// </summary>
        internal CommandResult ResultAtLast => isResultAtLast;

        private CommandResult isResultAtLast = new CommandResult();
        /// <summary>
        /// Holds the experiment's user folder name while recording runs under the objective's
        /// product name; end_act writes it back.
        /// </summary>
        private string TempUserText { get; set; }
        /// <summary>
        /// Snapshot taken in SetupMesForCellSearch before post-processes are toggled;
        /// RestorePostProcess copies it back into the live list.
        /// </summary>
        private PostProcessList TempPostProcessList { get; set; }

        public void Execute(object parameter)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter ?? "").ToString(),
            });

            // When the interlock check reports a blocking condition, the command stops before
            // touching Status or ResultAtLast.
            if (StartRecordingCommand.CheckInterlock(this.GetType()))
            {
                return;
            }

            // Busy is set before the remaining checks, so each early exit below sets Error to
            // leave that state.
            Status = CellSearchStatus.Busy;
            ResultAtLast.Reset();

            if (!experiment.IsMeasurementFolderReady(false))
            {
                Status = CellSearchStatus.Error;
                ResultAtLast.UpdateResult(CommandResultType.Error, $"Measurement folder is not ready.");
                return;
            }

            // ValidateParameter records its own error in ResultAtLast and Status, so this return
            // needs nothing more.
            if (!ValidateParameter(MainViewModel.Current.ProtocolProvider.MeasurementProtocol))
                return;

            Action action = () =>
            {
                // Whatever thread RunActionWithDialogMessage runs the action on, Dispatcher.Invoke
                // puts Execute_Main on the UI thread. An exception there is only logged; this
                // catch does not change Status or ResultAtLast.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        Execute_Main(parameter);
                    }
                    catch (Exception e)
                    {
                        FrameWorkService.Provider.Current.WriteLog(new TraceLog()
                        {
                            ClassName = this.GetType().ToString(),
                            MethodName = "Execute()",
                            Information = e.ToString(),
                        });
                    }

                });
            };

            // The preparing message is shown while the action runs.
            MainViewModel.Current.RunActionWithDialogMessage(action, Resources.MSG_CellSearch_PreparingForCellSearch, true);
        }

        public CellSearchStatus Status { get; set; }

        private void Execute_Main(object parameter)
        {
            // Clears the analysis protocol before the imaging settings are rewritten for Cell
            // Search.
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.AnalysisProtocol = null;

            // Cell Search用にImagingProtocol情報書き換え
            SetupMesForCellSearch(MainViewModel.Current.ProtocolProvider.MeasurementProtocol);

            // GUIへ反映
            var cloneMes = MainViewModel.Current.ProtocolProvider.MeasurementProtocol.Clone() as MeasurementProtocol;
            // A clone, not the live protocol object, is handed to the GUI loader, so the live
            // protocol and the instance shown in the GUI are separate objects.
            MainViewModel.Current.MenuCommands.LoadMeasurementProtocolFromInstance(cloneMes, true, true);

            // Re-checked after the protocol rewrite, because the rewrite can change what
            // StartRecording accepts.
            if (MainViewModel.Current.MainCommands.StartRecording.CanExecute(parameter))
            {
                // The recording folder name becomes the first objective's product name, or an
                // empty string when the list is empty.
                var Target = MeasurementSetting.ObjectiveList.FirstOrDefault();
                TempUserText = experiment.UserFolderName;
                experiment.UserFolderName = Target != null ? Target.ProductInformation.Name : "";

                // Subscribes before Execute, so the exit notification for this recording is not
                // missed.
                AddEvent();
                MainViewModel.Current.MainCommands.StartRecording.Execute(start_recording_command_parameter);
                // On an immediate error, the exit handler is called directly; it copies the
                // recording result, unsubscribes, restores the post-processes and finishes through
                // the cancel path when the acquisition has not completed.
                if (MainViewModel.Current.MainCommands.StartRecording.ResultAtLast.Result == CommandResultType.Error)
                {
                    Status = CellSearchStatus.Error;
                    StartRecording_ExitRecording();
                }
            }
            else
            {
                // 戻す
                RestorePostProcess();
                Status = CellSearchStatus.Error;
                ResultAtLast.UpdateResult(CommandResultType.Error, $"The measurement cannot be executed.");
            }
        }

        /// <summary>
        /// Mutates the given protocol in place: optionally regenerates fields for Auto Field,
        /// forces a single timelapse iteration and disables soft focus. It enables only
        /// post-processes whose exact runtime type is CellSearchPostProcess and disables all
        /// others.
        /// </summary>
        private void SetupMesForCellSearch(MeasurementProtocol mes)
        {
            ImagingProtocol imaging = mes.ImagingProtocol;
            // ValidateParameter has already required exactly one CellSearchPostProcess, so this is
            // not null here.
            CellSearchPostProcess cellSearchSetting = mes.PostProcessList.GetPostProcess(typeof(CellSearchPostProcess)).SingleOrDefault() as CellSearchPostProcess;

            if (cellSearchSetting.MeasureParameter.IsAutoField)    // Auto Fieldを行うかどうか
            {
                // Auto Field用の設定
                imaging.Wells.UsesSameSettingParWell = true;
                MainViewModel.Current.MapViewModel.RemoveAllAreaCommand.Execute(null);  // 現在のエリア/フィールドと一旦全削除
                // Areas are cleared immediately above and cleared again inside SetAutoField before
                // new ones are added.
                SetAutoField(imaging, cellSearchSetting.MeasureParameter);
            }

            imaging.TimelapsSetting.Iteration = 1;
            imaging.FocusSetting.IsSoftFocusEnabled = false;

            // ポストプロセスの設定
            TempPostProcessList = mes.PostProcessList.Clone() as PostProcessList; // 戻す用に保存

            foreach (PostProcess proceess in mes.PostProcessList)
            {
                // The check uses an exact type comparison, so a subclass of CellSearchPostProcess
                // would be disabled.
                proceess.ChangeValidPostProcess(proceess.GetType() == typeof(CellSearchPostProcess));
            }

            // ChartViewParameter設定
            SaveMeasurementProtocolCommand.SetCellSamplingProtocolInfo(mes, false);
        }

        /// <summary>
        /// Limits apply only when UsingLimitOfField is set; otherwise both are null and the map
        /// decides the field count. One area per returned field is created, and each area's first
        /// field is replaced by the map field at the same index.
        /// </summary>
        private void SetAutoField(ImagingProtocol imaging, CellSearchMeasureParameter parameter)
        {
            int? colLimit = parameter.UsingLimitOfField ? (int?)parameter.ColumnLimit : null;
            int? rowLimit = parameter.UsingLimitOfField ? (int?)parameter.RowLimit : null;
            List<Field> fields = MainViewModel.Current.MapViewModel.MapSetViewModel.GetMapbasedFields(colLimit, rowLimit);

            // 既存の設定を削除して，FieldOverviewで指定されたフィールド数に合わせて新設，Fieldも設定
            MainViewModel.Current.MapViewModel.RemoveAllAreaCommand.Execute(null);
            // Executes the add command once per map field; for example, 6 fields lead to 6
            // executions.
            for (int i = 0; i < fields.Count; i++)
            {
                MainViewModel.Current.FieldOverViewModel.AddOneFieldForRecCommand.Execute(null); // FieldOverViewに表示される
            }

            // ImagingProtocolのFieldを設定
            for (int i = 0; i < imaging.CurrentWell.Areas.Count; i++)
            {
                // The loop runs over the current well's areas and indexes fields at the same
                // position, so it needs at least as many fields as there are areas.
                imaging.CurrentWell.Areas[i].Fields[0] = fields[i];
            }
        }


        private void AddEvent()
        {
            // Each subscription is paired with RemoveEvent in StartRecording_ExitRecording, so one
            // recording triggers this handler once.
            recCommand.ExitRecording += StartRecording_ExitRecording;
        }

        private void RemoveEvent()
        {
            recCommand.ExitRecording -= StartRecording_ExitRecording;
        }

        /// <summary>
        /// Copies the recording outcome into ResultAtLast, unsubscribes and restores the
        /// post-processes before deciding the rest. A recording that did not complete, or a stopped
        /// post-process, ends at once as Cancel; otherwise the analysis runs behind a modal wait
        /// dialog.
        /// </summary>
        private void StartRecording_ExitRecording()
        {
            CommandResult recResult = MainViewModel.Current.MainCommands.StartRecording.ResultAtLast;
            this.ResultAtLast.UpdateResult(recResult.Result, recResult.Message);

            // イベント解除
            RemoveEvent();

            // 保存していたポストプロセス情報に戻す
            RestorePostProcess();

            // Shared finish for both paths: restores the user folder name, reports Completed only
            // for Succeed and Canceled for Cancel or Error, then sets Status back to Idle.
            Action<CellSearchResult> end_act = (CellSearchResult result) =>
                {
                    experiment.UserFolderName = TempUserText;
                    string title = Resources.MSG_CellSearch_Completed;
                    if (result.Status != CellSearchResult.ResultPattern.Succeed)
                    {
                        title = Resources.MSG_CellSearch_Canceled;
                    }
                    MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, title, StartCellSearchCommand.title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, isModal: true);
                    Status = CellSearchStatus.Idle;
                };

            {
                // Null and false are both treated as not completed.
                bool? hasCompleted = MainViewModel.Current.MeasurementContextViewModel.Source.HasCompleted;
                bool isStop = AppModel.CurrentInstance.PostprocessProvider.IsStop;
                //取得中止
                if (hasCompleted != true || isStop)
                {
                    end_act(new CellSearchResult() { Status = CellSearchResult.ResultPattern.Cancel });
                    return;
                }
            }

            // 取得完了
            CVMessageDialog msgdlg = new CVMessageDialog
            {
                Title = "Analyzing image for Cell Search",
                Message = "Please wait without any operation during processing.",
                Buttons = new EDialogButton[] { EDialogButton.Cancel },
                Owner = Application.Current.MainWindow,
                Topmost = false
            };
            // Started before ShowDialog so that the closed callback is attached first; the method
            // returns at its first await, and its continuation closes the dialog.
            CreateCellSearchResultAsync(msgdlg, end_act);

            // Blocks here until the dialog is closed, either by the user or by the finally in
            // CreateCellSearchResultAsync.
            msgdlg.ShowDialog();
        }

        /// <summary>
        /// 保存していたポストプロセスを戻す
        /// </summary>
        private void RestorePostProcess()
        {
            // The copy is skipped when the live list is null, but the list view is refreshed
            // either way.
            if (MainViewModel.Current.ProtocolProvider.MeasurementProtocol.PostProcessList != null)
            {
                MainViewModel.Current.ProtocolProvider.MeasurementProtocol.PostProcessList.CopyValue(TempPostProcessList);
            }
            // Dispatcher.Invoke runs the refresh synchronously, whether the caller is on the UI
            // thread or another thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainViewModel.Current.PostprocessListViewModel.PostProcessList_UpdatePostprocessEvent();
            });
        }

        #region Check

        /// <summary>
        /// The &amp;&amp; chain stops at the first failed check, so message keeps that check's
        /// text. The order is: CellPathfinder availability, the analysis protocol, then objective
        /// lens. A failure is logged and stored in ResultAtLast, and Status becomes Error.
        /// </summary>
        private bool ValidateParameter(MeasurementProtocol mes)
        {
            bool isValid = true;
            string message = null;

            isValid = isValid && CheckAvailableCellPathfinder(out message);
            // Single throws unless exactly one CellSearchPostProcess exists; CanExecute has
            // already required that.
            CellSearchPostProcess cellSearchSetting = mes.PostProcessList.GetPostProcess(typeof(CellSearchPostProcess)).Single() as CellSearchPostProcess;
            isValid = isValid && CheckProtocol(cellSearchSetting, out message);
            // Cell Search用にImagingProtocol情報書き換え前に判定
            isValid = isValid && CheckObjectiveLens(mes.ImagingProtocol.ObjectiveList, cellSearchSetting, out message);

            if (!isValid)
            {
                FrameWorkService.Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = this.GetType().ToString(),
                    MethodName = "Execute()",
                    Information = message,
                });
                ResultAtLast.UpdateResult(CommandResultType.Error, message);
                Status = CellSearchStatus.Error;
            }

            return isValid;
        }

        /// <summary>
        /// Channelのチェック
        /// </summary>
        private bool CheckChannel(ChannelList channelList, out string message)
        {
            bool isValid = true;
            message = null;

            // 撮像Channelが複数あるかのチェック
            if (channelList.Count > 1)
            {
                string msg = Resources.MSG_CellSearch_ChChanged;
                if (MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, msg, title, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.OK) != MessageBoxResult.OK)
                {
                    isValid = false;
                    message = Resources.MSG_CellSearch_CanceldByChCheck;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Objective Lensのチェック
        /// </summary>
        private bool CheckObjectiveLens(List<ObjectiveLens> lensList, CellSearchPostProcess cellSearchSetting, out string message)
        {
            bool isValid = true;
            message = null;

            // Warns only with Auto Field on, no field limit, and a lens above 10x; for example, a
            // 20x lens prompts, while 10x does not. OK continues, and any other answer fails
            // validation.
            if (cellSearchSetting.MeasureParameter.IsAutoField
                && cellSearchSetting.MeasureParameter.UsingLimitOfField == false
                && lensList.Any(item => item.Magnification > 10))
            {
                string msg = Resources.MSG_CellSearch_ObjectiveLens;
                if (MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, msg, title, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.OK) != MessageBoxResult.OK)
                {
                    isValid = false;
                    message = Resources.MSG_CellSearch_CanceldByObjectiveLens;
                }
            }

            return isValid;
        }

        private bool CheckProtocol(CellSearchPostProcess cellSearchSetting, out string message)
        {
            // Item1 is the pass flag and Item2 the message; the message is copied out even on
            // success.
            var result = AppModel.CurrentInstance.PostprocessProvider.ValidationCellSearchPostProcess(cellSearchSetting);
            message = result.Item2;
            if (!result.Item1)
            {
                MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
            }
            return result.Item1;
        }

        private bool CheckAvailableCellPathfinder(out string message)
        {
            // Same Item1/Item2 pattern; the error box is shown here, and ValidateParameter logs
            // and stores the message.
            var result = AppModel.CurrentInstance.PostprocessProvider.CheckAvailableCellPathfinder(false);
            message = result.Item2;
            if (!result.Item1)
            {
                MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
            }

            return result.Item1;
        }

        #endregion

        private Object obj = new Object();
        /// <summary>
        /// Written on the UI thread by the dialog callback and read on the worker thread in
        /// UpdateView and in the catch handlers, hence the lock.
        /// </summary>
        public bool CancelBtnPushed
        {
            get
            {
                lock(obj)
                {
                    return cancelBtnPushed;
                }
            }
            set
            {
                lock(obj)
                {
                    cancelBtnPushed = value;
                }
            }
        }

        /// <summary>
        /// async void: the caller does not await it, and every outcome is delivered through
        /// completedAct in the finally. The AutoResetEvent links the dialog's closed callback to
        /// the worker, so the callback cannot return before the worker has finished.
        /// </summary>
        private async void CreateCellSearchResultAsync(CVMessageDialog msgdlg, Action<CellSearchResult> completedAct)
        {
            CellSearchResult result = new CellSearchResult();
            CancelBtnPushed = false;
            using (AutoResetEvent are = new AutoResetEvent(false))
            {
                // Cancel or Close counts as cancellation only while the result is not yet Succeed.
                // WaitOne then holds the UI thread until the worker signals; when the finally
                // closes the dialog, the worker has already signalled.
                msgdlg.ClosedCallbackDelegate = (sender, selectedBtn) => {
                    if (result.Status != CellSearchResult.ResultPattern.Succeed)
                    {
                        if (selectedBtn == EDialogButton.Cancel || selectedBtn == EDialogButton.Close)
                        {
                            CancelBtnPushed = true;
                        }
                    }
                    are.WaitOne();
                };
                Action act = () =>
                {
                    try
                    {
                        // False (no analysis folder found) maps to Error; an exception skips this
                        // assignment and surfaces at the await below.
                        bool bRslt = CreateAnalysisData();
                        result.Status = bRslt ? CellSearchResult.ResultPattern.Succeed : CellSearchResult.ResultPattern.Error;
                    }
                    finally
                    {
                        // The signal is raised whether CreateAnalysisData returns or throws, so a
                        // waiting callback is always released.
                        are.Set();
                    }
                };

                try
                {
                    // Exceptions from the worker are rethrown here on the awaiting context, so the
                    // handlers below run after the worker ends.
                    await Task.Run(act);
                }
                catch (RiseErrorException ex)
                {
                    // An error after a Cancel press is reported as Cancel, with no alarm and no
                    // message box.
                    if (!CancelBtnPushed)
                    {
                        result.Exception = ex;
                        result.Status = CellSearchResult.ResultPattern.Error;
                        // RiseErrorException carries its own alarm data, which is forwarded
                        // unchanged; other exceptions are logged and shown as a message box
                        // instead.
                        FrameWorkService.Provider.Current.RaiseAlarm(ex.AlarmLevel, ex.AlarmCode, true, null, null, ex.MsgArgs, ex.ActArgs, ex.CauseCommand);
                    }
                    else
                    {
                        result.Status = CellSearchResult.ResultPattern.Cancel;
                    }
                }
                catch (Exception ex)
                {
                    if (!CancelBtnPushed)
                    {
                        FrameWorkService.Provider.Current.WriteLog(new HandledException() { Information = GetType().Name, InnerException = ex });
                        result.Exception = ex;
                        result.Status = CellSearchResult.ResultPattern.Error;
                        MainViewModel.Current.ShowMessageBox(Application.Current.MainWindow, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, isModal: true);
                    }
                    else
                    {
                        result.Status = CellSearchResult.ResultPattern.Cancel;
                    }
                }
                finally
                {
                    // Runs on every path, so the dialog always closes and end_act always receives
                    // a result.
                    msgdlg.Close();
                    completedAct(result);
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. It opens the feature database of the newest analysis folder,
        /// points it at the Cell Search link and gate names, attaches it to the current recording
        /// items, writes the analysis folder's relative path into ImagingResult.xml and refreshes
        /// the views.
        /// </summary>
        private bool CreateAnalysisData()
        {
            var featureDBPath = GetFeatureDBPath(out string analysisRelPath);
            // No matching analysis folder means no database, and the result becomes Error.
            if (featureDBPath is null) return false;

            // FeatureDBの作成
            MeasurementProtocol masurementProtocol = MainViewModel.Current.ProtocolProvider.MeasurementProtocol;
            CellSearchPostProcess cellSearchSetting = masurementProtocol.PostProcessList.GetPostProcess(typeof(CellSearchPostProcess)).Single() as CellSearchPostProcess;
            FeatureDBWithCPf featureDB = FeatureDBWithCPf.Open(featureDBPath);
            featureDB.TargetObject = cellSearchSetting.LinkName;
            featureDB.TargetGate = cellSearchSetting.GateName;
            experiment.CurrentMeasurement.RecordingItems.FeatureDataBase = featureDB;
            // ImagingResult.xml is loaded, changed in one property and saved back in place.
            string ImagingResultPath = Path.Combine(experiment.CurrentMeasurement.RecordingItemsFolderName, "ImagingResult.xml");
            ImagingResult imgingResult = ImagingResult.Load(ImagingResultPath);
            imgingResult.CellSearchAnalysisPath = analysisRelPath;
            imgingResult.Save(ImagingResultPath);
            UpdateView(masurementProtocol.CellSamplingProtocol.ChartViewParameter, masurementProtocol.CellSamplingProtocol.ExtractionParameter);
            return true;
        }

        private string GetFeatureDBPath(out string analysisRelPath)
        {
            analysisRelPath = null;
            // Picks the lexically greatest matching directory. For example, with ...\Analysis_001
            // and ...\Analysis_002 under the parent folder, it returns Analysis_002.
            // Directory.GetDirectories throws if the parent folder does not exist, and that
            // exception reaches the general catch in CreateCellSearchResultAsync.
            string fullName = Directory.GetDirectories(Path.Combine(experiment.CurrentMeasurement.RecordingItemsFolderName, SystemSetting.CellPathfinderSetting.ParentFolder), "*" + SystemSetting.CellPathfinderSetting.AnslysisText + "*")
                        .OrderByDescending(dir => dir).FirstOrDefault();

            if(fullName != null)
            {
                // Strips the recording folder prefix and leading backslashes. For example, with
                // recording folder C:\rec and match C:\rec\P\X_Analysis, the result is
                // P\X_Analysis.
                analysisRelPath = fullName.Replace(experiment.CurrentMeasurement.RecordingItemsFolderName,"").TrimStart('\\');

                // The returned path is the database file inside that folder, or null when no
                // folder matched.
                fullName = Path.Combine(fullName, SystemSetting.CellPathfinderSetting.DatabaseName);
            }

            return fullName;
        }

        private void UpdateView(ChartViewParameter chartParameter, ExtractionParameter extractionParameter)
        {
            // The order matters: columns and well tables are rebuilt before chart parameters are
            // applied. The first chart is then turned on for all wells, followed by the
            // drag-update refresh.
            Action act = () =>
            {
                MainViewModel.Current.ThumbnailChartViewModel1.UpdateColumnList();
                MainViewModel.Current.ThumbnailChartViewModel2.UpdateColumnList();
                MainViewModel.Current.ThumbnailChartViewModel3.UpdateColumnList();
                MainViewModel.Current.WellTableViewModel.InitializeWellInformation();
                MainViewModel.Current.WellTableViewModel.InitializeWellInformation_IsEnabledToIgnored();
                MainViewModel.Current.WellTableViewModel.UpdateWellTableValue();
                MainViewModel.Current.WellTableViewModel.IsCheckedChart1 = false;
                MainViewModel.Current.WellTableViewModel.IsCheckedChart2 = false;
                MainViewModel.Current.WellTableViewModel.IsCheckedChart3 = false;
                MainViewModel.Current.ThumbnailChartViewModel1.SetChartViewParameter(chartParameter);
                MainViewModel.Current.ThumbnailChartViewModel1.ExtractionToolViewModel.SetExtractionParameter(extractionParameter);
                MainViewModel.Current.WellTableViewModel.DraggMode = true;
                MainViewModel.Current.WellTableViewModel.SelectAllWells();
                MainViewModel.Current.WellTableViewModel.IsCheckedChart1 = true;
                MainViewModel.Current.WellTableViewModel.UpdateUIElementByMouseDrag();
            };
            // CreateAnalysisData runs inside Task.Run, so the view models are updated on the UI
            // thread. A Cancel blocks the UI thread until this worker ends, so the worker stops
            // waiting then and the update runs after it; an error in the update reaches the worker.
            var op = Application.Current.Dispatcher.InvokeAsync(act);
            // Polls in 100 ms steps, so a Cancel press is noticed within about one step even
            // though the UI thread is then blocked.
            while (op.Wait(TimeSpan.FromMilliseconds(100)) != System.Windows.Threading.DispatcherOperationStatus.Completed
                && op.Status != System.Windows.Threading.DispatcherOperationStatus.Aborted && !CancelBtnPushed)
            {
            }
            // Only a completed operation is observed; when the wait ends by Cancel or abort, the
            // method returns normally, and an error inside the update is not rethrown.
            if (op.Status == System.Windows.Threading.DispatcherOperationStatus.Completed)
            {
                op.Task.GetAwaiter().GetResult();
            }
        }
        #endregion

        /// <summary>
        /// Cell Search用のPostProcessのみ有効化するメソッド
        /// </summary>
        /// <param name="list"></param>
        /// <param name="parameter"></param>
        public static void UpdateValidParamOfCellSearchPostProcess(PostProcessList list, object parameter)
        {
            // Any parameter other than start_recording_command_parameter, including null, disables
            // every CellSearchPostProcess in the list; that parameter leaves the list unchanged.
            if (list is null) return;

            if (!(parameter != null && parameter.Equals(start_recording_command_parameter)))
            {
                list.ChangeValidPostProcess<CellSearchPostProcess>(false);
            }
        }
    }
}
