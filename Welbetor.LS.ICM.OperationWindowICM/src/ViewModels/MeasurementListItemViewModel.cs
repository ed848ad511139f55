/*
 * Presents one Measurement as an item in the measurement list. It builds child view models for the
 * measurement's analyses and, when the equipment reports handling, for its cell samples. It keeps
 * one child of each kind marked as current data and decides which report image collection the
 * report screen binds to. The Source setter drives everything: it releases the old subscriptions
 * and cached files, rebuilds both child lists, raises notifications and subscribes to the model's
 * events. Later changes to the model's collections are mirrored into AnalysisList and
 * CellSampleList. ImagingResult.xml, MeasurementProtocol.xml and the container file are loaded
 * lazily from the recording folder, at most once per source, and the two commands hand their work
 * to the parent list view model.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows.Input;
    using GalaSoft.MvvmLight.Command;
    using Welbetor.LS.ICM.Model.Models;
    using Welbetor.LS.ICM.Util;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using Welbetor.LS.ICM.Models.ModelData.Primitive;
    using System.IO;
    using Welbetor.LS.ICM.FrameWorkService;
    using Welbetor.LS.ICM.CoreEngine;
    
    /// <summary>
    /// 計測アイテムを表すクラス
    /// </summary>
    public class MeasurementListItemViewModel : GalaSoft.MvvmLight.ViewModelBase, IDisposable
    {
        /// <summary>
        /// 計測アイテムモデルを取得、設定します。
        /// </summary>
        private Measurement source;
        public Measurement Source
        {
            get
            {
                return source;
            }
            set
            {
                // Dispose dereferences source without a check, so it is called only when there is
                // an old model to detach from.
                if (source != null)
                {
                    Dispose();
                }

                source = value;
                // Rebuilds the analysis child view models for the new source, disposing the old
                // ones first, before any notification is raised.
                InitializeAnalysisList();
                RaisePropertyChanged("Source");
                RaisePropertyChanged("Description");
                RaisePropertyChanged("DateT");
                RaisePropertyChanged("Info");
                RaisePropertyChanged("ReportImages");
                RaisePropertyChanged("FilterdReportImage");
                RaisePropertyChanged("CanReportData");

                if (source != null)
                {
                    source.UpdateReportFolder += UpdateReportFolder;
                    source.ChangeDescription += ChangeDescription;
                    // The analysis list is built before this subscription, so it starts from the
                    // current contents and then follows later Add/Remove events.
                    source.Analyses.CollectionChanged += new NotifyCollectionChangedEventHandler(AnalysisList_CollectionChanged);
                }


                // The flag is read live from AppModel. Cell sample children are built and watched
                // only when the equipment has handling.
                if (IsCellSamplingEnabled)
                {
                    InitializeCellSampleList();
                    RaisePropertyChanged("CanCellSampleReportData");

                    if (source != null)
                    {
                        // Subscribed only for a non-null source; Dispose removes it under the same
                        // IsCellSamplingEnabled condition.
                        source.CellSamples.CollectionChanged += new NotifyCollectionChangedEventHandler(CellSampleList_CollectionChanged);
                    }
                }
            }
        }

        /// <summary>
        /// 計測情報のリストを取得、設定します。
        /// </summary>
        private MeasurementListViewModel parent;

        /// <summary>
        /// 計測情報のリストを取得、設定します。
        /// </summary>
        public MeasurementListViewModel Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
                RaisePropertyChanged("Parent");
            }
        }

        /// <summary>
        /// 概要表示
        /// </summary>
        public bool ViewSummaryToolTip
        {
            get
            {
                // The tooltip is shown only for a non-empty description; both null and "" hide it.
                if (Source.CurerntDescription != null && Source.CurerntDescription != "")
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// 概要を取得、設定します。
        /// </summary>
        public string Description
        {
            get
            {
                return Source.CurerntDescription;
            }

            set
            {
                // Writes through to the model, then raises the tooltip flag as well because it
                // depends on the same text.
                Source.CurerntDescription = value;
                RaisePropertyChanged("Description");
                RaisePropertyChanged("ViewSummaryToolTip");
            }
        }

        /// <summary>
        /// 計測日時を取得、設定します。
        /// </summary>
        public string Date
        {
            get
            {
                return Source.Date;
            }
        }

        /// <summary>
        /// 日付情報
        /// </summary>
        public DateTime? DateT
        {
            get
            {
                return Source.DateT;
            }
        }

        /// <summary>
        /// ユーザー定義名を取得、設定します。
        /// </summary>
        public string UserDefineName
        {
            get
            {
                // For a cell sample directory, the item shows the recording folder name instead of
                // the user-defined name.
                if (Source.IsCellSamplesDirectory)
                {
                    return Source.RecordingItems.FolderName;
                }
                return Source.UserDefineName;
            }
        }

        /// <summary>
        /// 計測結果を取得、設定します。
        /// </summary>
        public string Info
        {
            get
            {
                string str = "";

                // All three context values must be non-null, otherwise the result stays empty. For
                // example, HasCompleted true, LastTimePoint 5 and TotalTimePoint 10 give
                // "Completed T5/10", and HasCompleted false with the same numbers gives "Canceled
                // T5/10".
                if (Source.MeasurementContext.HasCompleted != null)
                {
                    if (Source.MeasurementContext.LastTimePoint != null)
                    {
                        if (Source.MeasurementContext.TotalTimePoint != null)
                        {
                            if (Source.MeasurementContext.HasCompleted == true)
                            {
                                str = "Completed " + "T" + Source.MeasurementContext.LastTimePoint + "/" + Source.MeasurementContext.TotalTimePoint;
                            }
                            else
                            {
                                str = "Canceled " + "T" + Source.MeasurementContext.LastTimePoint + "/" + Source.MeasurementContext.TotalTimePoint;
                            }
                        }
                    }
                }

                return str;
            }
        }

        /// <summary>
        /// 現在表示しているデータかどうかを取得、設定します。外部から呼び出し禁止→現在表示しているデータかどうかを判断するときに使っているため
        /// </summary>
        private bool isCurrentData = false;
        public bool IsCurrentData
        {
            get
            {
                return isCurrentData;
            }

            set
            {
                isCurrentData = value;
                RaisePropertyChanged("IsCurrentData");
            }
        }

        /// <summary>
        /// 計測結果を表示しているかどうかを取得、設定します。画面一覧で　選択しているデータかを判断したいため
        /// </summary>
        private bool isSelected = false;
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// 細胞サンプルリストを取得、設定します。
        /// </summary>
        private ObservableCollection<MeasurementListCellSamplerViewModel> cellSampleList = new ObservableCollection<MeasurementListCellSamplerViewModel>();
        public ObservableCollection<MeasurementListCellSamplerViewModel> CellSampleList
        {
            get
            {
                return cellSampleList;
            }
            set
            {
                cellSampleList = value;
                RaisePropertyChanged("CellSampleList");
                // CanSelectCellSampleData depends on the collection, so replacing the collection
                // raises it too.
                RaisePropertyChanged("CanSelectCellSampleData");
            }
        }

        /// <summary>
        /// 細胞サンプルリストが選択できるかどうかを取得、設定します。
        /// </summary>
        public bool CanSelectCellSampleData
        {
            get
            {
                return (cellSampleList != null) && (cellSampleList.Count > 0);
            }
        }

        /// <summary>
        /// 細胞サンプルの選択形式を解析項目にするかどうかを取得、設定します。
        /// </summary>
        private bool isSelectionCellSampleItem = false;
        public bool IsSelectionCellSampleItem
        {
            get
            {
                return isSelectionCellSampleItem;
            }
            set
            {
                isSelectionCellSampleItem = value;
                RaisePropertyChanged("IsSelectionCellSampleItem");
            }
        }

        /// <summary>
        /// 細胞サンプルの選択項目を取得、設定します。
        /// </summary>
        private MeasurementListCellSamplerViewModel selectedCellSample = null;
        public MeasurementListCellSamplerViewModel SelectedCellSample
        {
            get
            {
                return selectedCellSample;
            }
            set
            {
                
                // Clears the flag on the previous sample before marking the new one, so at most
                // one sample of this item is current at a time.
                if (selectedCellSample != null)
                {
                    selectedCellSample.IsCurrentData = false;
                }
                
                selectedCellSample = value;
                
                if (selectedCellSample != null)
                {
                    selectedCellSample.IsCurrentData = true;
                }

                RaisePropertyChanged("SelectedCellSample");
                // The folder name and the report properties are all derived from the selected
                // sample, so they are raised together.
                RaisePropertyChanged("CellSampleFolder");
                RaisePropertyChanged("CellSampleReportImages");
                RaisePropertyChanged("CanCellSampleReportData");
            }
        }

        /// <summary>
        /// サンプルフォルダを取得、設定します。
        /// </summary>
        public string CellSampleFolder
        {
            get
            {
                if (SelectedCellSample == null)
                {
                    return ("");
                }

                return SelectedCellSample.FolderName;
            }
        }

        /// <summary>
        /// レポートを表示できるかどうかを取得、設定します。
        /// </summary>
        public bool CanCellSampleReportData
        {
            get
            {
                if (SelectedCellSample != null)
                {
                    // When the selected sample is not checked, the measurement's own filtered
                    // images decide whether a report can be shown.
                    if (SelectedCellSample.IsSelected == false)
                    {
                        return Source.MeasurementFilterdReportImage.Count > 0;
                    }

                    return SelectedCellSample.CanFilterdReportData;                    
                }

                return false;
            }
        }

        /// <summary>
        /// レポート画面に表示するレポートの一覧を取得、設定します。
        /// </summary>
        public ObservableCollection<ReportImgInfo> CellSampleReportImages
        {
            get
            {
                // The sample's images are used only when a sample is both selected and checked;
                // otherwise the measurement's images are shown.
                if ((SelectedCellSample != null) && (SelectedCellSample.IsSelected))
                {
                    return SelectedCellSample.ReportImages;
                }

                return Source.MeasurementReportImages;
            }
        }

        /// <summary>
        /// レポート画面に表示するフィルタリングされたレポートの一覧を取得、設定します。
        /// </summary>
        public ObservableCollection<ReportImgInfo> CellSampleFilterdReportImages
        {
            get
            {
                if ((SelectedCellSample != null) && (SelectedCellSample.IsSelected))
                {
                    return SelectedCellSample.FilterdReportImage;
                }

                return Source.MeasurementFilterdReportImage;
            }
        }

        /// <summary>
        /// AnalysisDataのリスト(解析データのフォルダ)を取得、設定します。
        /// </summary>
        private ObservableCollection<MeasurementListAnalysisViewModel> analysisList = new ObservableCollection<MeasurementListAnalysisViewModel>();
        public ObservableCollection<MeasurementListAnalysisViewModel> AnalysisList
        {
            get
            {
                return analysisList;
            }
            set
            {
                analysisList = value;
                RaisePropertyChanged("AnalysisList");
                RaisePropertyChanged("CanSelecteAnalysisData");
            }
        }

        /// <summary>
        /// 解析リストが選択できるかどうかを取得、設定します。
        /// </summary>
        public bool CanSelecteAnalysisData
        {
            get
            {
                return (analysisList != null) && (analysisList.Count > 0);
            }
        }

        /// <summary>
        /// 解析の選択形式を解析項目にするかどうかを取得、設定します。
        /// </summary>
        private bool isSelectionAnalysisItem = false;
        public bool IsSelectionAnalysisItem
        {
            get
            {
                return isSelectionAnalysisItem;
            }
            set
            {
                isSelectionAnalysisItem = value;
                RaisePropertyChanged("IsSelectionAnalysisItem");
            }
        }

        /// <summary>
        /// 選択している解析データを取得、設定します。
        /// </summary>
        private MeasurementListAnalysisViewModel selectedAnalysis = null;
        public MeasurementListAnalysisViewModel SelectedAnalysis
        {
            get
            {
                return selectedAnalysis;
            }
            set
            {
                if (selectedAnalysis != null)
                {
                    selectedAnalysis.IsCurrentData = false;
                }

                selectedAnalysis = value;

                if (selectedAnalysis != null)
                {
                    selectedAnalysis.IsCurrentData = true;
                }
                RaisePropertyChanged("SelectedAnalysis");
                RaisePropertyChanged("AnalysisFolder");
                RaisePropertyChanged("ReportImages");
                RaisePropertyChanged("FilterdReportImage");
                RaisePropertyChanged("CanReportData");
            }
        }

        /// <summary>
        /// サンプルフォルダを取得、設定します。
        /// </summary>
        public string AnalysisFolder
        {
            get
            {
                if (SelectedAnalysis == null)
                {
                    return ("");
                }

                return SelectedAnalysis.FolderName;
            }
        }

        /// <summary>
        /// レポートを表示できるかどうかを取得、設定します。
        /// </summary>
        public bool CanReportData
        {
            get
            {
                // With no analysis selected, the measurement's own images are enough to open a
                // report, so recorded images remain viewable without any analysis.
                if ((Source.MeasurementReportImages.Count > 0) && (SelectedAnalysis == null)) //解析がなかったら、撮像データも見れるように
                {
                    return true;
                }

                if (SelectedAnalysis != null)
                {
                    // A selected but unchecked analysis falls back to the measurement's images in
                    // the same way.
                    if (SelectedAnalysis.IsSelected == false)
                    {
                        return Source.MeasurementReportImages.Count > 0;
                    }

                    return SelectedAnalysis.CanReportData;
                    
                }

                return false;
            }
        }

        /// <summary>
        /// 解析結果を表示可能かを取得、設定します。外部から呼び出し禁止
        /// </summary>
        private bool isAnalysisEnabled;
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

                // ReportImages and FilterdReportImage depend on this flag, so changing it
                // refreshes the report properties.
                UpdateReportFolder();
            }
        }

        /// <summary>
        /// 細胞サンプリング機能を使用可能かを取得、設定します。
        /// </summary>
        public bool IsCellSamplingEnabled
        {
            get
            {
                return AppModel.CurrentInstance.EquipmentProvider.HasHandling;
            }
        }

        /// <summary>
        /// レポート画面に表示するレポートの一覧を取得、設定します。
        /// </summary>
        public ObservableCollection<ReportImgInfo> ReportImages
        {
            get
            {
                // Analysis reports are shown only when an analysis is selected, checked and
                // analysis display is enabled. In every other case the measurement's own images
                // are shown.
                if ((SelectedAnalysis != null) && (SelectedAnalysis.IsSelected) && (IsAnalysisEnabled))
                {
                    return SelectedAnalysis.ReportImages;
                }

                return Source.MeasurementReportImages;
            }
        }

        /// <summary>
        /// レポート画面に表示するフィルタリングされたレポートの一覧を取得、設定します。
        /// </summary>
        public ObservableCollection<ReportImgInfo> FilterdReportImage
        {
            get
            {
                if ((SelectedAnalysis != null) && (SelectedAnalysis.IsSelected) && (IsAnalysisEnabled))
                {
                    return SelectedAnalysis.FilterdReportImage;
                }

                return Source.MeasurementFilterdReportImage;
            }
        }

        /// <summary>
        /// ImagingResult.xml
        /// </summary>
        private ImagingResult imagingResult;
        /// <summary>
        /// Set once a load has been attempted, so a missing or unreadable file is not re-read on
        /// every getter call; Dispose clears it.
        /// </summary>
        bool doLoadImagingResult;
        public  ImagingResult ImagingResult
        {
            get
            {
                if (imagingResult == null && !doLoadImagingResult)
                {
                    // Goes through the property setter, so the derived values below (PlateID,
                    // MaxWell and the others) are raised after the first load.
                    ImagingResult = LoadImagingResult();
                }

                return this.imagingResult;
            }
            set
            {
                this.imagingResult = value;
                this.RaisePropertyChanged("ImagingResult");
                this.RaisePropertyChanged("PlateID");
                this.RaisePropertyChanged("MaxWell");
                this.RaisePropertyChanged("MaxTimePoint");
                this.RaisePropertyChanged("MaxFiled");
                this.RaisePropertyChanged("MaxZ");
                this.RaisePropertyChanged("MaxCh");
                this.RaisePropertyChanged("ImagingStatus");
            }
        }

        public string PlateID
        {
            get
            {
                // Returns null when no result was loaded; the nested info objects are taken as
                // present once a result exists.
                return ImagingResult?.ResultInfo.PlateID;
            }
        }

        public string ImagingStatus
        {
            get
            {
                return ImagingResult?.ResultInfo.Result.ToString();
            }
        }

        public int? MaxWell
        {
            get
            {
                // Each Max property reads the upper bound of one image dimension (W, T, F, Z or C)
                // from the loaded result.
                return ImagingResult?.ImageDataInfo.DimensionsInfo.W.Max;
            }
        }

        public int? MaxTimePoint
        {
            get
            {
                return ImagingResult?.ImageDataInfo.DimensionsInfo.T.Max;
            }
        }

        public int? MaxFiled
        {
            get
            {
                return ImagingResult?.ImageDataInfo.DimensionsInfo.F.Max;
            }
        }

        public int? MaxZ
        {
            get
            {
                return ImagingResult?.ImageDataInfo.DimensionsInfo.Z.Max;
            }
        }

        public int? MaxCh
        {
            get
            {
                return ImagingResult?.ImageDataInfo.DimensionsInfo.C.Max;
            }
        }

        // MeasurementProtocol.xml
        private MeasurementTarget measurementTarget;
        /// <summary>
        /// Plays the same role for the protocol file as doLoadImagingResult does for the imaging
        /// result.
        /// </summary>
        bool doLoadMeasurementTarget;
        public MeasurementTarget MeasurementTarget
        {
            get
            {
                if (measurementTarget == null && !doLoadMeasurementTarget)
                {
                    // Loading through the setter also raises the attachment and container names
                    // that are derived from the target.
                    MeasurementTarget = LoadMeasurementTarget();
                }
                return measurementTarget;
            }
            set
            {
                measurementTarget = value;
                RaisePropertyChanged("MeasurementTarget");
                RaisePropertyChanged("StageAttachment");
                RaisePropertyChanged("AdditionalAttachment");
                RaisePropertyChanged("SampleHoderName");
                RaisePropertyChanged("ContainerName");
            }
        }

        // 容器
        SampleContainer sampleContainer;
        bool doLoadSampleContainer;
        public SampleContainer SampleContainer
        {
            get
            {
                // The container path comes from the measurement target, so reading this getter can
                // first trigger the protocol load.
                if (MeasurementTarget != null)
                {
                    if (sampleContainer == null && !doLoadSampleContainer)
                    {
                        SampleContainer = LoadSampleContainer(MeasurementTarget.ContainerPath);
                    }
                    return sampleContainer;
                }
                return null;
            }
            set
            {
                sampleContainer = value;
                RaisePropertyChanged("SampleContainer");
                RaisePropertyChanged("ContainerName");
            }
        }

        public string StageAttachment
        {
            get
            {
                return MeasurementTarget?.AttachmentPath.Name;
            }
        }

        public string AdditionalAttachment
        {
            get
            {
                // The second ?. also covers a protocol that has no additional attachment.
                return MeasurementTarget?.AdditionalAttachmentPath?.Name;
            }
        }

        public string SampleHoderName
        {
            get
            {
                // The additional attachment takes priority: if its name is null, the stage
                // attachment name is used instead.
                return AdditionalAttachment?? StageAttachment;
            }
        }

        public string ContainerName
        {
            get
            {
                if (SampleContainer != null)
                {
                    // A microplate also shows its well count. For example, ProductID "ABC" with
                    // WellCount 96 gives "ABC (96well)".
                    if(SampleContainer is Microplate)
                    {
                        Microplate mp = SampleContainer as Microplate;
                        return mp.ProductID + " (" + mp.WellCount + "well)" ;
                    }
                    else
                    {
                        return SampleContainer.ProductID;
                    }
                }
                else if(MeasurementTarget != null)
                {
                    // When no container file was loaded, the name falls back to the container path
                    // name from the protocol.
                    return MeasurementTarget.ContainerPath.Name;
                }
                return null;
            }
        }

        private void ChangeDescription()
        {
            RaisePropertyChanged("Description");
            RaisePropertyChanged("ViewSummaryToolTip");
        }

        public void InitializeAnalysisList()
        {
            // Each child is disposed to detach it from its AnalysisData events before the list is
            // cleared.
            foreach (var item in AnalysisList)
            {
                item.Dispose();
            }

            AnalysisList.Clear();

            if (Source != null)
            {
                foreach (var analysis in Source.Analyses)
                {
                    MeasurementListAnalysisViewModel vm = new MeasurementListAnalysisViewModel() { Source = analysis, Parent = this };

                    AnalysisList.Add(vm);
                }

                // The first analysis is auto-selected here only when analysis display is enabled.
                if ((IsAnalysisEnabled) && (analysisList.Count > 0))
                {
                    analysisList[0].IsSelected = true;
                    SelectedAnalysis = analysisList[0];
                }

                RaisePropertyChanged("CanSelecteAnalysisData");
            }

        }

        //解析データコレクションが変わった時(解析を削除したときかもしれない)
        private void AnalysisList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //解析データのフォルダ名一覧を更新する
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // New analyses are wrapped and appended to the end of the view list.
                foreach (var newItem in e.NewItems)
                {
                    if (newItem is AnalysisData)
                    {
                        MeasurementListAnalysisViewModel vm = new MeasurementListAnalysisViewModel() { Source = newItem as AnalysisData, Parent = this };

                        AnalysisList.Add(vm);
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var oldItem in e.OldItems)
                {
                    if (oldItem is AnalysisData)
                    {
                        foreach (var analysis in AnalysisList)
                        {
                            // The view model is matched by reference to its model. The loop breaks
                            // right after Remove because changing a collection during foreach
                            // would invalidate the enumerator.
                            if (oldItem == analysis.Source)
                            {
                                AnalysisList.Remove(analysis);
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // Any other action (Reset, Replace, Move) rebuilds the whole list from
                // Source.Analyses.
                InitializeAnalysisList();
            }

            // After every change the first entry becomes selected and checked, whatever
            // IsAnalysisEnabled is; an empty list clears the selection.
            if (analysisList.Count > 0)
            {
                analysisList[0].IsSelected = true;
                SelectedAnalysis = analysisList[0];
            }
            else
            {
                SelectedAnalysis = null;
            }

            RaisePropertyChanged("CanSelecteAnalysisData");
        }

        /// <summary>
        /// サンプルリストを初期化する
        /// </summary>
        public void InitializeCellSampleList()
        {
            // Children are disposed before clearing so the replaced samples stop raising events
            // into them.
            foreach (var item in CellSampleList)
            {
                item.Dispose();
            }

            CellSampleList.Clear();

            if (Source != null)
            {
                foreach (var item in Source.CellSamples)
                {
                    MeasurementListCellSamplerViewModel vm = new MeasurementListCellSamplerViewModel() { Source = item, Parent = this };

                    CellSampleList.Add(vm);
                }

                // The first sample is checked and selected, which also marks it as current data
                // through the SelectedCellSample setter.
                if(cellSampleList.Count > 0)
                {
                    cellSampleList[0].IsSelected = true;
                    SelectedCellSample = cellSampleList[0];
                }

                RaisePropertyChanged("CanSelectCellSampleData");
            }

        }

        //細胞サンプルコレクションが変わった時
        private void CellSampleList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //サンプルデータのフォルダ名一覧を更新する
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var newItem in e.NewItems)
                {
                    if (newItem is CellSampleData)
                    {
                        // Only CellSampleData items are wrapped; any other object type in NewItems
                        // is ignored.
                        MeasurementListCellSamplerViewModel vm = new MeasurementListCellSamplerViewModel() { Source = newItem as CellSampleData, Parent = this };

                        CellSampleList.Add(vm);
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var oldItem in e.OldItems)
                {
                    if (oldItem is CellSampleData)
                    {
                        foreach (var sample in CellSampleList)
                        {
                            if (oldItem == sample.Source)
                            {
                                CellSampleList.Remove(sample);
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // Actions other than Add and Remove rebuild the list from Source.CellSamples.
                InitializeCellSampleList();
            }

            // Reselects the first sample after any change. When the list becomes empty, this block
            // does nothing.
            if (cellSampleList.Count > 0)
            {
                cellSampleList[0].IsSelected = true;
                SelectedCellSample = cellSampleList[0];
            }

            RaisePropertyChanged("CanSelectCellSampleData");
        }

        /// <summary>
        /// レポートフォルダを更新する
        /// </summary>
        public void UpdateReportFolder()
        {
            // Raised by the model's event, by IsAnalysisEnabled and by the current child analysis,
            // so every report-related binding re-reads its source.
            RaisePropertyChanged("ReportImages");
            RaisePropertyChanged("FilterdReportImage");
            RaisePropertyChanged("CanReportData");
            RaisePropertyChanged("CanCellSampleReportData"); //細胞サンプルメインの観察を行うかどうか
        }

        public ImagingResult LoadImagingResult()
        {
            ImagingResult imgResult = null;
            // The flag is set before any check, so a null source, a missing file or a read error
            // all count as attempted until Dispose resets it.
            doLoadImagingResult = true;
            if (Source == null)
            {
                return imgResult;
            }

            // The XML is looked up in the measurement's recording items folder.
            string filePath = Path.Combine(Source.RecordingItemsFolderName, "ImagingResult.xml");
            if (File.Exists(filePath))
            {
                try
                {
                    // A read failure is logged with the file path and the method returns null
                    // instead of throwing.
                    imgResult = ImagingResult.Load(filePath);
                }
                catch (Exception)
                {
                    Provider.Current.WriteLog(new TraceLog() { Information = "ImagingResult read error." + filePath });
                }
            }
            return imgResult;
        }

        public MeasurementTarget LoadMeasurementTarget()
        {
            MeasurementTarget measTarget = null;
            // The flag is set before any check, as in LoadImagingResult, so every outcome counts
            // as attempted until Dispose.
            doLoadMeasurementTarget = true;
            if (Source == null)
            {
                return measTarget;
            }

            string filePath = Path.Combine(Source.RecordingItemsFolderName, "MeasurementProtocol.xml");
            if (File.Exists(filePath))
            {
                try
                {
                    // Only the measurement target part of the protocol is read.
                    measTarget = MeasurementProtocol.LoadMeasurementTargetOnly(filePath);
                }
                catch (Exception)
                {
                    Provider.Current.WriteLog(new TraceLog() { Information = "MeasurementTarget read error." + filePath });
                }
            }
            return measTarget;
        }

        public SampleContainer LoadSampleContainer(PathData containerPath)
        {
            SampleContainer sampleContainer = null;
            doLoadSampleContainer = true;
            // Only container paths relative to the current folder are resolved against the
            // recording folder; any other target returns null.
            if (Source == null || containerPath == null || containerPath.Target != ETargetFolder.CurrentFolder)
            {
                return sampleContainer;
            }

            string filePath = Path.Combine(Source.RecordingItemsFolderName, containerPath.Value);
            if (File.Exists(filePath))
            {
                try
                {
                    sampleContainer = SampleContainer.Load(filePath);
                }
                catch (Exception)
                {
                    Provider.Current.WriteLog(new TraceLog() { Information = "SampleContainer read error." + filePath });
                }
            }
            return sampleContainer;
        }        

        private RelayCommand<object> deleteSelectedRecord;

        public ICommand DeleteSelectedRecordCommand
        {
            get
            {
                // The command is created on first access and cached, so bindings always receive
                // the same instance.
                return deleteSelectedRecord ??
                       (deleteSelectedRecord = new RelayCommand<object>(
                             (val) =>
                             {
                                 // Execute acts only when an analysis is selected.
                                 if(SelectedAnalysis != null)
                                 {
                                     DeleteAnalysis();
                                 }
                             },
                             (val) =>
                             {
                                 // The command is enabled when an analysis or cell sample is
                                 // selected, no export, delete or custom export task of the parent
                                 // list is running, and the measurement status is idle or initial.
                                 if(SelectedAnalysis !=null || SelectedCellSample != null)
                                 {
                                     if(Parent.MeasurementExporter.IsProcessing == false && Parent.MeasurementDeleteTask.IsProcessing == false 
                                         && Parent.MeasurementCustomExporter.IsProcessing == false)
                                     {
                                         return MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdelOrInitial();
                                     }
                                 }

                                 return false;
                             }));
            }
        }

        /// <summary>
        /// 項目の削除
        /// </summary>
        private void DeleteAnalysis()
        {
            // Passes a snapshot of the analysis view models through ToList, together with this
            // view model's messenger, to the parent's delete task.
            parent.AnalysisDeleteTask.DeleteAnalysis(Source, AnalysisList.ToList(), this.MessengerInstance);
        }

        /// <summary>
        /// Cell Path Finderを起動します
        /// </summary>
        private RelayCommand<object> openRecordingDataWithCPfCommand;

        public ICommand OpenRecordingDataWithCPfCommand
        {
            get
            {
                return openRecordingDataWithCPfCommand ??
                       (openRecordingDataWithCPfCommand = new RelayCommand<object>(
                             (val) =>
                             {
                                 // Opening is handled by the parent list; this item only decides
                                 // whether the command is enabled.
                                 Parent.OpenMeasurementDataWithCPf();
                             },
                             (val) =>
                             {
                                 // Enabled whenever an analysis or a cell sample is selected.
                                 if (SelectedAnalysis != null || SelectedCellSample != null)
                                 {
                                     return true;
                                 }
                                 return false;
                             }));
            }
        }

        #region IDisposable インターフェースの実装

        /// <summary>
        /// 読み込んだ情報を破棄し、イベントの登録を解除します。
        /// </summary>
        public void Dispose()
        {
            // Cached files are cleared and the load flags reset, so the next getter access reloads
            // from whatever Source is set next.
            imagingResult = null;
            measurementTarget = null;
            sampleContainer = null;
            doLoadImagingResult = false;
            doLoadMeasurementTarget = false;
            doLoadSampleContainer = false;

            // Needs a non-null source, which the Source setter checks before calling. Removing a
            // new delegate built from the same method and target detaches the one added in the
            // setter, because C# compares delegates by target and method.
            source.UpdateReportFolder -= UpdateReportFolder;
            source.ChangeDescription -= ChangeDescription;
            source.Analyses.CollectionChanged -= new NotifyCollectionChangedEventHandler(AnalysisList_CollectionChanged);
            // Mirrors the condition under which the Source setter subscribed to CellSamples.
            if (IsCellSamplingEnabled)
            {
                source.CellSamples.CollectionChanged -= new NotifyCollectionChangedEventHandler(CellSampleList_CollectionChanged);
            }
        }

        #endregion
    }
}
