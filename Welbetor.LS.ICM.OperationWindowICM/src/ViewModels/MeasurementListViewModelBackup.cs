/*
 * Works as the WPF view model for a list of recorded measurements in one experiment folder. It
 * mirrors the experiment's MeasurementResults into item view models, opens the chosen measurement
 * in the shared viewer, and runs delete, export, custom export, sum-image and Z-stack fill jobs on
 * the checked items. Opening flows from the public ReadMeasurementViewer through its private
 * overload into ShowMeasurementResultViewerBase, which loads the settings files via
 * ReadMeasurementContext and pushes the results into many view models reached through
 * MainViewModel.Current. Each long job follows one pattern: collect the checked items, check free
 * space, show a progress dialog, assign Completed and ReportProgress callbacks, start the task
 * asynchronously, then block on the dialog. Experiment, UserSetting and
 * MeasurementContextViewModel must be assigned before most members are used, and GetMainPanel must
 * be supplied before data can be opened.
 */
using GalaSoft.MvvmLight.Messaging;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using System.Xml.Xsl;

using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.EquipmentProvider;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Models;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.LocalizeResource.Properties;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// <para>MeasurementListビュー モデルクラスを表します。</para>
    /// </summary>
    public class MeasurementListViewModelBackup : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Re-entrancy guard for SetExperimentFolderPath. While it is true, nested calls return at
        /// once, and the finally block there clears it on every exit path, including early returns.
        /// </summary>
        private bool suppressSetExperimentFolderPath;
        /// <summary>
        /// Backing field of UserSetting. Its folder-history event is wired to this instance only
        /// while the setting is held here.
        /// </summary>
        private UserSetting userSetting;
        /// <summary>
        /// Backing field of Experiment. Its MeasurementResults collection is the source that
        /// Measurements mirrors, one item view model per measurement.
        /// </summary>
        private Experiment experiment;
        /// <summary>
        /// Copied into each item view model when the item is created. Later changes through the
        /// property do not reach items that already exist.
        /// </summary>
        private bool isAnalysisEnabled;
        /// <summary>
        /// The item whose data is opened by the read, open-folder and CPf commands. It is separate
        /// from the checkbox selection that SelectedMeasurements and the batch jobs read.
        /// </summary>
        private MeasurementListItemViewModel selectedItem;
        /// <summary>
        /// Backing field of MeasurementContextViewModel. The status event handlers are moved along
        /// with it by the property setter.
        /// </summary>
        private MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// Commands are created lazily in their property getters and cached in these fields, so
        /// each command property returns the same instance on every read.
        /// </summary>
        private DelegateCommand<string> selectExperimentFolderCommand;
        private DelegateCommand deleteSelectedRecord;
        private DelegateCommand readRecordingDataCommand;
        private DelegateCommand openRecordingDataWithCPfCommand;
        private DelegateCommand openFolderCommand;
        private DelegateCommand exportMeasurementsCommand;
        private DelegateCommand measurementCustomExportCommand;
        private DelegateCommand makeSumImageCommand;
        private DelegateCommand fillAllZSlicesCommand;
        /// <summary>
        /// Item view models shown in the list. They are rebuilt by InitializeMeasurementList and
        /// patched by MeasurementResults_CollectionChanged.
        /// </summary>
        private ObservableCollection<MeasurementListItemViewModel> measurements = new ObservableCollection<MeasurementListItemViewModel>();
        /// <summary>
        /// Starts in full view mode, so MaxWidth initially returns the larger of its two values.
        /// </summary>
        private bool isPanelFullViewMode = true;
        /// <summary>
        /// Each background job has one long-lived instance. Its IsProcessing flag is what the
        /// command can-execute checks read, and its callbacks and inputs are reassigned on every
        /// run.
        /// </summary>
        private MeasurementDeleteTask measurementDeleteTask = new MeasurementDeleteTask();
        private MeasurementExporter measurementExporter = new MeasurementExporter();
        /// <summary>
        /// Replaced by a new window each time MakeCustomExport runs and set to null when that
        /// window closes. The settings view model below is kept for the object's lifetime, so
        /// fields not refreshed by InitializeCustomExportSettingViewModel keep their values between
        /// runs.
        /// </summary>
        private MeasurementCustomExportSettingWindow measurementExportSettingWindow = new MeasurementCustomExportSettingWindow();
        private MeasurementCustomExportSettingViewModel measurementCustomExportSettingViewModel = new MeasurementCustomExportSettingViewModel();
        private MeasurementCustomExporter measurementCustomExporter = new MeasurementCustomExporter();
        private SumImageMaker sumImageMaker = new SumImageMaker();
        private ZStackFillTask zStackFillTask = new ZStackFillTask();

        /// <summary>
        /// <para>ディレクトリ削除タスクを実行します。</para>
        /// <para>Deleting the directory task.</para>
        /// </summary>
        internal AnalysisDeleteTask AnalysisDeleteTask { get; set; } = new AnalysisDeleteTask();

        /// <summary>
        /// <para>細胞サンプリング情報ディレクトリ削除タスクを実行します。</para>
        /// <para>Deletes the cell sampling information directory task.</para>
        /// </summary>
        internal CellSampleDeleteTask CellSampleDeleteTask { get; set; } = new CellSampleDeleteTask();

        /// <summary>
        /// <para>Initializes the measurement list view model backup.</para>
        /// </summary>
        public MeasurementListViewModelBackup()
        {
            // Subscribes to the read-only cell sampler's report-folder event only when the
            // equipment reports HasHandling. The finalizer reads the same flag again at its own
            // time to decide whether to unsubscribe.
            if (IsCellSamplingEnabled)
                MainViewModel.Current.CellSamplerViewModel.GetReadOnlyInstance(false).UpdateReportFolder
                    += CellSamplerViewModel_UpdateReportFolder;
        }

        /// <summary>
        /// <para>Finalizes an instance of the <see cref="MeasurementListViewModelBackup"/> class.</para>
        /// </summary>
        ~MeasurementListViewModelBackup()
        {
            // Exceptions are swallowed here because an exception escaping a finalizer would
            // terminate the process, and this code reaches MainViewModel.Current from the
            // finalizer thread.
            try
            {
                // Mirrors the constructor's subscription, removing the handler from the read-only
                // cell sampler instance.
                if (IsCellSamplingEnabled)
                    MainViewModel.Current.CellSamplerViewModel.GetReadOnlyInstance(false).UpdateReportFolder
                        -= CellSamplerViewModel_UpdateReportFolder;
            }
            catch
            {
                // ignore.
            }
        }

        #region Properties. -------------------------------------------------------------------------------------------

        /// <summary>
        /// <para>ユーザー設定を取得または設定します。</para>
        /// <para>Gets or sets the user settings.</para>
        /// </summary>
        /// <value>
        /// <para>設定値を表す値です。</para>
        /// </value>
        public UserSetting UserSetting
        {
            get
            {
                return userSetting;
            }
            set
            {
                // Detaches from the previous setting first, so a replaced UserSetting no longer
                // raises PreviousExperimentFolderPathes changes on this view model.
                if (userSetting is not null)
                {
                    userSetting.UserFolderInfo.ChangeRootPathHistory -= UserFolderInfo_ChangeRootPathHistory;
                }

                userSetting = value;

                if (userSetting is not null)
                {
                    // After attaching, any change to the root path history raises PropertyChanged
                    // for PreviousExperimentFolderPathes, whose getter builds a fresh copy on the
                    // next read.
                    userSetting.UserFolderInfo.ChangeRootPathHistory += UserFolderInfo_ChangeRootPathHistory;
                }
            }
        }

        /// <summary>
        /// <para>実験データ情報を取得または設定します。</para>
        /// <para>Gets or sets the experimental data information.</para>
        /// </summary>
        /// <value>
        /// <para>実験データ情報を表す値です。</para>
        /// </value>
        public Experiment Experiment
        {
            get
            {
                return experiment;
            }
            set
            {
                // The old collection must be unhooked before the field changes. Otherwise changes
                // in a previous experiment would keep adding items to, or removing items from,
                // this list.
                if (Experiment is not null)
                {
                    experiment.MeasurementResults.CollectionChanged
                        -= MeasurementResults_CollectionChanged;
                }

                experiment = value;

                // The list is rebuilt before the new collection is hooked. A null value leaves
                // Measurements empty after the old items are disposed.
                InitializeMeasurementList();

                if (experiment is not null)
                {
                    experiment.MeasurementResults.CollectionChanged
                        += MeasurementResults_CollectionChanged;
                }

                this.RaisePropertyChanged("Experiment");
                // ExperimentFolderPath reads through Experiment, so it is raised as well whenever
                // the experiment object changes.
                this.RaisePropertyChanged("ExperimentFolderPath");
            }
        }

        /// <summary>
        /// <para>解析機能おＯＮ／ＯＦＦ値を取得または設定します。</para>
        /// <para>Gets or sets a value indicating whether this <see cref="MeasurementListViewModelBackup"/> is anlalysis enabled.</para>
        /// </summary>
        /// <value>
        /// <para>解析機能がＯＮの場合は<see langword="true"/>、それ以外は<see langword="false"/>です。</para>
        /// </value>
        public bool IsAnalysisEnabled
        {
            get
            {
                return isAnalysisEnabled;
            }
            set
            {
                // Only the field is updated. Item view models receive this value when they are
                // created, and existing ones keep their own copy.
                isAnalysisEnabled = value;
                this.RaisePropertyChanged("IsAnalysisEnabled");
            }
        }

        /// <summary>
        /// <para>細胞サンプリング機能おＯＮ／ＯＦＦ値を取得します。</para>
        /// <para>Gets or a value indicating whether this <see cref="MeasurementListViewModelBackup"/> is cell sampling enabled.</para>
        /// </summary>
        /// <value>
        /// <para>細胞サンプリング機能がＯＮの場合は<see langword="true"/>、それ以外は<see langword="false"/>です。</para>
        /// </value>
        public bool IsCellSamplingEnabled
        {
            // Evaluated on every read rather than cached, so the constructor, finalizer, setters
            // and handlers each read the equipment provider at that moment.
            get { return AppModel.CurrentInstance.EquipmentProvider.HasHandling; }
        }

        /// <summary>
        /// <para>実験データ一覧を取得します。</para>
        /// <para>Gets the measurements.</para>
        /// </summary>
        /// <value>
        /// <para>実験データ一覧を表す値です。</para>
        /// </value>
        public ObservableCollection<MeasurementListItemViewModel> Measurements
        {
            get { return measurements; }
        }

        /// <summary>
        /// <para>チェックされた実験データ一覧を取得します。</para>
        /// <para>Gets the measurements selected.</para>
        /// </summary>
        /// <value>
        /// <para>チェックされた実験データ一覧を表す値です。</para>
        /// </value>
        public IEnumerable<MeasurementListItemViewModel> SelectedMeasurements
        {
            // Filtered lazily on each enumeration, so callers see the checkbox state at the moment
            // they iterate. This is the checked set, not SelectedItem.
            get { return Measurements.Where(x => x.IsSelected); }
        }

        /// <summary>
        /// <para>選択された実験データ情報を取得します。</para>
        /// <para>Gets the experimental data information selected.</para>
        /// </summary>
        /// <value>
        /// <para>選択された実験データ情報を表す値です。</para>
        /// </value>
        public Measurement LoadedMeasurement
        {
            get
            {
                // Forwards to Experiment.SelectedPastMeasurement, so it throws a
                // NullReferenceException when Experiment is null.
                return Experiment.SelectedPastMeasurement;
            }
            private set
            {
                Experiment.SelectedPastMeasurement = value;
            }
        }

        /// <summary>
        /// <para>細胞サンプリングを取得または設定します。</para>
        /// <para>Gets or sets the loaded cell sampe data.</para>
        /// </summary>
        /// <value>
        /// <para>選択された細胞サンプリングです。</para>
        /// </value>
        public CellSampleData LoadedCellSampeData { get; set; }

        /// <summary>
        /// <para>選択された実験データ一覧情報を取得及び設定します。</para>
        /// <para>Gets or sets the selected item.</para>
        /// </summary>
        /// <value>
        /// <para>選択された実験データ一覧情報を表す値です。</para>
        /// </value>
        public MeasurementListItemViewModel SelectedItem
        {
            get { return selectedItem; }
            set
            {
                // Clears the flag on the previous item before switching, so at most one item set
                // through this property carries IsCurrentData at a time.
                if (selectedItem is not null)
                    selectedItem.IsCurrentData = false;

                selectedItem = value;

                if (selectedItem is not null)
                    selectedItem.IsCurrentData = true;

                this.RaisePropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// <para>実験データフォルダのパスを取得または設定します。</para>
        /// <para>Gets or sets the experiment directory path.</para>
        /// </summary>
        /// <value>
        /// <para>実験データフォルダのパスを表す値です。</para>
        /// </value>
        public string ExperimentFolderPath
        {
            // Requires Experiment to be set, because the value lives on the experiment and not in
            // this view model.
            get { return Experiment.ExperimentFolderPath; }
            set
            {
                // Raises PropertyChanged only on an actual change. Assigning the same path does
                // nothing.
                if (Experiment.ExperimentFolderPath != value)
                {
                    Experiment.ExperimentFolderPath = value;
                    this.RaisePropertyChanged("ExperimentFolderPath");
                }
            }
        }

        /// <summary>
        /// <para>
        /// アイドル状態の場合に使用可能であるかどうか示す値を取得します。
        /// </para>
        /// <para>
        /// Gets a value indicating whether this instance is enabled on idle.
        /// </para>
        /// </summary>
        /// <value>
        /// <para>使用可能である場合は<see langword="true" />、それ以外は<see langword="false" />。</para>
        /// </value>
        public bool IsEnabledOnIdle
        {
            // Re-raised from MeasurementStatus_SatusChanged, which is hooked when
            // MeasurementContextViewModel is assigned. Reading it before a context is assigned
            // throws.
            get { return MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial(); }
        }

        /// <summary>
        /// <para>メンテナンスモードかどうかを表す値を返します。</para>
        /// </summary>
        /// <value>
        /// <para>メンテナンスモードの場合<c>true</c>、それ以外は<c>false</c></para>
        /// </value>
        public bool IsMaintenanceMode
        {
            get { return MeasurementContextViewModel.IsMaintenanceMode; }
        }

        /// <summary>
        /// <para>測定コンテキストを取得又は設定します。</para>
        /// <para>Gets or sets the measurement context view mode.</para>
        /// </summary>
        /// <value>
        /// <para>The measurement context view mode.</para>
        /// </value>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return measurementContextViewModel;
            }
            set
            {
                // Unhooks from the old context before switching. The protocol-status handler is
                // attached and detached only when cell sampling is enabled at that moment.
                if (measurementContextViewModel is not null)
                {
                    measurementContextViewModel.MeasurementStatus.SatusChanged
                        -= MeasurementStatus_SatusChanged;

                    if (IsCellSamplingEnabled)
                        this.MeasurementContextViewModel.ProtocolStatus.SatusChanged
                            -= ProtocolStatus_StatusChanged;
                }

                measurementContextViewModel = value;

                if (measurementContextViewModel is not null)
                {
                    // From now on, status changes of the new context re-raise the idle-dependent
                    // properties on this view model.
                    measurementContextViewModel.MeasurementStatus.SatusChanged
                        += MeasurementStatus_SatusChanged;

                    if (IsCellSamplingEnabled)
                        this.MeasurementContextViewModel.ProtocolStatus.SatusChanged
                            += ProtocolStatus_StatusChanged;
                }
            }
        }

        /// <summary>
        /// <para>画面Full-Viewの表示／非表示設定値を取得または設定します。</para>
        /// <para>Gets or sets a value indicating whether [is panel full view mode].</para>
        /// </summary>
        /// <value>
        /// <para>設定値を表す値です。</para>
        /// </value>
        public bool IsPanelFullViewMode
        {
            get { return isPanelFullViewMode; }
            set
            {
                // MaxWidth is raised too because it is derived from this flag, and then
                // MainViewModel is asked to refresh panel visibility.
                isPanelFullViewMode = value;
                this.RaisePropertyChanged("IsPanelFullViewMode");
                this.RaisePropertyChanged("MaxWidth");
                MainViewModel.Current.RaisePanelVisiblePropertyChanged();
            }
       }

        /// <summary>
        /// <para>画面サイズを取得します。</para>
        /// <para>Gets the maximum width.</para>
        /// </summary>
        /// <value>
        /// <para>画面サイズを表す値です。</para>
        /// </value>
        public int MaxWidth
        {
            get
            {
                // Returns 65535 in full view mode and 400 otherwise.
                return isPanelFullViewMode ? 65535 : 400;
            }
        }

        /// <summary>
        /// <para>細胞選択/細胞サンプリング ディレクトリのいずれかが選択された場合は true を返します。</para>
        /// <para>Returns a value if either cell selection or cell sampling directory was selected.</para>
        /// </summary>
        /// <value>
        /// <para>いずれかのディレクトリが選択された場合は <c>true</c>、それ以外は<c>false</c></para>
        /// </value>
        public bool ContainsCellSamplesDirectory
        {
            // True when any checked item is a cell-samples directory. In that case the delete and
            // custom export commands are disabled.
            get { return SelectedMeasurements.Any(x => x.Source.IsCellSamplesDirectory); }
        }
        #endregion Properties. ----------------------------------------------------------------------------------------

        /// <summary>
        /// <para>実験データリストを初期化します。</para>
        /// <para>Initializes the measurement list.</para>
        /// </summary>
        public void InitializeMeasurementList()
        {
            // The old item view models are disposed before the list is cleared, because they are
            // dropped here and never reused.
            foreach (MeasurementListItemViewModel item in Measurements)
                item.Dispose();

            Measurements.Clear();

            if (Experiment is null)
                return;

            // Items are created in the experiment's own order. Each copies the current
            // IsAnalysisEnabled value and wraps its Measurement as Source.
            foreach (Measurement measurementResult in Experiment.MeasurementResults)
            {
                MeasurementListItemViewModel mlVm = new ()
                {
                    IsAnalysisEnabled = IsAnalysisEnabled,
                    Source = measurementResult
                };
                Measurements.Add(mlVm);
            }
        }

        /// <summary>
        /// Handles the collection changed event of experiment measurement results.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void MeasurementResults_CollectionChanged(
            object? sender,
            NotifyCollectionChangedEventArgs e)
        {
            // Add
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // New items are appended to the end of Measurements regardless of
                // e.NewStartingIndex. After an insert in the middle, the list order can differ
                // from MeasurementResults until the next full rebuild.
                foreach (object obj in e.NewItems)
                {
                    // Entries that are not Measurement objects are ignored.
                    if (obj is Measurement)
                    {
                        MeasurementListItemViewModel mlVm = new()
                        {
                            IsAnalysisEnabled = IsAnalysisEnabled,
                            Source = obj as Measurement
                        };

                        Measurements.Add(mlVm);
                    }
                }
            }
            // Remove
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Matching is by reference against each item's Source. Every item that wraps the
                // removed measurement is dropped, so duplicates go together.
                foreach (object oldItem in e.OldItems)
                {
                    if (oldItem is Measurement)
                    {
                        // ToList takes a snapshot, so Remove can run inside the loop without
                        // invalidating the enumerator.
                        foreach(MeasurementListItemViewModel item in Measurements.ToList())
                        {
                            if (oldItem == item.Source)
                                Measurements.Remove(item);
                        }
                    }
                }
            }
            else
            {
                // Reset, Replace and Move are not patched item by item. Instead, the whole list is
                // rebuilt from the experiment.
                InitializeMeasurementList();
            }
        }

        /// <summary>
        /// <para>cpfを用いて画像データを開きます。</para>
        /// <para>Open the CPF using the image data.</para>
        /// </summary>
        public void OpenMeasurementDataWithCPf()
        {
            // Works on SelectedItem, not on the checked set. The command that calls this method is
            // enabled only when SelectedItem is non-null.
            Measurement measurement = this.SelectedItem.Source;

            string measurementFolderPath = Path.Combine(
                this.ExperimentFolderPath,
                measurement.RecordingItems.FolderName);

            // Only the analysis folder's name is passed on, not its full path. The name is null
            // when no analysis is selected or the analysis has no directory.
            AnalysisData? ana = this.SelectedItem.SelectedAnalysis?.Source;
            string? analysisFolderName = ana?.Directory?.Name;

            // The action is built and then invoked right away on the calling thread.
            Action? openAction = () =>
            {
                AppModel.CurrentInstance.PostprocessProvider.RunCellPathfinderWindowMode(
                    measurementFolderPath, analysisFolderName, false, null, false);
            };

            openAction();
        }

        /// <summary>
        /// Supplied from outside. ReadMeasurementViewer and ProtocolStatus_StatusChanged call it to
        /// reach the main dock panel, so it must be set before they run.
        /// </summary>
        public Func<MainPanel>? GetMainPanel { get; set; }

        /// <summary>
        /// Also supplied from outside. It is invoked with MainViewModel.Current after the viewer
        /// has been filled.
        /// </summary>
        public Action<MainViewModel>? SetDataContextViewerViewModel { get; set; }

        /// <summary>
        /// <para>実験データの撮影結果を表示ウィンドウに読み込みます。</para>
        /// <para>Read the experiment data capture the display window.</para>
        /// </summary>
        /// <param name="waitCancel">if set to <c>true</c> [wait cancel].</param>
        public void ReadMeasurementViewer(bool waitCancel = true)
        {
            // In the default path nothing is loaded yet. Background map initialization is
            // cancelled, and WaitCompleted receives a callback that re-enters this method on the
            // UI dispatcher with waitCancel set to false.
            if (waitCancel)
            {
                System.Action action = new(() =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        ReadMeasurementViewer(false);
                    }));
                });

                // Cancelling first asks any running map background load to stop before the viewer
                // is cleared and reloaded.
                MainViewModel.Current.PastMapViewerViewModel.CVMapViewModel.CancelInitializeSetInfoMap();
                MainViewModel.Current.PastMapViewerViewModel.CVMapViewModel.WaitCompleted(action);

                return;
            }

            // The viewer is cleared before any folder checks, so the previous data disappears even
            // when the new folder turns out to be missing.
            ClearViewer();

            // Nothing is opened when the experiment folder no longer exists, and the viewer stays
            // cleared.
            if (!Directory.Exists(this.ExperimentFolderPath))
                return;

            // Analysis items of the previously opened measurement are reset before a new one is
            // chosen.
            if ((MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement != null) &&
                (MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.RecordingItems is not null))
            {
                MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.RecordingItems.ResetAnalysisItem();
            }

            // Throws when SelectedItem is null. The read command is enabled only with a selection.
            Measurement measurement = this.SelectedItem.Source;

            string measurementFolderPath = Path.Combine(
                this.ExperimentFolderPath,
                measurement.RecordingItems.FolderName);

            // A measurement folder that has been removed from disk also leaves the viewer cleared,
            // with no message.
            if (!Directory.Exists(measurementFolderPath))
                return;

            // When an analysis is selected, loading tries that analysis folder first.
            string? analysisFolderPath = selectedItem.SelectedAnalysis?.Source.Directory.FullName;

            bool success = false;
            string? error = null;

            // A cell-samples directory is not loaded into the image viewer. It only becomes the
            // LoadedMeasurement, and its cell sampler data is restored further down.
            if (measurement.IsCellSamplesDirectory)
            {
                LoadedMeasurement = measurement;
            }
            else
            {
                // 初期化するタイミングで不要なマップが開かないように、
                // ViewerViewModel.IsEnabledはここでtrueにする。
                MainViewModel.Current.ViewerViewModel.IsEnabled = true;

                // Try analysis data.
                if (!success && analysisFolderPath is not null)
                {
                    // First attempt: the measurement together with the selected analysis folder.
                    // On failure the error text is recorded, and the measurement alone is tried
                    // next.
                    success = ReadMeasurementViewer(measurement, measurementFolderPath, analysisFolderPath);
                    
                    if (!success)
                        error = Resources.MSG_MeasurementList_Error_OpenAnalysis;
                }
                
                // Try measurement data
                if (!success)
                {
                    // Fallback without analysis. error keeps the last failure text, so when the
                    // analysis attempt failed but this one succeeds, the analysis error is still
                    // reported below.
                    success = ReadMeasurementViewer(measurement, measurementFolderPath, null);

                    if (!success)
                        error = Resources.MSG_MeasurementList_Error_OpenMeasurement;
                }
                
                // When both attempts fail, the past measurement state is reset in MainViewModel.
                if (!success)
                    MainViewModel.Current.ResetPastMeasurement();
            }

            // Runs for both the cell-samples and the image branches. A null selected cell sample
            // makes RestoreCellSampler return false without loading anything.
            if (IsCellSamplingEnabled)
                RestoreCellSampler(SelectedItem.SelectedCellSample?.Source);

            // An empty message is treated like no message at all.
            if (error is not null && error != "")
            {
                // The error box is owned by the main window and appears only after the cell
                // sampler restore has run.
                _ = System.Windows.MessageBox.Show(
                    System.Windows.Application.Current.MainWindow,
                    error,
                    Resources.COMMON_MSG_Error,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the shared viewers, tables, maps and property views to an empty state. Any
        /// exception during the reset is swallowed so that opening can continue.
        /// </summary>
        private void ClearViewer()
        {
            try
            {
                MainViewModel mainVm = MainViewModel.Current;

                mainVm.ViewerViewModel.ResetModels();
                mainVm.ViewerViewModel.ResetCursor();
                mainVm.ViewerViewModel.Measurement = null;
                mainVm.ViewerViewModel.IsEnabled = false;
                mainVm.WellTableViewModel.Reset();
                mainVm.FeatureTableViewModel.ResetData();
                mainVm.PastMapViewerViewModel.Initialize();
                mainVm.PropertyViewerViewModel.DisableMeasurementResultView();

                // Cell sampler state is touched only when cell sampling is enabled.
                if (IsCellSamplingEnabled)
                {
                    MainViewModel.Current.CellSamplerViewModel.GetReadOnlyInstance(true);
                    mainVm.CellSamplerPropertyViewerViewModel.DisableMeasurementResultView();
                }

                // After the reset, tab items and main commands are refreshed so the UI reflects
                // that nothing is open.
                MainViewModel.Current.RaiseTabItemsPropertyChanged();
                MainViewModel.Current.MainCommands.UpdateCommnads();
            }
            catch
            {
                // ignore.
            }
        }

        /// <summary>
        /// Restores cell sampler state from a metadata XML file in the sample's directory. Returns
        /// false when the data, directory or file is missing or when loading throws.
        /// </summary>
        private bool RestoreCellSampler(CellSampleData cellSampleData)
        {
            try
            {
                CellSampleData cellSampleData2 = cellSampleData;
                // A null cellSampleData gives a null path. Directory.Exists returns false for
                // null, so that case ends here with false.
                string cellSamplesDirectory = cellSampleData2?.Directory.FullName;
                if (!Directory.Exists(cellSamplesDirectory))
                    return false;

                // The pattern is "*" + CellSamplingInfoName + "*.xml". When several files match,
                // the last one yielded by the enumeration is used.
                string? metaDataXmlPath =
                    Directory
                        .EnumerateFiles(cellSamplesDirectory, "*" + MainViewModel.Current.CellSamplingInfoName + "*.xml")
                        .LastOrDefault();

                // With no matching metadata file the method returns false, although the finally
                // block still stores the argument.
                if (metaDataXmlPath is null) return false;

                // The metadata file is restored into the read-only cell sampler instance, and then
                // the property viewer is pointed at this sample.
                MainViewModel.Current.CellSamplerViewModel.GetReadOnlyInstance(false).Restore(metaDataXmlPath);
                UpdateCellSamplerProperty(cellSampleData2);
                            
            }
            catch
            {
                // Any exception from enumeration or restore is turned into a false result.
                return false;
            }
            finally
            {
                // Runs on every exit, including the false returns, so LoadedCellSampeData holds
                // the argument afterwards even when nothing was restored.
                LoadedCellSampeData = cellSampleData;
            }

            return true;
        }

        /// <summary>
        /// 計測データ(measurement, analysis)を開く処理.
        /// </summary>
        /// <param name="measurement">開く対象のmeasurementインスタンス</param>
        /// <param name="measurementFolderPath">開く対象のmeasurementフォルダ</param>
        /// <param name="analysisFolderPath">開く対象のanalysisフォルダ</param>
        /// <param name="cellSampleFolderPath">開く対象のcellSamplesフォルダ. measurementFolderPathと同じ場合この引数はnullにできる</param>
        private bool ReadMeasurementViewer(
            Measurement measurement,
            string? measurementFolderPath,
            string? analysisFolderPath,
            string? cellSampleFolderPath = null)
        {
            // Opens one measurement, optionally with an analysis folder. Any exception becomes a
            // logged HandledException and a false result.
            bool success = true;
            try
            {
                // Both holders of the selected past measurement are updated before the viewer is
                // built. They are not rolled back if loading later fails.
                MainViewModel.Current.AnalysisListMaker.SelectedPastMeasurement = measurement;
                MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement = measurement;

                // GetMainPanel must be set. A null delegate or a null panel throws here and ends
                // in the catch block as a false result.
                MainPanel? mainPanel = GetMainPanel();
                MainDockPanel? mainDockPanel = mainPanel.mainDockPanel;
                ViewerViewModel viewerViewModel = MainViewModel.Current.ViewerViewModel;

                // This path always uses ViewerMode.MeasurementResult.
                ShowMeasurementResultViewerBase(
                    ViewerMode.MeasurementResult,
                    measurement,
                    measurementFolderPath,
                    analysisFolderPath,
                    mainPanel,
                    mainDockPanel,
                    MainViewModel.Current,
                    viewerViewModel);
                // Reached only after ShowMeasurementResultViewerBase returns without throwing.
                SetDataContextViewerViewModel.Invoke(MainViewModel.Current);
                // The property viewer is given SelectedItem.Source rather than the measurement
                // argument. In the calls made from ReadMeasurementViewer, these are the same
                // object.
                MainViewModel.Current.PropertyViewerViewModel.SetMeasurement(this.SelectedItem.Source, null);

            }
            catch (System.Exception ex)
            {
                // With no analysis folder the suffix is null, which string concatenation treats as
                // empty, so the log shows only the measurement path.
                string analysisMsg = analysisFolderPath != null ? ", Analysis:" + analysisFolderPath : null;
                Provider.Current.WriteLog(new HandledException { Information = "Failed to open data. Measurement:" + measurementFolderPath + analysisMsg, InnerException = ex });
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Loads one measurement's files and wires every viewer-related view model to them. Binding
        /// access is suppressed until the well range has been set, and the map background may keep
        /// loading asynchronously after this method returns. Exceptions are not caught here; they
        /// surface to the caller.
        /// </summary>
        public void ShowMeasurementResultViewerBase(
            ViewerMode mode,
            Measurement measurement,
            string? measurementFolderPath,
            string? analysisFolder, 
            MainPanel mainPanel,
            MainDockPanel mainDockPanel,
            MainViewModel mainViewModel,
            ViewerViewModel viewerViewModel)
        {
            // ViewerViewModelの各Modelsに値をセットすると
            // Channelを変更したタイミングで一瞬Dataが変わる間にBindingが評価され
            // Null参照で落ちることがある。そのため移行時は処理を抑止するように設定する
            viewerViewModel.SuppressBaseAccess = true;

            MeasurementProtocol protocol;
            ImagingResult imagingResult;
            AnalysisResult analysisResult;
            MeasurementContext measurementContext;
            // Reads the protocol, the imaging result, the optional analysis result and the rebuilt
            // context from disk. analysisResult is null when analysisFolder is null.
            ReadMeasurementContext(
                measurement,
                measurementFolderPath,
                analysisFolder,
                out protocol,
                out imagingResult,
                out analysisResult,
                out measurementContext);
            // A fresh context view model wraps the loaded context. It is shared below by the
            // viewer, both map size models and the past map viewer.
            MeasurementContextViewModel contextViewModel = new(measurementContext);

            // The plate ID recorded in the imaging result is copied onto the measurement.
            measurement.PlateID = imagingResult.ResultInfo.PlateID;

            // Both checks receive the measurement's protocol by ref, together with the output
            // image info that ReadMeasurementContext stored on the measurement, so they can only
            // run after that call.
            MeasurementProtocol cloneProtocol = measurement.Protocol.MeasurementProtocol;
            ProtocolProvider.CheckAndChangeAnalysisZTarget(ref cloneProtocol, measurement.MeasurementContext.OutputImageInfo);
            ProtocolProvider.CheckAndChangeAnalysisZSeries(ref cloneProtocol, measurement.MeasurementContext.OutputImageInfo);

            ImageIndex imageIndex = new ();
            // The image index takes its ranges from the W and Z maxima of the imaging result, the
            // context's last time point, the enabled channel count and the folder dividing method.
            imageIndex.SetDimensionsRange(
                imagingResult.ImageDataInfo.DimensionsInfo.W.Max,
                measurementContext.LastTimePoint.Value, // allow for create empty folder
                imagingResult.ImageDataInfo.DimensionsInfo.Z.Max,
                protocol.ImagingProtocol.EnabledChannelsCount,
                imagingResult.ImageDataInfo.FolderDividingMethod);

            // C D S
            EFolderDividingMethod? method =
                analysisResult is { } ? analysisResult.FolderDividingMethod : null;

            // Recording Item with Cell Identification and Classification results.
            MainViewModel.Current.ExperimentViewModel.Source.
                ReadRecordingItems_PastMeasurementSelected(measurementFolderPath, analysisFolder, method, imageIndex);

            // The index's lookup delegates are assigned only after
            // ReadRecordingItems_PastMeasurementSelected has received the index.
            imageIndex.GetZSlicesCountFromChannelIndexDelegate =
                measurement.ImagingProtocol.GetChannelsZIndexes;

            imageIndex.GetChannelIndexMaxFromSubItemDelegate =
                measurement.ImagingProtocol.GetChannelIndexMaxFromSubItem;

            imageIndex.GetWellNumberDelegate =
                measurement.ImagingProtocol.GetWellNumber;

            // Builds the measurement's source image info from the imaging result. The second
            // output is discarded.
            measurement.SetSourceImageInfoDic(imagingResult, out _);

            // The analysis mode is Complete only when an analysis result file was loaded, and None
            // otherwise.
            MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status
                = analysisResult is { } ? EAnalysisMode.Complete : EAnalysisMode.None;

            // muismodel is shared by the viewer and the past map viewer. tempMUISModel, created
            // further down, is a separate instance with the same sizes for the CV map.
            MapUISizeModel muismodel = new(
                measurementContext.MapViewUIMinShowSize_Pixel,
                measurementContext.MapViewUISize_Pixel);

            muismodel.MeasurementContextViewModel = contextViewModel;
            muismodel.ImagingProtocolProvider = measurement.ImagingProtocol;

            // models
            viewerViewModel.ResetModels();
            viewerViewModel.ResetCursor();

            // viewer info viewmode
            viewerViewModel.ViewerMode = mode;

            // viewer data
            viewerViewModel.EnableDataBase = true;
            viewerViewModel.EnableDataBaseZ = true;
            viewerViewModel.Measurement = measurement;
            viewerViewModel.MeasurementContextViewModel = contextViewModel;
            viewerViewModel.MapUISizeModel = muismodel;

            // The cursor positions T, F, Z and A all restart at 1 for the new data.
            viewerViewModel.T_Current = 1;
            viewerViewModel.F_Current = 1;
            viewerViewModel.Z_Current = 1;
            viewerViewModel.A_Current = 1;

            // The Z image type comes from the analysis protocol's ZTarget via the viewer's lookup
            // table. This happens only when both an analysis result and an analysis protocol
            // exist.
            if (analysisResult is not null && measurement.Protocol.MeasurementProtocol.AnalysisProtocol is not null)
            {
                ZTargetType ztarget = measurement.Protocol.MeasurementProtocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
                    viewerViewModel.ViewZImageType = ViewerViewModel.viewZTargetConvertZImageTypeDic[ztarget];
            }

            SampleContainer container = measurementContext.SelectedSampleContainer;
            AttachmentProvider attachment = measurementContext.LoadedAttachment;

            // データ展開の前にWellを初期化しておくと、WellのPropertyChanged時にViewerViewModel.Zの取得ができる
            mainViewModel.WellAnalysisSelecterViewModel.MeasurementSetting = protocol.ImagingProtocol;
            mainViewModel.WellAnalysisSelecterViewModel.Initialize(measurementContext.LoadedAttachment, measurementContext.SelectedSampleContainer, true);
            mainViewModel.WellAnalysisSelecterViewModel.WellPlateViewModel.SetSpecialSettingPastViewer(protocol.ImagingProtocol);
            // The list of enabled wells is read from the protocol held in the viewer's
            // MeasurementSetting.
            mainViewModel.WellAnalysisSelecterViewModel.ListEnabledWells = viewerViewModel.MeasurementSetting.Protocol.EnabledWells;
            viewerViewModel.UpdateAreasFieldsMaxOnCurrentWell();
            viewerViewModel.T_Max = imagingResult.ImageDataInfo.DimensionsInfo.T.Max;

            // well table
            mainViewModel.WellTableViewModel.Reset();
            mainViewModel.WellTableViewModel.Measurement = measurement;
            mainViewModel.WellTableViewModel.InitializationWellInformation(container, attachment);
            mainViewModel.WellTableViewModel.InitializeWellInformation_IsEnabledToIgnored();

            // In no-analysis mode the well table hides its analysis information; otherwise it
            // shows it again.
            if (!IsAnalysisEnabled)
                mainViewModel.WellTableViewModel.HideWellInformation_forNoAnalysisMode();
            else
                mainViewModel.WellTableViewModel.ResumeWellInformation_forNoAnalysisMode();

            // With analysis enabled, each region keeps its IsEye value. Without analysis, IsEye is
            // forced to the maintenance mode flag.
            foreach (RegionAdjustItemViewModel ri in viewerViewModel.RegionAdjustViewModel.RegionItems)
            {
                ri.IsEye = this.IsAnalysisEnabled ? ri.IsEye : this.MeasurementContextViewModel.IsMaintenanceMode;
            }

            // The flag is copied into the items of the list view model held by
            // MainViewModel.Current, which need not be this instance.
            foreach (MeasurementListItemViewModel measurementListItemViewModel in MainViewModel.Current.MeasurementListViewModel.Measurements)
            {
                measurementListItemViewModel.IsAnalysisEnabled = this.IsAnalysisEnabled;
            }

            // feature table
            mainViewModel.FeatureTableViewModel.ResetData();
            mainViewModel.FeatureTableViewModel.Measurement = measurement;

            // analysis data export
            mainViewModel.AnalysisDataExportViewModel.Measurement = measurement;

            // protocol setting tab
            mainViewModel.AnalysisProtocolViewModel.Measurement = measurement;

            // image analysis tab
            mainViewModel.ImageAnalysisViewModel.SetMeasurement(measurement, true);

            // post-processing list tab
            mainViewModel.PostprocessListViewModel.Measurement = measurement;

            // The well plate is shown only for protocols with more than one well.
            MeasurementProtocol mp = measurement.Protocol.MeasurementProtocol;
            if (mp.ImagingProtocol.Wells.Count > 1)
            {
                viewerViewModel.WellPlateVisibility = Visibility.Visible;
            }

            // Row and column display applies to well-handling containers. The plate viewer
            // additionally needs one shared per-well setting and equal Z slice counts across all
            // enabled wells.
            if (container is IWellHandling)
            {
                viewerViewModel.WellRowColVisibility = Visibility.Visible;
                if (protocol.ImagingProtocol.Wells.UsesSameSettingParWell)
                {
                    bool same_check = true;
                    List<int> zStackList = new();

                    // Slice counts are looked up by each enabled well's 1-based position in
                    // EnabledWells. For example, counts 5, 5, 5 keep same_check true, while 5, 3,
                    // 5 clear it at the second entry.
                    protocol.ImagingProtocol.EnabledWells.ForEach(w =>
                        zStackList.Add(protocol.ImagingProtocol.GetZStackSlicesWellFieldIndex(protocol.ImagingProtocol.EnabledWells.IndexOf(w) + 1)));

                    foreach (int idx in zStackList)
                    {
                        if (idx != zStackList.First())
                        {
                            same_check = false;
                            break;
                        }
                    }

                    if (same_check) viewerViewModel.WellPlateViewerVisibility = Visibility.Visible;
                }
            }

            // save viewermodel and measurement models for map.
            viewerViewModel.W_Max = mainViewModel.WellAnalysisSelecterViewModel.ListEnabledWells.Count;
            // First() throws when no well is enabled. W_Enabled_Current holds the well's Number,
            // while W_Current is reset to 1.
            viewerViewModel.W_Enabled_Current = mainViewModel.WellAnalysisSelecterViewModel.ListEnabledWells.First().Number;
            viewerViewModel.W_Current = 1;

            viewerViewModel.SuppressBaseAccess = false;
           
            // 移行が終わったら子のModelを伝播させる処理を明示的に行う
            // WA: Areaをセットする際ViewerViewModel.W_Maxを参照しているため、
            //     W_Maxがセットされた後にAreaをセットしなければ他域表示画像で不具合が発生する
            viewerViewModel.DataBaseAccess();

            // The current area is the first area of the shared setting. When wells use individual
            // settings, it is the first area of the first enabled well.
            if (protocol.ImagingProtocol.Wells.UsesSameSettingParWell)
            {
                protocol.ImagingProtocol.CurrentArea = protocol.ImagingProtocol.Wells.SameSetting.Areas.First();
            }
            else
            {
                protocol.ImagingProtocol.CurrentArea = protocol.ImagingProtocol.EnabledWells.First().Areas.First();

            }

            //Zの最大値の初期化
            MeasurementSettingSubItem subItem = protocol.ImagingProtocol.GetCurrentSubItem();
            // Z_Max comes from the current sub-item when one exists, and from the protocol
            // otherwise. When every channel uses Center1, Z_Max is 1; for example, two Center1
            // channels with 10 slices configured still give 1.
            if (subItem is not null)
            {
                if (this.IsAllChannelCenter1(subItem.Channels))
                {
                    viewerViewModel.Z_Max = 1;
                }
                else
                {
                    viewerViewModel.Z_Max = subItem.ZSetting.Slices;
                }
            }
            else
            {
                if (this.IsAllChannelCenter1(protocol.ImagingProtocol.EnabledChannels))
                {
                    viewerViewModel.Z_Max = 1;
                }
                else
                {
                    viewerViewModel.Z_Max = protocol.ImagingProtocol.ZSetting.Slices;
                }
            }

            // The gate table, the three thumbnail charts and the gate scatter chart are all
            // pointed at this measurement and asked to rebuild their columns.
            mainViewModel.GateTableViewModel.MeasurementProtocol = measurement.Protocol.MeasurementProtocol;
            mainViewModel.GateTableViewModel.UpdateGateTable();
            mainViewModel.ThumbnailChartViewModel1.Measurement = measurement;
            mainViewModel.ThumbnailChartViewModel1.UpdateColumnList();
            mainViewModel.ThumbnailChartViewModel2.Measurement = measurement;
            mainViewModel.ThumbnailChartViewModel2.UpdateColumnList();
            mainViewModel.ThumbnailChartViewModel3.Measurement = measurement;
            mainViewModel.ThumbnailChartViewModel3.UpdateColumnList();
            mainViewModel.GateChartScatterViewModel.MeasurementProtocol = measurement.Protocol.MeasurementProtocol;
            mainViewModel.GateChartScatterViewModel.FeatureDataBase = measurement.RecordingItems.FeatureDataBase;
            mainViewModel.GateChartScatterViewModel.InitializeColumnList();


            // pastMap
            // pastMapのMapDirectory.xmlファイルパスを取得
            string mapDirectoryFilePath = Path.Combine(measurementFolderPath, "Map", "MapDirectory.xml");

            // ウェル数を設定
            mainViewModel.PastMapViewerViewModel.CVMapViewModel.Initialize(protocol.ImagingProtocol.Wells.Count);

            // The past map viewer is initialized after the CV map knows the well count. It is then
            // given the shared size model, the protocol and the context.
            mainViewModel.PastMapViewerViewModel.Initialize();
            viewerViewModel.PastMapViewerVisibility = Visibility.Visible;

            mainDockPanel.AllMapViewer.PastMapViewer.MUISModel
                = muismodel;

            mainDockPanel.AllMapViewer.PastMapViewer.ImagingProtocolProvider
             = measurement.ImagingProtocol;
            mainViewModel.PastMapViewerViewModel.MeasurementSetting
                = measurement.ImagingProtocol.Protocol;

            mainViewModel.PastMapViewerViewModel.MUISModel =
                muismodel;

            MapUISizeModel tempMUISModel = new(
                measurementContext.MapViewUIMinShowSize_Pixel,
                measurementContext.MapViewUISize_Pixel);

            tempMUISModel.MeasurementContextViewModel = contextViewModel;
            tempMUISModel.ImagingProtocolProvider = measurement.ImagingProtocol;

            mainViewModel.PastMapViewerViewModel.CVMapViewModel.TemporaryMUISModel =
                tempMUISModel;

            mainViewModel.PastMapViewerViewModel.MeasurementContextViewModel =
                contextViewModel;

            // only for map viewer control
            mainDockPanel.AllMapViewer.PastMapViewer.MeasurementContextViewModel
                = contextViewModel;

            mainViewModel.PastMapViewerViewModel.RecSetViewModel.PastMapViewerInitialize();
            // The map is updated for the Number of the first enabled well.
            mainViewModel.PastMapViewerViewModel.MapUpdate(viewerViewModel.W_Enabled_Current);

            // pastMapのMapDirectory.xmlファイルが存在すれば
            if (File.Exists(mapDirectoryFilePath))
            {
                // When a saved map index exists, a non-modal progress dialog stays open while the
                // background loads. Pressing Close cancels that load.
                CVMessageDialog msgdlg = new()
                {
                    Title = "Map Reading",
                    WorningLevel = CVMessageDialog.Level.FileCopy,
                    Message = "Map Reading Now",
                    Buttons = new EDialogButton[] { EDialogButton.Close },
                    Owner = System.Windows.Application.Current.MainWindow,
                    Topmost = true,
                    ClosedCallbackDelegate = (CVMessageDialog sender, EDialogButton selectedBtn) =>
                    {
                        if (selectedBtn == EDialogButton.Close)
                            mainViewModel.PastMapViewerViewModel.CVMapViewModel.CancelInitializeSetInfoMap();
                    }
                };
                msgdlg.Show();

                // The completion callback is assigned before the load starts. It closes the dialog
                // by marshalling the call to the UI dispatcher.
                mainViewModel.PastMapViewerViewModel.CVMapViewModel.CompletedInitializeSetInfoMap =
                    () => {
                        System.Windows.Application.Current.Dispatcher.Invoke(
                            new System.Action(msgdlg.Close));
                    };

                // 背景の初期化処理非同期
                mainViewModel.PastMapViewerViewModel.CVMapViewModel.InitializeSetInfoMap(protocol.ImagingProtocol.Wells.Count,
                                                       measurementFolderPath,
                                                       mapDirectoryFilePath);

                // 座標の設定
                viewerViewModel.W_Current = 1;
            }

            //Tabの選択肢を再構築
            MainViewModel.Current.RaiseTabItemsPropertyChanged();

            //Mainの表示を更新
            MainViewModel.Current.MainCommands.UpdateCommnads();
        }

        /// <summary>
        /// Loads every settings file needed to open a measurement folder and stores the rebuilt
        /// context on the measurement. MakeCustomExport also passes this method to
        /// MeasurementCustomExporter as a delegate. OutputImageInfo.xml and the calibration list
        /// are optional; the other files are loaded without an existence check.
        /// </summary>
        private void ReadMeasurementContext(
            Measurement measurement,
            string? measurementFolderPath,
            string? analysisFolder,
            out MeasurementProtocol protocol,
            out ImagingResult imagingResult,
            out AnalysisResult? analysisResult,
            out MeasurementContext measurementContext)
        {
            // settings
            protocol = ProtocolProvider.ReadProtocolFromMeasurementData(measurementFolderPath!, analysisFolder, out string equipmentFolderPath);
            // ImagingResult.xml is read directly from the measurement folder. AnalysisResult.xml
            // is read from inside the analysis folder, when one is given.
            imagingResult = ImagingResult.Load(Path.Combine(measurementFolderPath!, "ImagingResult.xml"));
            analysisResult = analysisFolder is not null
                ? AnalysisResult.Load(Path.Combine(analysisFolder, "AnalysisResult.xml"))
                : null;
            EquipmentConfiguration configuration =
                EquipmentProvider.LoadEquipmentConfigurationFromMeasurementData(measurementFolderPath!);
            // The protocol is applied to the measurement before its analysis settings are
            // refreshed.
            measurement.Protocol.SetProtocol(protocol, configuration, imagingResult);

            if (measurement.Protocol is not null)
                measurement.Protocol.Analysis.UpdateExcuteAnalysis(true);

            //AttachmentList
            Attachment attachment =
                Attachment.Load(Path.Combine(equipmentFolderPath, protocol.MeasurementTarget.AttachmentPath.Value));

            // The attachment, additional attachment and container paths are relative to the
            // equipment folder returned by ReadProtocolFromMeasurementData. The additional
            // attachment is optional.
            AdditionalAttachment additonalAttachment = null;
            if (protocol.MeasurementTarget.AdditionalAttachmentPath != null)
            {
                additonalAttachment =
                    AdditionalAttachment.Load(Path.Combine(equipmentFolderPath, protocol.MeasurementTarget.AdditionalAttachmentPath.Value));
            }

            // Output Image Info
            string outputImageInfoPath = Path.Combine(measurementFolderPath!, "OutputImageInfo.xml");
            OutputImageInfo? outputImageInfo = null;
            if (File.Exists(outputImageInfoPath))
            {
                outputImageInfo = OutputImageInfo.Load(outputImageInfoPath);
            }

            AttachmentProvider attachmentProvider = new();
            attachmentProvider.SetAttachment(attachment, additonalAttachment);

            SampleContainer container =
                SampleContainer.Load(Path.Combine(equipmentFolderPath, protocol.MeasurementTarget.ContainerPath.Value));

            // The container is set to use the calibration target folder.
            container.TargetFolder = ETargetFolder.Calibration;

            // Calibration
            string calibrationPath = Path.Combine(measurementFolderPath!, "Calibration", "ObjectiveLensCalibrationList.xml");
            // A missing calibration file yields an empty list. The magnification lookup then uses
            // the first objective's ID and product name.
            ObjectiveLensCalibrationList calibration = File.Exists(calibrationPath)
                ? ObjectiveLensCalibrationList.Load(calibrationPath)
                : new ObjectiveLensCalibrationList();
            // First() throws when the protocol lists no objective.
            ObjectiveLens objective = protocol.ImagingProtocol.ObjectiveList.First();
            LensMagnificationCoefficient scalingObjectiveLens = calibration.GetMagnificationRatio(objective.ID, objective.ProductInformation.Name);

            // "analysis/20161123_123456" or "analysis/20161123_123456/AnalysisResult.xml"
            measurementContext = MeasurementContext.RestoreMeasurementContext(
                imagingResult, analysisResult, attachmentProvider, container,
                scalingObjectiveLens, AppModel.CurrentInstance.SettingProvider.System.MapParameter, outputImageInfo,
                protocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType);

            // Stored on the measurement, where later code such as the Z target checks in
            // ShowMeasurementResultViewerBase reads it.
            measurement.MeasurementContext = measurementContext;
        }

        /// <summary>
        /// Returns the URI of the XML file for the first prefix whose .xml file and matching .xslt
        /// file both exist in the folder. Returns null when none match or no prefix is given.
        /// </summary>
        private static Uri? MakeXmlUri(string measurementFolderPath, params string[] namePrefixes)
        {
            foreach (string prefix in namePrefixes)
            {
                string xmlPath = Path.Combine(measurementFolderPath, prefix + ".xml");
                string xsltPath = Path.Combine(measurementFolderPath, prefix + ".xslt");
                if (File.Exists(xmlPath) && File.Exists(xsltPath))
                {
                    return new Uri(xmlPath);
                }
            }
            return null;
        }

        /// <summary>
        /// True when every channel's Z stack mode is Center1. All returns true for an empty list,
        /// so having no channels also counts as true.
        /// </summary>
        private bool IsAllChannelCenter1(List<Channel> channels)
        {
            return channels.All(
                ch => ch.ZParameter.ZStackMode == EChannelZStackMode.Center1);
        }

        #region CommandProperties. ------------------------------------------------------------------------------------
        /// <summary>
        /// <para>エクスペリメントフォルダ選択コマンドを取得します。</para>
        /// </summary>
        /// <value>
        /// <para>エクスペリメントフォルダ選択コマンドを表す値です。</para>
        /// </value>
        public ICommand SelectExperimentFolderCommand
        {
            get
            {
                // Created on the first read and cached for later reads.
                if (selectExperimentFolderCommand is null)
                {
                    selectExperimentFolderCommand = new DelegateCommand<string>(
                        SelectExperimentFolderCommandExecute,
                        SelectExperimentFolderCommandCanExecute);
                }
                return selectExperimentFolderCommand;
            }
        }

        /// <summary>
        /// <para>エクスペリメントフォルダ選択コマンドの実行可能状態を取得します。</para>
        /// </summary>
        /// <param name="parameter">パラメーター。</param>
        /// <returns>
        /// <para>実行可否を表す値です。</para>
        /// </returns>
        public bool SelectExperimentFolderCommandCanExecute(string parameter)
        {
            // Reads the global context from MainViewModel, not this instance's
            // MeasurementContextViewModel.
            return MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial();
        }

        /// <summary>
        /// <para>エクスペリメントフォルダ選択コマンドを実行します。</para>
        /// </summary>
        /// <param name="parameter">パラメーター。</param>
        public void SelectExperimentFolderCommandExecute(string parameter)
        {
            // The trace log records the command parameter, writing null as an empty string.
            Provider.Current.WriteLog(
                new TraceLog
                {
                    ClassName = GetType().ToString(),
                    MethodName = "SelectExperimentFolderCommandExecute()",
                    Information = (parameter ?? "").ToString()
                });

            // The dialog opens at the current experiment folder taken from AppModel. Only an OK
            // result goes on to SetExperimentFolderPath.
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.Description = Resources.MSG_SelectMeasurementFolder;
            folderBrowserDialog.RootFolder = System.Environment.SpecialFolder.Desktop;
            folderBrowserDialog.SelectedPath = AppModel.CurrentInstance.Experiment.ExperimentFolderPath;
            folderBrowserDialog.ShowNewFolderButton = true;
            var result = folderBrowserDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                SetExperimentFolderPath(folderBrowserDialog.SelectedPath);
            }
        }

        /// <summary>
        /// Switches the experiment to a new folder: validates it, records it in the user's history,
        /// rescans measurements and saves the user settings. Any exception is logged and not
        /// rethrown.
        /// </summary>
        internal void SetExperimentFolderPath(string fileName)
        {
            // Nested calls made during the switch, for example from handlers it triggers, return
            // here without effect.
            if (suppressSetExperimentFolderPath)
            {
                return;
            }
            suppressSetExperimentFolderPath = true;

            try
            {
                // An invalid folder produces a warning dialog through the messenger, carrying the
                // reason from CanSelectExperimentFolder, and the method stops. The finally block
                // still clears the guard.
                if (!Model.Models.Experiment.CanSelectExperimentFolder(fileName, out string message))
                {
                    MessengerInstance.Send(
                        new DialogMessage(
                            this,
                            message,
                            r => { })
                        {
                            Caption = "Experiment Folder",
                            Button = MessageBoxButton.OK,
                            Icon = MessageBoxImage.Warning
                        }
                        );
                    return;
                }
                // History is added before the path changes. The rescan then needs the new
                // ExperimentFolderPath, and RootPath is saved to disk afterwards.
                userSetting.UserFolderInfo.AddRootPathHistory(fileName);
                ExperimentFolderPath = fileName;
                Experiment.LookUpMeasurementFolder();
                userSetting.UserFolderInfo.RootPath = fileName;
                AppModel.CurrentInstance.SettingProvider.User.Save(AppModel.CurrentInstance.UserSettingPath);

                // The free space display is refreshed for the new folder.
                MainViewModel.Current.UpdateDriveFreeInfo();
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(
                    new HandledException
                    {
                        Information = ex.Message,
                        InnerException = ex
                    }
                    );
            }
            finally
            {
                suppressSetExperimentFolderPath = false;
            }
        }

        /// <summary>
        /// Gets the open measurement path.
        /// </summary>
        public string GetOpenMeasurementPath()
        {
            // Builds the path of the measurement currently open in the viewer, or an empty string
            // when nothing is open. DeleteMeasurements compares it to decide whether open data is
            // being deleted.
            Measurement measurement = MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement;

            if (measurement?.RecordingItems is null)
            {
                return "";
            }

            return Path.Combine(measurement.ExperimentFolderPath, measurement.RecordingItems.FolderName);
        }

        public string GetOpenAnalysisPath()
        {
            // Returns an empty string unless a measurement is open and has an analysis relative
            // path. Otherwise it combines the experiment folder, the measurement folder and that
            // relative path.
            Measurement measurement = MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement;

            if (measurement is null || measurement.RecordingItems?.AnalysisRelativePath is null)
            {
                return "";
            }

            return Path.Combine(
                measurement.ExperimentFolderPath,
                measurement.RecordingItems.FolderName,
                measurement.RecordingItems.AnalysisRelativePath);
        }

        public string GetOpenCellSamplesPath()
        {
            // Null when no cell sample has been loaded.
            return LoadedCellSampeData?.Directory?.FullName;
        }

        void UserFolderInfo_ChangeRootPathHistory()
        {
            // Only notifies listeners. The getter builds a fresh copy of the history.
            this.RaisePropertyChanged("PreviousExperimentFolderPathes");
        }

        /// <summary>
        /// ファイルオープンで選んだパスをUserSetting.UserFolderInfo.RootPathHistoryから取り除く
        /// </summary>
        /// <param name="removeFolder"></param>
        public void RemoveExperimentFolderHistory(string removeFolder)
        {
            // Skips null or empty paths, paths not in the history, and the folder currently in
            // use, so this method never removes the active experiment folder.
            if (removeFolder is not null && removeFolder != ""
                && PreviousExperimentFolderPathes.Contains(removeFolder)
                && ExperimentFolderPath != removeFolder)
            {
                UserSetting.UserFolderInfo.RemoveRootPathHistory(removeFolder);
            }
        }

        public ObservableCollection<string> PreviousExperimentFolderPathes
        {
            get
            {
                // Returns a new collection on every read, so adding to it does not change the
                // stored history. UserSetting must be set.
                return new ObservableCollection<string>(userSetting.UserFolderInfo.RootPathHistory);
            }
        }

        void MeasurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            // Both idle-dependent properties are re-raised on every measurement status change.
            this.RaisePropertyChanged("IsEnabledOnIdle");
            this.RaisePropertyChanged("IsNumberOfSlicesEnabled");
        }

        void ProtocolStatus_StatusChanged(object sender, SatusChangedEventArg<EProtocolStatus> e)
        {
            // Changes that keep the same value are ignored.
            if (e.PreviousValue == e.NewValue)
                return;

            // In Normal status the cell sampler view is bound to the editable view model;
            // otherwise it is bound to the read-only instance. The read-only items are then
            // cleared, and the viewer is enabled only in Normal.
            FrameworkElement fe = this.GetMainPanel().mainDockPanel.CellSamplerView;
            bool isNormal = e.NewValue == EProtocolStatus.Normal;

            //CellSamplerでReadOnlyUI時のDataContextをCellSampleに設定する
            fe.DataContext = isNormal
                ? MainViewModel.Current.CellSamplerViewModel
                : MainViewModel.Current.CellSamplerViewModel.GetReadOnlyInstance(false);

            MainViewModel.Current.CellSamplerViewModel.GetReadOnlyInstance(false).ClearCellSamplingItemAtChangeFolder(true);
            MainViewModel.Current.ViewerViewModel.IsEnabled = isNormal;
        }

        private void UpdateCellSamplerProperty(CellSampleData selected)
        {
            // The property viewer switches to the cell sample with no measurement.
            MainViewModel.Current.CellSamplerPropertyViewerViewModel.SetMeasurement(null, selected);
            MainViewModel.Current.RaisePanelVisiblePropertyChanged();
        }

        private void CellSamplerViewModel_UpdateReportFolder(string cellSamplerDataDirectory, string reportFolder)
        {
            // Combines the directory and the report folder name. It needs a loaded measurement;
            // LoadedMeasurement is null when none is selected.
            LoadedMeasurement.CellSamples.UpdateReportFolder(Path.Combine(
                cellSamplerDataDirectory, reportFolder));
        }
        /// <summary>
        /// 選択された実験データを削除します。Delete the selected experimental data.
        /// </summary>
        public ICommand DeleteSelectedRecordCommand
        {
            get
            {
                if (deleteSelectedRecord is null)
                {
                    deleteSelectedRecord = new DelegateCommand(
                        DeleteMeasurements,
                        () =>
                        {
                            // Deletion is allowed only with a selection, with no export, delete,
                            // custom export or sum-image job running, with no checked cell-samples
                            // directory, and with the global measurement status idle or initial.
                            return
                            SelectedItem is not null &&
                            MeasurementExporter.IsProcessing == false &&
                            MeasurementDeleteTask.IsProcessing == false &&
                            AnalysisDeleteTask.IsProcessing == false &&
                            MeasurementCustomExporter.IsProcessing == false &&
                            SumImageMaker.IsProcessing == false &&
                            ContainsCellSamplesDirectory == false && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial();
                        }
                    );
                }
                return deleteSelectedRecord;
            }
        }
        #endregion CommandProperties. ---------------------------------------------------------------------------------

        #region Tasks. ------------------------------------------------------------------------------------------------

        #region DeleteWell

        /// <summary>
        /// 実験データ削除タスクを取得します。Gets the measurement delete task.
        /// </summary>
        public MeasurementDeleteTask MeasurementDeleteTask { get { return measurementDeleteTask; } }

        // 削除処理
        private void DeleteMeasurements()
        {
            // Acts on the checked items, not on SelectedItem.
            List<Measurement> selectedMes = new(
                Measurements.
                Where(item => item.IsSelected).
                Select(item => item.Source));

            List<string> sourcePathes = selectedMes.Select(
                mes => System.IO.Path.Combine(ExperimentFolderPath, mes.RecordingItems.FolderName)).ToList();

            string openMeasurementPath = this.GetOpenMeasurementPath();

            // Exact string comparison with GetOpenMeasurementPath. When nothing is open the result
            // is an empty string, which matches no combined path.
            bool isOpenData = sourcePathes.Contains(openMeasurementPath);

            StringBuilder msgSb = new();

            if (isOpenData)
                msgSb.AppendLine(Resources.MeasurementList_isOpenDataMSG1);

            string deletemsg = string.Format(Resources.MeasurementList_isOpenDataMSG2, selectedMes.Count);
            // A single item uses a fixed text; several items use a text formatted with the count.
            msgSb.Append(selectedMes.Count > 1 ? deletemsg : Resources.MeasurementList_isOpenDataMSG3);

            // Defaults to No, so nothing is deleted if no recipient sets the result through the
            // callback. Any result other than No proceeds.
            MessageBoxResult mr = MessageBoxResult.No;
            MessengerInstance.Send(
                new DialogMessage(
                    this,
                    msgSb.ToString(),
                    r => mr = r)
                {
                    Caption = "Delete Confirmation",
                    Button = MessageBoxButton.YesNo,
                    Icon = MessageBoxImage.Question,
                    DefaultResult = MessageBoxResult.No
                }
                );

            if (mr == MessageBoxResult.No)
            {
                return;
            }

            // The total sums each folder's recorded or measured size; see
            // GetTotalImageFileSize_bytes.
            Tuple<string, string> stringTuple
                = SIValue.GetFormedText(sourcePathes.Sum(folder => GetTotalImageFileSize_bytes(folder)));

            // For example, two folders give "2 Measurment result folders deleting." followed on
            // the next line by "Total " + Item1 + "[" + Item2 + "B]".
            string message = selectedMes.Count
                             + " Measurment result folder" + (selectedMes.Count > 1 ? "s" : "")
                             + " deleting." + Environment.NewLine
                             + "Total " + stringTuple.Item1
                             + "[" + stringTuple.Item2
                             + "B]";

            // The dialog offers only a Close button, and pressing it cancels the running deletion.
            CVMessageDialog msgdlg = new()
            {
                Title = "Measurement Deleting",
                Message = message,
                WorningLevel = CVMessageDialog.Level.FolderDeleting,
                Buttons = new EDialogButton[] { EDialogButton.Close },
                Owner = System.Windows.Application.Current.MainWindow,
                Topmost = true,
                ClosedCallbackDelegate = (sender, selectedBtn) =>
                {
                    if (selectedBtn == EDialogButton.Close)
                    {
                        MeasurementDeleteTask.CancelExport();
                    }
                }
            };

            // When the open measurement is among those being deleted, the viewer state is reset
            // before deletion starts.
            if (isOpenData)
            {
                MainViewModel.Current.ResetPastMeasurement();
                if (IsCellSamplingEnabled)
                    MainViewModel.Current.CellSamplerViewModel.GetReadOnlyInstance(true);
            }

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            // Both callbacks are assigned before DeleteAsync starts, replacing any left from an
            // earlier run.
            MeasurementDeleteTask.Completed = (str, exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog { Information = "Delete Measurement " + str });

                // The experiment folder is rescanned after deletion.
                Experiment.LookUpMeasurementFolder();

                StringBuilder exSb = new();
                // Each failure is listed as the quoted path followed by the exception message, one
                // per line.
                foreach (var exTuple in exl)
                {
                    exSb.Append("\"" + exTuple.Item1 + "\"  " + exTuple.Item2.Message + System.Environment.NewLine);
                }

                string msgtitle2 = string.Format(Resources.COMMON_Del_str, str);
                // Without failures, the text is COMMON_Del_str formatted with the task's result
                // string. With failures, it is a generic header followed by the list.
                string msgtitle = exl.Count() == 0
                    ? msgtitle2 : Resources.MSG_MeasurementList_ExportMeasurementMSG + System.Environment.NewLine;
                string msg = msgtitle + System.Environment.NewLine + exSb.ToString();
                MessengerInstance.Send(
                    new DialogMessage(
                        this,
                        msg,
                        r => { })
                    {
                        Caption = "Delete Measurement",
                        Button = MessageBoxButton.OK,
                        Icon = MessageBoxImage.Information,
                    }
                    );
            };

            MeasurementDeleteTask.ReportProgress = (progressChangedEventArgs) =>
            {
                // An exception as UserState shows its message with the percentage. Otherwise
                // UserState is shown against the number of checked items, for example "3 / 5
                // (60%)".
                if (progressChangedEventArgs.UserState is System.Exception)
                {
                    msgdlg.Action = (progressChangedEventArgs.UserState as System.Exception).Message
                                        + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
                }
                else
                {
                    msgdlg.Action = progressChangedEventArgs.UserState?.ToString()
                                    + " / " + selectedMes.Count.ToString()
                                    + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
                }
            };

            // The task is given the experiment folder before it starts.
            MeasurementDeleteTask.ExperimentSource = this.ExperimentFolderPath;

            //Task処理開始
            var temp = sourcePathes.ToList<string>();
            // Starts the deletion. ShowDialog then blocks this method until the dialog is closed,
            // either by Completed or by the user.
            MeasurementDeleteTask.DeleteAsync(temp);

            msgdlg.ShowDialog();
        }
        #endregion

        #region ReadRecordingData
        public ICommand ReadRecordingDataCommand
        {
            get
            {
                if (readRecordingDataCommand is null)
                {
                    readRecordingDataCommand = new DelegateCommand(
                        () =>
                        {
                            // Uses the default argument true, so the command first goes through
                            // the map cancel-and-wait path.
                            ReadMeasurementViewer();
                        },
                        () =>
                        {
                            return SelectedItem is not null;
                        }
                    );
                }
                return readRecordingDataCommand;
            }
        }
        #endregion

        #region OpenRecordingDataWithCPf
        public ICommand OpenRecordingDataWithCPfCommand
        {
            get
            {
                if (openRecordingDataWithCPfCommand is null)
                {
                    openRecordingDataWithCPfCommand = new DelegateCommand(
                        () =>
                        {
                            OpenMeasurementDataWithCPf();
                        },
                        () =>
                        {
                            return SelectedItem is not null;
                        }
                    );
                }
                return openRecordingDataWithCPfCommand;
            }
        }
        #endregion

        #region OpenFolder
        public ICommand OpenFolderCommand
        {
            get
            {
                if (openFolderCommand is null)
                {
                    openFolderCommand = new DelegateCommand(
                        OpenFolder,
                        () =>
                        {
                            return SelectedItem is not null;
                        }
                    );
                }
                return openFolderCommand;
            }
        }

        /// <summary>
        /// Returns silently when the experiment folder or the measurement folder does not exist.
        /// Otherwise it opens the measurement folder in the shell through ExplorerLauncher.
        /// </summary>
        private void OpenFolder()
        {
            if (!Directory.Exists(this.ExperimentFolderPath))
                return;

            Measurement measurement = this.SelectedItem.Source;

            string measurementFolderPath = Path.Combine(
                this.ExperimentFolderPath,
                measurement.RecordingItems.FolderName);

            if (!Directory.Exists(measurementFolderPath))
                return;

            ExplorerLauncher.Launch(measurementFolderPath);
        }
        #endregion

        #region 実験データの書き出し
        /// <summary>
        /// 選択された実験データを書き出します。Export the selected experimental data.
        /// </summary>
        public ICommand ExportMeasurementsCommand
        {
            get
            {
                if (exportMeasurementsCommand is null)
                {
                    exportMeasurementsCommand = new DelegateCommand(
                        Export,
                        () =>
                        {
                            // The same busy and idle checks as delete, except that checked
                            // cell-samples directories are allowed here.
                            return SelectedItem is not null &&
                            MeasurementExporter.IsProcessing == false &&
                            MeasurementDeleteTask.IsProcessing == false &&
                            AnalysisDeleteTask.IsProcessing == false &&
                            MeasurementCustomExporter.IsProcessing == false &&
                            SumImageMaker.IsProcessing == false &&
                            MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial();
                        }
                    );
                }
                return exportMeasurementsCommand;
            }
        }


        /// <summary>
        /// Copies the checked measurement folders to a folder the user picks. It first refuses the
        /// experiment folder itself and then checks free space.
        /// </summary>
        private void Export()
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new ()
            {
                Description = "Export to",
                RootFolder = Environment.SpecialFolder.Desktop
            };
            if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            string exportingRoot = folderBrowserDialog.SelectedPath;

            // Trailing separators are trimmed on both sides, so "D:\Data\" and "D:\Data" count as
            // the same folder. The experiment path is taken from the first list item's parent.
            string cleanedExportingRoot =
                exportingRoot?.TrimEnd(Path.DirectorySeparatorChar);
            string ExperimentFolderPathRoot
                = Measurements?.FirstOrDefault()?.Parent.ExperimentFolderPath.TrimEnd(Path.DirectorySeparatorChar);

            if (cleanedExportingRoot == ExperimentFolderPathRoot)
            {
                MessageBox.Show(
                    System.Windows.Application.Current.MainWindow,
                    Resources.MSG_MeasurementList_ExportToMSG,
                    Resources.MSG_MeasurementList_ExportTo,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                    );
                return;
            }

            long? availableVolume;
            try
            {
                // An IO error while reading free space is reported through the messenger and ends
                // the export.
                availableVolume = DriveUtil.GetDriveFreeBytes(exportingRoot);
            }
            catch (IOException ex)
            {
                MessengerInstance.Send(
                    new DialogMessage(
                        this,
                        ex.Message + Environment.NewLine + exportingRoot,
                        r => { })
                    {
                        Caption = Resources.MSG_MeasurementList_ExportMeasurementMSG,
                        Button = MessageBoxButton.OK,
                        Icon = MessageBoxImage.Information,
                    }
                    );
                return;
            }

            List<Measurement> selectedMes = new(
                Measurements.
                Where(item => item.IsSelected).
                Select(item => item.Source));


            // Each destination keeps the source folder's name under the export root.
            List<FileNamePair> FolderPathes
                = selectedMes.Select(
                    mes => new FileNamePair
                    {
                        Source = Path.Combine(ExperimentFolderPath, mes.RecordingItems.FolderName),
                        Destination = Path.Combine(exportingRoot, mes.RecordingItems.FolderName),
                    }).ToList(); ;

            long totalBytes = FolderPathes.Sum(folder => GetTotalImageFileSize_bytes(folder.Source));

            Tuple<string, string> stringTuple = SIValue.GetFormedText(totalBytes);

            // A null free-space value counts as 0, so the export stops whenever the total is above
            // 0. For example, 5,000,000,000 free bytes against a 6,000,000,000 byte total stops
            // here.
            if (availableVolume.GetValueOrDefault() < totalBytes)
            {

                // GetPathRoot of "D:\Data" is "D:\", shown as "D:" once the backslashes are
                // removed.
                string RootPath = Path.GetPathRoot(exportingRoot);
                RootPath = RootPath.Replace("\\", "");
                string s1 = string.Format(Resources.MSG_MeasurementList_FreeSpaceMSG1, RootPath);
                string s2 = string.Format(Resources.MSG_MeasurementList_FreeSpaceMSG2, stringTuple.Item1, stringTuple.Item2);

                System.Windows.MessageBox.Show(
                    System.Windows.Application.Current.MainWindow,
                    s1 + Environment.NewLine + s2,
                    Resources.MSG_MeasurementList_FreeSpace,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                    );
                return;
            }

            string message = selectedMes.Count
                             + " Measurment result folder" + (selectedMes.Count > 1 ? "s" : "")
                             + " exporting." + Environment.NewLine
                             + "Total " + stringTuple.Item1
                             + "[" + stringTuple.Item2
                             + "B]";

            // Same dialog pattern as delete; its Close button cancels the exporter.
            CVMessageDialog msgdlg = new()
            {
                Title = "Exporting",
                WorningLevel = CVMessageDialog.Level.FileCopy,
                Message = message,
                Buttons = new EDialogButton[] { EDialogButton.Close },
                Owner = System.Windows.Application.Current.MainWindow,
                Topmost = true,
                ClosedCallbackDelegate = (sender, selectedBtn) =>
                {
                    if (selectedBtn == EDialogButton.Close)
                        MeasurementExporter.CancelExport();
                }
            };

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            // On completion the dialog closes, the folder is rescanned, the results are shown and
            // the export root is opened in the shell, even if some items failed.
            MeasurementExporter.Completed = (str, exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog { Information = "Export Completed" });

                Experiment.LookUpMeasurementFolder();
                StringBuilder exSb = new();

                foreach (var exTuple in exl)
                {
                    exSb.Append("\"" + exTuple.Item1 + "\"  " + exTuple.Item2.Message + System.Environment.NewLine);
                }

                System.Windows.MessageBox.Show(
                  System.Windows.Application.Current.MainWindow,
                  (exl.Count() == 0
                    ? Resources.MSG_MeasurementList_ExportMeasurementMSG + str : Resources.MSG_MeasurementList_ExportMeasurementMSG + System.Environment.NewLine)
                        + Environment.NewLine + exSb.ToString(),
                  Resources.MSG_MeasurementList_ExportMeasurement,
                  MessageBoxButton.OK,
                  MessageBoxImage.Information
                    );

                ExplorerLauncher.Launch(exportingRoot);
            };

            // Progress shows UserState against the number of checked items, together with the
            // percentage.
            MeasurementExporter.ReportProgress = (progressChangedEventArgs) =>
            {
                msgdlg.Action = progressChangedEventArgs.UserState?.ToString()
                                + " / " + selectedMes.Count.ToString()
                                + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
            };


            // The source experiment and the destination root are set on the exporter before
            // ExportAsync starts.
            MeasurementExporter.ExperimentSource = this.ExperimentFolderPath;
            MeasurementExporter.ExportingRoot = exportingRoot;

            MeasurementExporter.ExportAsync(FolderPathes);

            msgdlg.ShowDialog();
        }
        #endregion

        /// <summary>
        /// Estimates a folder's size in bytes. It prefers TotalFileSize_MB from
        /// MeasurementResult.xml in that folder, converted at 1,000,000 bytes per MB, and otherwise
        /// sums the directory. For example, a value of 12.5 gives 12,500,000.
        /// </summary>
        public static long GetTotalImageFileSize_bytes(string folderName)
        {
            // The file name is built from the MeasurementResult type name, giving
            // "MeasurementResult.xml".
            string recordingItemPath = Path.Combine(folderName, typeof(MeasurementResult).Name + ".xml");

            if (File.Exists(recordingItemPath))
            {
                XElement xe = XElement.Load(recordingItemPath);
                XElement xeSize = xe.Element("TotalFileSize_MB");
                if (xeSize is not null)
                {
                    string imageTotalSize = xeSize.Value;
                    double size;
                    // Parsing uses the current culture. Text that cannot be parsed falls through
                    // to the directory scan.
                    if (Double.TryParse(imageTotalSize, out size))
                    {
                        return (long)(size * 1000 * 1000);
                    }
                }
            }

            DirectoryInfo measurementFolder = new(folderName);
            // When called with subfolders such as Image or Projection, the same XML lookup is
            // tried inside that subfolder before it is scanned.
            return DirectoryInfoEnhanceer.GetDirectorySize(measurementFolder);
        }

        /// <summary>
        /// 実験データ書き出しタスクを取得します。Gets the measurement export task.
        /// </summary>
        public MeasurementExporter MeasurementExporter
        { get { return measurementExporter; } }

        #region MeasurementCustomExport
        public ICommand MeasurementCustomExportCommand
        {
            get
            {
                if (measurementCustomExportCommand is null)
                {
                    measurementCustomExportCommand = new DelegateCommand(
                        MakeCustomExport,
                        () =>
                        {
                            // Same conditions as export, plus no checked cell-samples directory.
                            return SelectedItem is not null &&
                            MeasurementExporter.IsProcessing == false &&
                            MeasurementDeleteTask.IsProcessing == false &&
                            AnalysisDeleteTask.IsProcessing == false &&
                            MeasurementCustomExporter.IsProcessing == false &&
                            SumImageMaker.IsProcessing == false &&
                            MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial() &&
                            ContainsCellSamplesDirectory == false;
                        }
                    );
                }
                return measurementCustomExportCommand;
            }
        }
        #endregion
        /// <summary>
        /// Custom export: picks a destination, validates the checked measurements, lets the user
        /// set options in a modal window, then sizes only the subfolders those options include
        /// before starting.
        /// </summary>
        private void MakeCustomExport()
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new ()
            {
                Description = Resources.MSG_MeasurementList_ExportCustom,
                RootFolder = Environment.SpecialFolder.Desktop,
                SelectedPath = this.ExperimentFolderPath
            };
            if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            string exportingRoot = folderBrowserDialog.SelectedPath;

            long? availableVolume;
            try
            {
                // Free space of the chosen destination is read before anything else. An IO error
                // ends the run.
                availableVolume = DriveUtil.GetDriveFreeBytes(exportingRoot);
            }
            catch (IOException ex)
            {
                MessengerInstance.Send(
                    new DialogMessage(
                        this,
                        ex.Message + Environment.NewLine + exportingRoot,
                        r => { })
                    {
                        Caption = Resources.MSG_MeasurementList_ExportMeasurementMSG,
                        Button = MessageBoxButton.OK,
                        Icon = MessageBoxImage.Information,
                    }
                    );
                return;
            }

            // Returns the checked measurements and their opened files; see
            // GetTargetMeasurementList.
            List<Measurement> selectedMes
                = GetTargetMeasurementList(out List<MeasurementFiles> mesFilesList);

            // Validation covers the files and the output image info of every checked measurement.
            // A failure shows its message and stops.
            if (!MeasurementCustomExporter.CanCustomExportForFilesAndForOutputImageInfo(mesFilesList, out string message))
            {
                MessageBox.Show(Application.Current.MainWindow, message, Resources.COMMON_MSG_Error);
                return;
            }

            // Tile and timelapse availability decided here also choose the destination folder
            // names later.
            InitializeCustomExportSettingViewModel(
                mesFilesList, out message,
                out bool isEnabledTile, out bool isEnalbedTimelapsConvert);

            // The image compression settings come from the user settings of the context's
            // SettingProvider on every run.
            measurementCustomExportSettingViewModel.ImageCompressParameter = MeasurementContextViewModel.SettingProvider.User.ImageCompressParameter;

            // A new window is built on each run, since a closed WPF window cannot be shown again.
            // Its Closed handler clears the field.
            measurementExportSettingWindow = new MeasurementCustomExportSettingWindow()
            {
                Owner = Application.Current.MainWindow
            };
            measurementExportSettingWindow.Closed += measurementExportSettingWindow_Closed;
            measurementExportSettingWindow.DataContext = measurementCustomExportSettingViewModel;

            bool? dialogResult = measurementExportSettingWindow.ShowDialog();

            // A false result, from cancelling the window, ends here.
            if (!dialogResult.Value)
            {
                // キャンセルを押した時の処理
                return;
            }

            List<MeasurementExportInfo> folderInfos
                = GetMeasurementExportInfoList(exportingRoot, mesFilesList, isEnabledTile, isEnalbedTimelapsConvert);

            long totalBytes = 0;
            // Image slices, projections for MIP or SUM, and with cell sampling the CellSamples
            // subfolders are each sized only when included.
            if (measurementCustomExportSettingViewModel.IsSlices)
            {
                totalBytes += folderInfos.Sum(folder => GetTotalImageFileSize_bytes(Path.Combine(folder.Source, "Image")));
            }

            if (measurementCustomExportSettingViewModel.IsMIP || measurementCustomExportSettingViewModel.IsSUM)
            {
                totalBytes += folderInfos.Sum(folder => GetTotalImageFileSize_bytes(Path.Combine(folder.Source, "Projection")));
            }

            if (IsCellSamplingEnabled)
            {
                totalBytes += folderInfos.Sum(folder => GetTotalImageFileSize_bytes(Path.Combine(folder.Source, "CellSamples")));
            }

            // The same free-space rule as Export applies: a null value counts as 0.
            Tuple<string, string> stringTuple = SIValue.GetFormedText(totalBytes);

            if (availableVolume.GetValueOrDefault() < totalBytes)
            {

                string RootPath = Path.GetPathRoot(exportingRoot);
                RootPath = RootPath.Replace("\\", "");
                string s1 = string.Format(Resources.MSG_MeasurementList_FreeSpaceMSG1, RootPath);
                string s2 = string.Format(Resources.MSG_MeasurementList_FreeSpaceMSG2, stringTuple.Item1, stringTuple.Item2);



                System.Windows.MessageBox.Show(
                    System.Windows.Application.Current.MainWindow,
                    s1 + Environment.NewLine + s2,
                    Resources.MSG_MeasurementList_FreeSpace,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                    );
                return;
            }

            string msg = selectedMes.Count
                         + " Measurment result folder" + (selectedMes.Count > 1 ? "s" : "")
                         + " exporting(custom)." + Environment.NewLine
                         + "Total " + stringTuple.Item1
                         + "[" + stringTuple.Item2
                         + "B]";

            CVMessageDialog msgdlg = new()
            {
                Title = "Exporting(Custom)",
                WorningLevel = CVMessageDialog.Level.FileCopy,
                Message = msg,
                Buttons = new EDialogButton[] { EDialogButton.Close },
                Owner = System.Windows.Application.Current.MainWindow,
                Topmost = true,
                ClosedCallbackDelegate = (sender, selectedBtn) =>
                {
                    if (selectedBtn == EDialogButton.Close)
                        MeasurementCustomExporter.CancelExport();
                }
            };

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            // Completion follows the export flow: close the dialog, log, rescan, report failures,
            // then open the export root.
            MeasurementCustomExporter.Completed = (str, exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog { Information = "Export(Custom) Completed" });

                Experiment.LookUpMeasurementFolder();

                StringBuilder exSb = new();
                foreach (var exTuple in exl)
                {
                    exSb.Append("\"" + exTuple.Item1 + "\"  " + exTuple.Item2.Message + System.Environment.NewLine);
                }

                System.Windows.MessageBox.Show(
                    System.Windows.Application.Current.MainWindow,
                    (exl.Count() == 0
                        ? Resources.MSG_MeasurementList_ExportCustom + str
                        : Resources.MSG_MeasurementList_ConverttoTileMSG2 + System.Environment.NewLine)
                        + Environment.NewLine + exSb.ToString(),
                    Resources.MSG_MeasurementList_ExportCustom,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                    );

                ExplorerLauncher.Launch(exportingRoot);
            };

            MeasurementCustomExporter.ReportProgress = (progressChangedEventArgs) =>
            {
                msgdlg.Action = progressChangedEventArgs.UserState?.ToString()
                                + " / " + selectedMes.Count.ToString()
                                + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
            };

            MeasurementCustomExporter.SettingProvider = AppModel.CurrentInstance.SettingProvider;
            // The exporter receives ReadMeasurementContext as a delegate.
            MeasurementCustomExporter.ReadMeasurementContext = this.ReadMeasurementContext;

            // Task処理開始
            MeasurementCustomExporter.ExportAsync(folderInfos, measurementCustomExportSettingViewModel);

            msgdlg.ShowDialog();
        }

        /// <summary>
        /// Returns the checked measurements in list order and fills mesFilesList with their opened
        /// files, sorted by imaging begin time.
        /// </summary>
        private List<Measurement> GetTargetMeasurementList(
            out List<MeasurementFiles> mesFilesList)
        {
            List<Measurement> selectedMes = new(Measurements
                .Where(item => item.IsSelected)
                .Select(item => item.Source));

            mesFilesList = new List<MeasurementFiles>();
            // Each measurement folder is opened under the experiment folder and paired with its
            // Measurement object.
            foreach (Measurement mes in selectedMes)
            {
                string measurementPath = Path.Combine(
                    ExperimentFolderPath, mes.RecordingItems.FolderName);

                MeasurementFiles measurementFiles = new();
                measurementFiles.OpenMeasurementData(new DirectoryInfo(measurementPath));
                measurementFiles.Measurement = mes;

                mesFilesList.Add(measurementFiles);
            }

            // Timeがすべて0の場合からの対策
            // DateUtil.GetFormattedNow() の呼び出しが60秒以内ならDate型ではなくなるので
            // それごと放り込んで並び替えするとArgumentExceptionが発生した
            mesFilesList.Sort((MeasurementFiles file1, MeasurementFiles file2) =>
            {
                // Uses the difference in whole seconds, truncated. For example, a start 90.7 s
                // later gives 90, so file1 sorts after file2, while begin times less than a second
                // apart compare as equal.
                return (int)(file1.ImagingResult.ResultInfo.BeginTime - file2.ImagingResult.ResultInfo.BeginTime).TotalSeconds;
            });

            return selectedMes;
        }

        /// <summary>
        /// Prepares the shared settings view model from the first measurement's output image info
        /// and imaging result, and reports whether tile and timelapse conversion are possible.
        /// </summary>
        private void InitializeCustomExportSettingViewModel(
            List<MeasurementFiles> mesFilesList,
            out string message,
            out bool isEnabledTile, out bool isEnalbedTimelapsConvert)
        {
            // First() throws on an empty list.
            OutputImageInfo outputImageInfo = mesFilesList.First().OutputImageInfo;

            // custom export setting initialize
            measurementCustomExportSettingViewModel.Exist3D = outputImageInfo.ImageFileInfo.ExistsSlice;
            measurementCustomExportSettingViewModel.ExistMIP = outputImageInfo.ImageFileInfo.ExistsMIP;
            measurementCustomExportSettingViewModel.ExistSUM = outputImageInfo.ImageFileInfo.ExistsSUM;

            // tile setting
            isEnabledTile =
                measurementCustomExporter.CanCustomExportForTile(
                    mesFilesList, out message);
            measurementCustomExportSettingViewModel.IsEnabledTile = isEnabledTile;
            measurementCustomExportSettingViewModel.ErrorMessageForTile = message;

            if (isEnabledTile)
            {
                // 情報取得・計算
                MeasurementFiles measurementFiles = mesFilesList.First();
                ImagingResult imagingResult = measurementFiles.ImagingResult;
                RectangleInt enableArea = imagingResult.ImageDataInfo.EnableArea;
                // The X and Y of EnableArea are doubled to give margins. Without an enable area
                // the margin is 0.
                int marginX = enableArea is { } ? enableArea.X * 2 : 0;
                int marginY = enableArea is { } ? enableArea.Y * 2 : 0;

                // The limit is a quarter of the width left after removing the stitch ROI and
                // margins, using integer division and the first channel only. For example, 2048
                // pixels, ROI 1848 and X 20 give (2048 - 1848 - 40) / 4 = 40, and the smaller of
                // the X and Y limits becomes MaxStichPixelParameter.
                int xLimit = (imagingResult.ChannelInfoList[0].PixelWidth.Value - imagingResult.ChannelInfoList[0].StitchROIWidth.Value - marginX) / 4;
                int yLimit = (imagingResult.ChannelInfoList[0].PixelHeight.Value - imagingResult.ChannelInfoList[0].StitchROIHeight.Value - marginY) / 4;
                int retTileHorWigdthAndTileVecWidth = xLimit < yLimit ? xLimit : yLimit;

                // Stitching is offered only when stitching was enabled and stitched images were
                // not already written.
                measurementCustomExportSettingViewModel.IsEnabledStich = imagingResult.CameraApertureResults.StitchParameter.IsStitchEnabled
                                                                        && !imagingResult.CameraApertureResults.StitchParameter.IsWritingStitchedImageEnabled;

                // The channel count bounds the channel choices, and the pixel limit bounds the
                // stitch parameter.
                measurementCustomExportSettingViewModel.MaxChannelNumber = imagingResult.ChannelInfoList.Count;
                measurementCustomExportSettingViewModel.MaxStichPixelParameter = retTileHorWigdthAndTileVecWidth;

                if (!measurementCustomExportSettingViewModel.IsEnabledStich)
                {
                    measurementCustomExportSettingViewModel.ErrorMessageForTile
                        = Resources.MSG_MeasurementList_CheckVer;
                }

                // MIP is chosen as the tile target when it exists; otherwise the stitched image is
                // used.
                if (measurementCustomExportSettingViewModel.IsEnabledStich)
                {
                    measurementCustomExportSettingViewModel.TargetImageOfXYTille
                        = measurementCustomExportSettingViewModel.ExistMIP ? TargetImageOfXYTille.MIP : TargetImageOfXYTille.Stichimage;
                }
            }
            // timelaps convert setting
            isEnalbedTimelapsConvert =
                measurementCustomExporter.CanCustomExportForTimelapsConvert(
                    mesFilesList, out message);
            // The tile check's message is already stored in ErrorMessageForTile before the
            // timelapse check overwrites the out parameter.
            measurementCustomExportSettingViewModel.IsEnabledTimelapsConvert = isEnalbedTimelapsConvert;
            measurementCustomExportSettingViewModel.ErrorMessageForTimelapsConvert = message;
        }

        /// <summary>
        /// Builds one export entry per measurement file, in mesFilesList order, with its source,
        /// destination and starting T index.
        /// </summary>
        private List<MeasurementExportInfo> GetMeasurementExportInfoList(
            string exportingRoot, List<MeasurementFiles> mesFilesList,
            bool isEnabledTile, bool isEnalbedTimelapsConvert)
        {
            List<MeasurementExportInfo> folderInfos = new List<MeasurementExportInfo>();

            Measurement mes1 = mesFilesList.First().Measurement;

            DateTime dt = DateTime.Now;   // 現在日時
            // The timestamp is local time written as year, month, day, "T", 24-hour hour, minutes
            // and seconds with no separators. All three destination variants share it.
            string nowstamptext =
                dt.ToString("yyyy")
                + dt.ToString("MM")
                + dt.ToString("dd")
                + "T"
                + dt.ToString("HH")
                + dt.ToString("mm")
                + dt.ToString("ss");

            string TileStampText = "Tile_" + nowstamptext;
            string TimelapsConvertStampText = "TimelapseConvert_" + nowstamptext;
            string exportStampText = "Export_" + nowstamptext;

            // StartTIndex counts on across folders only when timelapse conversion is possible
            // and the user chose it. For example, T ranges of 1..10 and 1..5 give
            // start indexes 1 and 11, and a third folder would start at 16. Otherwise every folder
            // starts at 1.
            int lastIndex = 1;
            foreach (MeasurementFiles measurementFiles in mesFilesList)
            {
                MeasurementExportInfo minfo = new MeasurementExportInfo();
                minfo.Source = measurementFiles.DirectoryInfo.FullName;

                if (isEnalbedTimelapsConvert 
                    && measurementCustomExportSettingViewModel.IsTimelapsConvert)
                {
                    // Timelapse conversion names the destination after the first measurement, so
                    // every entry points into the same folder.
                    minfo.Destination = Path.Combine(
                        exportingRoot,
                        mes1.RecordingItems.FolderName + TimelapsConvertStampText);
                }
                // タイル化する場合、1フォルダ毎に異なるフォルダにする
                else if (isEnabledTile
                        && measurementCustomExportSettingViewModel.IsTile)
                {
                    minfo.Destination = Path.Combine(
                        exportingRoot,
                        measurementFiles.Measurement.RecordingItems.FolderName + TileStampText);
                }
                else
                {
                    // Plain export gives each measurement its own folder, named after it plus the
                    // export stamp.
                    minfo.Destination = Path.Combine(
                        exportingRoot,
                        measurementFiles.Measurement.RecordingItems.FolderName + exportStampText);
                }

                // When conversion is used, each entry starts where the previous one's time range
                // ended.
                if (isEnalbedTimelapsConvert && measurementCustomExportSettingViewModel.IsTimelapsConvert)
                {
                    minfo.StartTIndex = lastIndex;
                }
                else
                {
                    minfo.StartTIndex = 1;
                }

                minfo.MeasurementFiles = measurementFiles;
                folderInfos.Add(minfo);

                // Counted inclusively from T.Min to T.Max, so a range of 3..7 adds 5. It is added
                // even when the index is not used.
                int maximamT = measurementFiles.ImagingResult.ImageDataInfo.DimensionsInfo.T.Max
                             - measurementFiles.ImagingResult.ImageDataInfo.DimensionsInfo.T.Min + 1;
                lastIndex += maximamT;
            }

            return folderInfos;
        }

        void measurementExportSettingWindow_Closed(object sender, EventArgs e)
        {
            // Releases the reference once the window closes; MakeCustomExport builds a new window
            // next time.
            measurementExportSettingWindow = null;
        }

        /// <summary>
        /// 実験データのカスタム書き出しタスクを取得します。Gets the measurement custom export task.
        /// </summary>
        public MeasurementCustomExporter MeasurementCustomExporter
        { get { return measurementCustomExporter; } }

        #region MakeSumImage
        public ICommand MakeSumImageCommand
        {
            get
            {
                if (makeSumImageCommand is null)
                {
                    makeSumImageCommand = new DelegateCommand(
                        MakeSumImage,
                        () =>
                        {
                            return SelectedItem is not null &&
                            MeasurementExporter.IsProcessing == false &&
                            MeasurementDeleteTask.IsProcessing == false &&
                            AnalysisDeleteTask.IsProcessing == false &&
                            MeasurementCustomExporter.IsProcessing == false &&
                            SumImageMaker.IsProcessing == false &&
                            MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial();
                        }
                    );
                }
                return makeSumImageCommand;
            }
        }
        #endregion

        /// <summary>
        /// Makes sum images inside the experiment folder for the checked measurements that have
        /// protocol and imaging result files and pass SumImageMaker.CanMakeSumImage. Skipped
        /// folders are listed first.
        /// </summary>
        private void MakeSumImage()
        {
            // 保存先はExperimentFolderPath下でOK
            string exportingRoot = ExperimentFolderPath;

            long? availableVolume;
            try
            {
                // Free space is read from the experiment folder's drive, since the output is
                // written there.
                availableVolume = DriveUtil.GetDriveFreeBytes(exportingRoot);
            }
            catch (IOException ex)
            {
                MessengerInstance.Send(
                    new DialogMessage(
                        this,
                        ex.Message + Environment.NewLine + exportingRoot,
                        r => { })
                    {
                        Caption = Resources.MSG_MeasurementList_ExportMeasurementMSG,
                        Button = MessageBoxButton.OK,
                        Icon = MessageBoxImage.Information
                    }
                    );
                return;
            }

            List<Measurement> selectedMes 
                = new(Measurements
                .Where(item => item.IsSelected)
                .Select(item => item.Source));

            List<string> sourcePathes = new();
            selectedMes.ForEach(mes => 
                sourcePathes.Add(
                Path.Combine(ExperimentFolderPath, mes.RecordingItems.FolderName)));

            List<string> cannnotConvertPathes = new();
            foreach (string path in sourcePathes)
            {
                string measurementProtocolPath = Path.Combine(path, "MeasurementProtocol.xml");
                string imagingResultPath = Path.Combine(path, "ImagingResult.xml");
                // Folders missing either file are skipped without loading anything.
                if (!(File.Exists(measurementProtocolPath) && File.Exists(imagingResultPath)))
                {
                    cannnotConvertPathes.Add(path);
                    continue;
                }

                // Protocol and imaging result are loaded for each candidate only to decide whether
                // it can be converted.
                MeasurementProtocol protocol
                    = MeasurementProtocol.Load(measurementProtocolPath);
                ImagingResult imagingResult
                    = ImagingResult.Load(imagingResultPath);

                // LSM880オリジナルでなかったらだめ
                if (!SumImageMaker.CanMakeSumImage(protocol, imagingResult))
                    cannnotConvertPathes.Add(path);
            }
            // Removal happens after the scan, so sourcePathes is not modified while it is being
            // enumerated.
            foreach(string folder in cannnotConvertPathes)
            {
                sourcePathes.Remove(folder);
            }

            // When nothing is left, an error is shown and no job starts.
            if (sourcePathes.Count == 0)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    Resources.MSG_MeasurementList_cannnotConvertMSG2
                        + System.Environment.NewLine
                        + Resources.MSG_MeasurementList_Convert
                        + System.Environment.NewLine,
                    Resources.COMMON_MSG_Error,
                    MessageBoxButton.OK);
                return;
            }

            string message = "";
            // The header line appears only when more than one folder was skipped. Each skipped
            // folder's name follows on its own line.
            if (cannnotConvertPathes.Count > 1)
                message = message + Resources.MSG_MeasurementList_ConvertMSG2 + System.Environment.NewLine;
            foreach (string folder in cannnotConvertPathes)
            {
                DirectoryInfo decdir = new(folder);
                message = message + decdir.Name + System.Environment.NewLine;
            }
            message += System.Environment.NewLine;
            if (sourcePathes.Count > 0)
            {
                string s1 = string.Format(Resources.MSG_MeasurementList_ConvertMA1, sourcePathes.Count.ToString());
                message += s1;
                // OK continues; Cancel stops before the free-space check.
                MessageBoxResult result1 = MessageBox.Show(
                    Application.Current.MainWindow,
                    message,
                    Resources.MSG_MeasurementList_ConvertMSG1,
                    MessageBoxButton.OKCancel);

                if (result1 == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // Only the Projection subfolders are sized.
            long totalBytes = sourcePathes.Sum(
                folder => GetTotalImageFileSize_bytes(Path.Combine(folder, "Projection")));

            Tuple<string, string> stringTuple = SIValue.GetFormedText(totalBytes);
            // The same free-space rule as the exports applies: a null value counts as 0.
            if (availableVolume.GetValueOrDefault() < totalBytes)
            {

                string RootPath = Path.GetPathRoot(exportingRoot);
                RootPath = RootPath.Replace("\\", "");
                string s1 = string.Format(Resources.MSG_MeasurementList_FreeSpaceMSG1, RootPath);
                string s2 = string.Format(Resources.MSG_MeasurementList_FreeSpaceMSG2, stringTuple.Item1, stringTuple.Item2);

                System.Windows.MessageBox.Show(
                    System.Windows.Application.Current.MainWindow,
                    s1 + Environment.NewLine + s2,
                    Resources.MSG_MeasurementList_FreeSpace,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                    );
                return;
            }

            // The count in this message is the number of checked items, including any that were
            // skipped.
            string msg = selectedMes.Count
                         + " Measurment result folder" + (selectedMes.Count > 1 ? "s" : "")
                         + " make sum image." + Environment.NewLine
                         + "Total " + stringTuple.Item1
                         + "[" + stringTuple.Item2
                         + "B]";

            CVMessageDialog msgdlg = new()
            {
                Title = "Making sum image",
                WorningLevel = CVMessageDialog.Level.FileCopy,
                Message = msg,
                Buttons = new EDialogButton[] { EDialogButton.Close },
                Owner = System.Windows.Application.Current.MainWindow,
                Topmost = true,
                ClosedCallbackDelegate = (sender, selectedBtn) =>
                {
                    if (selectedBtn == EDialogButton.Close)
                        SumImageMaker.CancelExport();
                }
            };

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            // On completion the dialog closes, the folder is rescanned, failures are listed and
            // the experiment folder is opened in the shell.
            SumImageMaker.Completed = (str, exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog { Information = "Make SumImage Completed" });

                Experiment.LookUpMeasurementFolder();

                StringBuilder exSb = new();
                foreach (var exTuple in exl)
                {
                    exSb.Append("\"" + exTuple.Item1 + "\"  " + exTuple.Item2.Message + System.Environment.NewLine);
                }

                System.Windows.MessageBox.Show(
                    System.Windows.Application.Current.MainWindow,
                    (exl.Count() == 0
                        ? Resources.MSG_MeasurementList_ConverttoTileMSG1 + str : Resources.MSG_MeasurementList_ConverttoTileMSG2 + System.Environment.NewLine)
                        + Environment.NewLine + exSb.ToString(),
                    Resources.MSG_MeasurementList_ConverttoTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                    );

                // Opens the experiment folder, which is where the output goes.
                ExplorerLauncher.Launch(exportingRoot);
            };

            SumImageMaker.ReportProgress = (progressChangedEventArgs) =>
            {
                msgdlg.Action = progressChangedEventArgs.UserState?.ToString()
                                + " / " + selectedMes.Count.ToString()
                                + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
            };


            // The source and destination are both the experiment folder.
            SumImageMaker.ExperimentSource = this.ExperimentFolderPath;
            SumImageMaker.ExportingRoot = exportingRoot;

            // Task処理開始
            SumImageMaker.ExportAsync(sourcePathes);

            msgdlg.ShowDialog();
        }
        /// <summary>
        /// 合成画像作成タスクを取得します。Gets the sum image making task.
        /// </summary>
        public SumImageMaker SumImageMaker
        { get { return sumImageMaker; } }

        #region FillAllZSlices
        public ICommand FillAllZSlicesCommand
        {
            get
            {
                if (fillAllZSlicesCommand is null)
                {
                    fillAllZSlicesCommand = new DelegateCommand(
                        FillAllZSlices,
                        () =>
                        {
                            // Needs only a selection and no running fill task.
                            return SelectedItem is not null &&
                                ZStackFillTask.IsProcessing == false;
                        }
                    );
                }
                return fillAllZSlicesCommand;
            }
        }
        #endregion

        /// <summary>
        /// Zスタック補完タスクを取得します。Gets the Z-stack fill task.
        /// </summary>
        public ZStackFillTask ZStackFillTask { get { return zStackFillTask; } }

        /// <summary>
        /// Asks for confirmation, then runs the Z-stack fill on the checked Measurement objects
        /// with a progress dialog that can cancel it.
        /// </summary>
        private void FillAllZSlices()
        {
            List<Measurement> selectedMes 
                = new(Measurements
                .Where(item => item.IsSelected)
                .Select(item => item.Source));

            string s2 = string.Format(Resources.MSG_MeasurementList_FillZstackAllMSG2a, selectedMes.Count);
            // Yes is the default button; any answer other than Yes cancels.
            if (System.Windows.MessageBox.Show(
                System.Windows.Application.Current.MainWindow,
                Resources.MSG_MeasurementList_FillZstackAllMSG1 +
                (selectedMes.Count > 1 ? s2 : Resources.MSG_MeasurementList_FillZstackAllMSG2b),
                Resources.MSG_MeasurementList_FillZstackAll,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return;
            }

            CVMessageDialog msgdlg = new()
            {
                Title = "Fill Z-Stack All Slices",
                Message = "Fill z stack all slices processing.",
                Buttons = new EDialogButton[] { EDialogButton.Close },
                Owner = System.Windows.Application.Current.MainWindow,
                Topmost = true,
                ClosedCallbackDelegate = (sender, selectedBtn) =>
                {
                    if (selectedBtn == EDialogButton.Close)
                        ZStackFillTask.CancelExport();
                }
            };

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            // This task's completion supplies only a result string, which is logged and then shown
            // as-is after the rescan.
            ZStackFillTask.Completed = (str) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog { Information = "FillZStackAllSlices " + str });

                Experiment.LookUpMeasurementFolder();

                System.Windows.MessageBox.Show(
                  System.Windows.Application.Current.MainWindow,
                  str,
                  Resources.MSG_MeasurementList_FillZstack,
                  MessageBoxButton.OK,
                  MessageBoxImage.Information
                    );
            };

            // Progress shows UserState against the number of checked items, together with the
            // percentage.
            ZStackFillTask.ReportProgress = (progressChangedEventArgs) =>
            {
                msgdlg.Action = progressChangedEventArgs.UserState?.ToString()
                                + " / " + selectedMes.Count.ToString()
                                + "  (" + progressChangedEventArgs.ProgressPercentage.ToString() + "%)";
            };

            ZStackFillTask.ExperimentSource = this.ExperimentFolderPath;

            // Receives Measurement objects rather than folder paths. ExperimentSource is set just
            // before the task starts.
            ZStackFillTask.FillAllZSliceAsync(selectedMes);

            msgdlg.ShowDialog();
        }
        #endregion Tasks. ---------------------------------------------------------------------------------------------
    }
}
