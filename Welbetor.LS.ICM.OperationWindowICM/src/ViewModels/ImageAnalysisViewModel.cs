/*
 * Backs an image-analysis panel by wrapping a measurement's analysis protocol in one
 * ObjectDetectSettingViewModel per object-detect setting, and keeps those children in step with
 * protocol events and with the measurement's idle status. SetMeasurement moves the event
 * subscriptions to the new measurement and calls UpdateProtocol. UpdateProtocol rebuilds the
 * children and hands them delegates back into this class for a shared pool of working images; if
 * input references fail to resolve, it opens the advanced editor. The editor command switches
 * every child into editing mode and sends a window-open message whose close callback rolls back on
 * cancel, while OK commits the edits. Method preview writes the edits back to the source and runs
 * one analysis job per field on a background task behind a modal progress dialog.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.Models.ModelData.Data;
using ProgressCallback = System.Action<object, string, string, int>;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// ImageAnalysisPanelViewModel
    /// </summary>
    public class ImageAnalysisViewModel : ViewModelBase
    {
        #region class members

        /// <summary>
        /// Source of the whole protocol; when null, Source and AnalysisProtocolProvider return null
        /// and UpdateProtocol leaves the child list empty.
        /// </summary>
        Measurement measurement;
        /// <summary>
        /// UpdateProtocol clears and refills this same instance rather than replacing it, so views
        /// bound to the collection see each rebuild as ordinary collection changes.
        /// </summary>
        ObservableCollection<ObjectDetectSettingViewModel> objectDetectSettingViewModels = new ObservableCollection<ObjectDetectSettingViewModel>();

        ObjectDetectSettingViewModel selectedObjectDetectSetting;

        /// <summary>
        /// Initial text of Message.
        /// </summary>
        public static readonly string ErrMsg_ = "Please correct some errors.";

        MeasurementViewModel measurementViewModel;

        RelayCommand<int> okClickCommand;
        /// <summary>
        /// Backing field of IsVerificated; it is refreshed whenever the OK command's CanExecute is
        /// evaluated.
        /// </summary>
        bool isVerificated;
        RelayCommand cancelClickCommand;
        RelayCommand<string> openObjectDetectionAlgorithmEditorCommand;

        /// <summary>
        /// constructor
        /// </summary>
        public ImageAnalysisViewModel()
        {
        }


        /// <summary>
        /// Measurement
        /// </summary>
        public Measurement Measurement { get { return measurement; } }

        /// <summary>
        /// Detaches the three handlers from the old provider before the field is replaced, so
        /// events from the old protocol stop reaching this object. The children are then rebuilt
        /// and the new provider is subscribed. IsMeasurementResult only selects the trigger, which
        /// in UpdateProtocol decides whether an error dialog opens the editor in fixing mode. A
        /// null value is accepted: the children are cleared and nothing is subscribed.
        /// </summary>
        public void SetMeasurement(Measurement value, bool IsMeasurementResult)
        {
            if (measurement != null)
            {
                measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent -= this.Analysis_UpdateObjectDetectSettingListEvent;
                measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent -= this.Analysis_UpdateObjectLinkSettingEvent;
                measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent -= Analysis_UpdateExcuteAnalysisFlagEvent;
            }

            measurement = value;

            // Runs after the field is replaced because UpdateProtocol reads Source,
            // AnalysisProtocolProvider and measurement.Protocol.Imaging.
            UpdateProtocol(IsMeasurementResult ? (ProtocolUpdateTrigger.SettingChangedOnMeasurementResult) : (ProtocolUpdateTrigger.ResetAppTabToIdleState));

            if (measurement != null)
            {
                measurement.Protocol.Analysis.UpdateObjectDetectSettingListEvent += this.Analysis_UpdateObjectDetectSettingListEvent;
                measurement.Protocol.Analysis.UpdateObjectLinkSettingEvent += this.Analysis_UpdateObjectLinkSettingEvent;
                measurement.Protocol.Analysis.UpdateExcuteAnalysisFlagEvent += Analysis_UpdateExcuteAnalysisFlagEvent;
            }

            RaisePropertyChanged("Measurement");
            RaisePropertyChanged("Source");
            RaisePropertyChanged(nameof(DoAnalyze));
            RaisePropertyChanged(nameof(IsEditSetting));

            // Tells the next editor opening that the measurement settings changed;
            // OpenObjectDetectionAlgorithmEditorCommand passes this flag to InitIndexRanges and
            // then clears it.
            HasMeasurementSettingUpdatedFlagForAdvancedEditor = true;
        }

        public AnalysisProtocolProvider AnalysisProtocolProvider
        {
            get
            {
                // A non-null measurement is not enough: both this property and Source also return
                // null while Protocol.MeasurementProtocol is null.
                if (measurement == null || measurement.Protocol.MeasurementProtocol == null) return null;
                return measurement.Protocol.Analysis;
            }
        }

        /// <summary>
        /// analysis protocol of the measurement
        /// </summary>
        /// <remarks></remarks>
        public AnalysisProtocol Source
        {
            get
            {
                if (measurement == null || measurement.Protocol.MeasurementProtocol == null) return null;
                return measurement.Protocol.Analysis.AnalysisProtocol;
            }

        }

        public ObservableCollection<ObjectDetectSettingViewModel> ObjectDetectSettingViewModels
        {
            get { return objectDetectSettingViewModels; }
            // The setter raises no property change and leaves subscriptions untouched; every
            // method reads the collection through this property when it runs.
            set { objectDetectSettingViewModels = value; }
        }

        public ObjectDetectSettingViewModel SelectedObjectDetectSetting
        {
            get { return selectedObjectDetectSetting; }
            // Raising the change lets the view follow selections made by UpdateProtocol and by the
            // OK command.
            set
            {
                selectedObjectDetectSetting = value;
                RaisePropertyChanged(nameof(SelectedObjectDetectSetting));
            }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            // The value is dereferenced at once, so it must not be null. The setter subscribes to
            // status changes and pushes the current idle state to every child.
            set
            {
                measurementViewModel = value;
                measurementViewModel.MeasurementStatusChanged += measurementViewModel_MeasurementStatusChanged;
                RaisePropertyChanged(nameof(IsIdle));
                RaisePropertyChanged(nameof(DoAnalyze));
                RaisePropertyChanged(nameof(IsEditSetting));
                SetStatusToSubItems();
            }
        }

        public bool IsIdle
        {
            // Reported as not idle while no MeasurementViewModel has been set.
            get { return measurementViewModel == null ? false : measurementViewModel.IsIdle; }
        }

        public bool DoAnalyze
        {
            get { return Source != null && Source.DoAnalyze; }
        }

        public bool IsEditSetting
        {
            // True only when the measurement is idle and analysis is enabled; for example, idle
            // but DoAnalyze false gives false.
            get { return IsIdle && DoAnalyze; }
        }

        #endregion

        #region methods



        /// <summary>
        /// Keeps every defined imaging method whose MethodType appears in any default grouping
        /// rule's AnalysisMethodTypes, and turns each into a new ImagingMethod carrying its name,
        /// type, output name and the ValueData of its parameters. The result is a lazy query, so
        /// each enumeration builds new ImagingMethod and view-model instances.
        /// </summary>
        IEnumerable<ImagingMethodViewModel> MakeSelectableMethods()
        {
            IEnumerable<ImagingMethodInfo> infs = ImagingMethodInfoProvider.GetImagingMethodInfoDefines();
            // Flattens all rules' method types into one sequence; duplicates do no harm because
            // the sequence is only tested with Any.
            var analysisMethodTypes = GroupingRule.Default.SelectMany(rule => rule.AnalysisMethodTypes, (rule, t) => t);

            return infs
            .Where(mi => analysisMethodTypes.Any(t => t == mi.MethodType))
            .Select(mi => new { mi, paras = mi.ParamValueAndInfos.Select(pvi => pvi.ValueData) })
            .Select(a => new
            {
                imgMet = new ImagingMethod
                {
                    MethodName = a.mi.MethodName,
                    MethodType = a.mi.MethodType,
                    OutputObjectName = a.mi.OutputInfo.Value,
                    ParameterList = a.paras.ToList()
                }
            })
            .Select(a => new ImagingMethodViewModel(a.imgMet));
        }

        /// <summary>
        /// GetGlovalWorkingImages
        /// </summary>
        public IEnumerable<WorkingDataViewModel> GetGlovalWorkingImages()
        {

            // Builds the pool of images any method may take as input, in this order: method
            // outputs, then each setting's result image, then one virtual image per usable
            // channel. Outside editing mode it reads ImagingMethodViewModels; in editing mode it
            // reads the MethodGroups built when the editor opened. The query is lazy, so it
            // reflects the children at the time it is enumerated. channelSourceImgs is assigned
            // only when UpdateProtocol finds a Source.
            IEnumerable<WorkingDataViewModel> afterMethodImgs;
            if (!IsEditingMode)
            {
                afterMethodImgs = ObjectDetectSettingViewModels.SelectMany(obj => obj.ImagingMethodViewModels, (obj, me) => me.Output);
            }
            else
            {
                afterMethodImgs = ObjectDetectSettingViewModels.SelectMany(obj => obj.MethodGroups, (obj, gr) => new { obj, gr })
                    .SelectMany(a => a.gr, (a, me) => me.Output);
            }

            //objectI-Resulg
            var ss = ObjectDetectSettingViewModels.Select(obj => obj.ResultImageViewModel);

            //source Channel
            return afterMethodImgs.Concat(ss).Concat(channelSourceImgs);

        }

        /// <summary>
        /// RaiseUpdateGlovalWorkingImages
        /// </summary>
        public void RaiseUpdateGlovalWorkingImages()
        {
            // Children receive this as a callback, so a change in one setting makes the methods of
            // every setting refresh their view of the shared pool. It walks MethodGroups, the
            // editing-mode structure.
            foreach (var met in ObjectDetectSettingViewModels.SelectMany(obj => obj.MethodGroups, (obj, grp) => new { obj, grp }).SelectMany(a => a.grp, (a, met) => met))
            {
                met.UpdateGlovalWorkingImages();
            }

        }


        /// <summary>
        /// One virtual ChannelSource image per channel usable by the imaging protocol;
        /// UpdateProtocol rebuilds it, and it forms the tail of the pool.
        /// </summary>
        List<WorkingDataViewModel> channelSourceImgs;

        /// <summary>
        /// When a method output is removed, each method in every group drops its input reference to
        /// it, so no method keeps pointing at an output that no longer exists.
        /// </summary>
        internal void RaiseRemoveGlovalInputReference(WorkingDataViewModel methodOutput)
        { 
            foreach (var met in ObjectDetectSettingViewModels.SelectMany(obj => obj.MethodGroups, (obj, grp) => new { obj, grp }).SelectMany(a => a.grp, (a, met) => met))
            {
                met.RemoveInputReference(methodOutput);
            }
        }

        /// <summary>
        /// SatusChanged Handlder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void RecordingMode_SatusChanged(object sender, SatusChangedEventArg<ERecordingMode> e)
        {
            // A recording-mode change counts as a settings change for the next editor opening.
            HasMeasurementSettingUpdatedFlagForAdvancedEditor = true;
        }

        #region private method

        void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(IsIdle));
            RaisePropertyChanged(nameof(IsEditSetting));
            SetStatusToSubItems();
        }

        /// <summary>
        /// Copies the measurement's idle state into each child, and false when no
        /// MeasurementViewModel is set.
        /// </summary>
        void SetStatusToSubItems()
        {
            if (ObjectDetectSettingViewModels != null)
                foreach (ObjectDetectSettingViewModel vm in ObjectDetectSettingViewModels)
                    vm.IsIdle = measurementViewModel == null ? false : measurementViewModel.IsIdle;
        }

        /// <summary>
        /// An analysis on/off change only refreshes the two bindings that depend on it; no rebuild
        /// is needed.
        /// </summary>
        void Analysis_UpdateExcuteAnalysisFlagEvent()
        {
            RaisePropertyChanged(nameof(DoAnalyze));
            RaisePropertyChanged(nameof(IsEditSetting));
        }

        /// <summary>
        /// A change to the setting list invalidates every child, so the panel is rebuilt from the
        /// protocol.
        /// </summary>
        void Analysis_UpdateObjectDetectSettingListEvent()
        {
            RaisePropertyChanged(nameof(Source));
            UpdateProtocol(ProtocolUpdateTrigger.ObjectDetectSettingChangedOnAppTab);
        }

        /// <summary>
        /// A link change only touches IsLinkObject, so the children are kept as they are.
        /// </summary>
        void Analysis_UpdateObjectLinkSettingEvent()
        {
            UpdateIsLinkObject();
        }


        /// <summary>
        /// Performs a full rebuild in a fixed order: clear the children, rebuild the channel
        /// images, create one child per setting, select the first, set the link flags, then resolve
        /// pending input strings and collect errors. The DataUpdate message at the end is sent even
        /// when Source is null, so the view refreshes after a clear as well.
        /// </summary>
        void UpdateProtocol(ProtocolUpdateTrigger triggre)
        {
            //created selectable methods
            var sselectableMets = MakeSelectableMethods();


            ObjectDetectSettingViewModels.Clear();

            if (Source != null)
            {
                // Only the channels the provider allows under the measurement's imaging protocol
                // become source images.
                var channels = new ObservableCollection<Channel>(AnalysisProtocolProvider.GetCanUseChannel(measurement.Protocol.Imaging.Protocol));
                channelSourceImgs = channels.Select(ch => new WorkingDataViewModel { AnalysisObjectType = EAnalysisObjectType.Virtual, WorkType = EWorkType.ChannelSource, SourceChannelNo = ch.Number }).ToList();

                //create ObjectDetectSettingViewModels
                int index = 1;
                // Each child receives a 1-based position, so three settings are numbered 1, 2 and
                // 3. All children share the same selectable-method query and the same callbacks
                // into this class.
                foreach (var ods in Source.ObjectDetectSettingList)
                {
                    ObjectDetectSettingViewModel vm =
                        new ObjectDetectSettingViewModel(
                        ods, index
                        , measurement.Protocol.Imaging
                        , GetGlovalWorkingImages
                        , sselectableMets //selectable mehods
                        , RaiseUpdateGlovalWorkingImages, RaiseRemoveGlovalInputReference)
                        { IsIdle = this.IsIdle };
                    index++;

                    // The child is added before the next one is built, so the pool delegate
                    // already covers earlier settings while later ones are created.
                    ObjectDetectSettingViewModels.Add(vm);

                }

                //set SelectedOjectDetectSetting
                if (ObjectDetectSettingViewModels.Count > 0) SelectedObjectDetectSetting = ObjectDetectSettingViewModels.First();

                //set IsLinkObject
                UpdateIsLinkObject();

                //check for errors of input refference
                List<string> errs = new List<string>();
                // Input strings are resolved only after every child has been added and its link
                // flag set, and each method's non-empty Error is collected.
                foreach (ObjectDetectSettingViewModel obj in ObjectDetectSettingViewModels)
                {
                    foreach (ImagingMethodViewModel met in obj.ImagingMethodViewModels)
                    {
                        met.ResolvePendingInputStr();
                        if (!String.IsNullOrEmpty(met.Error)) errs.Add(met.Error);
                    }
                }
                // With no errors, nothing is shown and the editor is not opened.
                if (errs.Count > 0)
                {
                    var sb = new StringBuilder();

                    // Joins the messages one per line; empty ones were already skipped when
                    // collecting.
                    foreach (string err in errs) if (!String.IsNullOrEmpty(err)) sb.AppendLine(err);

                    string serr = sb.ToString();

                    //show error
                    MessengerInstance.Send(new DialogMessage(this, serr, r => { }) { Caption = "Object detection setting error", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Exclamation });

                    //UI AdvancedObjectDetectSettingWindow to Correct Error
                    bool IsMeasuring = triggre == ProtocolUpdateTrigger.SettingChangedOnMeasurementResult && (MainViewModel.Current.MeasurementContextViewModel.ProtocolStatus.Status == EProtocolStatus.HDD);

                    // When the rebuild comes from a measurement result while the protocol status
                    // is HDD, the editor opens with a null mode; any other case opens it in
                    // "ToFixTheErrors" mode, which disables Cancel. For example,
                    // ResetAppTabToIdleState always opens in fixing mode.
                    OpenObjectDetectionAlgorithmEditorCommand.Execute(IsMeasuring ? null : "ToFixTheErrors");
                }
            }

            //UI


            AdvancedObjectDetectSettingMessage msg = new AdvancedObjectDetectSettingMessage()
            {
                Action = AdvancedObjectDetectSettingMessage.EAction.DataUpdate,
                StartSelectedDataIndex = SelectedObjectDetectSetting == null ? 0 : ObjectDetectSettingViewModels.IndexOf(SelectedObjectDetectSetting)
            };

            // The start index is 0 when nothing is selected, for example after a rebuild that
            // found no Source.
            MessengerInstance.Send(msg);
        }

        /// <summary>
        /// Sets each child's IsLinkObject by whether its source Name is in the provider's linked
        /// list; it does nothing without a Source.
        /// </summary>
        void UpdateIsLinkObject()
        {
            if (Source == null) return;
            var olist = AnalysisProtocolProvider.GetLinkedObjectDetectList();
            foreach (var item in ObjectDetectSettingViewModels)
            {
                item.IsLinkObject = olist.Contains(item.Source.Name);
            }
        }
        #endregion

        #region OK CloseCommand

        /// <summary>
        /// Gets the OKClickCommand.
        /// </summary>
        public ICommand OKClickCommand
        {
            get
            {
                // The command is created once and cached. It commits only when every child is
                // verified, then selects the page at the given index. An index at or beyond Count
                // falls back to the first child; for example, index 5 with three children selects
                // the first.
                return this.okClickCommand ?? (this.okClickCommand = new RelayCommand<int>(
                    (int index) =>
                    {
                        bool allVerified = ObjectDetectSettingViewModels.All(ovm => ovm.Verified);
                        if (allVerified)
                        {
                            //commit edit 
                            foreach (ObjectDetectSettingViewModel vm in ObjectDetectSettingViewModels)
                            {
                                vm.CommitEditingToSource();
                            }

                            // select page
                            if (objectDetectSettingViewModels != null && objectDetectSettingViewModels.Count > 0)
                            {
                                var selectObj = objectDetectSettingViewModels.Count > index ? objectDetectSettingViewModels[index] : objectDetectSettingViewModels.First();
                                SelectedObjectDetectSetting = selectObj;
                            }
                        }
                    },
                    (int index) =>
                    {
                        // Besides enabling the command, this stores the result in IsVerificated so
                        // the view can bind to it. The property therefore changes only when the
                        // command system asks CanExecute.
                        IsVerificated = ObjectDetectSettingViewModels.All(ovm => ovm.Verified);
                        return IsVerificated;
                    }));
            }
        }

        public bool IsVerificated
        {
            get { return isVerificated; }
            set
            {
                isVerificated = value;
                RaisePropertyChanged(nameof(IsVerificated));
            }
        }

        /// <summary>
        /// Message starts as ErrMsg_ until it is set.
        /// </summary>
        string message = ErrMsg_;
        public string Message
        {
            get { return message; }
            set
            {
                message = value;
                RaisePropertyChanged(nameof(Message));
            }
        }

        /// <summary>
        /// Gets the SetingCancelClickCommand.
        /// </summary>
        public ICommand CancelClickCommand
        {
            get
            {
                // Cancel rolls every child back. It is disabled while ToFixTheErrors is set, so
                // the user cannot discard changes in fixing mode.
                return this.cancelClickCommand ?? (this.cancelClickCommand = new RelayCommand(
                    RorebackFromPreviousWhenCancelAndClose,
                    () =>
                    {
                        bool isTroubleshootingMode = ToFixTheErrors;
                        return !isTroubleshootingMode;
                    }));
            }
        }

        /// <summary>
        /// Restores each child's pre-editing state; the editor's close callback also calls this
        /// when the dialog result is false.
        /// </summary>
        void RorebackFromPreviousWhenCancelAndClose()
        {
            foreach (ObjectDetectSettingViewModel vm in ObjectDetectSettingViewModels)
            {
                vm.RollbackToPreEditing();
            }
        }

        /// <summary>
        /// Reassigned each time the editor opens, from that command's mode argument.
        /// </summary>
        public bool ToFixTheErrors { get; set; }

        /// <summary>
        /// HasMeasurementSettingUpdatedFlagForAdvancedEditor
        /// </summary>
        public bool HasMeasurementSettingUpdatedFlagForAdvancedEditor { get; set; }

        /// <summary>
        /// Gets the OpenObjectDetectionAlgorithmEditorCommand.
        /// </summary>
        public ICommand OpenObjectDetectionAlgorithmEditorCommand
        {
            get
            {
                // Children are switched to method groups and editing mode before the usable images
                // are refreshed and inputs resolved, because GetGlovalWorkingImages reads
                // MethodGroups only once IsEditingMode is true. The preview pane is then
                // initialised with the settings-changed flag, the flag is cleared, and a
                // window-open message is sent carrying the close callback.
                return this.openObjectDetectionAlgorithmEditorCommand ?? (this.openObjectDetectionAlgorithmEditorCommand = new RelayCommand<string>(
                    (string mode) =>
                    {
                        StartRecordingCommand.ValidateZAnalysisType(measurement.Protocol, measurement);

                        foreach (ObjectDetectSettingViewModel vm in ObjectDetectSettingViewModels)
                        {
                            vm.MakeMethodGroupToEditing();
                            vm.IsEditingMode = true;
                        }
                        this.IsEditingMode = true;

                        foreach (ObjectDetectSettingViewModel vm in ObjectDetectSettingViewModels)
                        {
                            vm.RaiseUpdateUsableWorkingImages();
                            foreach (IEnumerable<ImagingMethodViewModel> obj in vm.MethodGroups)
                                foreach (ImagingMethodViewModel obj1 in obj)
                                {
                                    obj1.ResolvePendingInputStr();
                                }
                        }

                        // Only the exact string "ToFixTheErrors" turns fixing mode on; null or any
                        // other value turns it off.
                        ToFixTheErrors = mode == "ToFixTheErrors";

                        MainViewModel.Current.AdvancedPreviewPaneViewModel.InitIndexRanges(HasMeasurementSettingUpdatedFlagForAdvancedEditor);
                        HasMeasurementSettingUpdatedFlagForAdvancedEditor = false;

                        AdvancedObjectDetectSettingMessage msg = new AdvancedObjectDetectSettingMessage()
                        {
                            Action = AdvancedObjectDetectSettingMessage.EAction.WindowOpen,
                            OnCloseCallback = (dialogResult) =>
                            {
                                IsEditingMode = false;
                                // Only an explicit false result rolls back; any other result keeps
                                // the edits.
                                if (dialogResult == false)
                                {
                                    RorebackFromPreviousWhenCancelAndClose();
                                }
                                MainViewModel.Current.AdvancedPreviewPaneViewModel.ClearImages();
                                MainViewModel.Current.AdvancedPreviewPaneViewModel.IsPreviewEnabled = false;
                                MainViewModel.Current.AdvancedPreviewPaneViewModel.SelectedObjectDetectSettingViewModel = null;
                            },
                            ToFixTheReferenceError = ToFixTheErrors,
                            StartSelectedDataIndex = SelectedObjectDetectSetting == null ? 0 : ObjectDetectSettingViewModels.IndexOf(SelectedObjectDetectSetting)
                        };

                        MessengerInstance.Send(msg);
                    },
                    (string mode) =>
                    {
                        // The editor can always be opened.
                        return true;
                    }));
            }
        }

        /// <summary>
        /// Chooses which method structure GetGlovalWorkingImages reads; it raises no change
        /// notification.
        /// </summary>
        public bool IsEditingMode { get; set; }

        /// <summary>
        /// Gets the MethodPreviewCommand.
        /// </summary>
        public ICommand MethodPreviewCommand
        {
            get
            {
                return this.methodPreviewCommand ?? (this.methodPreviewCommand = new RelayCommand<ImagingMethodViewModel>(
                    this.ExecuteMethodPreview,
                    this.CanExecuteMethodPreview));
            }
        }

        #endregion

        /// <summary>
        /// Preview is allowed only in the Preview viewer mode or the Viewer recording mode, and
        /// only when every child is verified.
        /// </summary>
        bool CanExecuteMethodPreview(ImagingMethodViewModel vm)
        {
            ViewerMode viewMode = MainViewModel.Current.ViewerViewModel.ViewerMode;
            MeasurementContextViewModel mvm = MainViewModel.Current.ViewerViewModel.MeasurementContextViewModel;
            bool isPreviewEnabled =
                viewMode == ViewerMode.Preview
                ||
                mvm.RecordingMode.Status == ERecordingMode.Viewer
                ;
            if (isPreviewEnabled)
            {
                return ObjectDetectSettingViewModels.All(ovm => ovm.Verified);
            }
            return false;
        }

        /// <summary>
        /// Walks the children in order and calls WriteBackEditingToSource until one returns true;
        /// every later child gets its ImagingAlgorithm cleared. scriptTabName is updated on each
        /// write-back attempt, so it ends as the name of the child that returned true, or of the
        /// last child if none did. Example: with three children where vm belongs to the second, the
        /// first returns false, the second returns true and names the tab, and the third is
        /// cleared.
        /// </summary>
        void ExecuteMethodPreview(ImagingMethodViewModel vm)
        {
            bool isScriptTabSourceWrittenBack = false;
            string scriptTabName = null;
            foreach (ObjectDetectSettingViewModel odvm in ObjectDetectSettingViewModels)
            {
                if (!isScriptTabSourceWrittenBack)
                {
                    isScriptTabSourceWrittenBack = odvm.WriteBackEditingToSource(vm);
                    scriptTabName = odvm.Name;
                }
                else
                {
                    odvm.Source.ImagingAlgorithm.Clear();
                }
            }

            // The job list is counted here and enumerated again by the task and by GetTargetJob.
            var jobFields = MainViewModel.Current.AdvancedPreviewPaneViewModel.GetJobAnalysisOneFields(scriptTabName);
            int jobFieldsCount = jobFields.Count();

            // The dialog's Close button cancels the shared token, which the task passes to each
            // job.
            msgDlg = new CVMessageDialog { WorningLevel = CVMessageDialog.Level.Information, Buttons = new EDialogButton[] { EDialogButton.Close }, Title = "Please Wait..", IsCloseBoxEnabled = false };

            CancellationTokenSource tokenSource = new CancellationTokenSource();

            msgDlg.ClosedCallbackDelegate = (sender, selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Close) tokenSource.Cancel();
            };

            // jobNo is a 1-based counter shared by the closures below. The task increments it
            // before each job, and the progress and image callbacks read it.
            int jobNo = 0;
            DateTime startTime = DateTime.Now;
            ProgressCallback progressChanged = (obj, method, message, progress) =>
            {
                DateTime currentTime = DateTime.Now;
                Action act = () =>
                {
                    // Overall percent combines finished jobs and the current job's progress with
                    // integer division; for example, job 2 of 4 at 50% gives (100 + 50) / 4 = 37.
                    int p = ((jobNo - 1) * 100 + progress) / jobFieldsCount;
                    // The elapsed time is taken when the callback fires and is shown in whole
                    // seconds.
                    msgDlg.Message = "Progress : " + p + "%" + Environment.NewLine + "Elapsed Time : " + (long)(currentTime - startTime).TotalSeconds + "s";
                    msgDlg.Action = message;
                };
                // Invoke blocks the worker until the dialog text has been updated on the UI
                // thread.
                Application.Current.Dispatcher.Invoke(act);
            };

            // Holds one slot per job, indexed by number minus one; a slot still null after a job
            // ran means no completion was reported.
            OneFieldCompleted[] compArray = new OneFieldCompleted[jobFieldsCount];
            var updateImage = new Action<object, OneFieldCompleted>((obj, completed) =>
            {
                // Stores the result under the current jobNo, so later jobs with the same target
                // can replay it.
                compArray[jobNo - 1] = completed;
                foreach (MethodPreviewCallbackInfo info in completed.MethodPreviewCallbackInfoList)
                {
                    Action act = () => MainViewModel.Current.AdvancedPreviewPaneViewModel.UpdateProcessedImage(jobNo, info);
                    Application.Current.Dispatcher.Invoke(act);
                }
            });

            // Raises an alarm with the inner exception's message when there is one, logs the full
            // exception, then rethrows so the failure leaves the callback.
            var exceptionAction = new Action<object, string, string, Exception>((obj, method, message, ex) =>
            {
                string message2 = (ex.InnerException != null) ? ex.InnerException.Message : ex.Message;
                Provider.Current.RaiseAlarm(EAlarmKind.ContinueOrQuit, AlarmDefines.UnintendedErrorOccurred_ICM_PleaseTellTheErrorTo_, false, information1: message2);
                Provider.Current.WriteLog(new OperationLog { Information = ex.ToString(), Kind = LogKind.ErrorCriticalToData });
                throw ex;
            });

            var cmd = MainViewModel.Current.MainCommands.StartSingleObjectMethodPreviewCommand;
            MainViewModel.Current.AdvancedPreviewPaneViewModel.ClearImages();
            // Runs the jobs in order. GetTargetJob returns the first job with the same field, T
            // index, well and object name. If that target's JobNumber is not below this job's, the
            // job is the first of its kind and is executed; otherwise the stored result is
            // replayed at 100%. For example, if job 3 matches job 1, job 3 reuses slot 0. This
            // relies on JobNumber equalling the 1-based position, since results are written at
            // jobNo - 1 and read at JobNumber - 1.
            Task.Run(() =>
            {
                foreach (var job in jobFields)
                {
                    try {
                        jobNo++;
                        Welbetor.LS.ICM.CoreEngine.ThreadWorker.JobAnalysisOneField tgt = GetTargetJob(jobFields, job);
                        if (tgt.JobNumber >= job.JobNumber)
                        {
                            cmd.Execute(job, tokenSource.Token, progressChanged, updateImage, exceptionAction);
                            // A null slot after execution posts an error box without waiting, then
                            // throws so the general catch reports failure and ends the loop.
                            if (compArray[job.JobNumber - 1] == null)
                            {//ちゃんとしたキャンセルなら非nullにしてコールバックする
                                Provider.Current.WriteLog(new HandledException { Information = "Analysis Error" });
                                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                                    string errMsg = "Failed analysis (No Image).";
                                    MessageBox.Show(App.Current.MainWindow, errMsg, "Analysis Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                }));
                                throw new Exception();
                            }
                            // Reports a normal completion, neither cancelled nor failed.
                            cmd.Completed_OneFieldAnalysis(false, false);
                        }
                        else
                        {
                            progressChanged(null, "", "", 100);
                            updateImage(null, compArray[tgt.JobNumber - 1]);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is reported and the remaining jobs are skipped.
                        cmd.Completed_OneFieldAnalysis(true, false);
                        break;
                    }
                    catch (Exception) {
                        // Any other failure is reported and the remaining jobs are skipped.
                        cmd.Completed_OneFieldAnalysis(false, true);
                        break;
                    }
                }
                
                // Closing the dialog on the UI thread ends the ShowDialog call below.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (msgDlg.IsLoaded) msgDlg.Close();
                        msgDlg = null;
                    }));


                // FromThread returns null unless a dispatcher exists for this worker thread; if
                // one does, it is shut down before the task ends.
                Dispatcher dis = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
                if (dis != null)
                {
                    if (!dis.HasShutdownStarted) dis.InvokeShutdown(); //終了させる
                }
            }, tokenSource.Token);

            // ShowDialog blocks here in a nested message loop while the task runs; the task's
            // Dispatcher.Invoke calls are served by that loop.
            msgDlg.ShowDialog(); 
        }



        //先頭かどうかを探す。jobFieldsは作り直した一部。
        Welbetor.LS.ICM.CoreEngine.ThreadWorker.JobAnalysisOneField GetTargetJob(IEnumerable<Welbetor.LS.ICM.CoreEngine.ThreadWorker.JobAnalysisOneField> jobFields, Welbetor.LS.ICM.CoreEngine.ThreadWorker.JobAnalysisOneField job)
        {
            // Callers pass a job taken from jobFields itself, so First always finds a match, at
            // worst the job itself.
            return jobFields.First(x => (x.FieldIndex == job.FieldIndex && x.TIndex == job.TIndex && x.WellIndex == job.WellIndex && x.WellNumber == job.WellNumber && x.objName == job.objName));
        }

        /// <summary>
        /// Dialog of the running preview; set to null once it has closed.
        /// </summary>
        CVMessageDialog msgDlg;

        ICommand methodPreviewCommand;


        #endregion

    }
}
