/*
 * Exports the viewer's contents as movies, image thumbnails and copied TIFF files. The movie path
 * runs from CreateMovieCommandExecute, which prepares the output folder and image size from a test
 * capture, into CreateMovieAsync. That method steps T_Current through the time points from
 * MakeExpressTimePoints, waits until the image database and the three thumbnail charts are idle,
 * captures a frame and feeds it to a writer, splitting MP4 output into several files by
 * accumulated frame size. The thumbnail and TIFF commands fill a settings view model, show its
 * window modally, then run the work on a pool thread behind a modal progress dialog whose Cancel
 * button trips a CancellationToken. ImageExportSetting is shared, mutable state: its time range is
 * narrowed per output file and restored in CreateMovieAsync's finally block.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Primitive;
using System.Windows.Threading;
using System.Windows;
using PointF = System.Drawing.PointF;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Util;
using Microsoft.Win32;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.IO;
using System.Threading;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// Built once on first use, but each factory is a lambda, so F_Current, A_Current,
        /// Z_Current and the other fields are read when a writer is created (once per output file),
        /// not when the dictionary is built. When viewZImageType is not its default, Z index 0 is
        /// passed instead of Z_Current. ImageView, ZStack and Channel share the same field writer.
        /// The indexer at the call site throws KeyNotFoundException for a tab that is not one of
        /// these six keys.
        /// </summary>
        private Dictionary<ViewerTabSelection, Func<IMovieWriter>> CreateMovieDic => createMovieDic ??= new Dictionary<ViewerTabSelection, Func<IMovieWriter>>()
        {
            { ViewerTabSelection.ImageView, () => { return ReportMaker.CreateMovie_Field(W_Enabled_Current, F_Current, viewZImageType != default(ZImageType) ? 0 : Z_Current, viewZImageType, ImageExportSetting);} },
            { ViewerTabSelection.ZStack, () => { return ReportMaker.CreateMovie_Field(W_Enabled_Current, F_Current, viewZImageType != default(ZImageType) ? 0 : Z_Current, viewZImageType, ImageExportSetting); } },
            { ViewerTabSelection.Channel, () => { return ReportMaker.CreateMovie_Field(W_Enabled_Current, F_Current, viewZImageType != default(ZImageType) ? 0 : Z_Current, viewZImageType, ImageExportSetting); } },
            { ViewerTabSelection.Area, () => { return ReportMaker.CreateMovie_Area(W_Enabled_Current, A_Current, viewZImageType != default(ZImageType) ? 0 : Z_Current, viewZImageType, ImageExportSetting); } },
            { ViewerTabSelection.WellPlate, () => { return ReportMaker.CreateMovie_MicroPlate(F_Current, viewZImageType != default(ZImageType) ? 0 : Z_Current, viewZImageType, ImageExportSetting); } },
            { ViewerTabSelection.Thumbnail, () => { return ReportMaker.CreateMovie_Thumbnail(F_Current, viewZImageType != default(ZImageType) ? 0 : Z_Current, viewZImageType, ImageExportSetting); } },
        };
        private void CreateMovieCommandExecute(string doesNotUse)
        {            
            // The sequence is: stop auto-play, pick the output folder, size the frames from a test
            // capture, build the completion callback and progress dialog, start the async writer,
            // and then block in the dialog.
            Provider.Current.WriteLog(new OperationLog() { Information = "Create movie" });

            // ムービー出力中はタイマーを停止
            AutoPlayDispatcherTimer.Stop();

            // Output goes to the recording's report folder when analysis is enabled, otherwise to
            // the measurement report folder.
            ImageExportSetting.OutputFolder = IsAnalysisEnabled ? Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder;
            if (!Directory.Exists(ImageExportSetting.OutputFolder))
            {
                Directory.CreateDirectory(ImageExportSetting.OutputFolder);
            }
            
            // The test capture supplies the pixel width, height and bit depth before any writer
            // exists. A null capture aborts here, before the progress dialog or any file is
            // created.
            var captureTest = GetCaptureImage(ImageExportSetting.CaptureRange);
            if (captureTest is null)
            {
                MessageBox.Show(Resources.MSG_ViewerMode3_PlayStopErrorMSG, Resources.COMMON_MSG_Error);
                // ビットマップソースが取れなかったのでムービー出力は実行しない。
                return;
            }
            ImageExportSetting.ImageWidth = captureTest.PixelWidth;
            ImageExportSetting.ImageHeight = captureTest.PixelHeight;
            imageExportSetting.BitsPerPixel = captureTest.Format.BitsPerPixel;            

            // Runs from CreateMovieAsync's finally block, on the UI thread, because the async
            // method resumes on the dispatcher after each await. A false isSuccess covers both a
            // cancel and an exception. Every file name recorded so far is then deleted, including
            // a partly written one.
            Action<bool, List<FileInfo>> completedAct = (bool isSuccess, List<FileInfo> files) =>
            {
                AppModel.CurrentInstance.Experiment.UpdateReportFolder(Measurement);
                IsMovieWritingBusy = false;
                Application.Current.MainWindow!.Cursor = Cursors.Arrow;
                ((GalaSoft.MvvmLight.Command.RelayCommand<string>)createMovieCommand).RaiseCanExecuteChanged();
                var msg = Resources.MSG_ViewerMode3_MakeMovieMSG_Created;
                if (!isSuccess)
                {
                    msg = Resources.MSG_ViewerMode3_MakeMovieMSG_Canceled;
                    
                    // Output canceled. Remove output files.
                    files.ForEach(info =>
                    {
                        if (File.Exists(info.FullName))
                        {
                            File.Delete(info.FullName);
                        }
                    });
                }
                MessageBox.Show(Application.Current.MainWindow, msg, Resources.MSG_ViewerMode3_MakeMovie, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            };

            // The dialog shows progress through its Action property, which CreateMovieAsync
            // updates for each frame. Its only button is Cancel.
            CVMessageDialog msgdlg = new CVMessageDialog()
            {
                Title = Resources.MSG_ViewerMode3_MakeMovieErrorMSG,
                Message = Resources.MSG_ViewerMode3_Exception,
                Buttons = new EDialogButton[] { EDialogButton.Cancel },
                Owner = Application.Current.MainWindow,
                Topmost = true,
            };

            // The MP4 split threshold is in megabytes. CreateMovieAsync raises it to one frame's
            // size if it is smaller.
            var splitSize = AppModel.CurrentInstance.SettingProvider.CompatibleCV1000.SplitMP4RowMovieFileSize_MB.Value;

            // CreateMovieAsync runs synchronously up to its first await. That is where it attaches
            // the dialog's close callback. It then returns, and the frame loop continues on the
            // dispatcher while ShowDialog below runs its nested message loop.
            CreateMovieAsync(msgdlg, ImageExportSetting, CreateMovieDic[TabSelection!.Value], completedAct, splitSize);

            msgdlg.ShowDialog();                                    
        }

        /// <summary>
        /// This method is async void, so the caller gets control back at the first await and learns
        /// the outcome only through completedAct. The dialog is closed and completedAct is called
        /// exactly once, in the finally block.
        /// </summary>
        public async void CreateMovieAsync(CVMessageDialog msgdlg, ImageExportSetting setting, Func<IMovieWriter> writerCreator, Action<bool, List<FileInfo>> completedAct, double splitFileSizeMB)
        {
            // The closed callback ignores closes after isCompleted is set, so the finally block's
            // own Close() after a full run is not taken as a cancel.
            bool isCompleted = false;
            bool canselBtnPushed = false;
            msgdlg.ClosedCallbackDelegate =
                (sender, selectedBtn) =>
                {
                    if (isCompleted)
                    {
                        return;
                    }

                    // Both Cancel and the window's close button stop the frame loop. The flag is
                    // checked before each frame, so the frame in progress still finishes.
                    if (selectedBtn == EDialogButton.Cancel ||
                        selectedBtn == EDialogButton.Close)
                    {
                        canselBtnPushed = true;
                    }
                };            

            Func<int> getCount;

            // For MP4, each call to getCount adds one frame's size and returns floor(total /
            // split) as the file number. Example: with a 30 MB frame and a 100 MB split, totals of
            // 30, 60 and 90 give file 0; 120, 150 and 180 give file 1; 210 gives file 2. With a 20
            // MB split raised to 30, every frame gets its own file, numbered from 1.
            if (setting.FileFormat == MovieFileFormat.Mp4)
            {
                double totalFrameSizeMb = 0;

                // フレームサイズが分割するサイズより大きい場合は
                // 分割するサイズをフレームサイズに変更する。
                if (splitFileSizeMB < setting.FrameSizeMB)
                {
                    splitFileSizeMB = setting.FrameSizeMB;
                }

                getCount = () =>
                {
                    totalFrameSizeMb += setting.FrameSizeMB;
                    return (int)(Math.Floor(totalFrameSizeMb / splitFileSizeMB));
                };
            }
            else
            {                
                // Non-MP4 formats put every time point in file 0, so a single writer receives all
                // frames.
                getCount = () => 0;
            }

            // The time points are fetched before the range is narrowed below, so they come from
            // the user's full Start/End range.
            List<int> timePoints = MakeExpressTimePoints(setting);

            // These are saved because the group loop overwrites StartTimePoint and EndTimePoint.
            // The finally block restores them.
            int startTimePoint = setting.StartTimePoint;
            int endTimePoint = setting.EndTimePoint;
            List<FileInfo> movieFileInfos = new List<FileInfo>();

            // Dictionary.Add would throw on a repeated key. MakeExpressTimePoints never repeats a
            // point, because consecutive points differ by a ratio of at least 1.
            Dictionary<int, int> timePointFileDic = new Dictionary<int, int>(); // Key : TimePoint, Value : FileNum
            foreach (int timePoint in timePoints)
            {
                timePointFileDic.Add(timePoint, getCount());
            }

            // The grouping yields one group per file number, in ascending order, and each group
            // becomes one writer and one output file.
            var timePointFileGrouping = from pair in timePointFileDic
                                        orderby pair.Value
                                        group pair.Key by pair.Value into grouping
                                        select grouping;
            int writingFrameIndex = 0;
            int totalFrameCount = timePoints.Count();
            // The largest time point drives the progress text and the completion test after the
            // loops.
            int lastTimePoint = timePoints.Max();
            try
            {
                foreach (var grouping in timePointFileGrouping)
                {                    
                    // The setting's range is narrowed to this group's first and last time point
                    // before the writer is created from it.
                    setting.StartTimePoint = grouping.Min();
                    setting.EndTimePoint = grouping.Max();

                    // The writer is disposed at the end of each group, closing that file before
                    // the next group's writer is created.
                    using (var writer = writerCreator())
                    {
                        // FileName is read after the writer is created, so the recorded name is
                        // whatever the setting holds at that moment. These names are what
                        // completedAct deletes on cancel.
                        movieFileInfos.Add(new FileInfo(setting.FileName));

                        var timePointsInGroup = grouping.OrderBy(time => time);

                        foreach (int t in timePointsInGroup)
                        {
                            // The break leaves only this group. Later groups still create a writer
                            // and record a file name, then break at once.
                            if (canselBtnPushed)
                            {
                                break;
                            }
                            // Percent uses integer division after the pre-increment. Example: the
                            // 3rd of 12 frames shows 3 * 100 / 12 = 25%.
                            msgdlg.Action = $"T {t} / {lastTimePoint}  ({++writingFrameIndex * 100 / totalFrameCount}%)";

                            // Changing T_Current comes before the wait, so the capture below
                            // reflects this time point once the database and charts report idle.
                            T_Current = t;

                            // The polling runs on a pool thread so the UI thread stays free to
                            // load data. It checks every 100 ms at lowered priority, and the
                            // thread's original priority is put back before the thread returns to
                            // the pool.
                            await Task.Run(() =>
                            {
                                var currentThread = Thread.CurrentThread;
                                var currentPriority = currentThread.Priority;
                                currentThread.Priority = ThreadPriority.BelowNormal;

                                do
                                {
                                    Thread.Sleep(100);
                                } while (!(IsDataBaseCompleted &&
                                           MainViewModel.Current.ThumbnailChartViewModel1.IsBusy == false &&
                                           MainViewModel.Current.ThumbnailChartViewModel2.IsBusy == false &&
                                           MainViewModel.Current.ThumbnailChartViewModel3.IsBusy == false));

                                UIThreadUtil.DoEvents();
                                currentThread.Priority = currentPriority;
                            });

                            // A frame is captured only after the wait. Its DPI and pixel format
                            // are copied into the setting for each frame before it is handed to
                            // the writer.
                            var frame = BitmapFrame.Create(GetCaptureImage(setting.CaptureRange));
                            setting.DpiX = frame.DpiX;
                            setting.DpiY = frame.DpiY;
                            setting.Format = frame.Format;
                            AddMovieFrame(frame, writer);
                        }
                    }
                }

                // The run counts as complete only if the last time point written equals the
                // largest one. A cancel or an early exception leaves T_Current lower, so
                // completedAct gets false.
                if (T_Current == lastTimePoint)
                {
                    isCompleted = true;
                }
            }
            catch (Exception ex)
            {
                var msg = string.Empty;
                MessageBoxImage img = MessageBoxImage.Asterisk;
                if (ex != null)
                {
                    msg = Resources.MSG_ViewerMode3_Error1;
                    msg += ex.Message;
                    img = MessageBoxImage.Hand;
                }

                Provider.Current.WriteLog(new HandledException() { Information = GetType().Name, InnerException = ex });
                // The error box is owned by the progress dialog so it appears above it. The
                // finally block then closes the dialog and reports failure.
                MessageBox.Show(msgdlg, msg, Resources.MSG_ViewerMode3_MakeMovie, MessageBoxButton.OK, img);
            }
            finally
            {
                // Restoring the range here means the caller's Start/End survive a cancel or an
                // exception as well.
                setting.StartTimePoint = startTimePoint;
                setting.EndTimePoint = endTimePoint;
                msgdlg.Close();
                completedAct(isCompleted, movieFileInfos);
            }
        }

        /// <summary>
        /// Without express mode, this returns every time point from StartTimePoint to EndTimePoint
        /// inclusive. With express mode, it picks Express evenly spaced points, rounded to the
        /// nearest integer. Example: Start 1, End 10, Express 4 gives length 10 and ratio 2.5, so
        /// (int)(2.5·i + 1.5) yields 1, 4, 6 and 9.
        /// </summary>
        public static List<int> MakeExpressTimePoints(ImageExportSetting setting)
        {
            var length = setting.EndTimePoint - setting.StartTimePoint + 1;

            if (!setting.IsExpressModeSelected)
            {
                return Enumerable.Range(setting.StartTimePoint, length).ToList();
            }

            // An Express value larger than the range is clamped to the range length. The ratio is
            // then 1, and every time point is returned.
            var express = setting.Express <= length ? setting.Express : length;

            var ratio = (double)length / express;

            var expressTimePoints = new List<int>();

            for (int i = 0; i < express; i++)
            {
                var timePoint = (int)(ratio * i + setting.StartTimePoint + 0.5);
                expressTimePoints.Add(timePoint);
            }

            return expressTimePoints;
        }

        /// <summary>
        /// The button is disabled while a movie is being written. In result viewing modes it is
        /// enabled on any tab except PastMap and Measurement. Otherwise it needs an idle
        /// measurement with a determined recording mode.
        /// </summary>
        private bool CreateMovieCommandCanExecute(string parameter)
        {
            if (IsMovieWritingBusy)
            {
                return false;
            }
            if ((ViewerMode == ViewerMode.MeasurementResult || ViewerMode == ViewerMode.MeasurementResultOffline) &&
                !(TabSelection == ViewerTabSelection.PastMap || TabSelection == ViewerTabSelection.Measurement))
            {
                return true;
            }
            // The property pattern also yields false when MeasurementViewModel is null.
            return MeasurementViewModel is { MeasurementStatus: Model.Models.EMeasurementStatus.Idle, RecordingMode: not Model.Models.ERecordingMode.Undetermined };
        }
        public void UpdateCameraParams()
        {
            UpdateMeasurementSetting();
        }

        #region ImageThumbnailCommand

        public Window BindedWindow { get; set; }

        /// <summary>
        /// The command is created lazily, and the recording-mode subscription is attached only on
        /// that first get, so it is added once per instance.
        /// </summary>
        public ICommand CreateImageThumbnailCommand
        {
            get
            {
                if (createImageThumbnailCommand == null)
                {
                    createImageThumbnailCommand = new DelegateCommand<string>(CreateImageThumbnailExecute, CreateImageThumbnailCommandCanExecute);
                    MeasurementContextViewModel.RecordingMode.SatusChanged += (sender, arg) =>
                    {
                        ((GalaSoft.MvvmLight.Command.RelayCommand<string>)createImageThumbnailCommand).RaiseCanExecuteChanged();
                    };
                }
                return createImageThumbnailCommand;
            }
        }
        /// <summary>
        /// Same pattern as the TIFF export: fill the settings view model, show its window modally,
        /// then run MakeThumnail on a pool thread while a cancel-only progress dialog blocks the
        /// UI.
        /// </summary>
        private void CreateImageThumbnailExecute(string doesNotUse)
        {
            Provider.Current.WriteLog(new OperationLog() { Information = "Create Thumbnail" });
            // Thumbnailウィンドウ出力中はタイマーを停止
            AutoPlayDispatcherTimer.Stop();

            var reportFolder = IsAnalysisEnabled ? Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder;
            if (!Directory.Exists(reportFolder))
            {
                Directory.CreateDirectory(reportFolder);
            }
            
            // The report folder is recomputed here with the same condition as reportFolder above.
            imageThumbnailSettingViewModel.ReportFolder = IsAnalysisEnabled ? Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder;
            imageThumbnailSettingViewModel.MeasurementFolder = Measurement.RecordingItems.ImageDatabase.SourceFolder;
            imageThumbnailSettingViewModel.FolderDividingMethod = Measurement.RecordingItems.ImageDatabase.ImageIndex.FolderDividingMethod;
            imageThumbnailSettingViewModel.Channels = new List<Channel>(Measurement.Protocol.Imaging.Protocol.ChannelList.Select(item => item));
            imageThumbnailSettingViewModel.IsOneZSlices = (Measurement.Protocol.Imaging.Protocol.ZSetting.Slices == 1);

            // The viewer's current image path is supplied only when the thumbnail option asks for
            // the current image.
            if (imageThumbnailSettingViewModel.ThumbnailFileOption == EThumbnailFileOption.CurrentImage)
            {
                imageThumbnailSettingViewModel.CurrrentImageFromImageViewerFilePath = GetFilePathForExportTiffImage();
            }

            imageThumbnailSettingWindow = new ImageThumbnailSettingWindow();
            imageThumbnailSettingWindow.DataContext = imageThumbnailSettingViewModel;
            imageThumbnailSettingWindow.Closed += imageThumbnailSettingWindow_Closed;

            // A null or false dialog result means the settings window was dismissed, so nothing is
            // generated.
            var result = imageThumbnailSettingWindow.ShowDialog();
            if (result is null or false)
            {
                return;
            }

            var msgDlg = new CVMessageDialog
            {
                WorningLevel = CVMessageDialog.Level.Information,
                Buttons = new EDialogButton[] { EDialogButton.Cancel },
                Title = "Make Thumbnail",
                IsCloseBoxEnabled = false
            };
            // Pressing Cancel in the progress dialog cancels the token. Stopping is then up to
            // MakeThumnail, and a cancellation it raises is logged as a normal cancel.
            var tokenSource = new CancellationTokenSource();
            msgDlg.ClosedCallbackDelegate = (sender, selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    tokenSource.Cancel();
                }
            };
            // The token is also passed to Task.Run itself. The worker does not wait for the
            // dialog, and any exception is logged rather than rethrown.
            Task.Run(() =>
            {
                try
                {
                    imageThumbnailSettingViewModel.MakeThumnail(msgDlg, tokenSource.Token, Measurement);
                }
                catch (OperationCanceledException)
                {
                    Provider.Current.WriteLog(new OperationLog() { Information = "Create Thumbnail Operation Canceled." });
                }
                catch (Exception e)
                {
                    Provider.Current.WriteLog(new OperationLog() { Information = e.ToString(), Kind = LogKind.Error });
                }
                finally
                {
                    // The dialog belongs to the UI thread, so it is closed through the application
                    // dispatcher. IsLoaded skips the Close() when the user already closed it with
                    // Cancel.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // ダイアログが閉じていない場合があるため、明示的に閉じます。
                        if (msgDlg.IsLoaded)
                        {
                            msgDlg.Close();
                        }
                        msgDlg = null;
                    });
                    // Dispatcherのシャットダウンを明示的に実施して終了できないスレッドを終了できるようにします。
                    var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                    if (dispatcher != null && !dispatcher.HasShutdownStarted)
                    {
                        dispatcher.InvokeShutdown();
                    }
                }
            }, tokenSource.Token);
            // ShowDialog blocks the UI thread until the worker's finally block closes the dialog
            // or the user cancels.
            msgDlg.ShowDialog();
        }
        private void imageThumbnailSettingWindow_Closed(object sender, EventArgs e)
        {
            imageThumbnailSettingWindow = null;
        }

        /// <summary>
        /// Same rules as the movie command, except that in result modes the Thumbnail tab is also
        /// excluded.
        /// </summary>
        private bool CreateImageThumbnailCommandCanExecute(string parameter)
        {
            if (IsMovieWritingBusy)
            {
                return false;
            }
            if ((ViewerMode == ViewerMode.MeasurementResult || ViewerMode == ViewerMode.MeasurementResultOffline) &&
                !(TabSelection == ViewerTabSelection.PastMap || TabSelection == ViewerTabSelection.Thumbnail || TabSelection == ViewerTabSelection.Measurement))
            {
                return true;
            }
            return MeasurementViewModel is { MeasurementStatus: Model.Models.EMeasurementStatus.Idle, RecordingMode: not Model.Models.ERecordingMode.Undetermined };
        }
        #endregion
        #region ExportMicoroscopeSnapShotCommand

        public ICommand ExportTiffFileCommand
        {
            get
            {
                if (exportTiffFileCommand == null)
                {
                    exportTiffFileCommand = new DelegateCommand<string>(ExportTiffFileCommandExecute, ExportTiffFileCommandCanExecute);
                }
                return exportTiffFileCommand;
            }
        }
        /// <summary>
        /// Export flow: fill the TIFF settings view model, make sure the report folder exists, show
        /// the settings window, then copy on a pool thread behind a cancel-only progress dialog.
        /// </summary>
        private void ExportTiffFileCommandExecute(string parameter)
        {
            Provider.Current.WriteLog(new OperationLog() { Information = "Export Copy Tiff Image" });

            imageTiffExportSettingViewModel.ReportFolder = IsAnalysisEnabled ? Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder;
            imageTiffExportSettingViewModel.Channels = new List<Channel>(Measurement.Protocol.Imaging.Protocol.ChannelList.Select(item => item));
            imageTiffExportSettingViewModel.RecordingItemsFolderName = Measurement.RecordingItemsFolderName;
            imageTiffExportSettingViewModel.CurrrentImageFromImageViewerFilePath = GetFilePathForExportTiffImage();
            imageTiffExportSettingViewModel.ImageCompressParameter = MeasurementContextViewModel.SettingProvider.User.ImageCompressParameter;
            
            imageTiffExportSettingWindow = new ImageTiffExportSettingWindow();
            imageTiffExportSettingWindow.DataContext = imageTiffExportSettingViewModel;
            imageTiffExportSettingWindow.Closed += imageTiffExportSettingWindow_Closed;

            var reportFolder = IsAnalysisEnabled ? Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder;
            if (!Directory.Exists(reportFolder))
            {
                Directory.CreateDirectory(reportFolder);
            }

            var result = imageTiffExportSettingWindow.ShowDialog();
            if (result is null or false)
            {
                return;
            }

            var msgDlg = new CVMessageDialog
            {
                WorningLevel = CVMessageDialog.Level.Information,
                Buttons = new EDialogButton[] { EDialogButton.Cancel },
                Title = "Tiff Copy",
                IsCloseBoxEnabled = false
            };
            var tokenSource = new CancellationTokenSource();
            msgDlg.ClosedCallbackDelegate = (sender, selectedBtn) =>
            {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    tokenSource.Cancel();
                }
            };
            // A failure is captured in this closure variable so the UI thread can show it once
            // ShowDialog returns. A cancellation is only logged and leaves it null.
            Exception exception = null;
            Task.Run(() =>
            {
                try
                {
                    imageTiffExportSettingViewModel.CopyTiff(msgDlg, ViewerMode, cursor, tokenSource.Token, Measurement);
                }
                catch (OperationCanceledException)
                {
                    Provider.Current.WriteLog(new OperationLog() { Information = "Export Copy Tiff Image Operation Canceled." });
                }
                catch (Exception e)
                {
                    exception = e;
                    Provider.Current.WriteLog(new OperationLog() { Information = e.ToString(), Kind = LogKind.Error });
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // ダイアログが閉じていない場合があるため、明示的に閉じます。
                        if (msgDlg.IsLoaded)
                        {
                            msgDlg.Close();
                        }
                        msgDlg = null;
                    });
                    // Dispatcherのシャットダウンを明示的に実施して終了できないスレッドを終了できるようにします。
                    var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                    if (dispatcher != null && !dispatcher.HasShutdownStarted)
                    {
                        dispatcher.InvokeShutdown();
                    }
                }
            }, tokenSource.Token);
            // The message is set after the task starts but before ShowDialog, so it is in place
            // when the dialog first appears.
            msgDlg.Message = "Copying Tiff file.";
            msgDlg.ShowDialog();
            if (exception != null)
            {
                MessageBox.Show(Application.Current.MainWindow, exception.Message, Resources.COMMON_MSG_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void imageTiffExportSettingWindow_Closed(object sender, EventArgs e)
        {
            imageTiffExportSettingWindow = null;
        }

        /// <summary>
        /// Unlike the other two export commands, this one does not check IsMovieWritingBusy. In
        /// Preview mode it needs an idle measurement in Single, Rec or AutoFocus recording mode.
        /// </summary>
        private bool ExportTiffFileCommandCanExecute(string parameter)
        {
            if ((ViewerMode == ViewerMode.MeasurementResult||ViewerMode==ViewerMode.MeasurementResultOffline) &&
                !(TabSelection == ViewerTabSelection.PastMap || TabSelection == ViewerTabSelection.Thumbnail||TabSelection==ViewerTabSelection.Measurement))
            {
                return true;
            }
            if (ViewerMode == ViewerMode.Preview &&
                MeasurementViewModel.MeasurementStatus == Model.Models.EMeasurementStatus.Idle &&
                (MeasurementViewModel.RecordingMode == Model.Models.ERecordingMode.Single ||
                 MeasurementViewModel.RecordingMode == Model.Models.ERecordingMode.Rec ||
                 MeasurementViewModel.RecordingMode == Model.Models.ERecordingMode.AutoFocus))
            {
                return true;
            }
            return false;
        }
        #endregion
    }
    
}
