/*
 * Backs the measurement-history panel by mirroring an Experiment's MeasurementResults into
 * MeasurementListItemViewModel items, tracking the current item, and relaying the experiment
 * folder path and its history kept in UserSetting. Commands act on every selected measurement to
 * delete, export, custom-export, build sum images or fill Z slices. Each command confirms,
 * estimates size, checks free space where needed and shows a cancellable CVMessageDialog. It then
 * wires the task's Completed and ReportProgress callbacks, starts the async method and blocks in
 * ShowDialog until Completed closes the dialog. ReadMeasurementContext rebuilds a
 * MeasurementContext from a measurement folder's files for the custom exporter.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using StringBuilder = System.Text.StringBuilder;
using System.Collections.Generic;
using System.Xml.Linq;
using Welbetor.LS.ICM.ImageLib.Images;
using System.ComponentModel;
using System.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The setters for UserSetting, Experiment and MeasurementContextViewModel detach their
    /// handlers from the old object before attaching them to the new one, so replacing any of them
    /// leaves no handler on the previous instance.
    /// </summary>
    public class MeasurementListViewModel : ViewModelBase
    {
        /// <summary>
        /// This class does not reassign the field and Measurements has no setter, so bindings keep
        /// the same collection instance. InitializeMeasurementList disposes the items before
        /// clearing the list.
        /// </summary>
        private ObservableCollection<MeasurementListItemViewModel> measurements = new ObservableCollection<MeasurementListItemViewModel>();
        /// <summary>
        /// Re-entry guard for SetExperimentFolderPath. It is true while a folder change is in
        /// progress, and a nested call made during that time returns at once.
        /// </summary>
        private bool suppressSetExperimentFolderPath;
        private UserSetting userSetting;
        private Experiment experiment;
        private bool isAnalysisEnabled;
        private MeasurementListItemViewModel selectedItem;
        private MeasurementContextViewModel measurementContextViewModel;
        private bool isPanelFullViewMode;

        /// <summary>
        /// CanExecute for delete, export, custom export and sum image checks IsProcessing on these
        /// task objects, so none of those commands can start while another of them runs.
        /// </summary>
        private MeasurementDeleteTask measurementDeleteTask = new MeasurementDeleteTask();

        private AnalysisDeleteTask analysisDeleteTask = new AnalysisDeleteTask();

        private DelegateCommand<String> selectExperimentFolderCommand;


        private DelegateCommand deleteSelectedRecord;
        private DelegateCommand openFolderCommand;

        private DelegateCommand exportMeasurementsCommand;
        private MeasurementExporter measurementExporter = new MeasurementExporter();

        /// <summary>
        /// MakeCustomExport replaces this with a new window every time, and the window's Closed
        /// handler sets the field back to null.
        /// </summary>
        private MeasurementCustomExportSettingWindow measurementExportSettingWindow = new MeasurementCustomExportSettingWindow();
        private MeasurementCustomExportSettingViewModel measurementCustomExportSettingViewModel = new MeasurementCustomExportSettingViewModel();
        private DelegateCommand timelapsConvertCommand;
        private MeasurementCustomExporter measurementCustomExporter = new MeasurementCustomExporter();
        private DelegateCommand measurementCustomExportCommand;

        private DelegateCommand makeSumImageCommand;
        private SumImageMaker sumImageMaker = new SumImageMaker();

        private DelegateCommand fillAllZSlicesCommand;
        private ZStackFillTask zStackFillTask = new ZStackFillTask();

        /// <summary>
        /// Moving the ChangeRootPathHistory subscription means only the current setting's history
        /// changes refresh PreviousExperimentFolderPathes.
        /// </summary>
        public UserSetting UserSetting
        {
            get { return userSetting; }
            set
            {
                if (userSetting != null)
                {
                    userSetting.UserFolderInfo.ChangeRootPathHistory -= UserFolderInfo_ChangeRootPathHistory;
                }
                userSetting = value;
                if (userSetting != null)
                {
                    userSetting.UserFolderInfo.ChangeRootPathHistory += UserFolderInfo_ChangeRootPathHistory;
                }
            }
        }

        /// <summary>
        /// 実験を対象とする
        /// </summary>
        /// <remarks>
        /// 関連付けられる ExperimentFolderPath は実験計測を格納するフォルダとする。
        /// </remarks>
        public Experiment Experiment
        {
            get { return experiment; }
            set
            {
                // The old handler is removed before the field changes. The list is rebuilt from
                // the new experiment before its handler is attached, so each later Add
                // notification is mirrored exactly once.
                if (Experiment != null)
                {
                    experiment.MeasurementResults.CollectionChanged -= MeasurementResults_CollectionChanged;
                }
                experiment = value;
                // With a null experiment this only empties the list.
                InitializeMeasurementList();
                if (experiment != null)
                {
                    experiment.MeasurementResults.CollectionChanged += MeasurementResults_CollectionChanged;
                }
                // ExperimentFolderPath is raised as well because its getter reads through the
                // experiment that just changed.
                RaisePropertyChanged("Experiment");
                RaisePropertyChanged("ExperimentFolderPath");

            }
        }

        /// <summary>
        /// Items copy this value when they are created, either in InitializeMeasurementList or on
        /// an Add notification. The setter does not update items that already exist.
        /// </summary>
        public bool IsAnalysisEnabled
        {
            get
            {
                return isAnalysisEnabled;
            }
            set
            {
                isAnalysisEnabled = value;
                RaisePropertyChanged("IsAnalysisEnabled");
            }
        }

        public ObservableCollection<MeasurementListItemViewModel> Measurements
        {
            get
            {
                return measurements;
            }
        }

        /// <summary>
        /// Moves the IsCurrentData flag: the previous item is cleared and the new one is set, so
        /// this setter leaves at most one item flagged. Assigning null only clears the previous
        /// item.
        /// </summary>
        public MeasurementListItemViewModel SelectedItem
        {
            get
            {
                return selectedItem;
            }
            set
            {

                if (selectedItem != null)
                {
                    selectedItem.IsCurrentData = false;
                }

                selectedItem = value;

                if (selectedItem != null)
                {
                    selectedItem.IsCurrentData = true;
                }
            }
        }

        /// <summary>
        /// Experiment.ExperimentFolderPath のアクセスを中継する。
        /// </summary>
        public string ExperimentFolderPath
        {
            get
            {
                // Both the getter and the setter dereference Experiment, so they need it to be
                // non-null.
                return Experiment.ExperimentFolderPath;
            }
            set
            {
                // The value is written and the change raised only when the path differs, so
                // assigning the same path raises nothing.
                if (Experiment.ExperimentFolderPath != value)
                {
                    Experiment.ExperimentFolderPath = value;

                    RaisePropertyChanged("ExperimentFolderPath");
                }
            }
        }

        public bool IsEnabledOnIdle
        {
            get
            {
                // Reads the status through this view model's own MeasurementContextViewModel,
                // which must be set. MeasurementStatus_SatusChanged re-raises this property
                // whenever the status changes.
                return MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                    || MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IdleForMaintenance;
            }
        }

        public bool IsMaintenanceMode
        {
            get
            {
                return MeasurementContextViewModel.IsMaintenanceMode;
            }
        }

        /// <summary>
        /// 計測履歴を格納する親ビューモデル。
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return measurementContextViewModel;
            }
            set
            {
                // Moving the SatusChanged subscription ties the IsEnabledOnIdle notifications to
                // the current context only.
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.MeasurementStatus.SatusChanged -= MeasurementStatus_SatusChanged;
                }

                measurementContextViewModel = value;

                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.MeasurementStatus.SatusChanged += MeasurementStatus_SatusChanged;
                }
            }
        }

        /// <summary>
        /// メジャメントリストのパネルを開く状態か
        /// </summary>
        public bool IsPanelFullViewMode
        {
            get
            {
                return isPanelFullViewMode;
            }
            set
            {
                // MaxWidth is derived from this flag, so it is raised together with it. The main
                // view model is then notified so it can refresh panel visibility.
                isPanelFullViewMode = value;
                RaisePropertyChanged("IsPanelFullViewMode");
                RaisePropertyChanged("MaxWidth");

                MainViewModel.Current.RaisePanelVisiblePropertyChanged();
            }
        }

        public int MaxWidth
        {
            get
            {
                // Full view returns 65535 and normal view caps the panel at 380.
                return IsPanelFullViewMode ? 65535 : 380;
            }
        }

        /// <summary>
        /// 計測リスト初期状態に戻す。
        /// </summary>
        public void InitializeMeasurementList()
        {
            // Items are disposed before Clear because once cleared they are no longer reachable
            // from this list.
            foreach (var item in Measurements)
            {
                item.Dispose();
            }
            Measurements.Clear();

            if (Experiment == null)
            {
                return;
            }

            // Creates one item per result, in the experiment's order, and gives each item this
            // view model as Parent.
            foreach (var mes in Experiment.MeasurementResults)
            {
                MeasurementListItemViewModel measurementItemVM = new MeasurementListItemViewModel()
                {
                    IsAnalysisEnabled = IsAnalysisEnabled,
                    Source = mes,
                    Parent = this,
                };

                Measurements.Add(measurementItemVM);
            }

        }

        /// <summary>
        /// Add appends items for new Measurement entries at the end of the list, whatever index
        /// they were inserted at. Remove drops every item whose Source is a removed entry. Any
        /// other action, such as Reset, Replace or Move, rebuilds the whole list.
        /// </summary>
        private void MeasurementResults_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var newData in e.NewItems)
                {
                    // Entries that are not Measurement objects are skipped.
                    if (newData is Measurement)
                    {
                        MeasurementListItemViewModel measurementItemVM = new MeasurementListItemViewModel()
                        {
                            IsAnalysisEnabled = IsAnalysisEnabled,
                            Source = newData as Measurement,
                            Parent = this
                        };
                        Measurements.Add(measurementItemVM);
                    }
                }

            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (var oldData in e.OldItems)
                {
                    if (oldData is Measurement)
                    {
                        // ToList takes a snapshot so items can be removed from Measurements while
                        // looping. The == here compares object references.
                        foreach (var item in Measurements.ToList())
                        {
                            if (oldData == item.Source)
                            {
                                Measurements.Remove(item);
                            }
                        }
                    }
                }
            }
            else
            {
                InitializeMeasurementList();
            }
        }

        public Func<MainPanel> GetMainPanel { get; set; }
        public Action<MainViewModel> SetDataContextViewerViewModel { get; set; }

            // 解析用フォルダ内にプロトコルが存在しない4.0.0以前のデータに対する対応
#pragma warning disable 612
            if (protocol.StructVersion == "0")
            {
                //旧データ向け対応
                OldFileAdapterHelper.ConvertMeasureResultAndEnvToProtocol(analysisProtocol, imagingResult);
            }
#pragma warning restore 612

            /// <summary>
            /// Path of Map\MapDirectory.xml inside the measurement folder. Whether that file exists
            /// decides if map info is read.
            /// </summary>
            string XMLFolder
                = Path.Combine(measurementFolderPath, "Map", "MapDirectory.xml");

            /// <summary>
            /// The map view model is sized by the protocol's well count before any map file is
            /// read, so it is initialized even when no map file exists.
            /// </summary>
            mainViewModel.PastMapViewerViewModel.CVMapViewModel
                .Initialize(protocol.ImagingProtocol.Wells.Count());
            // 過去のXMLがなかったらReadMapFile...はしない。
            if (File.Exists(XMLFolder))
            {
                // A progress dialog with only a Cancel button. Pressing Cancel asks the map view
                // model to stop InitializeSetInfoMap.
                CVMessageDialog msgdlg = new CVMessageDialog();
                msgdlg.Title = "Map Reading";
                msgdlg.WorningLevel = CVMessageDialog.Level.FileCopy;
                msgdlg.Message = "Map Reading Now";
                msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
                msgdlg.Owner = Application.Current.MainWindow;
                msgdlg.Topmost = true;
                msgdlg.ClosedCallbackDelegate = ((CVMessageDialog sender, EDialogButton selectedBtn) => {
                    if (selectedBtn == EDialogButton.Cancel)
                    {
                        mainViewModel.PastMapViewerViewModel.CVMapViewModel.CancelInitializeSetInfoMap();
                    }
                });
                // Show is modeless, so the statements below run while the dialog stays visible.
                msgdlg.Show();
                // Closing goes through the application dispatcher so the dialog is closed on the
                // UI thread, whichever thread raises the completion hook.
                mainViewModel.PastMapViewerViewModel.CVMapViewModel.CompletedInitializeSetInfoMap
                    = () => Application.Current.Dispatcher.Invoke(msgdlg.Close);

                mainViewModel.PastMapViewerViewModel.CVMapViewModel
                    .InitializeSetInfoMap(protocol.ImagingProtocol.Wells.Count()
                                            , measurementFolderPath, XMLFolder);
                // W_Current is set to 1 only in this branch, when a map file was found.
                viewerViewModel.W_Current = 1;

            }

        /// <summary>
        /// Loads the protocol, imaging and analysis results, equipment configuration, attachments,
        /// sample container, optional output image info and lens calibration. It builds a
        /// MeasurementContext from them, stores it on the measurement and also returns it through
        /// the out parameter. Attachment and container paths resolve against protocolRef, the
        /// folder ProtocolProvider reports, not against the measurement folder. MakeCustomExport
        /// hands this method to MeasurementCustomExporter.
        /// </summary>
        private void ReadMeasurementContext(Welbetor.LS.ICM.Model.Models.Measurement measurement, string measurementFolderPath, String analysisFolder, out MeasurementProtocol protocol, out ImagingResult imagingResult, out AnalysisResult analysisResult, out MeasurementContext measurementContext)
        {
            String protocolRef;
            protocol = ProtocolProvider.ReadProtocolFromMeasurementData(measurementFolderPath, analysisFolder, out protocolRef);
#pragma warning disable 612
            imagingResult = ImagingResult.Load(Path.Combine(measurementFolderPath, "ImagingResult.xml"));
#pragma warning restore 612
            // AnalysisResult is loaded only when an analysis folder is given. Otherwise it stays
            // null and RestoreMeasurementContext receives null.
            analysisResult = analysisFolder != null ? AnalysisResult.Load(Path.Combine(analysisFolder, "AnalysisResult.xml")) : null;

            EquipmentConfiguration equipmentConfiguration = EquipmentProvider.LoadEquipmentConfigurationFromMeasurementData(measurementFolderPath);

            // プロトコルの読み込みが失敗していた場合は、プロトコルのバージョンアップ処理の中でこのメソッドの引数が
            // 判定終了後のモノになっているため、Measurement側で保持されているものをこっちに持ってくることにした。
            measurement.Protocol.SetProtocol(protocol, equipmentConfiguration, imagingResult);

            if (measurement.Protocol != null)
            {
                measurement.Protocol.Analysis.UpdateExcuteAnalysis(true);
            }
            // AttachmentPath is always used, while the additional attachment is loaded only when
            // the protocol names one.
            Attachment attachment = Attachment.Load(Path.Combine(protocolRef, protocol.MeasurementTarget.AttachmentPath.Value));
            AdditionalAttachment additionalAttachment = null;
            if (protocol.MeasurementTarget.AdditionalAttachmentPath != null)
            {
                additionalAttachment= AdditionalAttachment.Load(Path.Combine(protocolRef, protocol.MeasurementTarget.AdditionalAttachmentPath.Value));
            }
            var imageInfoPath = Path.Combine(measurementFolderPath, "OutputImageInfo.xml");
            OutputImageInfo outputImageInfo = null;
            // OutputImageInfo.xml is optional, and its value stays null when the file is absent.
            if (File.Exists(imageInfoPath))
            {
                outputImageInfo = OutputImageInfo.Load(imageInfoPath);
            }
            var attachmentProvider = new AttachmentProvider();
            attachmentProvider.SetAttachment(attachment, additionalAttachment);
            SampleContainer sampleContainer = SampleContainer.Load(Path.Combine(protocolRef, protocol.MeasurementTarget.ContainerPath.Value));
            // Tags the container with ETargetFolder.MeasurementProtocolRef, matching the folder it
            // was loaded from.
            sampleContainer.TargetFolder = ETargetFolder.MeasurementProtocolRef;

            var magCalibPath = Path.Combine(measurementFolderPath, "Calibration", "ObjectiveLensCalibrationList.xml");
            // Without a calibration file an empty list is used, so the magnification lookup still
            // runs, against an empty history.
            ObjectiveLensCalibrationList magRatioHistory
                = (File.Exists(magCalibPath)) ? ObjectiveLensCalibrationList.Load(magCalibPath) : new ObjectiveLensCalibrationList();
            // Only the first objective in the protocol's list is looked up, and First throws if
            // that list is empty.
            ObjectiveLens currentObjective = protocol.ImagingProtocol.ObjectiveList.First();
            LensMagnificationCoefficient magification = magRatioHistory.GetMagnificationRatio(currentObjective.ID, currentObjective.ProductInformation.Name);
            // Map parameters come from the current system settings, not from the measurement
            // folder.
            MapParameter maParameter = AppModel.CurrentInstance.SettingProvider.System.MapParameter;

            measurementContext = MeasurementContext.RestoreMeasurementContext(
                                                            imagingResult
                                                            , analysisResult
                                                            , attachmentProvider
                                                            , sampleContainer
                                                            , magification
                                                            , maParameter
                                                            , outputImageInfo
                                                            , protocol.ImagingProtocol.TimelapsSetting.TimelapseSelectType);
            measurement.MeasurementContext = measurementContext;
        }

        #region private
        /// <summary>
        /// Tries each prefix in order and returns the .xml URI of the first prefix whose .xml and
        /// .xslt both exist in the folder. For example, with prefixes A and B where only B.xml and
        /// B.xslt exist, it returns B.xml. It returns null when no prefix matches or none are
        /// given.
        /// </summary>
        private static System.Uri MakeXmlUri(string measurementFolderPath, params string[] namePrefixes)
        {
            foreach (string namePrefix in namePrefixes)
            {
                string xmlPath = Path.Combine(measurementFolderPath, namePrefix + ".xml");
                string xslPath = Path.Combine(measurementFolderPath, namePrefix + ".xslt");
                if (File.Exists(xmlPath) && File.Exists(xslPath))
                {
                    return new Uri(xmlPath);
                }
            }
            return null;
        }
        #endregion

        #region SelectExperimentFolderCommand

        public ICommand SelectExperimentFolderCommand
        {
            get
            {
                // The command is created on first access and then reused, so every binding shares
                // one instance; the other command properties follow the same pattern.
                if (selectExperimentFolderCommand == null)
                {
                    selectExperimentFolderCommand = new DelegateCommand<String>(
                        SelectExperimentFolderCommandExecute,   // 当該コマンドを実行する場合に呼び出されるメソッド
                        SelectExperimentFolderCommandCanExecute // 当該コマンドを実行可能かを判定するメソッド
                    );
                }
                return selectExperimentFolderCommand;
            }
        }
        public bool SelectExperimentFolderCommandCanExecute(String parameter)
        {
            // The status is read from MainViewModel.Current's context, not from this view model's
            // MeasurementContextViewModel.
            return MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                || MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IdleForMaintenance;
        }
        public void SelectExperimentFolderCommandExecute(String parameter)
        {
            // Logs the call with its parameter, or with an empty string when the parameter is
            // null.
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = this.GetType().ToString(),
                MethodName = "SelectExperimentFolderCommandExecute()",
                Information = parameter ?? ""
            });

            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Please Select Measurement Folder .";
            dialog.RootFolder = System.Environment.SpecialFolder.Desktop;
            // The dialog opens at the application's current experiment folder.
            dialog.SelectedPath = AppModel.CurrentInstance.Experiment.ExperimentFolderPath;
            dialog.ShowNewFolderButton = true;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Cancelling the dialog changes nothing.
                SetExperimentFolderPath(dialog.SelectedPath);
            }

        }

        /// <summary>
        /// Validates the folder, then adds it to the history, assigns it to the experiment, rescans
        /// with LookUpMeasurementFolder, stores it as the user's root path, saves the user settings
        /// and refreshes the drive free-space display. An exception is logged and not rethrown, so
        /// the steps that had already run stay in effect.
        /// </summary>
        internal void SetExperimentFolderPath(String fileName)
        {
            if (suppressSetExperimentFolderPath)
            {
                return;
            }

            // The flag is set before the try so the finally always clears it, including on the
            // early return after a failed validation.
            suppressSetExperimentFolderPath = true;

            try
            {
                String errorMessage;
                if (!Experiment.CanSelectExperimentFolder(fileName, out errorMessage))
                {
                    // For an invalid folder the reason is shown and nothing changes. The empty
                    // callback means the dialog's result is not used.
                    MessengerInstance.Send<DialogMessage>(new DialogMessage(this, errorMessage, r => { }) { Caption = "Experiment Folder", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Exclamation });
                    return;
                }

                UserSetting.UserFolderInfo.AddRootPathHistory(fileName);
                ExperimentFolderPath = fileName;
                Experiment.LookUpMeasurementFolder();
                UserSetting.UserFolderInfo.RootPath = fileName;
                AppModel.CurrentInstance.SettingProvider.User.Save(AppModel.CurrentInstance.UserSettingPath);
                MainViewModel.Current.UpdateDriveFreeInfo();
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException()
                {
                    Information = ex.Message,
                    InnerException = ex
                });
            }
            finally
            {
                suppressSetExperimentFolderPath = false;
            }
        }
        /// <summary>
        /// Raised when the history changes so that bindings re-read PreviousExperimentFolderPathes.
        /// </summary>
        private void UserFolderInfo_ChangeRootPathHistory()
        {
            RaisePropertyChanged("PreviousExperimentFolderPathes");
        }

        public ObservableCollection<string> PreviousExperimentFolderPathes
        {
            get
            {
                // Each read builds a new collection, a snapshot, so changes made to it do not
                // reach the stored history.
                return new ObservableCollection<string>(UserSetting.UserFolderInfo.RootPathHistory);
            }
        }

        #endregion


        private void MeasurementStatus_SatusChanged(object sender, Welbetor.LS.ICM.Model.Primitive.SatusChangedEventArg<EMeasurementStatus> e)
        {
            // Status changes re-evaluate the properties that depend on whether the machine is
            // idle.
            RaisePropertyChanged("IsEnabledOnIdle");
            RaisePropertyChanged("IsNumberOfSlicesEnabled");
        }

        #region DeleteSelectedRecord

        public ICommand DeleteSelectedRecordCommand
        {
            get
            {
                if (deleteSelectedRecord == null)
                {
                    deleteSelectedRecord = new DelegateCommand(
                        DeleteMeasurements,   // 当該コマンドを実行する場合に呼び出されるメソッド
                        () =>   // 当該コマンドを実行可能かを判定するメソッド
                        {
                            // Requires a selected item and no running export, delete,
                            // analysis-delete, custom-export or sum task, and the main context's
                            // status must be Idle or IdleForMaintenance.
                            // ExportMeasurementsCommand, MeasurementCustomExportCommand and
                            // MakeSumImageCommand use the same rule.
                            return SelectedItem != null 
                                && !MeasurementExporter.IsProcessing
                                && !MeasurementDeleteTask.IsProcessing
                                && !AnalysisDeleteTask.IsProcessing
                                && !MeasurementCustomExporter.IsProcessing
                                && !SumImageMaker.IsProcessing
                                && (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                                    || MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IdleForMaintenance);
                        }
                    );
                }
                return deleteSelectedRecord;
            }
        }

        public MeasurementDeleteTask MeasurementDeleteTask
        {
            get
            {
                return measurementDeleteTask;
            }
        }

        /// <summary>
        /// Acts on every item with IsSelected set, not only on SelectedItem. It confirms first,
        /// resets the past-measurement viewer if the viewed measurement is among the doomed
        /// folders, then starts MeasurementDeleteTask and blocks in the progress dialog.
        /// </summary>
        private void DeleteMeasurements()
        {
            #region Confirmは最初に

            var selectedMes = new List<Measurement>(Measurements.Where(item => item.IsSelected).Select(item => item.Source));
            // Each path is the experiment folder combined with the measurement's
            // RecordingItems.FolderName. The viewed measurement's path below is built the same way
            // so the two can be compared.
            var reserveDeleteFolders = selectedMes.Select(mes => Path.Combine(ExperimentFolderPath, mes.RecordingItems.FolderName)).ToList();

            var mes_viewing = MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement;
            // When nothing is viewed, or the viewed measurement has no RecordingItems, an empty
            // string is used in the comparison.
            var mesFolderPath_viewing = (mes_viewing != null && mes_viewing.RecordingItems != null)
                        ? Path.Combine(mes_viewing.ExperimentFolderPath, mes_viewing.RecordingItems.FolderName)
                        : "";
            // List.Contains uses exact string equality, so a path differing only in case or
            // separators does not count as the viewed one.
            var viewingWillDelete = reserveDeleteFolders.Contains(mesFolderPath_viewing);

            StringBuilder confirmMes = new StringBuilder();
            if (viewingWillDelete)
            {
                confirmMes.AppendLine("Opening measurement data is included.");
            }
            confirmMes.Append("Do you want to delete ");
            // Three selected items give "these 3 measurements ?", while one gives "this
            // measurement ?".
            confirmMes.Append(selectedMes.Count > 1 ? "these " + selectedMes.Count + " measurements ?" : "this measurement ?");

            // mr starts as No, so nothing is deleted unless the dialog callback reports another
            // result. Any result other than No goes ahead.
            MessageBoxResult mr = MessageBoxResult.No;
            MessengerInstance.Send<DialogMessage>(new DialogMessage(this, confirmMes.ToString(), r => { mr = r; }) { Caption = "Delete Confirmation", Button = MessageBoxButton.YesNo, Icon = MessageBoxImage.Question, DefaultResult = MessageBoxResult.No });
            if (mr == MessageBoxResult.No)
            {
                return;
            }
            #endregion



            #region ViewingがあればReset,MsgDlgの構築

            // 削除したいフォルダサイズ合計がスゲーサイズならこのメッセージ表示してI/O完了までカーソルWaitにしとく。
            var projectionTotalSize = SIValue.GetFormedText((double)reserveDeleteFolders.Sum(folder => GetTotalImageFileSize_bytes(folder)));

            // The total is the sum of GetTotalImageFileSize_bytes over the folders. It is shown as
            // Item1 followed by Item2 and "B" in brackets.
            String msgdlgMessage = selectedMes.Count + " Measurment result folder" + ((selectedMes.Count > 1) ? "s" : "") + " deleting." + Environment.NewLine + "Total " + projectionTotalSize.Item1 + "[" + projectionTotalSize.Item2 + "B]";
            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Measurement Deleting";
            msgdlg.Message = msgdlgMessage;
            msgdlg.WorningLevel = CVMessageDialog.Level.FolderDeleting;
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            // Only a Cancel close is acted on, and it calls CancelExport on the delete task.
            msgdlg.ClosedCallbackDelegate = ((CVMessageDialog sender, EDialogButton selectedBtn) => {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    MeasurementDeleteTask.CancelExport();
                }
            });

            if (viewingWillDelete)
            {
                // The viewer is reset before deletion starts so it no longer shows data from a
                // folder being removed.
                MainViewModel.Current.ResetPastMeasurement();
            }
            #endregion

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;
            // The callbacks are assigned before DeleteAsync so an early completion or progress
            // report finds them. Completed closes the dialog, logs, rescans the experiment folder
            // and lists each failed path with its exception message. With no errors it shows
            // "Delete" plus the task's string.
            MeasurementDeleteTask.Completed = (String str, List<Tuple<String, Exception>> exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Delete Measurement " + str
                });

                Experiment.LookUpMeasurementFolder();

                var error_str = new StringBuilder();
                foreach (var error_i in exl)
                {
                    error_str.Append("\"" + error_i.Item1 + "\"  " + error_i.Item2.Message + Environment.NewLine);
                }

                String inf = ((exl.Count() == 0)
                                ? "Delete " + str
                                : "Some error has occurred on the delete process:" + Environment.NewLine)
                            + Environment.NewLine + error_str.ToString();
                MessengerInstance.Send<DialogMessage>(
                    new DialogMessage(this, inf,
                        r => { }) { Caption = "Delete Measurement", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Asterisk }
                );
            };

            MeasurementDeleteTask.ReportProgress = (ProgressChangedEventArgs progressChangedEventArgs) => {
                // An exception in UserState is shown as its message. Otherwise UserState is shown
                // against the selected count: UserState 2 with 5 selected at 40% reads "2 / 5
                // (40%)".
                if ( progressChangedEventArgs.UserState is Exception)
                {
                    msgdlg.Action = (progressChangedEventArgs.UserState as Exception).Message
                                    + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)";

                }
                else
                {
                    msgdlg.Action = progressChangedEventArgs.UserState + " / " + selectedMes.Count + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)";
                }
            };

            MeasurementDeleteTask.ExperimentSource = ExperimentFolderPath;
            // Starts the work, then blocks in the modal dialog until Completed closes it or the
            // user closes it.
            MeasurementDeleteTask.DeleteAsync(reserveDeleteFolders);
            msgdlg.ShowDialog();
        }
        #endregion

        #region AnalysisDeleteTask

        /// <summary>
        /// Unlike the other task properties this one is settable, and DeleteAnalysis uses whatever
        /// instance is set when it runs.
        /// </summary>
        internal AnalysisDeleteTask AnalysisDeleteTask
        {
            get
            {
                return analysisDeleteTask;
            }
            set
            {
                analysisDeleteTask = value;
            }
        }

        /// <summary>
        /// Measurement.DeleteSelectedCommand の処理で使う関数。
        /// </summary>
        /// <param name="analysisList"></param>
        internal void DeleteAnalysis(Welbetor.LS.ICM.Model.Models.Measurement measurement , List<MeasurementListAnalysisViewModel> analysisList)
        {
            #region Confirmは最初に

            // Deletes the folders of the analysis entries marked IsSelected, taken from each
            // entry's Directory. Afterwards only this measurement's analysis folders are
            // re-checked; the experiment is not rescanned.
            var selectedAnalysis = new List<AnalysisData>(
                    analysisList.Where(item => item.IsSelected)
                                    .Select(item => item.Source)
            );
            List<String> deleteFolders
                = selectedAnalysis
                    .Select(analysis => analysis.Directory.FullName).ToList();

            var mes_viewing = MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement;
            // The viewed analysis path joins the experiment folder, the measurement folder name
            // and AnalysisRelativePath. A null at any step gives an empty string instead.
            var analysisFolderPath_viewing = (mes_viewing != null
                                              && mes_viewing.RecordingItems != null
                                              && mes_viewing.RecordingItems.AnalysisRelativePath != null)
                                            ? Path.Combine(
                                                    mes_viewing.ExperimentFolderPath,
                                                    mes_viewing.RecordingItems.FolderName,
                                                    mes_viewing.RecordingItems.AnalysisRelativePath
                                            )
                                            : "";
            // Compared by exact string equality against each analysis Directory.FullName.
            Boolean viewingWillDelete = deleteFolders.Contains(analysisFolderPath_viewing);

            StringBuilder confirmMes = new StringBuilder();

            if (viewingWillDelete)
            {
                confirmMes.AppendLine("Opening analysis data is included.");
            }

            confirmMes.Append("Do you want to delete ");
            confirmMes.Append((selectedAnalysis.Count > 1) ? "these " + selectedAnalysis.Count + " analyses ?" : "this analysis ?");

            MessageBoxResult mr = MessageBoxResult.No;
            MessengerInstance.Send<DialogMessage>(new DialogMessage(this, confirmMes.ToString(), r => { mr = r; }) { Caption = "Delete Confirmation", Button = MessageBoxButton.YesNo, Icon = MessageBoxImage.Question, DefaultResult = MessageBoxResult.No });
            // Here only an explicit Yes goes ahead. Any other result, including the initial No,
            // returns.
            if (mr != MessageBoxResult.Yes)
            {
                return;
            }

            #endregion

            // 削除したいフォルダサイズ合計がスゲーサイズならこのメッセージ表示してI/O完了までカーソルWaitにしとく。
            var projectionTotalSize = SIValue.GetFormedText((double)selectedAnalysis.Sum(analysis => DirectoryInfoEnhanceer.GetDirectorySize(analysis.Directory)));

            // The total here uses each analysis folder's directory size directly rather than
            // GetTotalImageFileSize_bytes.
            String msgdlgMessage = selectedAnalysis.Count + " Analysis folder" + ((selectedAnalysis.Count > 1) ? "s" : "")
                                    + " deleting." + Environment.NewLine
                                    + "Total " + projectionTotalSize.Item1 + "[" + projectionTotalSize.Item2 + "B]";
            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Analysis Deleting";
            msgdlg.Message = msgdlgMessage;
            msgdlg.WorningLevel = CVMessageDialog.Level.FolderDeleting;
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            msgdlg.ClosedCallbackDelegate = ((CVMessageDialog sender, EDialogButton selectedBtn) => {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    // Cancel calls Cancel on AnalysisDeleteTask.
                    AnalysisDeleteTask.Cancel();
                }
            });

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            if (viewingWillDelete)
            {
                MainViewModel.Current.ResetPastMeasurement();
            }

            AnalysisDeleteTask.Completed = (String str, List<Tuple<String, Exception>> exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Delete Analysis " + str
                });

                // Refreshes only this measurement's analyses after deletion.
                measurement.Analyses.CheckAnalysisFolder();

                var error_str = new StringBuilder();
                foreach (var error_i in exl)
                {
                    error_str.Append("\"" + error_i.Item1 + "\"  " + error_i.Item2.Message + Environment.NewLine);
                }

                String msg = ((exl.Count() == 0)
                                ? "Delete " + str
                                : "Some error has occurred on the delete process:" + Environment.NewLine)
                                + Environment.NewLine + error_str.ToString();
                String caption = "Delete Analysis";

                // The message box is owned by the main window when one exists. Otherwise an
                // unowned box is shown.
                if (Application.Current.MainWindow != null)
                {
                    MessageBox.Show(Application.Current.MainWindow
                        , msg, caption
                        , MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show(msg, caption
                        , MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            };

            AnalysisDeleteTask.ReportProgress = (ProgressChangedEventArgs progressChangedEventArgs) => {
                if (progressChangedEventArgs.UserState is Exception)
                {
                    msgdlg.Action = (progressChangedEventArgs.UserState as Exception).Message
                                    + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)";
                }
                else
                {
                    msgdlg.Action = progressChangedEventArgs.UserState + " / " + selectedAnalysis.Count + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)"  ;
                }
            };

            // Unlike the measurement delete, this task is given only the folder list and no
            // ExperimentSource.
            AnalysisDeleteTask.DeleteAsync(deleteFolders);
            msgdlg.ShowDialog();
        }

        #endregion


        #region RemoveExperimentFolderHistory

        public void RemoveExperimentFolderHistory(String removeFolder)
        {
            // A history entry is removed only if it is non-empty, present in the history and not
            // the current experiment folder. Any other call does nothing.
            if (removeFolder != null
                && removeFolder != ""
                && PreviousExperimentFolderPathes.Contains(removeFolder)
                && ExperimentFolderPath != removeFolder)
            {
                UserSetting.UserFolderInfo.RemoveRootPathHistory(removeFolder);
            }
        }
        #endregion

        #region OpenFolderCommand
        public ICommand OpenFolderCommand
        {
            get
            {
                if (openFolderCommand == null)
                {
                    openFolderCommand = new DelegateCommand(
                        OpenFolder,   // 当該コマンドを実行する場合に呼び出されるメソッド
                        () =>   // 当該コマンドを実行可能かを判定するメソッド
                        {
                            return SelectedItem != null;
                        }
                    );
                }
                return openFolderCommand;
            }
        }
        /// <summary>
        /// Does nothing when the experiment folder or the selected measurement's folder is missing.
        /// Otherwise it opens the measurement folder in the file explorer. It relies on CanExecute
        /// to guarantee a non-null SelectedItem.
        /// </summary>
        private void OpenFolder()
        {
            if (!Directory.Exists(ExperimentFolderPath))
            {
                return;
            }

            Measurement measurement = SelectedItem.Source;

            // メジャメントの基準パス
            string measurementFolderPath = System.IO.Path.Combine(ExperimentFolderPath, measurement.RecordingItems.FolderName);
            if (!Directory.Exists(measurementFolderPath))
            {
                return;
            }

            Welbetor.LS.ICM.Util.ExplorerLauncher.Launch(measurementFolderPath);
        }
        #endregion

        #region ExportMeasurementsCommand
        public ICommand ExportMeasurementsCommand
        {
            get
            {
                if (exportMeasurementsCommand == null)
                {
                    // Uses the same enabling rule as DeleteSelectedRecordCommand.
                    exportMeasurementsCommand = new DelegateCommand(Export
                        , () => (SelectedItem != null
                                    && !MeasurementExporter.IsProcessing
                                    && !MeasurementDeleteTask.IsProcessing
                                    && !AnalysisDeleteTask.IsProcessing
                                    && !MeasurementCustomExporter.IsProcessing
                                    && !SumImageMaker.IsProcessing
                                    && (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                                     || MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IdleForMaintenance))
                        );
                }
                return exportMeasurementsCommand;
            }
        }

        /// <summary>
        /// Copies each selected measurement folder to a folder of the same name under a chosen
        /// root. It picks the root, reads that drive's free space, estimates the size and refuses
        /// if it does not fit. It then starts MeasurementExporter and blocks in the progress
        /// dialog.
        /// </summary>
        private void Export()
        {
            #region フォルダダイアログから取ってくる。

            var exportDlg = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "Export to",
                RootFolder = System.Environment.SpecialFolder.Desktop
            };
            if (exportDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var exportingRoot = exportDlg.SelectedPath;
            long? driveFreeSpace;
            try
            {
                driveFreeSpace = DriveUtil.GetDriveFreeBytes(exportingRoot);
            }
            catch (IOException ex)
            {
                // An IOException while reading free space is shown together with the chosen path,
                // and the export is abandoned.
                MessengerInstance.Send<DialogMessage>(new DialogMessage(this, (ex.Message+Environment.NewLine+exportingRoot), r => { }) { Caption = "Export", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Asterisk });
                return;
            }

            #endregion

            var selectedMes = new List<Measurement>(Measurements.Where(item => item.IsSelected).Select(item => item.Source));
            // Source and Destination share the measurement's FolderName, so folder M1 goes from
            // the experiment folder's M1 to the export root's M1.
            var reserveExportPathPairs
                    = selectedMes.Select(mes => new FileNamePair()
                    {
                        Source = Path.Combine(ExperimentFolderPath, mes.RecordingItems.FolderName),
                        Destination = Path.Combine(exportingRoot, mes.RecordingItems.FolderName)
                    }).ToList();

            // 空き容量の見積もり
            var projectionSize = reserveExportPathPairs.Sum(folder => GetTotalImageFileSize_bytes(folder.Source));
            var projectionTotalSize = SIValue.GetFormedText((double)projectionSize);
            // A null free-space value counts as zero, so the export is refused unless the estimate
            // is also zero. For example, 4,000,000,000 bytes needed with 3,000,000,000 free stops
            // here.
            if ((driveFreeSpace ?? 0) < projectionSize)
            {
                String strDrive = Path.GetPathRoot(exportingRoot);
                // Backslashes are stripped from the root for display, so "D:\" becomes "D:".
                strDrive = strDrive.Replace("\\", "");
                
                MessageBox.Show(
                "Not enough space on drive (" + strDrive + ") to copy files." + Environment.NewLine + "Please free up " + projectionTotalSize.Item1 +"["+ projectionTotalSize.Item2 +  "B]",
                "Not Enough Free Space ",
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk);

                return;
            }

            String msgdlgMessage = selectedMes.Count + " Measurment result folder" + ((selectedMes.Count > 1) ? "s" : "") + " exporting." + Environment.NewLine + "Total " + projectionTotalSize.Item1+ "[" + projectionTotalSize.Item2 + "B]";
            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Exporting";
            msgdlg.WorningLevel = CVMessageDialog.Level.FileCopy;
            msgdlg.Message = msgdlgMessage;
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            msgdlg.ClosedCallbackDelegate = ((CVMessageDialog sender, EDialogButton selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    MeasurementExporter.CancelExport();
                }
            });

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            // On completion it closes the dialog, logs, rescans the experiment folder, reports any
            // errors and then opens the export root in the file explorer.
            MeasurementExporter.Completed = (String str, System.Collections.Generic.List<Tuple<string, Exception>> exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Export Completed"
                });

                Experiment.LookUpMeasurementFolder();

                var error_str = new StringBuilder();
                foreach (var error_i in exl)
                {
                    error_str.Append("\"" + error_i.Item1 + "\"  " + error_i.Item2.Message + Environment.NewLine);
                }

                String inf = ((exl.Count() == 0)
                                ? "Export " + str
                                : "Some error has occurred on the Export process:" + Environment.NewLine)
                    + Environment.NewLine + error_str.ToString();

                MessageBox.Show(inf, "Export Measurement",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);

                Welbetor.LS.ICM.Util.ExplorerLauncher.Launch(exportingRoot);
            };

            MeasurementExporter.ReportProgress = (ProgressChangedEventArgs progressChangedEventArgs) => { msgdlg.Action = progressChangedEventArgs.UserState + " / " + selectedMes.Count + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)"; };

            // ExperimentSource and ExportingRoot are set before ExportAsync starts.
            MeasurementExporter.ExperimentSource = ExperimentFolderPath;
            MeasurementExporter.ExportingRoot = exportingRoot;
            MeasurementExporter.ExportAsync(reserveExportPathPairs);
            msgdlg.ShowDialog();
        }
        #endregion

        #region GetTotalImageSize

        /// <summary>
        /// Prefers the TotalFileSize_MB element of MeasurementResult.xml inside the given folder,
        /// whose file name comes from the MeasurementResult type name. Otherwise it measures the
        /// directory. Callers pass measurement folders or their Image or Projection subfolders.
        /// </summary>
        public static long GetTotalImageFileSize_bytes(String folderName)
        {
#pragma warning disable 612
            var resultsXML = Path.Combine(folderName, typeof(MeasurementResult).Name + ".xml");
#pragma warning restore 612
            if (File.Exists(resultsXML))
            {
                var readXMlDocument = XElement.Load(resultsXML);
                var totalFileSizeElem = readXMlDocument.Element("TotalFileSize_MB");
                if (totalFileSizeElem != null)
                {
                    var totalFileMBStr = totalFileSizeElem.Value;
                    double totalFileMB = 0;
                    // A value that fails to parse falls through to measuring the directory instead
                    // of returning zero.
                    if (double.TryParse(totalFileMBStr, out totalFileMB))
                    {
                        // Megabytes here are decimal: 12.5 becomes 12,500,000 bytes, and the cast
                        // to long truncates any fraction.
                        return (long)(totalFileMB * 1000.0 * 1000.0);
                    }
                }
            }

            // 計測結果に無いなら、ファイルを計上する
            DirectoryInfo dir = new DirectoryInfo(folderName);
            // Also reached when the XML file is missing or has no TotalFileSize_MB element.
            return DirectoryInfoEnhanceer.GetDirectorySize(dir);
        }


        #endregion


        public MeasurementExporter MeasurementExporter
        {
            get
            {
                return measurementExporter;                
            }
        }

        #region TimelapesCnvertCommand / CustomExport

        public ICommand MeasurementCustomExportCommand
        {
            get
            {
                if (measurementCustomExportCommand == null)
                {
                    // Uses the same enabling rule as DeleteSelectedRecordCommand.
                    measurementCustomExportCommand = new DelegateCommand(MakeCustomExport
                    , () => (SelectedItem != null
                               && !MeasurementExporter.IsProcessing
                               && !MeasurementDeleteTask.IsProcessing
                               && !AnalysisDeleteTask.IsProcessing
                               && !MeasurementCustomExporter.IsProcessing
                               && !SumImageMaker.IsProcessing
                               && (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                                || MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IdleForMaintenance))
                    );
                }
                return measurementCustomExportCommand;
            }
        }

        /// <summary>
        /// Picks a root, starting at the experiment folder, and reads its free space. It opens the
        /// selected measurements' files sorted by start time, checks they can be exported and fills
        /// the settings view model for the user to confirm in the settings window. It then builds
        /// destinations, estimates size from the chosen outputs and starts
        /// MeasurementCustomExporter.
        /// </summary>
        private void MakeCustomExport()
        {
            #region フォルダダイアログから取ってくる。


            var exportDlg = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "Export(Custom)",
                RootFolder = System.Environment.SpecialFolder.Desktop,
                SelectedPath = ExperimentFolderPath
            };
            if (exportDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var exportingRoot = exportDlg.SelectedPath;

            long? driveFreeSpace;
            try
            {
                driveFreeSpace = DriveUtil.GetDriveFreeBytes(exportingRoot);
            }
            catch (IOException ex)
            {
                MessengerInstance.Send<DialogMessage>(new DialogMessage(this, (ex.Message + Environment.NewLine + exportingRoot), r => { }) { Caption = "Export", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Asterisk });
                return;
            }
            #endregion

            // mesFilesList comes back sorted by begin time, while selectedMes keeps the list
            // order. Only the Count of selectedMes is used afterwards.
            List<Measurement> selectedMes = GetTargetMeasurementList(out List<MeasurementFiles> mesFilesList);

            // A failed check shows the exporter's message and stops before the settings window
            // opens.
            if(!measurementCustomExporter.CanCustomExportForFilesAndForOutputImageInfo(mesFilesList, out String errorMessage))
            {
                MessageBox.Show(errorMessage, "Error");
                return;
            }

            // The settings view model is one instance kept across exports, so options chosen
            // earlier stay set unless this call overwrites them.
            InitializeCustomExportSettingViewModel(mesFilesList, out String message, out bool isEnabledTile, out bool isEnalbedTimelapsConvert);

            // The compression parameter is copied from the user settings every time, replacing any
            // earlier value.
            measurementCustomExportSettingViewModel.ImageCompressParameter = MeasurementContextViewModel.SettingProvider.User.ImageCompressParameter;

            // A fresh window is created on each run, and its Closed handler clears the field
            // afterwards.
            measurementExportSettingWindow = new MeasurementCustomExportSettingWindow();
            measurementExportSettingWindow.Closed += measurementExportSettingWindow_Closed;
            measurementExportSettingWindow.DataContext = measurementCustomExportSettingViewModel;
            var dlgresult = measurementExportSettingWindow.ShowDialog();
            // ShowDialog returns bool?, and both false and null cancel the export.
            if (dlgresult != true)
            {
                return;
            }

            // Destinations depend on the options just confirmed, so they are built only after the
            // window returns true.
            var reserveExportPathInfoPairs = GetMeasurementExportInfoList(exportingRoot, mesFilesList, isEnabledTile, isEnalbedTimelapsConvert);

            // 空き容量の見積もり        
            long projectionSize = 0;
            // Only the chosen outputs count. IsSlices adds the Image subfolders, and MIP or SUM
            // adds the Projection subfolders once, even when both are chosen.
            if (measurementCustomExportSettingViewModel.IsSlices)
            {
                projectionSize += (reserveExportPathInfoPairs.Sum(folder => GetTotalImageFileSize_bytes(Path.Combine(folder.Source, "Image"))));
            }
            if (measurementCustomExportSettingViewModel.IsMIP || measurementCustomExportSettingViewModel.IsSUM)
            {
                projectionSize += (reserveExportPathInfoPairs.Sum(folder => GetTotalImageFileSize_bytes(Path.Combine(folder.Source, "Projection"))));
            }

            var projectionTotalSize = SIValue.GetFormedText((double)projectionSize);
            if ((driveFreeSpace ?? 0) < projectionSize)
            {
                String strDrive = Path.GetPathRoot(exportingRoot);
                strDrive = strDrive.Replace("\\", "");

                MessageBox.Show(
                "Not enough space on drive (" + strDrive + ") to copy files." + Environment.NewLine + "Please free up " + projectionTotalSize.Item1 + "[" + projectionTotalSize.Item2 + "B]",
                "Not Enough Free Space ",
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk);

                return;
            }

            String msgdlgMessage = selectedMes.Count + " Measurment result folder" + ((selectedMes.Count > 1) ? "s" : "") + " exporting(custom)." + Environment.NewLine + "Total " + projectionTotalSize.Item1 + "[" + projectionTotalSize.Item2 + "B]";
            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Exporting(Custom)";
            msgdlg.WorningLevel = CVMessageDialog.Level.FileCopy;
            msgdlg.Message = msgdlgMessage;
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            msgdlg.ClosedCallbackDelegate = ((CVMessageDialog sender, EDialogButton selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    MeasurementCustomExporter.CancelExport();
                }
            });

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            MeasurementCustomExporter.Completed = (String str, System.Collections.Generic.List<Tuple<string, Exception>> exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Export(Custom) Completed"
                });

                Experiment.LookUpMeasurementFolder();

                var error_str = new StringBuilder();
                foreach (var error_i in exl)
                {
                    error_str.Append("\"" + error_i.Item1 + "\"  " + error_i.Item2.Message + Environment.NewLine);
                }

                String inf = ((exl.Count() == 0)
                                ? "Export(Custom) " + str
                                : "Some error has occurred on the Export process:" + Environment.NewLine)
                    + Environment.NewLine + error_str.ToString();

                MessageBox.Show(Application.Current.MainWindow
                            , inf, "Export(Custom)",
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);

                Welbetor.LS.ICM.Util.ExplorerLauncher.Launch(exportingRoot);
            };

            MeasurementCustomExporter.ReportProgress = (ProgressChangedEventArgs progressChangedEventArgs) => { msgdlg.Action = progressChangedEventArgs.UserState + " / " + selectedMes.Count + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)"; };

            // The exporter receives the settings and ReadMeasurementContext so it can rebuild
            // measurement contexts itself. Both are set before ExportAsync.
            MeasurementCustomExporter.SettingProvider = Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.SettingProvider;
            MeasurementCustomExporter.ReadMeasurementContext = this.ReadMeasurementContext;
            MeasurementCustomExporter.ExportAsync(reserveExportPathInfoPairs, measurementCustomExportSettingViewModel);
            msgdlg.ShowDialog();
        }
        #region CustomExport/CovertCommon

        /// <summary>
        /// 計測リストから選択されているものを読み込む。
        /// </summary>
        /// <param name="mesFilesList"></param>
        private List<Measurement> GetTargetMeasurementList(out List<MeasurementFiles> mesFilesList)
        {
            // Opens each selected measurement folder as MeasurementFiles and links it back to its
            // Measurement. The out list is sorted by imaging begin time, while the returned list
            // keeps display order.
            var selectedMes = new List<Measurement>(Measurements.Where(item => item.IsSelected).Select(item => item.Source));
            mesFilesList = new List<MeasurementFiles>();
            foreach (var measurement in selectedMes)
            {
                string measurementFolderPath = System.IO.Path.Combine(ExperimentFolderPath, measurement.RecordingItems.FolderName);
                MeasurementFiles mesFiles = new MeasurementFiles();
                mesFiles.OpenMeasurementData(new DirectoryInfo(measurementFolderPath));
                mesFiles.Measurement = measurement;
                mesFilesList.Add(mesFiles);
            }
            // 時系列としての前後関係を決定するための計測開始日時によるソート
            mesFilesList.Sort((file1, file2) =>
            {
                
                // The comparison is the begin-time difference in whole seconds. A start 90.7 s
                // later gives 90 and sorts after, while starts less than a second apart compare as
                // equal.
                return (int)(file1.ImagingResult.ResultInfo.BeginTime - file2.ImagingResult.ResultInfo.BeginTime).TotalSeconds;
            });

            return selectedMes;
        }

        private void InitializeCustomExportSettingViewModel(List<MeasurementFiles> mesFilesList, out String message, out bool isEnabledTile, out bool isEnalbedTimelapsConvert)
        {
#pragma warning disable 612
            // Whether 3D, MIP and SUM output exist is taken from the first measurement of the
            // sorted list only.
            var outputImageInfo = mesFilesList.First().OutputImageInfo;
#pragma warning restore 612
            measurementCustomExportSettingViewModel.Exist3D = outputImageInfo.ImageFileInfo.ExistsSlice;
            measurementCustomExportSettingViewModel.ExistMIP = outputImageInfo.ImageFileInfo.ExistsMIP;
            measurementCustomExportSettingViewModel.ExistSUM = outputImageInfo.ImageFileInfo.ExistsSUM;

            // タイル処理の可否チェック
            isEnabledTile = measurementCustomExporter.CanCustomExportForTile(mesFilesList, out message);
            measurementCustomExportSettingViewModel.IsEnabledTile = isEnabledTile;
            measurementCustomExportSettingViewModel.ErrorMessageForTile = message;

            if (isEnabledTile)
            {
#pragma warning disable 612
                var imagingResult = mesFilesList.First().ImagingResult;
#pragma warning restore 612
                var enableArea = imagingResult.ImageDataInfo.EnableArea;
                // The margin is doubled to cover both sides, and a null EnableArea means no
                // margin.
                var imagesDiffMultiplyWith2IgnoreMarginX = (enableArea != null) ? enableArea.X * 2 : 0;
                var imagesDiffMultiplyWith2IgnoreMarginY = (enableArea != null) ? enableArea.Y * 2 : 0;

                // The stitch range per axis is (pixel size - stitch ROI size - doubled margin) /
                // 4, using channel 0. Width 2048, ROI 1848 and margin X 20 give (2048-1848-40)/4 =
                // 40. Height 2048, ROI 1848 and no margin give 200/4 = 50.
                var imagesDiffMultiplyWith2IgnoreMarginXHalf = (imagingResult.ChannelInfoList[0].PixelWidth.Value - imagingResult.ChannelInfoList[0].StitchROIWidth.Value - imagesDiffMultiplyWith2IgnoreMarginX) / 4;
                var imagesDiffMultiplyWith2IgnoreMarginYHalf = (imagingResult.ChannelInfoList[0].PixelHeight.Value - imagingResult.ChannelInfoList[0].StitchROIHeight.Value - imagesDiffMultiplyWith2IgnoreMarginY) / 4;               
                // The smaller axis wins, 40 in the example above, and becomes
                // MaxStichPixelParameter.
                var maxStichPixel = (imagesDiffMultiplyWith2IgnoreMarginXHalf < imagesDiffMultiplyWith2IgnoreMarginYHalf) ? imagesDiffMultiplyWith2IgnoreMarginXHalf : imagesDiffMultiplyWith2IgnoreMarginYHalf;

                //タイル統合使用可能の条件
                // ① カメラ内パラメータが無効化されている。
                // ② タイルの設定値よりカメラ内パラメータの取得に用いた撮像画像の歪みの補正に用いるスティッチ位置補正値の方が大きくない。
                measurementCustomExportSettingViewModel.IsEnabledStich
                    = imagingResult.CameraApertureResults.StitchParameter.IsStitchEnabled
                        && !imagingResult.CameraApertureResults.StitchParameter.IsWritingStitchedImageEnabled;

                measurementCustomExportSettingViewModel.MaxChannelNumber = imagingResult.ChannelInfoList.Count;
                measurementCustomExportSettingViewModel.MaxStichPixelParameter = maxStichPixel;

                // When stitching is not usable the tile error message is replaced, even though the
                // tile check itself passed.
                if (!measurementCustomExportSettingViewModel.IsEnabledStich)
                {
                    measurementCustomExportSettingViewModel.ErrorMessageForTile = "TrimingParameter is small";
                }

                if (measurementCustomExportSettingViewModel.IsEnabledStich)
                {
                    // With stitching usable, tiles default to MIP images when MIP output exists,
                    // and to normal images otherwise.
                    measurementCustomExportSettingViewModel.TargetImageOfXYTille = measurementCustomExportSettingViewModel.ExistMIP ? TargetImageOfXYTille.MIP : TargetImageOfXYTille.Normal;
                }
            }

            // タイムラプス変換の可否チェック
            isEnalbedTimelapsConvert = measurementCustomExporter.CanCustomExportForTimelapsConvert(mesFilesList, out message);
            measurementCustomExportSettingViewModel.IsEnabledTimelapsConvert = isEnalbedTimelapsConvert;
            measurementCustomExportSettingViewModel.ErrorMessageForTimelapsConvert = message;
        }

        private List<MeasurementExportInfo> GetMeasurementExportInfoList(string exportingRoot, List<MeasurementFiles> mesFilesList,bool isEnabledTile,bool isEnalbedTimelapsConvert)
        {
            // File情報の取得
            List<MeasurementExportInfo> reserveExportPathInfoPairs = new List<MeasurementExportInfo>();

            var firstMes = mesFilesList.First().Measurement;
            DateTime now = DateTime.Now;
            // One timestamp made from the current local time (year, month, day, "T", hour, minute,
            // second; 15 characters) is shared by every destination in this call.
            string tileFolderRoot = now.ToString("yyyy") + now.ToString("MM") + now.ToString("dd") + "T" + now.ToString("HH") + now.ToString("mm") + now.ToString("ss");
            int beginTimeIndex = 1;
            foreach (var mesFiles in mesFilesList)
            {
                // Timelapse conversion takes precedence over tiling. Under it every destination is
                // the first sorted measurement's folder name plus "TimelapseConvert_" and the
                // timestamp, so all sources share one folder. Tiling and plain export use each
                // measurement's own folder name with "Tile_" or "Export_".
                MeasurementExportInfo exportInfo = new MeasurementExportInfo();
                exportInfo.Source = mesFiles.DirectoryInfo.FullName;

                // 保存先のパスをフォルダー名によって保存場所を変える
                if (isEnalbedTimelapsConvert && measurementCustomExportSettingViewModel.IsTimelapsConvert)
                {
                    //  => タイムラプス変換の場合はすべての計測結果を完了時刻でソートしてフォルダに格納する
                    exportInfo.Destination = Path.Combine(exportingRoot, firstMes.RecordingItems.FolderName + "TimelapseConvert_" + tileFolderRoot);
                }
                else if (isEnabledTile && measurementCustomExportSettingViewModel.IsTile)
                {
                    //  => タイル処理実行の場合はすべての計測結果を一つのフォルダ内に格納する
                    exportInfo.Destination = Path.Combine(exportingRoot, mesFiles.Measurement.RecordingItems.FolderName + "Tile_" + tileFolderRoot);
                }
                else
                {
                    //  => その他の処理は従来通り計測結果ごとにフォルダを作成する
                    exportInfo.Destination = Path.Combine(exportingRoot, mesFiles.Measurement.RecordingItems.FolderName + "Export_" + tileFolderRoot);
                }

                // The stacked start indexes are used only when a timelapse conversion is possible
                // and the user chose it.
                if (isEnalbedTimelapsConvert && measurementCustomExportSettingViewModel.IsTimelapsConvert)
                {
                    exportInfo.StartTIndex = beginTimeIndex;
                }
                else
                {
                    exportInfo.StartTIndex = 1;
                }

                exportInfo.MeasurementFiles = mesFiles;
                reserveExportPathInfoPairs.Add(exportInfo);

                // Three measurements with T ranges 0..4, 0..9 and 1..3 count 5, 10 and 3 frames,
                // giving StartTIndex 1, 6 and 16 under timelapse conversion.
                int oneCellTimeCount = mesFiles.ImagingResult.ImageDataInfo.DimensionsInfo.T.Max - mesFiles.ImagingResult.ImageDataInfo.DimensionsInfo.T.Min + 1;
                // The running start index is advanced for every measurement, but it is only used
                // for a chosen timelapse conversion. Otherwise every export starts at index 1.
                beginTimeIndex += oneCellTimeCount;
            }

            return reserveExportPathInfoPairs;
        }

        private void measurementExportSettingWindow_Closed(object sender, EventArgs e)
        {
            // Clears the field so the closed window is not kept, since MakeCustomExport creates a
            // new one on each run.
            measurementExportSettingWindow = null;
        }

        #endregion

        public MeasurementCustomExporter MeasurementCustomExporter
        {
            get
            {
                return measurementCustomExporter;
            }
        }

        #endregion

        #region MakeSumImage

        public ICommand MakeSumImageCommand
        {
            get
            {
                if (makeSumImageCommand == null)
                {
                    makeSumImageCommand = new DelegateCommand(MakeSumImage
                    , () => (SelectedItem != null
                               && !MeasurementExporter.IsProcessing
                               && !MeasurementDeleteTask.IsProcessing
                               && !AnalysisDeleteTask.IsProcessing
                               && !MeasurementCustomExporter.IsProcessing
                               && !SumImageMaker.IsProcessing
                               && (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                                || MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.IdleForMaintenance))
                    );
                }
                return makeSumImageCommand;
            }
        }

        /// <summary>
        /// Builds sum images in place, with the experiment folder as the output root. Selected
        /// measurements are dropped if they lack MeasurementProtocol.xml or ImagingResult.xml, or
        /// if SumImageMaker.CanMakeSumImage rejects them. The rest are confirmed, checked against
        /// the experiment drive's free space and handed to SumImageMaker.
        /// </summary>
        private void MakeSumImage()
        {
            var exportingRoot = ExperimentFolderPath;
            long? driveFreeSpace;
            try
            {
                driveFreeSpace = DriveUtil.GetDriveFreeBytes(exportingRoot);
            }
            catch (IOException ex)
            {
                MessengerInstance.Send<DialogMessage>(new DialogMessage(this, (ex.Message + Environment.NewLine + exportingRoot), r => { }) { Caption = "Export", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Asterisk });
                return;
            }

            var selectedMes = new List<Measurement>(Measurements.Where(item => item.IsSelected).Select(item => item.Source));
            var reserveSumPathes = new List<String>();
            selectedMes.ForEach(mes => reserveSumPathes.Add(Path.Combine(ExperimentFolderPath, mes.RecordingItems.FolderName)));

            // 指定したMeasurementから作れない形式のMeasurementを排除する
            // 手法ごとに処理方法を切り分ける。
            List<String> probJectPaths = new List<String>();
            foreach (var mes in reserveSumPathes)
            {
                var pPath = Path.Combine(mes, "MeasurementProtocol.xml");
                var miPath = Path.Combine(mes, "ImagingResult.xml");

                if (File.Exists(pPath) && File.Exists(miPath))
                {
#pragma warning disable 612
                    // Both files are read here only to decide eligibility, and the protocol is
                    // loaded with a null second argument.
                    var protocol = MeasurementProtocol.Load(pPath, null);
                    var imagingResult = ImagingResult.Load(miPath);
#pragma warning restore 612
                    if (!SumImageMaker.CanMakeSumImage(protocol, imagingResult))
                    {
                        probJectPaths.Add(mes);
                    }
                }
                else
                {
                    probJectPaths.Add(mes);
                }
            }
            // Paths are removed after the loop so that reserveSumPathes is not modified while it
            // is being enumerated.
            foreach (String use in probJectPaths)
            {
                reserveSumPathes.Remove(use);
            }

            if (reserveSumPathes.Count == 0)
            {
                MessageBox.Show("There is no Measurent that can make sum image." + Environment.NewLine
                               + "Selected Measurements aren't old version file." + Environment.NewLine, "Error");
                return;
            }

            String msg = "";
            // The header line appears only with two or more rejected measurements. A single
            // rejection is listed by folder name alone, and with none the message starts with the
            // question.
            if (probJectPaths.Count > 1)
            {
                msg += "The following Measurements cannot make sum image." + Environment.NewLine;
            }
            foreach (String prob in probJectPaths)
            {
                DirectoryInfo dir = new DirectoryInfo(prob);
                msg += dir.Name + Environment.NewLine;
            }
            msg += Environment.NewLine;

            // Okキャンセル判定
            {
                if (reserveSumPathes.Count > 0)
                {
                    msg += "Would you like to start making sum image for " + reserveSumPathes.Count.ToString() + " Measuremnt ?";
                    if (MessageBox.Show(msg
                            , "Convert", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }
            }

            // The estimate uses only each measurement's Projection subfolder.
            var projectionSize = reserveSumPathes.Sum(folder => GetTotalImageFileSize_bytes(Path.Combine(folder, "Projection")));
            var projectionTotalSize = SIValue.GetFormedText((double)projectionSize);

            if ((driveFreeSpace ?? 0) < projectionSize)
            {
                String strDrive = Path.GetPathRoot(exportingRoot);
                strDrive = strDrive.Replace("\\", "");

                MessageBox.Show(
                "Not enough space on drive (" + strDrive + ") to copy files." + Environment.NewLine + "Please free up " + projectionTotalSize.Item1 + "[" + projectionTotalSize.Item2 + "B]",
                "Not Enough Free Space ",
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk);

                return;
            }

            String msgdlgMessage = selectedMes.Count + " Measurment result folder" + ((selectedMes.Count > 1) ? "s" : "") + " make sum image." + Environment.NewLine + "Total " + projectionTotalSize.Item1 + "[" + projectionTotalSize.Item2 + "B]";
            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Making sum image";
            msgdlg.WorningLevel = CVMessageDialog.Level.FileCopy;
            msgdlg.Message = msgdlgMessage;
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            msgdlg.ClosedCallbackDelegate = ((CVMessageDialog sender, EDialogButton selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    // Cancel here stops the sum image task.
                    SumImageMaker.CancelExport();
                }
            });

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            // Success and errors go to one message box. The explorer then opens the experiment
            // folder, because ExportingRoot was set to it.
            SumImageMaker.Completed = (String str, System.Collections.Generic.List<Tuple<string, Exception>> exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Make SumImage Completed"
                });

                Experiment.LookUpMeasurementFolder();

                var error_str = new StringBuilder();
                foreach (var error_i in exl)
                {
                    error_str.Append("\"" + error_i.Item1 + "\"  " + error_i.Item2.Message + Environment.NewLine);
                }

                String inf = ((exl.Count() == 0)
                                ? "making sum imagest " + str
                                : "Some error has occurred on the Export process:" + Environment.NewLine)
                    + Environment.NewLine + error_str.ToString();

                MessageBox.Show(inf, "Convert to tile Measurement",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);

                Welbetor.LS.ICM.Util.ExplorerLauncher.Launch(exportingRoot);
            };

            SumImageMaker.ReportProgress = (ProgressChangedEventArgs progressChangedEventArgs) => { msgdlg.Action = progressChangedEventArgs.UserState + " / " + selectedMes.Count + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)"; };

            // ExperimentSource and ExportingRoot are the same folder here.
            SumImageMaker.ExperimentSource = ExperimentFolderPath;
            SumImageMaker.ExportingRoot = exportingRoot;
            SumImageMaker.ExportAsync(reserveSumPathes);
            msgdlg.ShowDialog();
        }

        public SumImageMaker SumImageMaker
        {
            get
            {
                return sumImageMaker;
            }
        }

        #endregion

        #region FillAllZSlices
        // 対象の計測が Zスタック単一設定でない場合、あるZスライス位置についてチャンネルの配置を
        // 一貫性が保たれるように、ZSlicesのring配置をスライスの中央位置（ceil(SliceCount/2) で決まる)に寄せる
        public ICommand FillAllZSlicesCommand
        {
            get
            {
                if (fillAllZSlicesCommand == null)
                {
                    // Unlike the other commands, this one checks only for a selection and its own
                    // task. It does not consult the measurement status or the other tasks.
                    fillAllZSlicesCommand = new DelegateCommand(FillAllZSlices
                    , () => (SelectedItem != null
                               && !ZStackFillTask.IsProcessing
                               )
                    );
                }
                return fillAllZSlicesCommand;
            }
        }

        public ZStackFillTask ZStackFillTask
        {
            get
            {
                return zStackFillTask;
            }
        }

        /// <summary>
        /// Passes the selected Measurement objects themselves, not folder paths, to ZStackFillTask.
        /// The confirmation defaults to Yes, and any other answer returns.
        /// </summary>
        private void FillAllZSlices()
        {
            var selectedMes = new List<Measurement>(Measurements.Where(item => item.IsSelected).Select(item => item.Source));
            var confirmMsg = "Do you want to fill " + (selectedMes.Count > 1 ? "these " + selectedMes.Count + " z stack slices ?" : "this z stack slices ?");
            if (MessageBox.Show(confirmMsg
                            , "Fill Z-Stack All Slices Confirmation"
                            , MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return;
            }

            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Fill Z-Stack All Slices";
            msgdlg.Message = "Fill z stack all slices processing.";
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            msgdlg.ClosedCallbackDelegate = ((CVMessageDialog sender, EDialogButton selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    ZStackFillTask.CancelExport();
                }
            });

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            // Completed here receives only a string, which is logged and shown as is, without a
            // per-path error list.
            ZStackFillTask.Completed = (String str) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "FillZStackAllSlices " + str
                });

                Experiment.LookUpMeasurementFolder();

                MessageBox.Show(str, "Fill Z Stack",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
            };

            ZStackFillTask.ReportProgress = (ProgressChangedEventArgs progressChangedEventArgs) => { msgdlg.Action = progressChangedEventArgs.UserState + " / " + selectedMes.Count + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)"; };

            ZStackFillTask.ExperimentSource = ExperimentFolderPath;
            ZStackFillTask.FillAllZSliceAsync(selectedMes);
            msgdlg.ShowDialog();
        }
        #endregion

    }
}
