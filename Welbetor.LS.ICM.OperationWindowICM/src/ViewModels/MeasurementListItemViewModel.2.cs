/*
 * Wraps a recorded measurement and its analyses as list-item view models, and keeps them in step
 * through events. The item view model subscribes to the Measurement's report-folder, description
 * and analyses-collection events. It mirrors each AnalysisData into a child
 * MeasurementListAnalysisViewModel and tracks which child is selected, so ReportImages and
 * CanReportData switch between measurement-level and analysis-level images. Imaging, target and
 * container files are read lazily from the recording folder on first access, once per source, and
 * cached until Dispose resets them. Children forward report-folder changes to the parent item only
 * while marked as current data, and the item's delete and reload commands hand the work to the
 * owning MeasurementListViewModel.
 */
#region

using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Properties;

#endregion

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels {
    /// <summary>
    /// 計測データリストアイテム情報を管理します。
    /// </summary>
    public class MeasurementListItemViewModel : ViewModelBase, IDisposable {
        /// <summary>
        /// Backing field for Source. Dispose reads it to detach the three event handlers, so it
        /// must stay in step with those subscriptions.
        /// </summary>
        private Measurement source;

        /// <summary>
        /// 計測データ情報を取得設定します。
        /// </summary>
        public Measurement Source {
            get { return source; }
            set {
                // Detaching from the previous measurement first keeps the item subscribed to at
                // most one source. It also clears the lazily loaded imaging, target and container
                // caches and their load-attempted flags, so they are read again for the new
                // source.
                if ( source != null )
                    Dispose();
                source = value;
                // Rebuilds the child list before the change notifications, so bindings to
                // ReportImages and CanReportData see the analyses of the new source. With a null
                // value the list is only emptied.
                InitializeAnalysisList();
                RaisePropertyChanged( "Source" );
                RaisePropertyChanged( "Description" );
                RaisePropertyChanged( "DateT" );
                RaisePropertyChanged( "Info" );

                RaisePropertyChanged( "ReportImages" );
                RaisePropertyChanged( "CanReportData" );

                // Handlers are attached after the rebuild, so collection events from the new
                // source never re-enter it. A null source leaves the item unsubscribed.
                if ( source != null ) {
                    source.UpdateReportFolder += UpdateReportFolder;
                    source.ChangeDescription += ChangeDescription;
                    source.Analyses.CollectionChanged += AnalysisList_CollectionChanged;
                }
            }
        }

        private MeasurementListViewModel parent;

        /// <summary>
        /// 親ビューモデルを取得設定します。
        /// </summary>
        public MeasurementListViewModel Parent {
            get { return parent; }
            set {
                parent = value;
                RaisePropertyChanged( "Parent" );
            }
        }

        /// <summary>
        /// Microtip表示の有効無効を取得設定します。
        /// </summary>
        public bool ViewSummaryToolTip {
            // True only when the description is neither null nor empty, so the tooltip stays
            // hidden for an unset description.
            get { return Source.CurerntDescription != null && Source.CurerntDescription != ""; }
        }


        /// <summary>
        /// 説明を取得設定します。
        /// </summary>
        public string Description {
            get { return Source.CurerntDescription; }
            set {
                // Writes straight into the measurement, then also notifies ViewSummaryToolTip
                // because it is computed from the same text.
                Source.CurerntDescription = value;
                RaisePropertyChanged( "Description" );
                RaisePropertyChanged( "ViewSummaryToolTip" );
            }
        }

        /// <summary>
        /// 日付を取得します。
        /// </summary>
        public string Date {
            get { return Source.Date; }
        }

        /// <summary>
        /// 日付情報を取得します。
        /// </summary>
        public DateTime? DateT {
            get { return Source.DateT; }
        }

        public string UserDefineName {
            get { return Source.UserDefineName; }
        }

        /// <summary>
        /// 情報を取得します。
        /// </summary>
        public string Info {
            // Builds a status text only when the completion flag, last time point and total time
            // point all have values; otherwise it returns an empty string. Example: HasCompleted
            // true, LastTimePoint 3 and TotalTimePoint 10 give "Completed T3/10"; HasCompleted
            // false with the same points gives "Canceled T3/10".
            get {
                var ret = "";
                if ( Source.MeasurementContext.HasCompleted.HasValue ) {
                    if ( Source.MeasurementContext.LastTimePoint.HasValue ) {
                        if ( Source.MeasurementContext.TotalTimePoint.HasValue ) {
                            ret = ( Source.MeasurementContext.HasCompleted.Value ? "Completed " : "Canceled " ) +
                                  "T" + Source.MeasurementContext.LastTimePoint.Value + "/" +
                                  Source.MeasurementContext.TotalTimePoint.Value;
                        }
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Handler for the measurement's ChangeDescription event, so edits made through another
        /// holder of the same Measurement refresh this item's description and tooltip.
        /// </summary>
        private void ChangeDescription() {
            RaisePropertyChanged( "Description" );
            RaisePropertyChanged( "ViewSummaryToolTip" );
        }

        private Boolean isCurrentData;

        /// <summary>
        /// カレントデータ表示を有効無効を取得設定します。
        /// </summary>
        public Boolean IsCurrentData {
            get { return isCurrentData; }
            set {
                isCurrentData = value;
                RaisePropertyChanged( "IsCurrentData" );
            }
        }

        private bool isSelected;

        /// <summary>
        /// 選択の有効無効を取得設定します。
        /// </summary>
        public bool IsSelected {
            get { return isSelected; }
            set {
                isSelected = value;
                RaisePropertyChanged( "IsSelected" );
            }
        }

        /// <summary>
        /// アナライズリストを取得設定します。
        /// </summary>
        public ObservableCollection<MeasurementListAnalysisViewModel> AnalysisList {
            get { return analysisList; }
            // Replacing the whole collection also re-evaluates CanSelecteAnalysisData, which
            // depends on its count.
            set {
                analysisList = value;
                RaisePropertyChanged( "AnalysisList" );
                RaisePropertyChanged( "CanSelecteAnalysisData" );
            }
        }

        /// <summary>
        /// 抽出データ選択の１項目を許可しているかを取得します。
        /// </summary>
        public bool CanSelecteAnalysisData {
            // False for a null or empty list, so analysis selection is offered only when at least
            // one analysis exists.
            get { return analysisList != null && analysisList.Count > 0; }
        }

        /// <summary>
        /// 選択アナライズリスト表示の有効無効を取得設定します。
        /// </summary>
        private bool isSelectionAnalysisItem;

        public bool IsSelectionAnalysisItem {
            get { return isSelectionAnalysisItem; }
            set {
                isSelectionAnalysisItem = value;
                RaisePropertyChanged( "IsSelectionAnalysisItem" );
            }
        }

        /// <summary>
        /// 選択アナライズデータを取得設定します。
        /// </summary>
        private MeasurementListAnalysisViewModel selectedAnalysis;

        public MeasurementListAnalysisViewModel SelectedAnalysis {
            get { return selectedAnalysis; }
            set {
                // Moves the current-data mark from the old child to the new one, so this setter
                // leaves the mark on the selected child only. That mark decides whether a child
                // forwards report-folder changes back to this item.
                if ( selectedAnalysis != null )
                    selectedAnalysis.IsCurrentData = false;
                selectedAnalysis = value;
                if ( selectedAnalysis != null )
                    selectedAnalysis.IsCurrentData = true;

                RaisePropertyChanged( "SelectedAnalysis" );
                // AnalysisFolder, ReportImages and CanReportData all read SelectedAnalysis, so
                // they are raised again on every change, including a change to null.
                RaisePropertyChanged( "AnalysisFolder" );
                RaisePropertyChanged( "ReportImages" );
                RaisePropertyChanged( "CanReportData" );
            }
        }

        /// <summary>
        /// 抽出データフォルダを取得設定します。
        /// </summary>
        public string AnalysisFolder {
            get {
                // Returns an empty string rather than null when nothing is selected.
                if ( SelectedAnalysis == null )
                    return "";

                return SelectedAnalysis.FolderName;
            }
        }

        /// <summary>
        /// 報告画像選択を有効無元をを取得します。
        /// </summary>
        public bool CanReportData {
            get {
                // With no selected analysis, the result is true when the measurement has at least
                // one report image and false when it has none. A selected child that is not
                // checked falls back to the measurement's image count, and a checked one defers to
                // the child's own CanReportData. Example: a selected but unchecked child with 0
                // measurement images gives false even if the child has images. Unlike
                // ReportImages, this does not consult IsAnalysisEnabled.
                if ( SelectedAnalysis == null && Source.MeasurementReportImages.Count <= 0 )
                    return false;
                if ( SelectedAnalysis != null ) {
                    if ( !SelectedAnalysis.IsSelected ) {
                        return Source.MeasurementReportImages.Count > 0;
                    } else {
                        return SelectedAnalysis.CanReportData;
                    }
                }
                else {
                    return true;
                }
            }
        }

        /// <summary>
        /// 抽出データを含むの機能の有効無効を取得設定します。
        /// </summary>
        private bool isAnalysisEnabled;

        public bool IsAnalysisEnabled {
            get { return isAnalysisEnabled; }
            set {
                isAnalysisEnabled = value;
                RaisePropertyChanged( "IsAnalysisEnabled" );
                // ReportImages depends on IsAnalysisEnabled, so toggling it raises the
                // report-image properties again.
                UpdateReportFolder();
            }
        }

        /// <summary>
        /// 報告画像フォルダを取得設定します。
        /// </summary>
        public ObservableCollection<ReportImgInfo> ReportImages {
            get {
                // Analysis images are returned only when a child is selected, checked and analysis
                // mode is enabled. Every other combination returns the measurement's own report
                // images.
                if ( SelectedAnalysis != null && SelectedAnalysis.IsSelected && IsAnalysisEnabled ) {
                    return SelectedAnalysis.ReportImages;
                }
                else {
                    return Source.MeasurementReportImages;
                }
            }
        }

        /// <summary>
        /// Created non-null, so InitializeAnalysisList and the collection handler can enumerate and
        /// clear it before any setter runs.
        /// </summary>
        private ObservableCollection<MeasurementListAnalysisViewModel> analysisList =
            new ObservableCollection<MeasurementListAnalysisViewModel>();

        /// <summary>
        /// アナライズリストを初期化します。
        /// </summary>
        public void InitializeAnalysisList() {
            // Disposes the old children first so they detach from their AnalysisData events before
            // being dropped.
            foreach ( var item in AnalysisList ) {
                item.Dispose();
            }
            AnalysisList.Clear();
            // With no source the list stays empty and nothing is selected here.
            if ( Source == null ) return;
            foreach ( var item in Source.Analyses ) {
                // Parent is set so the child can call back UpdateReportFolder while it is the
                // current data.
                var anal = new MeasurementListAnalysisViewModel {
                    Source = item,
                    Parent = this
                };
                AnalysisList.Add( anal );
            }

            // The first analysis is selected automatically only in analysis mode. Otherwise the
            // previous SelectedAnalysis value is left as it was.
            if ( IsAnalysisEnabled && analysisList.Count > 0 ) {
                analysisList[ 0 ].IsSelected = true;
                SelectedAnalysis = analysisList[ 0 ];
            }
            RaisePropertyChanged( "CanSelecteAnalysisData" );
        }

        /// <summary>
        /// 解析別リストのコレクションの変更を処理します。
        /// </summary>
        /// <param name="sender">送信者</param>
        /// <param name="e">変更情報</param>
        private void AnalysisList_CollectionChanged( object sender, NotifyCollectionChangedEventArgs e ) {
            // Mirrors incremental changes of Source.Analyses into AnalysisList. Items that are not
            // AnalysisData are ignored.
            if ( e.Action == NotifyCollectionChangedAction.Add ) {
                foreach ( var item in e.NewItems ) {
                    if ( item is AnalysisData ) {
                        AnalysisList.Add( new MeasurementListAnalysisViewModel {
                            Source = item as AnalysisData,
                            Parent = this
                        } );
                    }
                }
            } else if ( e.Action == NotifyCollectionChangedAction.Remove ) {
                foreach ( var item in e.OldItems ) {
                    if ( item is AnalysisData ) {
                        // Iterates a copy because AnalysisList is modified inside the loop.
                        // Children are matched by reference to their Source.
                        foreach ( var mdl in AnalysisList.ToList() ) {
                            if ( item == mdl.Source ) {
                                AnalysisList.Remove( mdl );
                            }
                        }
                    }
                }
            } else {
                // Reset, Replace and Move are not applied piece by piece; the whole list is
                // rebuilt from Source.Analyses.
                InitializeAnalysisList();
            }

            // Unlike InitializeAnalysisList, this selects the first analysis whenever any exist,
            // whether or not IsAnalysisEnabled is set. A removed analysis that was selected is
            // replaced by the first one. If the list becomes empty, SelectedAnalysis is cleared.
            if ( analysisList.Count > 0 ) {
                analysisList[ 0 ].IsSelected = true;
                SelectedAnalysis = analysisList[ 0 ];
            } else {
                SelectedAnalysis = null;
            }
            RaisePropertyChanged( "CanSelecteAnalysisData" );
        }


        /// <summary>
        /// 報告フォルダの更新を行います。
        /// </summary>
        public void UpdateReportFolder() {
            // Called by the measurement's UpdateReportFolder event, by IsAnalysisEnabled and by
            // the current child, to refresh whichever image set ReportImages now resolves to.
            RaisePropertyChanged( "ReportImages" );
            RaisePropertyChanged( "CanReportData" );
        }

        /// <summary>
        /// Cached imaging data. It is null both before loading and after a failed or missing load,
        /// which is why a separate flag records that a load was tried.
        /// </summary>
        private ImagingResult imagingResult = null;

        /// <summary>
        /// Set by LoadImagingResult on entry, so a missing file is not read again on every access.
        /// Dispose clears it.
        /// </summary>
        private bool doLoadImagingResult;

        /// <summary>
        /// 計測画像プロセットを取得設定します。
        /// </summary>
        public ImagingResult ImagingResult {
            get {
                // Lazy load on first access. Assigning through the setter raises change
                // notifications for all dependent properties from inside this getter.
                if ( imagingResult == null && !doLoadImagingResult ) {
                    ImagingResult = LoadImagingResult();
                }
                return imagingResult;
            }
            set {
                imagingResult = value;
                RaisePropertyChanged( "ImagingResult" );
                RaisePropertyChanged( "PlateID" );
                RaisePropertyChanged( "MaxWell" );
                RaisePropertyChanged( "MaxTimePoint" );
                RaisePropertyChanged( "MaxFiled" );
                RaisePropertyChanged( "MaxZ" );
                RaisePropertyChanged( "MaxCh" );
                RaisePropertyChanged( "ImagingStatus" );
            }
        }

        /// <summary>
        /// プレートIDを取得します。
        /// </summary>
        public string PlateID {
            get {
                // Reading ImagingResult here may trigger the lazy load; after that the field is
                // used directly.
                if ( ImagingResult == null )
                    return null;
                return imagingResult.ResultInfo.PlateID;
            }
        }
        /// <summary>
        /// ウェルの最大数量を取得します。
        /// </summary>
        public int? MaxWell {
            get {
                if ( ImagingResult == null )
                    return null;
                // Each Max property returns null when no imaging result could be loaded; otherwise
                // it returns the Max of the matching entry in DimensionsInfo.
                return imagingResult.ImageDataInfo.DimensionsInfo.W.Max;
            }
        }

        /// <summary>
        /// タイムポイントの最大数量を取得します。
        /// </summary>
        public int? MaxTimePoint {
            get {
                if ( ImagingResult == null )
                    return null;
                return imagingResult.ImageDataInfo.DimensionsInfo.T.Max;
            }
        }

        /// <summary>
        /// フィールドの最大数量を取得します。
        /// </summary>
        public int? MaxFiled {
            get {
                if ( ImagingResult == null )
                    return null;
                return imagingResult.ImageDataInfo.DimensionsInfo.F.Max;
            }
        }

        /// <summary>
        /// Zスライスの最大数量を取得します。
        /// </summary>
        public int? MaxZ {
            get {
                if ( ImagingResult == null )
                    return null;
                return imagingResult.ImageDataInfo.DimensionsInfo.Z.Max;
            }
        }

        /// <summary>
        /// 波長の最大数量を取得します。
        /// </summary>
        public int? MaxCh {
            get {
                if ( ImagingResult == null )
                    return null;
                return imagingResult.ImageDataInfo.DimensionsInfo.C.Max;
            }
        }

        /// <summary>
        /// 撮影状態を取得します。
        /// </summary>
        public string ImagingStatus {
            get {
                if ( ImagingResult == null )
                    return null;
                // The result value is converted to its text for display.
                return imagingResult.ResultInfo.Result.ToString();
            }
        }

        private MeasurementTarget measurementTarget = null;

        /// <summary>
        /// Load-attempted flag for MeasurementTarget, in the same role as doLoadImagingResult.
        /// </summary>
        private bool doLoadMeasurementTarget;

        /// <summary>
        /// 計測ターゲット情報を取得設定します。
        /// </summary>
        public MeasurementTarget MeasurementTarget {
            get {
                if ( measurementTarget == null && !doLoadMeasurementTarget ) {
                    // Same once-per-source lazy load as ImagingResult. The setter also raises the
                    // attachment and container names, because they are derived from the target.
                    MeasurementTarget = LoadMeasurementTarget();
                }
                return measurementTarget;
            }
            set {
                measurementTarget = value;
                RaisePropertyChanged( "MeasurementTarget" );
                RaisePropertyChanged( "StageAttachment" );
                RaisePropertyChanged( "AdditionalAttachment" );
                RaisePropertyChanged( "SampleHoderName" );
                RaisePropertyChanged( "ContainerName" );
            }
        }

        private SampleContainer sampleContainer = null;

        private bool doLoadSampleContainer;

        /// <summary>
        /// サンプルコンテナ情報を取得設定します。
        /// </summary>
        public SampleContainer SampleContainer {
            get {
                // The container path comes from the target, so without a target nothing is loaded
                // and the container flag stays unset.
                if ( MeasurementTarget == null )
                    return null;
                if ( sampleContainer == null && !doLoadSampleContainer ) {
                    SampleContainer = LoadSampleContainer( MeasurementTarget.ContainerPath );
                }
                return sampleContainer;
            }
            set {
                sampleContainer = value;
                RaisePropertyChanged( "SampleContainer" );
                RaisePropertyChanged( "ContainerName" );
            }
        }

        /// <summary>
        /// ステージアタッチメントを取得します。
        /// </summary>
        public string StageAttachment {
            get {
                if ( MeasurementTarget == null )
                    return null;
                // Name of the target's stage attachment path; it is null only when no target is
                // loaded.
                return MeasurementTarget.AttachmentPath.Name;
            }
        }

        /// <summary>
        /// 追加アタッチメントを取得します。
        /// </summary>
        public string AdditionalAttachment {
            get {
                if ( MeasurementTarget == null )
                    return null;
                // The additional attachment may be absent, so a missing path yields null instead
                // of a name.
                if ( MeasurementTarget.AdditionalAttachmentPath == null )
                    return null;

                return MeasurementTarget.AdditionalAttachmentPath.Name;
            }
        }

        /// <summary>
        /// サンプルホルダー名を取得します。
        /// </summary>
        public string SampleHoderName {
            get {
                // Prefers the additional attachment's name and falls back to the stage
                // attachment's name. The result is null only when no target is loaded.
                var holder = AdditionalAttachment;
                if ( holder != null )
                    return holder;
                return StageAttachment;
            }
        }

        /// <summary>
        /// コンテナを取得します。
        /// </summary>
        public string ContainerName {
            get {
                // A microplate shows its product ID plus its well count: product ID P with
                // WellCount 96 gives "P (96well)". Other containers show only the product ID. When
                // the container file could not be loaded, the name of the target's container path
                // is shown instead.
                if ( SampleContainer != null ) {
                    if ( SampleContainer is Microplate ) {
                        var mp = SampleContainer as Microplate;
                        return mp.ProductID + " (" + mp.WellCount + "well)";
                    } else {
                        return SampleContainer.ProductID;
                    }
                } else {
                    if ( MeasurementTarget != null )
                        return MeasurementTarget.ContainerPath.Name;
                    else
                        return null;
                }
            }
        }

        /// <summary>
        /// リストアイテム情報を削除を処理するコマンドを取得する。
        /// </summary>
        private RelayCommand<object> deleteSelectedRecord;

        /// <summary>
        /// リストアイテム情報を削除を処理するコマンドを取得する。
        /// </summary>
        public System.Windows.Input.ICommand DeleteSelectedRecordCommand {
            get {
                if ( deleteSelectedRecord == null ) {
                    deleteSelectedRecord = new RelayCommand<object>(
                        val => {
                            DeleteAnalysis();
                        },
                        val => {
                            // Deletion is enabled only when an analysis is selected, none of the
                            // parent's export, delete, custom-export or sum-image tasks is
                            // running, and the current measurement status is WaitingForInput or
                            // Error.
                            return SelectedAnalysis != null &&
                                   !Parent.MeasurementExporter.IsProcessing &&
                                   !Parent.MeasurementDeleteTask.IsProcessing &&
                                   !Parent.AnalysisDeleteTask.IsProcessing &&
                                   !Parent.MeasurementCustomExporter.IsProcessing &&
                                   !Parent.SumImageMaker.IsProcessing &&
                                   ( ( MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status ==
                                       EMeasurementStatus.WaitingForInput ) || ( MainViewModel.Current.MeasurementContextViewModel
                                                                                     .MeasurementStatus.Status ==
                                                                                 EMeasurementStatus.Error ) );
                        } );
                }

                return deleteSelectedRecord;
            }
        }

        private void DeleteAnalysis() {
            // Passes the measurement and a copied list of all its child view models, not only the
            // selected one. Later changes to analysisList therefore do not alter the list handed
            // over.
            parent.DeleteAnalysis( Source, analysisList.ToList() );
        }

        /// <summary>
        /// 計測データ再読込処理コマンドを取得する。
        /// </summary>
        private RelayCommand<object> readRecordingDataCommand;

        /// <summary>
        /// 計測データ再読込処理コマンドを取得する。
        /// </summary>
        public System.Windows.Input.ICommand ReadRecordingDataCommand {
            get {
                if ( readRecordingDataCommand == null ) {
                    readRecordingDataCommand = new RelayCommand<object>(
                        val => {
                            // Reloading is delegated to the parent list view model and is allowed
                            // only while an analysis is selected.
                            Parent.ReadMeasurementViewer();
                        },
                        val => {
                            return SelectedAnalysis != null;
                        } );
                }

                return readRecordingDataCommand;
            }
        }


        /// <summary>
        /// 計測データが保存されているフォルダから、ImagingResultオブジェクトの読み込みを行う。
        /// </summary>
        /// <returns>ImagingResultオブジェクト</returns>
        public ImagingResult LoadImagingResult() {
            ImagingResult ret = null;
            // The flag is set before any early return, so even a null source or a missing file
            // counts as one attempt until Dispose clears it.
            doLoadImagingResult = true;
            if ( Source == null )
                return ret;

            // 計測データを読む
            string filepath = Path.Combine( Source.RecordingItemsFolderName, "ImagingResult.xml" );
            if ( File.Exists( filepath ) ) {
                // Read errors are logged and swallowed, so the caller sees null, as it does for a
                // missing file.
                try {
                    ret = Welbetor.LS.ICM.Models.ModelData.Schema.ImagingResult.Load( filepath );
                }
                catch ( Exception ) {
                    Provider.Current.WriteLog( new TraceLog {
                        Information = "ImagingResult read error." + filepath
                    } );
                }
            }
            return ret;
        }

        /// <summary>
        /// 計測データが保存されているフォルダから、MeasurementProtocolオブジェクトの読み込みを行う。
        /// </summary>
        /// <returns>MeasurementProtocolオブジェクト</returns>
        public MeasurementTarget LoadMeasurementTarget() {
            MeasurementTarget ret = null;
            doLoadMeasurementTarget = true;
            if ( Source == null )
                return ret;

            // 計測データを読む
            string filepath = Path.Combine( Source.RecordingItemsFolderName, "MeasurementProtocol.xml" );
            if ( File.Exists( filepath ) ) {
                try {
                    // Only the target part of the protocol file is read, which is all that the
                    // target-derived properties use.
                    ret = MeasurementProtocol.LoadMeasurementTargetOnly( filepath );
                }
                catch ( Exception ) {
                    Provider.Current.WriteLog( new TraceLog {
                        Information = "MeasurementTarget read error." + filepath
                    } );
                }
            }
            return ret;
        }
        /// <summary>
        /// 指定したパスをもとに計測データ保存フォルダからデバイス情報を読み込む
        /// </summary>
        /// <param name="containerPath"></param>
        /// <returns></returns>
        public SampleContainer LoadSampleContainer( PathData containerPath ) {
            SampleContainer ret = null;
            doLoadSampleContainer = true;
            if ( Source == null )
                return ret;
            // Only paths whose target is the Devices folder are loaded. Their Value is joined to
            // the recording folder, so the path resolves inside this measurement's saved data.
            if ( containerPath == null || containerPath.Target != ETargetFolder.Devices )
                return null;
            string filepath = Path.Combine( Source.RecordingItemsFolderName, containerPath.Value );
            if ( File.Exists( filepath ) ) {
                try {
                    ret = SampleContainer.Load( filepath );
                }
                catch ( Exception ) {
                    Provider.Current.WriteLog( new TraceLog {
                        Information = "SampleContainer read error." + filepath
                    } );
                }
            }
            return ret;
        }


        public void Dispose() {
            // Resets the caches and load flags so the next access loads again, then detaches the
            // three handlers that the Source setter attached. It expects a non-null source, which
            // the Source setter checks before calling it.
            imagingResult = null;
            measurementTarget = null;
            sampleContainer = null;
            doLoadImagingResult = false;
            doLoadMeasurementTarget = false;
            doLoadSampleContainer = false;
            source.UpdateReportFolder -= UpdateReportFolder;
            source.ChangeDescription -= ChangeDescription;
            source.Analyses.CollectionChanged -= AnalysisList_CollectionChanged;
        }
    }

    /// <summary>
    /// 計測データリストの抽出データ情報を管理します。
    /// </summary>
    public class MeasurementListAnalysisViewModel : ViewModelBase, IDisposable {
        /// <summary>
        /// Backing field; Dispose reads it to detach from the current AnalysisData.
        /// </summary>
        private AnalysisData source;

        /// <summary>
        /// 抽出データを取得設定します。
        /// </summary>
        public AnalysisData Source {
            get { return source; }
            set {
                // Dispose here only unsubscribes from the previous source, so the child can be
                // re-pointed and stays subscribed to one AnalysisData at a time. Dispose checks
                // for null, so the first assignment works too.
                Dispose();
                source = value;
                RaisePropertyChanged( "Source" );
                RaisePropertyChanged( "FolderName" );
                RaisePropertyChanged( "CanReportData" );
                RaisePropertyChanged( "ReportImages" );
                if ( source != null ) {
                    source.UpdateReportFolder += source_UpdateReportFolder;
                }
            }
        }
        private MeasurementListItemViewModel parent;

        /// <summary>
        /// 親ビューモデルを取得設定します。
        /// </summary>
        public MeasurementListItemViewModel Parent {
            get { return parent; }
            set {
                parent = value;
                RaisePropertyChanged( "Parent" );
            }
        }

        /// <summary>
        /// 抽出データフォルダを取得します。
        /// </summary>
        public string FolderName {
            get { return Source.Directory.Name; }
        }

        private Boolean isSelected;

        /// <summary>
        /// 選択を有効無効を取得設定します。
        /// </summary>
        public Boolean IsSelected {
            get { return isSelected; }
            set {
                isSelected = value;
                RaisePropertyChanged( "IsSelected" );
            }
        }

        private Boolean isCurrentData;
        /// <summary>
        /// カレントデータ表示の有効無効を取得設定します。
        /// </summary>
        public Boolean IsCurrentData {
            get { return isCurrentData; }
            set {
                isCurrentData = value;
                RaisePropertyChanged( "IsCurrentData" );
            }
        }

        /// <summary>
        /// 報告画像の選択を有効無効を取得します。
        /// </summary>
        public bool CanReportData {
            // True only when a source exists and its ReportImages collection is non-null and
            // non-empty.
            get { return source != null && source.ReportImages != null && source.ReportImages.Count > 0; }
        }

        /// <summary>
        /// 報告画像フォルダを取得設定します。
        /// </summary>
        public ObservableCollection<ReportImgInfo> ReportImages {
            get {
                // Null when no source is set; otherwise the analysis's own collection is returned.
                if ( source == null )
                    return null;
                return source.ReportImages;
            }

        }


        /// <summary>
        /// Refreshes this child's bindings, then refreshes the parent's only when this child is the
        /// current data, because the parent's ReportImages shows only the selected analysis's
        /// images.
        /// </summary>
        private void source_UpdateReportFolder( AnalysisData obj ) {
            RaisePropertyChanged( "CanReportData" );
            RaisePropertyChanged( "ReportImages" );
            if ( IsCurrentData )
                Parent.UpdateReportFolder();
        }

        public void Dispose() {
            // Only detaches the event handler; the source reference itself is kept.
            if ( source != null ) {
                source.UpdateReportFolder -= source_UpdateReportFolder;
            }
        }
    }
}
