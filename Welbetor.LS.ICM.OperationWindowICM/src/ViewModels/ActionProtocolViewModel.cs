/*
 * Models one action in a chain of target-search actions linked through PreviousSetting and
 * NextSetting, where the user picks a measurement protocol for the action's MeasurementJobSetting
 * and sees that protocol's channels, sample container, objective lens, Z-stack, time-lapse and
 * analysis details. The candidate list is filtered from AllSelectionProtocolList by the setting's
 * update mode, and in the inherit and analyzed-area modes also by what the previous action
 * selected. Choosing a protocol writes its path into the setting, reloads it through the protocol
 * provider and rebuilds the detail view models. On success it raises ProtocolSelected, then
 * refreshes the next action's list, so one change moves forward along the chain. Validation codes
 * given to ViewValidationResult become localized messages per section, pushed into the matching
 * detail view models and joined into Message.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using static Welbetor.LS.ICM.Model.Models.TargetSearchProtocolValidator;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ActionProtocolViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Both events start with an empty handler, so they can be invoked without a null check
        /// even when nobody has subscribed.
        /// </summary>
        public event Action<ActionProtocolViewModel> ProtocolSelected = (ActionProtocolViewModel item) => { };
        public event Action<ActionProtocolViewModel> ProtocolEditStart = (ActionProtocolViewModel item) => { };

        /// <summary>
        /// Maps each update mode of the setting to the filter that decides whether a candidate
        /// protocol is offered; a mode that is not one of these three keys makes the lookup in
        /// UpdateSelectionProtocolList throw KeyNotFoundException.
        /// </summary>
        private Dictionary<ProtocolUpdateMode, Func<ActionProtocolViewModel, MeasurementProtocolItemViewModel, bool>> fileter_protocol_dictionary = new Dictionary<ProtocolUpdateMode, Func<ActionProtocolViewModel, MeasurementProtocolItemViewModel, bool>>{
             {ProtocolUpdateMode.FixedArea, IsEnableProtocolWithFixedArea},
             {ProtocolUpdateMode.Inherit, IsEnableProtocolWithInheritArea},
             {ProtocolUpdateMode.AnalyzedArea, IsEnableProtocolWithAnalyzedArea}
        };

        /// <summary>
        /// Read from the application model on every access rather than cached.
        /// </summary>
        private TargetSearchProvider TargetSearchMeasurementProvider => AppModel.CurrentInstance.TargetSearchMeasurementProvider;
        /// <summary>
        /// True only while Initialize runs; UpdateProtocolPath checks it so that restoring the
        /// saved selection does not reload the protocol or raise ProtocolSelected.
        /// </summary>
        private bool isInitializing;
        private TargetSearchProtocolProvider protocolProvider;
        public TargetSearchProtocolProvider ProtocolProvider
        {
            get => protocolProvider;
            set
            {
                protocolProvider = value;
                RaisePropertyChanged(nameof(ProtocolProvider));
            }
        }

        private int number;
        public int Number
        {
            get => number;
            set
            {
                number = value;
                RaisePropertyChanged(nameof(Number));
            }
        }

        private MeasurementJobSetting source;
        public MeasurementJobSetting Source
        {
            get => source;
            set
            {
                source = value;
                RaisePropertyChanged(nameof(Source));
                // ProtocolPath, ProtocolName and HasProtocolPath are all derived from the source,
                // so they must be re-announced whenever the source object is swapped.
                RaisePropertyChangedFromProtocolPath();
            }
        }

        public PathData ProtocolPath
        {
            // nullを返却すればバインドを切ることが出来る
            get => source?.ProtocolPath;
            set
            {
                // Without a source there is nowhere to store the path, so the assignment is
                // dropped without notice.
                if (source == null)
                {
                    return;
                }
                source.ProtocolPath = value;
                RaisePropertyChangedFromProtocolPath();
            }
        }

        public string ProtocolName
        {
            // nullを返却すればバインドを切ることが出来る
            get => ProtocolPath?.Name;
            set
            {
                if (ProtocolPath == null)
                {
                    return;
                }
                ProtocolPath.Name = value;
                RaisePropertyChanged(nameof(ProtocolName));
            }
        }

        private ObservableCollection<MeasurementProtocolItemViewModel> allSelectionProtocolList;
        public ObservableCollection<MeasurementProtocolItemViewModel> AllSelectionProtocolList
        {
            get => allSelectionProtocolList;
            set
            {
                allSelectionProtocolList = value;
                RaisePropertyChanged(nameof(AllSelectionProtocolList));
            }
        }

        /// <summary>
        /// The same collection instance is cleared and refilled by UpdateSelectionProtocolList, so
        /// bindings made to it stay valid.
        /// </summary>
        private ObservableCollection<MeasurementProtocolItemViewModel> selectionProtocolList = new ObservableCollection<MeasurementProtocolItemViewModel>();
        public ObservableCollection<MeasurementProtocolItemViewModel> SelectionProtocolList
        {
            get => selectionProtocolList;
            set
            {
                selectionProtocolList = value;
                RaisePropertyChanged(nameof(SelectionProtocolList));
            }
        }

        private MeasurementProtocolItemViewModel selectedProtocol;
        public MeasurementProtocolItemViewModel SelectedProtocol
        {
            get => selectedProtocol;
            set
            {
                // The field is set before UpdateSelectedProtocolToSource runs because that method
                // reads the field; HasAnalyzedAreaParameter is raised last so it reflects the
                // analyzed-area parameter after UpdateOptionSource has re-initialized it.
                selectedProtocol = value;
                RaisePropertyChanged(nameof(SelectedProtocol));
                UpdateSelectedProtocolToSource();
                RaisePropertyChanged(nameof(HasAnalyzedAreaParameter));
            }
        }

        /// <summary>
        /// ターゲットを選択して編集を開始した時に値を取得する
        /// </summary>
        private bool isEditing;
        public bool IsEditing
        {
            get => isEditing;
            set
            {
                isEditing = value;
                RaisePropertyChanged(nameof(IsEditing));
                // The edit-start event fires every time true is assigned, even when the value was
                // already true; assigning false raises nothing.
                if (isEditing)
                {
                    ProtocolEditStart(this);
                }
            }
        }

        private HashSet<ValidationCode> errorList;
        public HashSet<ValidationCode> ErrorList
        {
            get => errorList;
            set
            {
                errorList = value;
                RaisePropertyChanged(nameof(ErrorList));
                RaisePropertyChanged(nameof(HasError));
            }
        }

        public bool HasError
        {
            get
            {
                // A null set and an empty set both count as no error.
                return (errorList != null) && (errorList.Count > 0);
            }
        }

        public string SingleMessage
        {
            get => singleMessage;
            set
            {
                singleMessage = value;
                RaisePropertyChanged(nameof(SingleMessage));
            }
        }

        private string singleMessage = "";

        public string Message
        {
            get => message;
            set
            {
                message = value;
                RaisePropertyChanged(nameof(Message));
                // Splitting on Environment.NewLine matches the separator used by
                // UpdateValidationMessage and StringBuilder.AppendLine. For example "A" + newline
                // + "B" gives SingleMessage "A ...", a single line is kept as it is, and null or
                // empty gives "".
                var lines = Message?.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                var s = (lines != null && lines.Length != 0) ? lines[0] : "";
                if (lines != null && lines.Length > 1)
                {
                    s += " ...";
                }
                SingleMessage = s;
            }
        }

        private string message = "";
        private EquipmentProvider equipmentProvider;
        private SaveMeasurementDataParameterControlViewModel saveMeasurementDataParameter = new SaveMeasurementDataParameterControlViewModel();

        public SaveMeasurementDataParameterControlViewModel SaveMeasurementDataParameter
        {
            get => saveMeasurementDataParameter;
            set
            {
                saveMeasurementDataParameter = value;
                RaisePropertyChanged(nameof(SaveMeasurementDataParameter));
            }
        }

        private AnalyzedAreaParameterControlViewModel analyzedAreaParameter = new AnalyzedAreaParameterControlViewModel();
        public AnalyzedAreaParameterControlViewModel AnalyzedAreaParameter
        {
            get => analyzedAreaParameter;
            set
            {
                analyzedAreaParameter = value;
                RaisePropertyChanged(nameof(AnalyzedAreaParameter));
                RaisePropertyChanged(nameof(HasAnalyzedAreaParameter));
            }
        }

        public bool HasAnalyzedAreaParameter => (SelectedProtocol != null) && analyzedAreaParameter.HasSource;

        public EquipmentProvider EquipmentProvider
        {
            get => equipmentProvider;
            set
            {
                equipmentProvider = value;
                RaisePropertyChanged(nameof(EquipmentProvider));
            }
        }

        private ChannelListViewModel channelListViewModel = new ChannelListViewModel();
        public ChannelListViewModel ChannelListViewModel
        {
            get => channelListViewModel;
            set
            {
                channelListViewModel = value;
                RaisePropertyChanged(nameof(ChannelListViewModel));
            }
        }
        /// <summary>
        /// This flag and IsUsingCEBrightFieldEnabled are only read when UpdateProtocolPath
        /// initializes the channel list, so changing them later has no effect until the next
        /// protocol selection.
        /// </summary>
        private bool cancelChannelRestrictionOfObjectiveLens;
        public bool CancelChannelRestrictionOfObjectiveLens
        {
            get => cancelChannelRestrictionOfObjectiveLens;
            set
            {
                cancelChannelRestrictionOfObjectiveLens = value;
                RaisePropertyChanged(nameof(CancelChannelRestrictionOfObjectiveLens));
            }
        }

        private bool isUsingCEBrightFieldEnabled = false;// デフォルトでは非表示
        public bool IsUsingCEBrightFieldEnabled
        {
            get => isUsingCEBrightFieldEnabled;
            set
            {
                isUsingCEBrightFieldEnabled = value;
                RaisePropertyChanged(nameof(IsUsingCEBrightFieldEnabled));
            }
        }

        private TargetSearchContainerViewModel sampleContainerViewModel;
        public TargetSearchContainerViewModel SampleContainerViewModel
        {
            get => sampleContainerViewModel;
            set
            {
                sampleContainerViewModel = value;
                RaisePropertyChanged(nameof(SampleContainerViewModel));
            }
        }

        private ObjectiveLensInfoViewModel objectiveLensInfoViewModel = new ObjectiveLensInfoViewModel();
        public ObjectiveLensInfoViewModel ObjectiveLensInfoViewModel
        {
            get => objectiveLensInfoViewModel;
            set
            {
                objectiveLensInfoViewModel = value;
                RaisePropertyChanged(nameof(ObjectiveLensInfoViewModel));
            }
        }
        private ZStackInfoViewModel zStackInfoViewModel = new ZStackInfoViewModel();
        public ZStackInfoViewModel ZStackInfoViewModel
        {
            get => zStackInfoViewModel;
            set
            {
                zStackInfoViewModel = value;
                RaisePropertyChanged(nameof(ZStackInfoViewModel));
            }
        }
        private TimelapseInfoViewModel timelapseInfoViewModel = new TimelapseInfoViewModel();
        public TimelapseInfoViewModel TimelapseInfoViewModel
        {
            get => timelapseInfoViewModel;
            set
            {
                timelapseInfoViewModel = value;
                RaisePropertyChanged(nameof(TimelapseInfoViewModel));
            }
        }
        private AnalysisInfoViewModel analysisInfoViewModel = new AnalysisInfoViewModel();
        public AnalysisInfoViewModel AnalysisInfoViewModel
        {
            get => analysisInfoViewModel;
            set
            {
                analysisInfoViewModel = value;
                RaisePropertyChanged(nameof(AnalysisInfoViewModel));
            }
        }

        private ActionProtocolViewModel previousSetting;
        public ActionProtocolViewModel PreviousSetting
        {
            get => previousSetting;
            set
            {
                previousSetting = value;
                RaisePropertyChanged(nameof(PreviousSetting));
            }
        }

        private ActionProtocolViewModel nextSetting;
        public ActionProtocolViewModel NextSetting
        {
            get => nextSetting;
            set
            {
                nextSetting = value;
                RaisePropertyChanged(nameof(NextSetting));
            }
        }

        private Action<ActionProtocolViewModel> setCurrentProtocolAction = (ActionProtocolViewModel item) => { };
        public Action<ActionProtocolViewModel> SetCurrentProtocolAction
        {
            get => this.setCurrentProtocolAction;
            set
            {
                this.setCurrentProtocolAction = value;
            }
        }

        /// <summary>
        /// isInitializing brackets the whole sequence, so the selection matched from the stored
        /// path is shown without reloading the protocol. If AllSelectionProtocolList is still null
        /// at this point, nothing is selected here, and the later call that supplies the list
        /// selects outside initialization, which does reload.
        /// </summary>
        public void Initialize(TargetSearchProtocolProvider protocolProvider, MeasurementJobSetting source, Action validationProtocol)
        {
            this.isInitializing = true;
            this.ProtocolProvider = protocolProvider;
            this.Source = source;
            // Uses the path already stored in the source so that a saved job reopens with its
            // protocol selected.
            this.UpdateSelectionProtocolList(ProtocolPath);
            this.SaveMeasurementDataParameter.PlateIDUpdated = validationProtocol;

            this.isInitializing = false;
        }


        /// <summary>
        /// Replaces the full candidate list and then rebuilds the filtered list and the selection
        /// from it.
        /// </summary>
        public void UpdateSelectionProtocolList(ObservableCollection<MeasurementProtocolItemViewModel> allSelectionProtocolList)
        {
            this.AllSelectionProtocolList = allSelectionProtocolList;
            this.UpdateSelectionProtocolList(ProtocolPath);
        }

        public void UpdateSelectionProtocolList()
        {
            this.UpdateSelectionProtocolList(ProtocolPath);
        }
        /// <summary>
        /// Rebuilds SelectionProtocolList with the mode filter, then restores the selection: first
        /// the item selected before, then the item whose full path matches protocolPath, otherwise
        /// null. Assigning SelectedProtocol starts UpdateSelectedProtocolToSource, which in turn
        /// rebuilds the next action's list.
        /// </summary>
        private void UpdateSelectionProtocolList(PathData protocolPath)
        {
            // Both the setting, which supplies the mode, and the full candidate list are needed to
            // filter; without either, the current list and selection stay as they are.
            if (source == null || allSelectionProtocolList == null)
            {
                return;
            }

            // Both selections are captured before the list is cleared, because the rebuild and the
            // cascade that follows can change them.
            var selectedProtocolViewModel = this.SelectedProtocol;
            var nestSettingSelectedSelectedProtocolViewModel = this.NextSetting?.SelectedProtocol;

            var filterProtocolList = fileter_protocol_dictionary[source.UpdateProtocolOption.Mode];
            this.SelectionProtocolList.Clear();

            foreach (var item in AllSelectionProtocolList)
            {
                // 選択されているプロトコルの選択？
                if (filterProtocolList(this, item))
                {
                    this.SelectionProtocolList.Add(item);
                }
            }

            // 前回選択していない場合と条件を満たさなくて選択肢が表示されない場合は適応しない
            this.SelectedProtocol = GetSelectedProtocol(selectedProtocolViewModel, protocolPath);

            // 次のアクションの選択可能なプロトコルを更新し、現在選択しているプロトコルで更新する
            if (NextSetting != null && nestSettingSelectedSelectedProtocolViewModel != null
                && NextSetting.SelectionProtocolList.Contains(nestSettingSelectedSelectedProtocolViewModel))
            {
                // After the cascade, the next action gets back its earlier choice, but only when
                // its new list still offers that item, so a choice the filter now excludes is not
                // forced back.
                NextSetting.SelectedProtocol = nestSettingSelectedSelectedProtocolViewModel;
            }
        }

        /// <summary>
        /// Returns the candidate to select from the current filtered list, or null when neither the
        /// previous selection nor the stored path is found in it.
        /// </summary>
        private MeasurementProtocolItemViewModel GetSelectedProtocol(MeasurementProtocolItemViewModel previousSelected, PathData protocolPathData)
        {
            MeasurementProtocolItemViewModel selectedProtocol = null;
            // SelectionProtocolList.Contains（） に依存するとフルパスの場合にハッシュ値が異なる場合があるために諦める。
            // https://msdn.microsoft.com/ja-jp/library/system.io.path.gethashcode.aspx
            if (SelectionProtocolList.Contains(previousSelected))
            {
                selectedProtocol = previousSelected;
            }
            // Runs only when the previous choice is no longer offered. The stored path is turned
            // into a string and compared with each item's full path by exact string equality; the
            // first match wins.
            if (selectedProtocol == null && protocolPathData != null)
            {
                var pathname = MeasurementJobSetting.GetPath(protocolPathData);
                foreach (var item in SelectionProtocolList)
                {
                    if (item.ProtocolFileInfo.FileNameFullPath == pathname)
                    {
                        selectedProtocol = item;
                        break;
                    }
                }
            }
            return selectedProtocol;
        }

        /// <summary>
        /// 2.2  移行時と施行時ずれているので適当に書き直した。だいぶ大雑把ですけども
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        private static bool IsEnableProtocolWithFixedArea(ActionProtocolViewModel myself, MeasurementProtocolItemViewModel target)
        {
            // In fixed-area mode every protocol is offered.
            return true;
        }

        /// <summary>
        /// 2.2  移行時と施行時ずれているので適当に書き直した。だいぶ大雑把ですけども
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        private static bool IsEnableProtocolWithInheritArea(ActionProtocolViewModel myself, MeasurementProtocolItemViewModel target)
        {
            // 前回で選択されたプロトコルのMTP,Samplerと、同じものを探す
            var mySelf = myself;
            // The first action in the chain has no predecessor to match, so every protocol is
            // offered.
            if (mySelf.previousSetting == null)
            {
                return true;
            }
            // A protocol is offered only when its Attachment and Sample both equal those of the
            // protocol the previous action selected.
            if (mySelf.previousSetting.SelectedProtocol?.ProtocolFileInfo.Attachment != target.ProtocolFileInfo.Attachment)
            {
                return false;
            }
            return mySelf.previousSetting.SelectedProtocol?.ProtocolFileInfo.Sample == target.ProtocolFileInfo.Sample;
        }

        /// <summary>
        /// 2.3 対象エリアを解析領域から取得
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        private static bool IsEnableProtocolWithAnalyzedArea(ActionProtocolViewModel myself, MeasurementProtocolItemViewModel target)
        {
            // 前回で選択されたプロトコルのMTP、Samplerと、同じものを探す
            var mySelf = myself;
            // The first action in the chain has no predecessor, so every protocol is offered, as
            // in the inherit filter.
            if (mySelf.previousSetting == null)
            {
                return true;
            }

            // 移動操作を続けると辻褄が合わなくなってしまうの条件を絞った
            if (mySelf.previousSetting == null || mySelf.previousSetting.SelectedProtocol == null)
            {
                // A previous action with no protocol selected has no analyzed area to take, so
                // nothing is offered.
                return false;
            }

            // 前Actionの解析領域が正しい設定になっていることをとりあえず検査？
            if (mySelf.previousSetting.AnalysisInfoViewModel.HasError)
            {
                // A previous action whose analysis section reports an error offers nothing to this
                // action.
                return false;
            }
            // As in the inherit filter, Attachment and Sample must both match the previous
            // action's selected protocol.
            if (mySelf.previousSetting.SelectedProtocol?.ProtocolFileInfo.Attachment != target.ProtocolFileInfo.Attachment)
            {
                return false;
            }
            return mySelf.previousSetting.SelectedProtocol?.ProtocolFileInfo.Sample == target.ProtocolFileInfo.Sample;
        }

        /// <summary>
        /// Runs from the SelectedProtocol setter. ProtocolSelected is raised only when the reload
        /// succeeded, but the next action's list is refreshed either way, because its filters read
        /// this action's selection.
        /// </summary>
        public void UpdateSelectedProtocolToSource()
        {
            var hasChanged = UpdateProtocolPath(selectedProtocol);

            // 全画像取得するAction, 解析領域を自動更新で各画像領域を取得するActionを含む場合は、プロトコルを更新させる。そのためprotocolPathDataを返す
            if (hasChanged)
            {
                ProtocolSelected(this);
            }

            // 次のアクションの選択可能なプロトコルを更新する
            nextSetting?.UpdateSelectionProtocolList();
        }

        /// <summary>
        /// Returns false, without doing anything, during initialization, and also when any step
        /// throws; the exception is logged as a TraceLog and the steps after the throwing one do
        /// not run. When ProtocolPath is null because there is no source, the first assignment
        /// throws and so ends up in this branch.
        /// </summary>
        private bool UpdateProtocolPath(MeasurementProtocolItemViewModel selectedProtocol)
        {
            if (isInitializing)
            {
                return false;
            }

            var isSuccess = true;
            try
            {
                // The parts of the chosen path are copied into the existing PathData of the source
                // instead of replacing it, so anything that still refers to that object sees the
                // new values.
                var protocolPath = MeasurementJobSetting.GetPathData(selectedProtocol?.ProtocolFileInfo?.FileNameFullPath);
                this.ProtocolPath.Name = selectedProtocol?.ProtocolFileInfo?.Name;
                this.ProtocolPath.Target = protocolPath.Target;
                this.ProtocolPath.Value = protocolPath.Value;
                RaisePropertyChangedFromProtocolPath();

                // The provider reloads the protocol for this source, then its measurement targets,
                // and only then are the option parameters and detail view models filled.
                ProtocolProvider.ReloadProtocol(Source);

                ProtocolProvider.UpdateMeasurementTarget();
                UpdateOptionSource();

                // The provider's job items are keyed by this source object; when it has no entry,
                // the lookup throws and the catch block turns the failure into false.
                var measurementJobItems = ProtocolProvider.MeasurementJobItemsDic[this.source];
                this.ChannelListViewModel.Initialize(measurementJobItems.MeasurementProtocol, EquipmentProvider, CancelChannelRestrictionOfObjectiveLens, IsUsingCEBrightFieldEnabled);
                // The attachment provider and sample container found here are the ones the
                // well-plate view model is built from.
                var attachmentProvider = TargetSearchMeasurementProvider.GetAttachmentProvider(measurementJobItems, out var sampleContainerInfo);
                this.SampleContainerViewModel = GetWellPlateViewModel(measurementJobItems.MeasurementProtocol, attachmentProvider, sampleContainerInfo);
                this.ObjectiveLensInfoViewModel.Initialize(measurementJobItems.MeasurementProtocol, EquipmentProvider);
                this.ZStackInfoViewModel.Initialize(measurementJobItems.MeasurementProtocol);
                this.TimelapseInfoViewModel.Initialize(measurementJobItems.MeasurementProtocol);
                this.AnalysisInfoViewModel.Initialize(measurementJobItems.MeasurementProtocol);
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = this.GetType().Name,
                    MethodName = nameof(UpdateProtocolPath),
                    Information = ex.ToString()
                });
            }

            return isSuccess;
        }

        /// <summary>
        /// Re-initializes the save and analyzed-area parameter view models from the current source,
        /// then recomputes the 3D-data state of the analyzed-area parameter.
        /// </summary>
        private void UpdateOptionSource()
        {
            GetOptionSource(out var saveMeasurementDataParameter, out var analyzedAreaParameter);

            this.SaveMeasurementDataParameter.Initialize(saveMeasurementDataParameter);
            this.AnalyzedAreaParameter.Initialize(analyzedAreaParameter);

            UpdateAnalyzedAreaParameter();
        }
        private void GetOptionSource(out SaveMeasurementDataParameter saveMeasurementDataParameter, out AnalyzedAreaParameter analyzedAreaParameter)
        {
            saveMeasurementDataParameter = null;
            analyzedAreaParameter = null;
            if (Source != null)
            {
                saveMeasurementDataParameter = Source.SaveMeasurementDataParameter;

                // An analyzed-area parameter is passed only in analyzed-area mode; in every other
                // mode, and when there is no source, null is passed.
                if (Source.UpdateProtocolOption.Mode == ProtocolUpdateMode.AnalyzedArea)
                {
                    analyzedAreaParameter = Source.UpdateProtocolOption.AnalyzedAreaParameter;
                }
            }
        }

        /// <summary>
        /// Returns null when no protocol is loaded. Otherwise it builds a container view, with
        /// dragging turned off, sized by the highest column and row used by the protocol's wells.
        /// </summary>
        private TargetSearchContainerViewModel GetWellPlateViewModel(MeasurementProtocol protocol, AttachmentProvider attachmentProvider, SampleContainer container)
        {
            if (protocol == null)
            {
                return null;
            }

            // The view works on the result of Clone() instead of the protocol's own
            // ImagingProtocol object.
            var imagingSetting = protocol.ImagingProtocol.Clone() as ImagingProtocol;
            var wells = imagingSetting.Wells;
            var viewModel = new TargetSearchContainerViewModel
            {
                ColumnCount = wells.GetColumnMax(),
                RowCount = wells.GetRowMax(),
                CanDragg = false,
                MeasurementSetting = imagingSetting,
            };
            viewModel.InitializeControl(container, attachmentProvider);
            return viewModel;
        }

        /// <summary>
        /// Raises change notifications for the three properties that are computed from the source's
        /// ProtocolPath.
        /// </summary>
        private void RaisePropertyChangedFromProtocolPath()
        {
            RaisePropertyChanged(nameof(ProtocolPath));
            RaisePropertyChanged(nameof(ProtocolName));
            RaisePropertyChanged(nameof(HasProtocolPath));
        }

        /// <summary>
        /// True only when a source exists and its path has a non-empty Value.
        /// </summary>
        public bool HasProtocolPath
        {
            get => !string.IsNullOrEmpty(ProtocolPath?.Value);
        }

        /// <summary>
        /// Tells the analyzed-area parameter whether the previous action provides analysis data,
        /// along with the previous job item's measurement and analysis protocols. Unlike
        /// UpdateProtocolPath it has no try block, so a source missing from the provider's
        /// dictionary throws to the caller.
        /// </summary>
        public void UpdateAnalyzedAreaParameter()
        {
            var measurementJobItems = ProtocolProvider.MeasurementJobItemsDic[this.source];
            var preItem = measurementJobItems.PreviousMeasurementJobItems;

            // False for the first action in the chain; otherwise taken from the previous action's
            // analysis section.
            var hasAnalysis3DData = (PreviousSetting != null) && PreviousSetting.AnalysisInfoViewModel.HasAnalysis;
            AnalyzedAreaParameter?.UpdateIs3DData(preItem?.MeasurementProtocol, hasAnalysis3DData, preItem?.AnalysisProtocol);
        }

        /// <summary>
        /// Writes the folder, suffix and plate name straight into the source's model object; no
        /// change notification is raised, and the SaveMeasurementDataParameter view model is not
        /// touched here.
        /// </summary>
        public void UpdateSaveSetting(string saveFolder, string folderSuffix, string plateName)
        {
            if (this.Source == null)
            {
                return;
            }
            var param = this.Source.SaveMeasurementDataParameter;
            param.SaveFolder = saveFolder;
            param.SaveFolderSuffix = folderSuffix;
            param.PlateName = plateName;
        }

        /// <summary>
        /// Rebuilds every message from the stored codes using the current resource strings.
        /// ErrorList must already have been set through ViewValidationResult, because a null set
        /// would throw when the codes are checked.
        /// </summary>
        public void UpdateLanguage()
        {
            UpdateValidationMessage(ErrorList);
            this.TimelapseInfoViewModel.UpdateLanguage();
            this.AnalysisInfoViewModel.UpdateLanguage();
        }

        public void ViewValidationResult(HashSet<ValidationCode> errorList)
        {
            // This removes Success from the caller's own set, which is then kept as ErrorList. A
            // result holding only Success therefore leaves an empty set, HasError false and an
            // empty Message.
            errorList.Remove(ValidationCode.Success);
            ErrorList = errorList;
            UpdateValidationMessage(errorList);
        }

        /// <summary>
        /// Each section helper also pushes its HasError flag and text into its detail view model,
        /// so every helper runs even when earlier sections already produced messages.
        /// </summary>
        private void UpdateValidationMessage(HashSet<ValidationCode> errorList)
        {
            var baseMessage = GetBasicValidationMessage(errorList);
            var objectiveLensMessage = SetObjectiveLensValidationResult(errorList);
            var zStackMessage = SetZSettingValidationResult(errorList);
            var timelapseMessage = SetTimelapseSettingValidationResult(errorList);
            var analysisMessage = SetAnalysisInfoValidationResult(errorList);

            var messageList = new List<string> { baseMessage, objectiveLensMessage, zStackMessage, timelapseMessage, analysisMessage };
            // Empty sections are skipped, so no blank lines appear between the section texts.
            Message = string.Join(Environment.NewLine, messageList.Where(message => !string.IsNullOrEmpty(message)));
        }

        /// <summary>
        /// Builds the general text for a missing protocol path and an invalid plate ID, one per
        /// line, in that fixed order.
        /// </summary>
        private string GetBasicValidationMessage(HashSet<ValidationCode> errorList)
        {
            var sb = new System.Text.StringBuilder();
            if (errorList.Contains(ValidationCode.ProtocolPathNotFound))
            {
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_MeasurementProtocolNotFound);
            }

            if (errorList.Contains(ValidationCode.PlateIDValidationError))
            {
                // A line break is added only between entries, so the text never starts with an
                // empty line.
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_InvalidPlateID);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets the lens section's error state from exactly two codes and returns the same text it
        /// stores, so it can also be joined into Message.
        /// </summary>
        private string SetObjectiveLensValidationResult(HashSet<ValidationCode> errorList)
        {
            var hasError = false;
            var sb = new System.Text.StringBuilder();
            if (errorList.Contains(ValidationCode.AvailableObjectiveLensNotSet))
            {
                hasError = true;
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_LensNotFound);
            }
            if (errorList.Contains(ValidationCode.AvailableObjectiveLensesHasDryLensAndWaterLens))
            {
                hasError = true;
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_WaterToDryLens);
            }
            ObjectiveLensInfoViewModel.HasError = hasError;
            ObjectiveLensInfoViewModel.Message = sb.ToString();
            return sb.ToString();
        }

        /// <summary>
        /// Same pattern as the lens section, for an empty imaging layer and a prohibited image AF.
        /// </summary>
        private string SetZSettingValidationResult(HashSet<ValidationCode> errorList)
        {

            var hasError = false;
            var sb = new System.Text.StringBuilder();
            if (errorList.Contains(ValidationCode.Invaliddata_ImagingProtocolLayerIsEmpty))
            {
                hasError = true;
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_ZRangeMustBeGreaterThanZero);
            }

            if (errorList.Contains(ValidationCode.Invaliddata_ProhibitedImageAF))
            {
                hasError = true;
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_ProhibitedImageAF);
            }

            ZStackInfoViewModel.HasError = hasError;
            ZStackInfoViewModel.Message = sb.ToString();
            return sb.ToString();
        }

        /// <summary>
        /// Same pattern, for prohibited multiple time points and prohibited fast time points.
        /// </summary>
        private string SetTimelapseSettingValidationResult(HashSet<ValidationCode> errorList)
        {
            var hasError = false;
            var sb = new System.Text.StringBuilder();
            if (errorList.Contains(ValidationCode.Invaliddata_ProhibitedMultiTimepoint))
            {
                hasError = true;
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_ProhibitedMultiTimepoint);
            }

            if (errorList.Contains(ValidationCode.Invaliddata_ProhibitedFastTimepoint))
            {
                hasError = true;
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_ProhibitedFastTimepoint);
            }

            TimelapseInfoViewModel.HasError = hasError;
            TimelapseInfoViewModel.Message = sb.ToString();
            return sb.ToString();
        }

        /// <summary>
        /// Same pattern with four codes. HasError becomes true when any of them is present, and the
        /// texts appear in the order checked here.
        /// </summary>
        private string SetAnalysisInfoValidationResult(HashSet<ValidationCode> errorList)
        {
            var hasError = false;
            var sb = new System.Text.StringBuilder();
            if (errorList.Contains(ValidationCode.AvailableAnalysisProtocolNotSet))
            {
                hasError = true;
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_AvailableAnalysisProtocolNotSet);
            }
            if (errorList.Contains(ValidationCode.RequiredFeatureNotSet))
            {
                hasError = true;
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_RequiredFeatureNotSet);
            }
            if (errorList.Contains(ValidationCode.Invaliddata_ProhibitedImageAnalysis3D))
            {
                hasError = true;
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_Prohibited3DRangeAnalysis);
            }
            if (errorList.Contains(ValidationCode.Invaliddata_TooManyCellPathfinderAnalysis))
            {
                hasError = true;
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(LocalizeResource.Properties.Resources.TARGETSEARCH_VALIDATION_TooManyCellPathfinderAnalysis);
            }

            AnalysisInfoViewModel.HasError = hasError;
            AnalysisInfoViewModel.Message = sb.ToString();
            return sb.ToString();
        }
    }
}
