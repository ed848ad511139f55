/*
 * Moves the viewer's image cursor to a time point, well and field chosen from a histogram or
 * scatter chart, then loads the images for the selected tab through a BackgroundWorker.
 * DataBaseAccess snapshots the cursor, runs a per-tab pre-action and starts
 * DataBaseAccessThreadBase, which sets how many jobs the tab needs (fields, tiles or Z slices).
 * Each finished job hands its images to a per-tab update delegate and starts the next job number,
 * so jobs run one at a time. After the last job, channel histograms, image descriptions and the
 * timestamp are refreshed. Job counters, the accumulated image list, the snapshot cursor and the
 * restart delegate Re_DataBaseAccess are shared fields that carry the run from one job to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Utils;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region データベースアクセス

        /// <summary>
        /// グラフからの呼び出し（ヒストグラム）
        /// </summary>
        public void DataBaseAccessFromHistogramChart(int t, int? w, int? f, string objectName, List<ObjectData> objectDatas)
        {
            // A chart that gives no field falls back to the field now on screen.
            if (!f.HasValue)
            {
                f = this.f_Current;
            }

            // Tabs other than ImageView and Thumbnail ignore the call.
            if (this.TabSelection == ViewerTabSelection.ImageView)
            {
                // Without a well number the cursor is not moved; only objects in the well now
                // displayed are handed to the live viewer before reloading.
                if (!w.HasValue)
                {
                    // 表示中のウェルから該当物体を探す
                    List<ObjectData> all_obs = objectDatas.Where(item => item.WellID == this.W_Enabled_Current).ToList();
                    this.LiveViewerViewModel.ObjectName = objectName;
                    this.LiveViewerViewModel.ObjectIDFromChart = null;
                    this.LiveViewerViewModel.ObjectDatas = all_obs;
                    this.DataBaseAccess();
                }
                else
                {
                    // With a well number the cursor is moved there first, so the reload shows that
                    // well and every passed object is kept.
                    this.DataBaseAcessFromChartCommonMethod(t, w.Value, f.Value);
                    this.LiveViewerViewModel.ObjectName = objectName;
                    this.LiveViewerViewModel.ObjectIDFromChart = null;
                    this.LiveViewerViewModel.ObjectDatas = objectDatas;
                    this.DataBaseAccess();
                }
            }
            else if (this.TabSelection == ViewerTabSelection.Thumbnail)
            {
                // Every tile's chart objects are cleared first, so tiles for wells absent from
                // this call lose their old highlights.
                if (!w.HasValue)
                {
                    // ウェルナンバーが未指定時
                    foreach (var iTileVM in this.ThumbnailViewerViewModel.ImageTileVMs)
                    {
                        iTileVM.ObjectDatas = null;
                        iTileVM.ObjectIDFromChart = null;
                    }

                    // The objects are grouped by well, and each well gets its own multi-cell jump.
                    var aryWells = objectDatas.Select(item => item.WellID).Distinct().ToList();

                    foreach (var w_number in aryWells)
                    {
                        // Single throws if a well number is missing from the enabled wells or
                        // appears twice.
                        var well = this.ListEnabledWells.Single(item2 => item2.Number == w_number);

                        // 表示中のすべてのウェルから該当物体を探す
                        var reObjectData = objectDatas.Where(item2 => item2.WellID == well.Number).ToList();

                        // Wells whose thumbnail cannot be selected are skipped instead of aborting
                        // the loop.
                        if (!this.ThumbnailViewerViewModel.SelectCurrentThumbnailImageViewModel(well.Column, well.Row))
                        {
                            continue;
                        }

                        // The last argument is false here and true in the single-well branch
                        // below; all tiles then draw their regions together in the next loop.
                        this.ThumbnailViewerViewModel.DataBaseAcessMultiCellJump(well.Column, well.Row, objectName, reObjectData, false);
                    }

                    foreach (var iTileVM in this.ThumbnailViewerViewModel.ImageTileVMs)
                    {
                        iTileVM.SelectedMultiRegions();
                    }
                }
                else
                {
                    // ウェルナンバー指定時
                    var well = this.ListEnabledWells.Single(item2 => item2.Number == w.Value);
                    // Nothing is jumped to if the tile for this well cannot be selected.
                    if (!this.ThumbnailViewerViewModel.SelectCurrentThumbnailImageViewModel(well.Column, well.Row))
                    {
                        return;
                    }

                    this.ThumbnailViewerViewModel.DataBaseAcessMultiCellJump(well.Column, well.Row, objectName, objectDatas,
                        true);
                }
            }
        }

        /// <summary>
        /// グラフからの呼び出し（散布図）
        /// （単独物体の場合）
        /// </summary>
        public void DataBaseAccessFromScatterChart(int t, int w, int f, string objectName, string tableName, long objNumber, long objID)
        {
            // Unlike the histogram path, a scatter point always moves the cursor, on every tab.
            this.DataBaseAcessFromChartCommonMethod(t, w, f);

            this.LiveViewerViewModel.ObjectName = objectName;
            // objNumber marks the object in the image, while objID is used only for the feature
            // table at the end.
            this.LiveViewerViewModel.ObjectIDFromChart = objNumber;  // ※引数として受け取った物体番号

            // CurrentCol and CurrentLow were just set by the common method, so this selects the
            // tile of the clicked well whichever tab is shown.
            var isSaccessMulReg = this.ThumbnailViewerViewModel.SelectCurrentThumbnailImageViewModel(this.CurrentCol, this.CurrentLow);

            // IsJump must be set before loading so that the live viewer jumps to the object once
            // images arrive.
            if (this.TabSelection == ViewerTabSelection.ImageView)
            {
                this.LiveViewerViewModel.IsJump = true;
                this.DataBaseAccess();
            }
            else if (this.TabSelection == ViewerTabSelection.Thumbnail)
            {
                // The cell jump runs only when the tile selection above succeeded.
                if (isSaccessMulReg)
                {
                    this.ThumbnailViewerViewModel.DataBaseAcessCellJump(f, CurrentCol, CurrentLow, objectName, objNumber);
                }
            }

            // 特徴量テーブル更新
            var currentWell = this.ListEnabledWells.Single(item => item.Number == w);

            // The feature table is updated on every tab, including tabs that loaded no images.
            MainViewModel.Current.FeatureTableViewModel.UpdateTable(t, currentWell.Column, currentWell.Row, tableName, objID);
        }





        /// <summary>
        /// ２重になっていた共通部の処理
        /// </summary>
        private void DataBaseAcessFromChartCommonMethod(int t, int w, int f)
        {
            // 指定されたカーソルに移動
            this.t_Current = t;
            // Each index is written both to the view model field and to the shared cursor, which
            // MakeLocalImageCursor later copies for the worker.
            this.cursor.TimePointIndex = t;

            this.f_Current = f;
            this.cursor.FieldIndex = f;

            // The properties are named explicitly because the fields were set directly, bypassing
            // their setters.
            this.RaisePropertyChanged("F_Current");
            this.RaisePropertyChanged("T_Current");

            // ウェルナンバーからウェルインデックスへ
            int idxWell = 0;
            // The index is 1-based because it is incremented before the test; with enabled well
            // numbers 3, 7, 9 and w = 7 the loop stops at 2. A number not in the list leaves it at
            // the count, selecting the last well, and an empty list makes the lookup at index -1
            // below throw.
            foreach (Well wel in this.ListEnabledWells)
            {
                idxWell++;
                if (wel.Number == w)
                {
                    break;
                }
            }

            // w_Current is 1-based while w_Current_ArrayIndex below is the 0-based form of the
            // same position.
            this.w_Current = idxWell;
            this.cursor.WellIndex = idxWell;

            // ウェルナンバー取得
            this.W_Enabled_Current = this.ListEnabledWells[idxWell - 1].Number;
            this.cursor.WellNumber = this.W_Enabled_Current;

            // 配列の要素 経過時間解析表示用
            this.w_Current_ArrayIndex = idxWell - 1;

            this.CurrentLow = ListEnabledWells[this.w_Current - 1].Row;
            this.CurrentCol = ListEnabledWells[this.w_Current - 1].Column;

            // 数値解析用
            this.WellAnalysisUISelected.Invoke(this.W_Enabled_Current);

            // Both delegates receive the well number, not its index, and run on every chart jump.
            this.WellTableWellUISelected.Invoke(this.W_Enabled_Current);
        }

        #region Just for dataabse accessing of view of image

        public void DataBaseAccess()
        {
            // Passing false lets the completion handler clear image information when nothing is
            // loaded.
            this.DataBaseAccess(false);
        }

        public void DataBaseAccess(bool suppressResetImageInformation)
        {
            // The channel tab is refreshed even when the database check fails.
            if (this.TabSelection == ViewerTabSelection.Channel)
            {
                this.ChannelViewerViewModel.UpdateImageByChannel();
            }

            // Nothing is loaded, and IsDataBaseCompleted stays unchanged, when the check fails.
            if (this.CheckDataBaseAccess())
            {
                IsDataBaseCompleted = false;

                // Storing this method lets the completion handler rerun the whole request,
                // including a fresh cursor snapshot, after a cancelled job.
                this.Re_DataBaseAccess = this.DataBaseAccess;
                this.databaseAccessImages.Clear();

                // A copy is used so that cursor changes made while the worker runs do not affect
                // the running job.
                this.dataBaseAccessCursor = this.MakeLocalImageCursor();
                if (this.TabSelection == ViewerTabSelection.Area)
                {
                    this.PreProcessDataBaseAccessArea(dataBaseAccessCursor);
                    // The area tab stops here when preprocessing found no area, before any job is
                    // started.
                    if (this.AreaViewerViewModel.DataBaseArea == null) { return; }
                }

                //Invoke if assined
                Action preAction = this.PreDataBaseImageUpdateDic[this.TabSelection.GetValueOrDefault()];
                if (preAction != null) { preAction(); }

                // The snapshot stored in dataBaseAccessCursor above is what the thread method
                // passes to the worker.
                this.DataBaseAccessThread(suppressResetImageInformation);
            }
        }

        #endregion

        public void DataBaseAccessThread()
        {
            // Same default as DataBaseAccess(): image information may be reset when no images come
            // back.
            this.DataBaseAccessThread(false);
        }

        public void DataBaseAccessThread(bool suppressResetImageInformation)
        {
            // Keeps DataBaseAccess as the restart target when called from it; a direct call
            // restarts only this thread part, reusing the existing cursor snapshot.
            if (this.Re_DataBaseAccess == null)
            {
                this.Re_DataBaseAccess = this.DataBaseAccessThread;
            }

            this.DataBaseAccessThreadBase(dataBaseAccessCursor, suppressResetImageInformation);
        }

        // Single well updtae from WellPlateEditor
        public void DataBaseAccessThreadBase(ImageCursor cursor_local)
        {
            this.DataBaseAccessThreadBase(cursor_local, false);
        }

        public void DataBaseAccessThreadBase(ImageCursor cursor_local, bool suppressResetImageInformation)
        {
            // Progress and the image list start over, so each request begins at job 1 of 1 unless
            // the tab sets a larger count below.
            IsDataBaseCompleted = false;
            this.databaseAccessImages.Clear();

            currentDataBaseJobNumber = 1;
            totalDataBaseJobNumber = 1;
            this.stopDataBaseBW = false;

            // Saved in a field because the completion handler runs later and needs the same flag.
            this.suppressResetImageInformation = suppressResetImageInformation;

            if (this.TabSelection == ViewerTabSelection.Area)
            {
                // The area tab checks again here because this method can also be called without
                // going through DataBaseAccess.
                if (this.AreaViewerViewModel.DataBaseArea == null) { return; }

                if (this.AreaViewerViewModel.FieldIndexes == null)
                {
                    PreProcessDataBaseAccessArea(cursor_local);
                }

                // Fieldの数でまわす
                this.totalDataBaseJobNumber = this.AreaViewerViewModel.DataBaseArea.Fields.Count;
            }
            else if (this.TabSelection == ViewerTabSelection.WellPlate && !this.WellPlateViewerViewModel.IsOneWellChangeAccess)
            {
                // Display indexes are computed before counting, since the tile count sets the
                // number of jobs; a one-well change keeps a single job.
                WellPlateViewerViewModel.Calc_ShowIndexes();

                this.totalDataBaseJobNumber = this.WellPlateViewerViewModel.ImageTileVMs.Count();
            }
            else if (this.TabSelection == ViewerTabSelection.Thumbnail && !this.ThumbnailViewerViewModel.IsOneWellChangeAccess)
            {
                // As with the well plate, a one-well change loads one job instead of every tile.
                this.totalDataBaseJobNumber = this.ThumbnailViewerViewModel.ImageTileVMs.Count();
            }
            else if (this.TabSelection == ViewerTabSelection.ZStack)
            {
                this.totalDataBaseJobNumber = this.Z_Max;

                // Z-stack views are cleared when their count no longer matches Z_Max, so job
                // numbers line up with slice views.
                if (this.ZstackViewerViewModel.ZStackImageViewModels.Count != this.Z_Max)
                {
                    this.ZstackViewerViewModel.ZstackViewerDataClear();
                }

            }
            else if (this.TabSelection == ViewerTabSelection.ThreeD)
            {
                // One job per Z slice; for example Z_Max = 5 runs jobs 1 to 5.
                this.totalDataBaseJobNumber = this.Z_Max;
            }

            // 取得数がゼロの時
            if (this.totalDataBaseJobNumber == 0)
            {
                // With nothing to load the request is marked complete at once and no worker is
                // started.
                this.IsDataBaseCompleted = true;
                return;
            }
            else
            {
                if (this.DataBaseBW.IsBusy)
                {
                    // A busy worker is only asked to cancel; the new request is started from the
                    // completion handler through Re_DataBaseAccess, since a busy BackgroundWorker
                    // cannot be started again.
                    this.DataBaseBW.CancelAsync();
                    this.stopDataBaseBW = true;
                }
                else
                {
                    // Only the first job gets cursor_local; later jobs are started with
                    // dataBaseAccessCursor.
                    this.DataBaseBW.RunWorkerAsync(cursor_local);
                }
            }
        }

        public bool SuppressBaseAccess
        {
            get
            {
                return this.suppressBaseAccess;
            }
            set
            {
                this.suppressBaseAccess = value;
                this.RaisePropertyChanged("SuppressBaseAccess");
            }
        }

        /// <summary>
        /// Raising the change lets bound UI follow loading progress; it is false while jobs run and
        /// true when a run ends or is cancelled.
        /// </summary>
        public bool IsDataBaseCompleted
        {
            get
            {
                return this.isDataBaseCompleted;
            }
            set
            {
                this.isDataBaseCompleted = value;
                this.RaisePropertyChanged("IsDataBaseCompleted");
            }
        }

        private BackgroundWorker DataBaseBW
        {
            get
            {
                // The worker is created once and its handlers attached once, so repeated access
                // does not stack duplicate handlers.
                if (this.dataBaseBW == null)
                {
                    this.dataBaseBW = new BackgroundWorker();
                    this.dataBaseBW.WorkerSupportsCancellation = true;
                    this.dataBaseBW.WorkerReportsProgress = true;
                    this.dataBaseBW.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_DataBaseAccess);
                    this.dataBaseBW.RunWorkerCompleted += this.bw_RunWorkerCompleted;
                }

                return this.dataBaseBW;
            }
        }

        public void CurrentAreaPreviewCompleted()
        {
            // Nothing happens until a snapshot cursor has been made by an earlier load.
            if (this.dataBaseAccessCursor != null)
            {
                dataBaseAccessCursor.WellIndex = 1;
                dataBaseAccessCursor.WellNumber = MeasurementViewModel.CurrentWell.Number;
                // Min throws if the current area yields no serial field indexes.
                dataBaseAccessCursor.AreaIndex = MeasurementViewModel.CurrentWell.GetSerialFieldIndexesOnArea(MeasurementViewModel.CurrentArea).Min();

                this.PreProcessDataBaseAccessArea(dataBaseAccessCursor);
                // DataBaseAccess takes a new cursor snapshot, so the adjusted cursor is used only
                // by the area preprocessing just above.
                this.DataBaseAccess();
            }
        }

        private void bw_DataBaseAccess(object sender, DoWorkEventArgs e)//-AdjTool
        {
            // Runs on the worker thread; the argument is the cursor given to RunWorkerAsync.
            var argCursor = e.Argument as ImageCursor;
            // The access function is chosen by tab and receives the current job number, so one
            // function serves every job of a run.
            Func<ImageCursor, int, ViewerImageData> tergetAccess = this.DataBaseAccessDic[this.tabSelection.GetValueOrDefault()];

            ViewerImageData viewerImageData = null;
            try
            {
                // An InvalidOperationException is ignored and leaves the result null, which the
                // completion handler treats as a job with no images.
                viewerImageData = tergetAccess(argCursor, this.currentDataBaseJobNumber);
            }
            catch (InvalidOperationException) { }// 強制終了後にプログレスバーより呼び出された
            catch (Exception ex)
            {
                FrameWorkService.Provider.Current.WriteLog(
                    new FrameWorkService.HandledException()
                    {
                        InnerException = ex,
                        Information = "bw_DatabaseAccess" + this.tabSelection.ToString()
                    });
            }
            finally
            {
                // If the access created a Dispatcher on this pooled worker thread, it is shut down
                // so it does not stay attached to the thread.
                Dispatcher disp = Dispatcher.FromThread(Thread.CurrentThread);
                if (disp != null && !disp.HasShutdownStarted)
                {
                    // Shutdown for this Dispatcher and associated Thread.
                    disp.InvokeShutdown();
                }
            }

            if (viewerImageData != null)
            {
                // The cursor travels with the result so the completion handler can read its Z
                // index.
                viewerImageData.Cursor_local = argCursor;
            }
            e.Result = viewerImageData;
            // Setting Cancel makes the completion handler see Cancelled and skip reading Result.
            e.Cancel = DataBaseBW.CancellationPending;
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // stopDataBaseBW also covers a cancel requested after the worker had already
                // finished its work.
                if (e.Cancelled || stopDataBaseBW)
                {
                    if (this.Re_DataBaseAccess != null)
                    {
                        // Completion is set before rerunning; the rerun sets it back to false when
                        // it starts a new load.
                        this.IsDataBaseCompleted = true;
                        this.Re_DataBaseAccess(this.suppressResetImageInformation);
                    }
                }
                else
                {
                    ViewerImageData viewerImageData = e.Result as ViewerImageData;
                    bool isContrastOpen = true;
                    if (viewerImageData != null && viewerImageData.Images != null)
                    {
                        // With a single job the contrast is built now from these images and not
                        // again at the end.
                        if (this.totalDataBaseJobNumber == 1)
                        {
                            this.UpdateCotrast(viewerImageData.Images);
                            isContrastOpen = false;
                        }

                        // The tab's update delegate places the images for this job number, e.g.
                        // tile 3 of 12 or Z slice 3.
                        this.DataBaseImageUpdateDic[this.TabSelection.GetValueOrDefault()](viewerImageData.Images, viewerImageData.Regions, currentDataBaseJobNumber, viewerImageData.Cursor_local.Zindex,
                            viewerImageData.ZSeries);

                        // Images from all jobs are gathered here for the final contrast and
                        // description update.
                        this.databaseAccessImages.AddRange(viewerImageData.Images);
                    }

                    // The next job starts from this handler, so jobs never overlap; returning
                    // early keeps Re_DataBaseAccess set for a cancel during later jobs.
                    if (currentDataBaseJobNumber < totalDataBaseJobNumber)
                    {
                        currentDataBaseJobNumber++;
                        DataBaseBW.RunWorkerAsync(dataBaseAccessCursor);
                        return;
                    }
                    else
                    {
                        if (this.TabSelection == ViewerTabSelection.WellPlate)
                        {
                            // The one-well flag lasts for one run only, so the next well-plate
                            // load covers all tiles again.
                            this.WellPlateViewerViewModel.IsOneWellChangeAccess = false;
                        }

                        // コントラスト（ヒストグラム）更新 step５
                        // 端点に表示されている全ての画像
                        if (databaseAccessImages != null && this.databaseAccessImages.Count > 0)
                        {
                            // Area and well-plate views supply their full image sets for contrast
                            // instead of the images gathered from this run.
                            if (this.TabSelection == ViewerTabSelection.Area)
                            {
                                // 全ての画像データが必要だからここでも一応宣言
                                databaseAccessImages = AreaViewerViewModel.GetImagesForContrast();
                            }
                            else if (this.TabSelection == ViewerTabSelection.WellPlate)
                            {
                                databaseAccessImages = WellPlateViewerViewModel.GetImagesForContrast();
                            }

                            // False only when a single-job run already updated the contrast.
                            if (isContrastOpen)
                            {
                                this.UpdateCotrast(databaseAccessImages);
                            }

                            this.UpdateImageDescriptionViews(databaseAccessImages);

                            Action postAction = this.PostProcessDataBaseAccessDic[this.tabSelection.GetValueOrDefault()];
                            postAction();

                            this.UpdateTimeStamp();
                        }
                        else
                        {
                            // When no images came back, description and timestamp are cleared
                            // unless the caller asked to keep them.
                            if (!this.suppressResetImageInformation)
                            {
                                this.UpdateImageDescriptionViews(null);
                                this.UpdateTimeStamp();
                            }
                        }

                        this.AutoViewFlag = false;
                        this.IsDataBaseCompleted = true;

                        this.suppressResetImageInformation = false;
                    }
                }

                // Cleared after a run or a rerun request, so a later cancel needs a fresh restart
                // target.
                this.Re_DataBaseAccess = null;
            }
            catch (Exception ex)
            {
                FrameWorkService.Provider.Current.WriteLog(
                    new FrameWorkService.HandledException()
                    {
                        InnerException = ex,
                        Information = "bw_RunWorkerCompleted" + this.tabSelection.ToString()
                    });

                // The flag is reset even on failure so the next request does not inherit it.
                this.suppressResetImageInformation = false;
            }
        }

        private void UpdateCotrast(IEnumerable<YCVImage> images)//-AdjTool
        {
            // Histograms are built per protocol channel; channels with no matching image keep
            // their old histogram.
            foreach (var ch in this.MeasurementSetting.Protocol.ChannelList)
            {
                var imgs = images.Where(img => img != null && img.Description.ChannelNumber == ch.Number);
                if (imgs.Count() == 0)
                {
                    continue;
                }

                // One image is used as is; several are down-sampled into one array so that many
                // tiles do not inflate the histogram input.
                ushort[] data = (imgs.Count() == 1) ? (imgs.First().Data) : (GetCotrastCalcData(imgs));

                // Single throws unless exactly one presentation setting exists for the channel.
                var prm = this.ChannelImagePresentationParams.Single(prm2 => prm2.ChannelNumber == ch.Number);

                // The control's pixel width is passed so that the histogram fits the UI plot.
                Histogram hist = ImageHistogramMaker.MakeUIHistogram(data, (int)prm.UIWidth_pixel);

                prm.UpdateHistogramPlotPoints(hist);
            }
        }

        private ushort[] GetCotrastCalcData(IEnumerable<YCVImage> images)//-AdjTool
        {
            Stopwatch Cds_time = new Stopwatch();
            Cds_time.Start();

            //11/10-(1)
            // 対象画像の絞込み
            var matchImages = images.Where(image => image.Data != null);

            // 取得件数の確認
            var imgCount = matchImages.Count();
            // No image with data gives an empty array.
            if (imgCount == 0)
            {
                return new ushort[0];
            }

            //11/10-(2)
            // 画素数当りの「対象画像数」を計算
            var dataSetInterval = imgCount;
            // The step equals the number of images, so the sampled total stays near one image's
            // size; when the step would reach past the first image, that image is used alone.
            if (dataSetInterval >= matchImages.First().Data.Length)
            {
                //画像数が画素数以上の場合、最初の画像を用いてヒストグラム作成
                return matchImages.First().Data;
            }

            //11/10-(3)
            // 作成するヒストグラムのデータ数を算出
            int dataCount = 0;
            // Each image contributes ceil(length / step) samples; 4 images of 10 pixels each give
            // step 4, samples at 0, 4 and 8, so 3 per image and 12 in all.
            foreach (var image in matchImages)
            {
                dataCount += image.Data.Length / dataSetInterval;
                if (image.Data.Length % dataSetInterval > 0)
                {
                    dataCount += 1;
                }
            }

            //11/10-(4)
            // ヒストグラムのソースデータ作成
            ushort[] histgramSource = new ushort[dataCount];
            int destinationIndex = 0;
            // The loop takes pixels 0, step, 2·step and so on, exactly the count computed above,
            // so the array is filled without gaps or overflow.
            foreach (var image in matchImages)
            {
                int pixelIndex = 0;
                while (pixelIndex < image.data.Length)
                {
                    histgramSource[destinationIndex] = image.data[pixelIndex];
                    destinationIndex += 1;
                    pixelIndex += dataSetInterval;
                }
            }

            Cds_time.Stop();
            
            // Samples keep image order, one image's block after another.
            return histgramSource;
        }

        private ImageCursor MakeLocalImageCursor()
        {
            // Fields are copied one by one, so the worker's cursor is independent of the view
            // model's cursor.
            var cursor_local = new ImageCursor();
            cursor_local.WellIndex = this.cursor.WellIndex;
            cursor_local.WellNumber = this.cursor.WellNumber;
            cursor_local.TimePointIndex = this.cursor.TimePointIndex;
            cursor_local.FieldIndex = this.cursor.FieldIndex;
            cursor_local.AreaIndex = this.cursor.AreaIndex;
            cursor_local.Zindex = this.cursor.Zindex;
            // Mip and Sum are always off in the snapshot, whatever the shared cursor holds.
            cursor_local.Mip = false;
            cursor_local.Sum = false;
            cursor_local.IsPreviewMode = this.cursor.IsPreviewMode;


            // Z_Max is recomputed only for measurement-result viewing or offline calculation;
            // other modes keep the current value.
            if(
                (this.ViewerMode == OperationWindowICM.ViewerMode.MeasurementResult ||
                this.ViewerMode == OperationWindowICM.ViewerMode.MeasurementResultOffline )
                || this.MeasurementViewModel.RecordingMode == ERecordingMode.OfflineCalc )
            {
                // Without a measurement setting a single Z slice is assumed.
                if (this.MeasurementSetting == null)
                {
                    Z_Max = 1;
                }
                else if (this.TabSelection == ViewerTabSelection.WellPlate)
                {
                    // The well plate takes slices from all sub items, area uses the current well
                    // and area, and other tabs use the current well and field.
                    Z_Max = this.MeasurementSetting.Protocol.GetZStackSlicesFromAllSubItem();
                }
                else if (this.TabSelection == ViewerTabSelection.Area)
                {
                    Z_Max = this.MeasurementSetting.Protocol.GetZStackSlicesWellAreaIndex(W_Current, A_Current);
                }
                else
                {
                    Z_Max = this.MeasurementSetting.Protocol.GetZStackSlicesWellFieldIndex(W_Current, F_Current);
                }
            }
            
            // ZMax sets how many jobs Z-stack and 3D tabs run.
            cursor_local.ZMax = Z_Max;

            if (this.viewerMode == ViewerMode.Live)
            {
                if (this.MeasurementViewModel.RecordingMode == ERecordingMode.Plate
                    || this.MeasurementViewModel.RecordingMode == ERecordingMode.RecordingLive)
                {
                    if (this.MeasurementSetting.Protocol.SubItemKeyMode == ESubItemKeyMode.Area &&
                        MeasurementViewModel.CurrentAreaViewModel != null)
                    {
                        // The field index is offset by the area's start number; StartNumber 5 with
                        // FieldIndex 2 gives preview field 6.
                        cursor_local.PreviewFieldIndex = (MeasurementViewModel.CurrentAreaViewModel.StartNumber - 1) + cursor.FieldIndex;
                        cursor_local.PreviewWellIndex = null;
                    }
                    else if (this.MeasurementSetting.Protocol.SubItemKeyMode == ESubItemKeyMode.Well && MeasurementViewModel.CurrentWell != null)
                    {
                        // In well key mode the preview is keyed by the current well's number, not
                        // by a field.
                        cursor_local.PreviewFieldIndex = null;
                        cursor_local.PreviewWellIndex = MeasurementViewModel.CurrentWell.Number;
                    }
                }
                else
                {
                    cursor_local.PreviewFieldIndex = null;
                    cursor_local.PreviewWellIndex = null;
                }
            }
            else
            {
                // Outside live mode no preview index is set, so the cursor addresses stored data
                // only.
                cursor_local.PreviewFieldIndex = null;
                cursor_local.PreviewWellIndex = null;
            }

            return cursor_local;
        }

        public Tuple<Well,Area> GetCurrentWellAndArea()
        {
            // Uses a fresh snapshot, so the result follows the current cursor and settings.
            var cursor_local = this.MakeLocalImageCursor();
            return this.GetCurrentWellAndArea(cursor_local);
        }

        private Tuple<Well,Area> GetCurrentWellAndArea( ImageCursor cursor)
        {
            Well well;
            // When wells share one setting, that shared well is used regardless of the cursor's
            // well.
            if (!this.MeasurementSetting.Protocol.Wells.UsesSameSettingParWell)
            {
                // WellIndex is 1-based and defaults to 1; the enabled well's ArrayIndex then
                // selects the protocol well.
                well = this.MeasurementSetting.Protocol.Wells[this.ListEnabledWells[(cursor.WellIndex ?? 1) - 1].ArrayIndex];
            }
            else
            {
                well = this.MeasurementSetting.Protocol.Wells.SameSetting;
            }

            // AreaIndex is also 1-based with a default of 1, so a null index picks the first area.
            int idxArea = (cursor.AreaIndex ?? 1) - 1;
            var area = well.Areas[idxArea];

            return new Tuple<Well, Area>(well, area);
        }

        #endregion
    }
}
