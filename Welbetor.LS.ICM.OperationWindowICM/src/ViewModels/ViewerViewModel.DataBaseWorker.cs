/*
 * Loads viewer images from the measurement's image database and handles live preview images for
 * the active viewer tab. Live images arrive in measurementPreviewData_LiveImageUpdated, which
 * refreshes the channel histogram, updates the index ranges and current indexes, then forwards the
 * cursor to the active tab's view model. A database read starts in DataBaseAccess:
 * CheckDataBaseAccess sets the UI enable flags and decides whether to read, and
 * DataBaseAccessThreadBase works out how many jobs the tab needs and starts a BackgroundWorker.
 * bw_DataBaseAccess runs one tab-specific read per job, and bw_RunWorkerCompleted passes each
 * result to the tab. It then restarts the worker for the next job number until all jobs are done,
 * and only then updates contrast, descriptions and post-processing. A request that arrives while
 * the worker is busy cancels it, and the stored Re_DataBaseAccess delegate replays the request
 * once cancellation completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Threading;

using GalaSoft.MvvmLight;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// ImageJで処理するTIFの一次ファイル取得
        /// </summary>
        /// <returns></returns>
        public List<string> GetFilePathForImageJZSliceDetection()
        {
            // Keeps only the file names, which are the dictionary keys; the cursor paired with
            // each file is discarded.
            return GetFilePathForExportTiffImage().Keys.ToList();
        }

        /// <summary>
        /// ImageJで処理するTIFの一次ファイルパスとイメージカーソルのIDを含むディクショナリを取得
        /// 現在の表示モードに基づいて、適切なファイルパスとカーソル情報を取得
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, ImageCursor> GetFilePathForExportTiffImage()
        {
            // files and cursors are parallel lists, and cursors[i] belongs to files[i]; the final
            // loop depends on both having the same length.
            List<string> files = new List<string>();
            List<ImageCursor> cursors = new List<ImageCursor>()    ;
            // The adjustments below change localCursor, and only the Slice branch reads from the
            // viewer's own cursor field.
            ImageCursor localCursor = MakeLocalImageCursor();

            // Z画像タイプに応じて、適切な画像のインデックスを設定
            if (tabSelection == ViewerTabSelection.ImageView ||
                tabSelection == ViewerTabSelection.Channel ||
                tabSelection == ViewerTabSelection.Area ||
                tabSelection == ViewerTabSelection.WellPlate)
            {
                // For a projection, Zindex is cleared so the query is not tied to one slice, and
                // exactly one flag follows viewZImageType; for example, SUM gives Mip=false and
                // Sum=true. Any type other than Slice, MIP or SUM leaves both flags false.
                if(viewZImageType != ZImageType.Slice)
                {
                    localCursor.Zindex = null;
                    localCursor.Mip = viewZImageType == ZImageType.MIP ? true : false;
                    localCursor.Sum = viewZImageType == ZImageType.SUM ? true : false;
                } else
                {
                    // Slice mode copies the current Z index from the viewer cursor and turns both
                    // projection flags off.
                    localCursor.Zindex = cursor.Zindex;
                    localCursor.Mip = false;
                    localCursor.Sum = false;
                }
                if( tabSelection == ViewerTabSelection.WellPlate)
                {
                    // The well plate view spans many wells, so the well index is cleared.
                    localCursor.WellIndex = null;
                }
            }else if(tabSelection == ViewerTabSelection.ZStack)
            {
                // ZStack clears only the Z index; Mip, Sum and WellIndex stay as
                // MakeLocalImageCursor returned them.
                localCursor.Zindex = null;
            }
            // 現在の表示モードに基づいて、画像ファイル取得処理分岐
            if (tabSelection == ViewerTabSelection.ImageView ||
                tabSelection == ViewerTabSelection.Channel ||
                tabSelection == ViewerTabSelection.ZStack ||
                tabSelection == ViewerTabSelection.WellPlate)
            {
                // Makes one query, and every returned file is paired with the same localCursor
                // instance. Tabs not listed in either branch, such as Thumbnail, leave both lists
                // empty and yield an empty dictionary.
                files = measurement.RecordingItems.ImageDatabase.ImageIndex.GetImageFileNames(localCursor);
                foreach (var f in files)
                {
                    cursors.Add(localCursor);
                }
            }
            else if (tabSelection == ViewerTabSelection.Area)
            {
                // Area queries one field at a time with its own clone of the cursor. For example,
                // fields {1,2} returning 3 and 2 files give 5 entries, and the first 3 share the
                // field-1 clone.
                foreach (int fi in AreaViewerViewModel.FieldIndexes)
                {
                    ImageCursor cursor_field = localCursor.Clone() as ImageCursor;
                    cursor_field.FieldIndex = fi;
                    List<string> subFiles = measurement.RecordingItems.ImageDatabase.ImageIndex.GetImageFileNames(cursor_field);
                    files.AddRange(subFiles);
                    foreach (var f in subFiles)
                    {
                        cursors.Add(cursor_field);
                    }
                }
            }
            // ファイル名とカーソルのディクショナリを作成して返す
            Dictionary<string, ImageCursor> filecursors = new Dictionary<string, ImageCursor>();
            // i walks the cursors list in step with files.
            int i = 0;
            foreach(string s in files)
            {
                // Dictionary.Add throws ArgumentException if the same file name is returned twice,
                // such as by two fields.
                filecursors.Add(s, cursors[i]);
                i++;
            }
            return filecursors;
        }

        /// <summary>
        /// ライブ画像更新イベトハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void measurementPreviewData_LiveImageUpdated(object sender, ImageUpdateEventArg e)
        {
            // The same flag also stops DataBaseAccess, so both live and database updates pause
            // together.
            if (IsSuspendLiveImageUpdatedEvent) return;

            // This image is used only for the histogram. For MIP or SUM outside ZStack it is the
            // channel stack's projection; otherwise it is the stack's MipImage, with the event
            // image used when that is null.
            YCVImage image;
            if (viewZImageType == ZImageType.MIP && TabSelection != ViewerTabSelection.ZStack)
            {
                image = MeasurementPreviewData.ChannelImageStacks[e.FootPrintCursor.CurrentChannel.Number].MipImage;
            }
            else if (viewZImageType == ZImageType.SUM && TabSelection != ViewerTabSelection.ZStack)
            {
                image = MeasurementPreviewData.ChannelImageStacks[e.FootPrintCursor.CurrentChannel.Number].SumImage;
            }
            else
            {
                image = MeasurementPreviewData.ChannelImageStacks[e.FootPrintCursor.CurrentChannel.Number].MipImage;
                if (image == null) image = e.Image;
            }

            // Single throws unless exactly one parameter set has this channel number. A null image
            // gives a null histogram, which is still passed to UpdateHistogramPlotPoints. The UI
            // width is truncated to int before it is passed.
            ChannelImagePresentationParamViewModel ch = ChannelImagePresentationParams.Single(prm => prm.ChannelNumber == e.FootPrintCursor.CurrentChannel.Number);

            // ヒストグラム対象をフルのデータに修正
            Histogram hist = image != null ? ImageHistogramMaker.MakeUIHistogram(image.data, (int)ch.UIWidth_pixel) : null;
            ch.UpdateHistogramPlotPoints(hist);

            // Runs before DataUpdate and the tab forwarding, so index ranges and current indexes
            // already reflect this event.
            SetIndexMax_LiveUpdate(e);

            // DataUpdate always receives the raw event image, not the projection chosen for the
            // histogram.
            DataUpdate(e.Image, e.FootPrintCursor);

            try
            {
                // Tabs redraw only when the cursor forces an update. The Area tab also requires a
                // determined recording mode, and any other tab is not forwarded.
                if (e.FootPrintCursor.IsForceImageUpdate)
                {
                    if (tabSelection == ViewerTabSelection.ImageView)
                    {
                        LiveViewerViewModel.LiveImageUpdate(e.FootPrintCursor);
                    }
                    else if (tabSelection == ViewerTabSelection.ZStack)
                    {
                        ZstackViewerViewModel.LiveImageUpdate(e.FootPrintCursor);
                    }
                    else if (tabSelection == ViewerTabSelection.Channel)
                    {
                        ChannelViewerViewModel.LiveImageUpdate(e.FootPrintCursor);
                    }
                    else if (tabSelection == ViewerTabSelection.Area)
                    {
                        if (MeasurementViewModel.RecordingMode != ERecordingMode.Undetermined)
                        {
                            AreaViewerViewModel.LiveImageUpdate(e.FootPrintCursor);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from a tab redraw are logged with the tab name and swallowed, so the
                // event handler itself does not throw.
                Provider.Current.WriteLog(new HandledException { InnerException = ex, Information = "LiveUpdate_" + tabSelection.ToString() });
            }
        }



        /// <summary>
        /// インデックスの最大値　リアルタイムでupdate
        /// </summary>
        /// <param name="e"></param>
        private void SetIndexMax_LiveUpdate(ImageUpdateEventArg e)
        {
            // Z_Max is chosen by priority: soft focus, then SAF calculation or auto sample drop,
            // then low magnification, then snap or Both mode, and otherwise the protocol's slice
            // count.
            if (e.FootPrintCursor.IsSoftFocus)
            {
                Z_Max = e.FootPrintCursor.Z_Count;
            }
            else if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.SAFCalc || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.AutoSampleDrop)
            {
                // W_Current and F_Current still hold the previous event's values here, because
                // they are overwritten later in this method.
                Z_Max = MeasurementSetting.Protocol.GetZStackSlicesWellFieldIndex(W_Current, F_Current);         //20210223 リアルタイムにていたずらにZ枚数が変動することを抑制
                cursor.IsPreviewMode = false;       //20201202 ハードウェア関係でのSAFについてはZ_Countにより正しく値が表示されるIsPreviewModeをfalseで合うべき
            }
            else if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.LowMag)  //20210223 ローマグ
            {
                Z_Max = e.FootPrintCursor.Z_Count;
                cursor.IsPreviewMode = true;
            }
            else if (MeasurementContextViewModel.StackMode == StackMode.Snap || this.MeasurementViewModel.RecordingMode == ERecordingMode.Both)
            {
                // Snap stacks and the Both recording mode show a single slice.
                Z_Max = 1;
                cursor.IsPreviewMode = true;
            }
            else
            {
                 //A359-3:20200916 低周期Day1g対応 変更開始 カレントのビューアントにしたがってスタック数を変える
                MeasurementSettingSubItem subitem = MeasurementSetting.Protocol.GetCurrentSubItem();
                if(subitem!=null)
                {
                    Z_Max = subitem.ZSetting.Slices;
                }
                else
                {
                    Z_Max = MeasurementSetting.Protocol.ZSetting.Slices;
                }
                //A359-3:20200916 低周期Day1g対応 変更終了
                cursor.IsPreviewMode = true;
            }
            // T_Max takes the event's current time index T rather than a count; for example, T=3
            // gives T_Max=3.
            T_Max = e.FootPrintCursor.T;
            W_Max = e.FootPrintCursor.W_Count;    //Ver1.5.1 1-0-1-0-0_CV7000_Change_Request 20170510 追加
            F_Max = e.FootPrintCursor.F_Count;
            // More than one area is offered only in these two recording modes; all other modes get
            // one area.
            if (MeasurementViewModel.RecordingMode == ERecordingMode.SAFCalc || MeasurementViewModel.RecordingMode == ERecordingMode.AutoSampleDrop)
            {
                A_Max = e.FootPrintCursor.CurrentWell.Areas.Count;
            }
            else
            {
                A_Max = 1;
            }

            // This compares the old values, so it must run before W_Current and T_Current are
            // overwritten below. A change of area, well or time point clears the Area viewer, but
            // A_Current is reassigned only when the area itself changed.
            if (A_Current != e.FootPrintCursor.A || W_Current != e.FootPrintCursor.W || T_Current != e.FootPrintCursor.T)
            {
                if (A_Current != e.FootPrintCursor.A)
                    A_Current = e.FootPrintCursor.A;
                AreaViewerViewModel.AreaViewerDataClear();
            }
            W_Current = e.FootPrintCursor.W;
            F_Current = e.FootPrintCursor.F;        //20200902 RecordingItemで解析しない枚数が計算されてしまいビューアーの枚数がおかしくなっていた対応
            T_Current = e.FootPrintCursor.T;
            Z_Current = e.FootPrintCursor.Z;
            // Only an upper clamp is applied; for example, Z=7 with Z_Max=5 gives Z_Current=5.
            if (Z_Current > Z_Max)
                Z_Current = Z_Max;
        }

        /// <summary>
        /// Sets the EnableDataBase* flags and returns whether a read may run. In Preview mode,
        /// reads are allowed only when the measurement is idle, paused, recording-idle or sampling;
        /// other viewer modes always allow reads. suppressBaseAccess is checked last, so the flags
        /// are still refreshed while reads are suppressed.
        /// </summary>
        private bool CheckDataBaseAccess()
        {
            if (viewerMode == ViewerMode.Preview)
            {
                if (MeasurementViewModel != null)
                {
                    if (MeasurementViewModel.MeasurementStatus.IsIdleOrPausedOrRecordingIdleOrSampling())
                    {
                        EnableDataBase = true;
                        EnableDataBaseF = true;
                        // ZStack shows every slice, so Z selection and the MIP toggle are off
                        // there. On other tabs, Z selection is available only in Slice mode.
                        if (tabSelection == ViewerTabSelection.ZStack)
                        {
                            EnableDataBaseZ = false;
                            EnableDataBaseMIP = false;
                        }
                        else
                        {
                            if (viewZImageType != ZImageType.Slice)
                            {
                                EnableDataBaseZ = false;
                            }
                            else
                            {
                                EnableDataBaseZ = true;
                            }
                            EnableDataBaseMIP = true;
                        }
                        // The well plate shows all wells, so well selection is turned off.
                        if (tabSelection == ViewerTabSelection.WellPlate)
                        {
                            EnableDataBaseW = false;
                        }
                        else
                        {
                            EnableDataBaseW = true;
                        }
                    }
                    else
                    {
                        // During measurement, reads and the W, F and Z selectors are off, but the
                        // MIP toggle stays on outside ZStack.
                        EnableDataBase = false;
                        EnableDataBaseF = false;
                        EnableDataBaseZ = false;
                        if (tabSelection == ViewerTabSelection.ZStack)
                        {
                            EnableDataBaseMIP = false;
                        }
                        else
                        {
                            EnableDataBaseMIP = true;
                        }
                        EnableDataBaseW = false;
                        return false;
                    }
                }
                else
                {
                    // With no measurement view model, EnableDataBaseF and EnableDataBaseW keep
                    // whatever values they had before.
                    EnableDataBase = false;
                    EnableDataBaseZ = false;
                    EnableDataBaseMIP = false;
                    return false;
                }
            }
            else
            {
                EnableDataBase = true;
                if (tabSelection == ViewerTabSelection.ZStack)
                {
                    EnableDataBaseZ = false;
                    EnableDataBaseMIP = false;
                }
                else
                {
                    if (viewZImageType != ZImageType.Slice)
                    {
                        EnableDataBaseZ = false;
                    }
                    else
                    {
                        EnableDataBaseZ = true;
                    }
                    EnableDataBaseMIP = true;
                }
                // EnableDataBaseF is set only in the non-WellPlate branch, so on WellPlate it
                // keeps its previous value.
                if (tabSelection == ViewerTabSelection.WellPlate)
                {
                    EnableDataBaseW = false;
                }
                else
                {
                    EnableDataBaseW = true;
                    EnableDataBaseF = true;
                }
            }
            if (suppressBaseAccess)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null field falls back to the current field. Only the ImageView and Thumbnail tabs
        /// react; any other tab does nothing.
        /// </summary>
        public void DataBaseAccessFromHistogramChart(int t, int? w, int? f, string objectName, List<ObjectData> objectDatas)
        {
            if (f == null)
            {
                f = f_Current;
            }
            if (TabSelection == ViewerTabSelection.ImageView)
            {
                // Without a well, the cursor is not moved and the objects are filtered to the
                // current enabled well. With a well, the cursor moves to (t, w, f) first and all
                // objects are passed on.
                if (w == null)
                {
                    var objData = objectDatas.Where(item => item.WellID == W_Enabled_Current).ToList();
                    LiveViewerViewModel.ObjectName = objectName;
                    LiveViewerViewModel.ObjectIDFromChart = null;
                    LiveViewerViewModel.ObjectDatas = objData;
                    DataBaseAccess();
                }
                else
                {
                    DataBaseAcessFromChartCommonMethod(t, (int)w, (int)f);
                    LiveViewerViewModel.ObjectName = objectName;
                    LiveViewerViewModel.ObjectIDFromChart = null;
                    LiveViewerViewModel.ObjectDatas = objectDatas;
                    DataBaseAccess();
                }

            }
            else if (TabSelection == ViewerTabSelection.Thumbnail)
            {
                if (w == null)
                {
                    // Clears object data on every tile, then gives each distinct well in the data
                    // its own objects, and finally highlights regions on all tiles. The last
                    // argument to DataBaseAcessMultiCellJump is false in this branch and true in
                    // the single-well branch.
                    foreach (var itemVM in ThumbnailViewerViewModel.ImageTileVMs)
                    {
                        itemVM.ObjectDatas = null;
                        itemVM.ObjectIDFromChart = null;
                    }
                    foreach (var item in objectDatas.Select(item => item.WellID).Distinct().ToList())
                    {
                        // Single throws if a WellID in the chart data is not an enabled well.
                        var well = ListEnabledWells.Single(item2 => item2.Number == item);
                        var objData = objectDatas.Where(item2 => item2.WellID == well.Number).ToList();
                        if(ThumbnailViewerViewModel.SelectCurrentThumbnailImageViewModel(well.Column, well.Row))
                        {
                            ThumbnailViewerViewModel.DataBaseAcessMultiCellJump(well.Column, well.Row, objectName, objData, false);
                        }
                    }
                    foreach (var itemVM in ThumbnailViewerViewModel.ImageTileVMs)
                    {
                        itemVM.SelectedMultiRegions();
                    }
                }
                else
                {
                    // Single throws if w is not an enabled well.
                    var well = ListEnabledWells.Single(item2 => item2.Number == w);
                    if(ThumbnailViewerViewModel.SelectCurrentThumbnailImageViewModel(well.Column, well.Row))
                    {
                        ThumbnailViewerViewModel.DataBaseAcessMultiCellJump(well.Column, well.Row, objectName, objectDatas, true);
                    }
                }
            }
        }


        /// <summary>
        /// Moves the cursor to (t, w, f) and sets the live viewer's object name and number. It then
        /// jumps on the active tab and updates the feature table on every tab, passing objID rather
        /// than objNumber to the table.
        /// </summary>
        public void DataBaseAccessFromScatterChart(int t, int w, int f, string objectName, string tableName, long objNumber, long objID)
        {
            DataBaseAcessFromChartCommonMethod(t, w, f);

            LiveViewerViewModel.ObjectName = objectName;
            LiveViewerViewModel.ObjectIDFromChart = objNumber;

            // Must follow the common method, which sets CurrentCol and CurrentLow. Tile selection
            // happens whatever the active tab is.
            var self = ThumbnailViewerViewModel.SelectCurrentThumbnailImageViewModel(CurrentCol, CurrentLow);

            if (TabSelection == ViewerTabSelection.ImageView)
            {
                LiveViewerViewModel.IsJump = true;
                DataBaseAccess();
            }
            else if (TabSelection == ViewerTabSelection.Thumbnail)
            {
                if (self)
                {
                    // On Thumbnail, the cell jump runs only when the tile for the current column
                    // and row could be selected.
                    ThumbnailViewerViewModel.DataBaseAcessCellJump(f, CurrentCol, CurrentLow, objectName, objNumber);
                }
            }
            // Single throws if w is not among the enabled wells.
            var well = ListEnabledWells.Single(item => item.Number == w);
            //feature tab update

            MainViewModel.Current.FeatureTableViewModel.UpdateTable(t, well.Column, well.Row, tableName, objID);
        }


        /// <summary>
        /// Writes the backing fields for T and F directly and raises change notifications for those
        /// two properties by name. W is handled through the well search below.
        /// </summary>
        private void DataBaseAcessFromChartCommonMethod(int t, int w, int f)
        {
            t_Current = t;
            cursor.TimePointIndex = t;
            f_Current = f;
            cursor.FieldIndex = f;
            RaisePropertyChanged("F_Current");
            RaisePropertyChanged("T_Current");

            // wi becomes the 1-based position of well number w in ListEnabledWells. For example,
            // enabled wells [3,8,12] with w=8 give wi=2, W_Enabled_Current=8 and array index 1. If
            // w is not found, wi ends at the list count and the last well is selected; an empty
            // list gives wi=0, and indexing at -1 throws.
            int wi = 0;
            foreach (var wellsC in ListEnabledWells)
            {
                wi++;
                if (wellsC.Number == w)
                {
                    break;
                }
            }

            w_Current = wi;
            cursor.WellIndex = wi;
            W_Enabled_Current = this.ListEnabledWells[wi - 1].Number;
            cursor.WellNumber = W_Enabled_Current;
            w_Current_ArrayIndex = wi - 1;

            // The well's Row is stored in CurrentLow and its Column in CurrentCol.
            CurrentLow = ListEnabledWells[w_Current - 1].Row;
            CurrentCol = ListEnabledWells[w_Current - 1].Column;
            // Notifies the well analysis and well table selections of the new well number.
            WellAnalysisUISelected(W_Enabled_Current);
            WellTableWellUISelected(W_Enabled_Current);
        }

        /// <summary>
        /// データベースアクセス
        /// </summary>
        public void DataBaseAccess()
        {
            DataBaseAccess(false);
        }

        /// <summary>
        /// データベースアクセス
        /// </summary>
        /// <param name="suppressResetImageInformation">複数の箇所からDataBaseAccessが実行される場合、実行が重複する可能性がある。一回の操作で重複を除外するフラグ</param>
        public void DataBaseAccess(bool suppressResetImageInformation)
        {
            if (IsSuspendLiveImageUpdatedEvent)
                return;
            // The Channel tab refreshes its channel images even when the check below blocks the
            // read.
            if (TabSelection == ViewerTabSelection.Channel) ChannelViewerViewModel.UpdateImageByChannel();
            if (CheckDataBaseAccess())
            {
                IsDataBaseCompleted = false;
                // Records this method as the replay target, so a cancelled run restarts the full
                // DataBaseAccess and rebuilds the cursor.
                Re_DataBaseAccess = DataBaseAccess;
                databaseAccessImages.Clear();
                // Snapshots the cursor into dataBaseAccessCursor, which bw_RunWorkerCompleted
                // reuses for every follow-up job in the chain.
                dataBaseAccessCursor = MakeLocalImageCursor();

                if (TabSelection == ViewerTabSelection.Area)
                {
                    // Area needs preprocessing to set DataBaseArea; if DataBaseArea is still null,
                    // no read is started.
                    PreProcessDataBaseAccessArea(dataBaseAccessCursor);
                    if (AreaViewerViewModel.DataBaseArea == null)
                    {
                        return;
                    }
                }
                // The indexer throws KeyNotFoundException for a tab with no entry, and a null
                // entry means the tab has no pre-step. GetValueOrDefault gives the enum's default
                // value when TabSelection is null.
                var preEvent = PreDataBaseImageUpdateDic[TabSelection.GetValueOrDefault()];
                if (preEvent != null)
                    preEvent();
                DataBaseAccessThread(suppressResetImageInformation);
            }
        }

        public void DataBaseAccessThread()
        {
            DataBaseAccessThread(false);
        }

        public void DataBaseAccessThread(bool suppressResetImageInformation)
        {
            // Sets the replay target only if none is pending, so a target already set by
            // DataBaseAccess keeps precedence.
            if (Re_DataBaseAccess == null)
            {
                Re_DataBaseAccess = DataBaseAccessThread;
            }
            // Uses the last cursor stored by DataBaseAccess, and passes it through unchanged if it
            // was never set.
            DataBaseAccessThreadBase(dataBaseAccessCursor, suppressResetImageInformation);
        }
        public void DataBaseAccessThreadBase(ImageCursor cursor_local)
        {
            DataBaseAccessThreadBase(cursor_local, false);
        }
        /// <summary>
        /// Resets the job counters to 1 of 1 and clears the stop flag, then sets the job count per
        /// tab. Area uses its field count, WellPlate and Thumbnail use their tile count unless a
        /// single well changed, ZStack and ThreeD use Z_Max, and any other tab does one job.
        /// </summary>
        public void DataBaseAccessThreadBase(ImageCursor cursor_local, bool suppressResetImageInformation)
        {
            IsDataBaseCompleted = false;
            databaseAccessImages.Clear();
            currentDataBaseJobNumber = 1;
            totalDataBaseJobNumber = 1;
            stopDataBaseBW = false;
            this.suppressResetImageInformation = suppressResetImageInformation;

            if (TabSelection == ViewerTabSelection.Area)
            {
                if (AreaViewerViewModel.DataBaseArea == null)
                {
                    return;
                }
                // Area fields are prepared first when FieldIndexes has not been built yet.
                if(AreaViewerViewModel.FieldIndexes == null)
                {
                    PreProcessDataBaseAccessArea(cursor_local);
                }
                totalDataBaseJobNumber = AreaViewerViewModel.DataBaseArea.Fields.Count;
            }
            else if (TabSelection == ViewerTabSelection.WellPlate && !WellPlateViewerViewModel.IsOneWellChangeAccess)
            {
                WellPlateViewerViewModel.Calc_ShowIndexes();
                totalDataBaseJobNumber = WellPlateViewerViewModel.ImageTileVMs.Count();
            }
            else if (TabSelection == ViewerTabSelection.Thumbnail &&  !ThumbnailViewerViewModel.IsOneWellChangeAccess)
            {
                totalDataBaseJobNumber = ThumbnailViewerViewModel.ImageTileVMs.Count();
            }
            else if(TabSelection == ViewerTabSelection.ZStack)
            {
                totalDataBaseJobNumber = Z_Max;
                // A tile count that differs from Z_Max clears the ZStack viewer before it is
                // refilled.
                if(ZstackViewerViewModel.ZStackImageViewModels.Count != Z_Max)
                {
                    ZstackViewerViewModel.ZstackViewerDataClear();
                }
            }
            else if(TabSelection == ViewerTabSelection.ThreeD)
            {
                totalDataBaseJobNumber = Z_Max;
            }

            // Zero jobs, such as an empty plate or Z_Max of 0, marks the read complete without
            // starting the worker.
            if (totalDataBaseJobNumber == 0)
            {
                IsDataBaseCompleted = true;
                return;
            }
            // A busy worker is not restarted. It is cancelled and stopDataBaseBW is set, and the
            // completion handler then replays through Re_DataBaseAccess. The counters reset above
            // are shared, so the run in flight also sees them.
            if (DataBaseBW.IsBusy)
            {
                DataBaseBW.CancelAsync();
                stopDataBaseBW = true;
                return;
            }
            // The cursor reaches bw_DataBaseAccess as e.Argument.
            DataBaseBW.RunWorkerAsync(cursor_local);
        }

        /// <summary>
        /// When true, CheckDataBaseAccess still refreshes the enable flags but returns false.
        /// </summary>
        public bool SuppressBaseAccess
        {
            get
            {
                return suppressBaseAccess;
            }
            set
            {
                suppressBaseAccess = value;
                RaisePropertyChanged("SuppressBaseAccess");
            }
        }
        /// <summary>
        /// False while a job chain is running. It is set true at the end of the chain, when there
        /// are no jobs, and just before a replay.
        /// </summary>
        public bool IsDataBaseCompleted
        {
            get
            {
                return isDataBaseCompleted;
            }
            set
            {
                isDataBaseCompleted = value;
                RaisePropertyChanged("IsDataBaseCompleted");
            }
        }
        /// <summary>
        /// Created lazily with cancellation and progress enabled; the DoWork and RunWorkerCompleted
        /// handlers are attached only when it is created.
        /// </summary>
        BackgroundWorker DataBaseBW
        {
            get
            {
                if (dataBaseBW == null)
                {
                    dataBaseBW = new BackgroundWorker();
                    dataBaseBW.WorkerSupportsCancellation = true;
                    dataBaseBW.WorkerReportsProgress = true;
                    dataBaseBW.DoWork += new DoWorkEventHandler(bw_DataBaseAccess);
                    dataBaseBW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                }
                return dataBaseBW;
            }
        }

        /// <summary>
        /// Does nothing until a database cursor exists. AreaIndex is the smallest serial field
        /// index of the current area, or 1 when there are none; for example, {4,2,6} gives 2.
        /// </summary>
        public void CurrentAreaPreviewCompleted()
        {
            if(dataBaseAccessCursor != null)
            {
                var areaFmt = MeasurementViewModel.CurrentWell.GetSerialFieldIndexesOnArea(MeasurementViewModel.CurrentArea);
                dataBaseAccessCursor.WellIndex = 1;
                dataBaseAccessCursor.WellNumber = MeasurementViewModel.CurrentWell.Number;
                dataBaseAccessCursor.AreaIndex = areaFmt == null ? 1 : areaFmt.DefaultIfEmpty(1).Min();
                PreProcessDataBaseAccessArea(dataBaseAccessCursor);
                DataBaseAccess();
            }
        }

        /// <summary>
        /// Runs on the worker thread and calls the tab's read delegate with the cursor and the
        /// current job number. InvalidOperationException is ignored and other errors are logged; in
        /// both cases the result stays null.
        /// </summary>
        void bw_DataBaseAccess(object sender, DoWorkEventArgs e)
        {
            var cursor_local = e.Argument as ImageCursor;

            // This lookup is outside the try, so a missing key ends the job with an error, and
            // reading e.Result in the completed handler then rethrows it into that handler's
            // catch.
            var dataBaseAccess = DataBaseAccessDic[tabSelection.GetValueOrDefault()];
            ViewerImageData viewerImageData = null;
            try
            {
                viewerImageData = dataBaseAccess(cursor_local, currentDataBaseJobNumber);
            }
            catch (System.InvalidOperationException) { }     //スレッドが停止した後にエラーが出るためエラー処理 20200624
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { InnerException = ex, Information = "bw_DatabaseAccess" + tabSelection.ToString() });
            }
            finally
            {
                // Dispatcher.FromThread returns only a dispatcher already created on this thread,
                // and it is shut down so it does not outlive the job.
                Dispatcher gridDispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                if (gridDispatcher != null && !gridDispatcher.HasShutdownStarted)
                {
                    gridDispatcher.InvokeShutdown();
                }
            }
            if (viewerImageData != null)
            {
                // Attaching the cursor lets the completed handler read the Z index that this job
                // used.
                viewerImageData.Cursor_local = cursor_local;
            }
            e.Result = viewerImageData;
            // Reports cancellation, which makes the completed handler take the replay path.
            e.Cancel = this.DataBaseBW.CancellationPending;
        }
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // e.Result is not read on this path, because BackgroundWorker throws when Result
                // is read after cancellation. If there is no replay target, IsDataBaseCompleted
                // stays false.
                if (e.Cancelled || stopDataBaseBW)
                {
                    if (Re_DataBaseAccess != null)
                    {
                        IsDataBaseCompleted = true;
                        Re_DataBaseAccess(suppressResetImageInformation);
                    }
                }
                else
                {
                    ViewerImageData viewerImageData = e.Result as ViewerImageData;
                    // With a single job, contrast is taken from that job's images at once and is
                    // skipped at the end of the chain.
                    bool isUpdateCotrast = true;
                    if (viewerImageData != null)
                    {
                        if (viewerImageData.Images != null)
                        {
                            //ウェルが一つだったらコントラストを更新
                            if (totalDataBaseJobNumber == 1)
                            {
                                UpdateCotrast(viewerImageData.Images);
                                isUpdateCotrast = false;
                            }

                            // Gives the tab's update delegate the images, regions, job number, the
                            // job cursor's Z index and the Z series.
                            DataBaseImageUpdateDic[TabSelection.GetValueOrDefault()](viewerImageData.Images, viewerImageData.Regions, currentDataBaseJobNumber, viewerImageData.Cursor_local.Zindex, viewerImageData.ZSeries);

                            databaseAccessImages.AddRange(viewerImageData.Images);
                        }
                    }

                    // Chains the next job; for example, 3 jobs means three worker runs, numbered 1
                    // to 3. Follow-up jobs always use dataBaseAccessCursor, even if the first job
                    // ran with another cursor. Returning here skips the reset of
                    // Re_DataBaseAccess, but the finally block still calls UpdatedImage.
                    if (currentDataBaseJobNumber < totalDataBaseJobNumber)
                    {
                        currentDataBaseJobNumber++;


                        DataBaseBW.RunWorkerAsync(dataBaseAccessCursor);

                        return;
                    }
                    if (TabSelection == ViewerTabSelection.WellPlate)
                    {
                        WellPlateViewerViewModel.IsOneWellChangeAccess = false;
                    }
                    // Area and WellPlate replace the collected images with their own contrast
                    // image set before contrast and descriptions are computed.
                    if (databaseAccessImages != null && databaseAccessImages.Count > 0)
                    {
                        if (TabSelection == ViewerTabSelection.Area)
                        {
                            databaseAccessImages = AreaViewerViewModel.GetImagesForContrast();
                        }
                        else if (TabSelection == ViewerTabSelection.WellPlate)
                        {
                            databaseAccessImages = WellPlateViewerViewModel.GetImagesForContrast();
                        }
                        //終了時にコントラスト特定
                        if (isUpdateCotrast)
                        {
                            UpdateCotrast(databaseAccessImages);
                        }
                        UpdateImageDescriptionViews(databaseAccessImages);
                        //データベースアクセス終了時の画像更新
                        var postEvent = PostProcessDataBaseAccessDic[tabSelection.GetValueOrDefault()];
                        postEvent();
                        UpdateTimeStamp();
                    }
                    else
                    {
                        // With no images and no suppression, image descriptions are cleared, the
                        // time stamp is refreshed and the ZStack viewer is emptied.
                        if (!suppressResetImageInformation)
                        {
                            UpdateImageDescriptionViews(null);
                            UpdateTimeStamp();
                            if (TabSelection == ViewerTabSelection.ZStack)
                            {
                                ZstackViewerViewModel.ZstackViewerDataClear();
                            }
                        }
                    }


                    // Reached only once the last job is done; it also clears the suppression flag
                    // for the next request.
                    AutoViewFlag = false;
                    IsDataBaseCompleted = true;
                    suppressResetImageInformation = false;

                }
                Re_DataBaseAccess = null;
                return;
            }
            catch (Exception ex)
            {
                // Errors are logged and the suppression flag is reset, but IsDataBaseCompleted is
                // not set to true on this path.
                Provider.Current.WriteLog(new HandledException { InnerException = ex, Information = "bw_RunWorkerCompleted" + tabSelection.ToString() });
                suppressResetImageInformation = false;
                return;
            }
            finally
            {
                // Runs after every completion, including intermediate jobs, replays and errors.
                UpdatedImage();
            }
        }
    }
}
