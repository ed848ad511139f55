/*
 * Lets the viewer export measurement data. Two commands each open a settings dialog, then run
 * thumbnail creation or TIFF copying on a worker task while a modal progress dialog is shown; its
 * Cancel button cancels the task's token. Both commands fill their settings view models from the
 * current Measurement, including a map from image file paths to cursors that
 * GetFilePathForExportTiffImage builds from the selected tab and Z projection. A live-image
 * handler refreshes the channel histogram, updates the T/W/F/A/Z maxima and current indices, and
 * passes forced refreshes to the active tab's viewer. CheckDataBaseAccess sets enable flags from
 * the viewer mode, measurement status, tab and projection.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region sub

        #region CreateThumbnail

        public ICommand CreateImageThumbnailCommand
        {
            get
            {
                // The command is built lazily on first access and cached, so the handler below is
                // attached to SatusChanged only once.
                if (this.createImageThumbnailCommand == null)
                {
                    this.createImageThumbnailCommand = new DelegateCommand<string>(
                        this.CreateImageThumbnailExecute,
                        this.CreateImageThumbnailCommandCanExecute);

                    // CanExecute reads the recording mode, so a change in recording status has to
                    // re-raise CanExecuteChanged; otherwise bound buttons keep a stale enabled
                    // state.
                    this.MeasurementContextViewModel.RecordingMode.SatusChanged += delegate { this.createImageThumbnailCommand.RaiseCanExecuteChanged(); };
                }

                return this.createImageThumbnailCommand;
            }
        }

        /// <summary>
        /// Flow: stop autoplay, prepare the report folder, copy measurement settings into the
        /// settings view model, then show the settings dialog modally. Only if it returns true does
        /// a worker task run MakeThumnail while a progress dialog blocks the UI thread.
        /// </summary>
        private void CreateImageThumbnailExecute(string doesNotUse)
        {
            Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.OperationLog
            {
                Information = "Create Thumbnail",
            });
#pragma warning restore CS1591

            // Autoplay is stopped before the dialogs open, so the viewer cursor does not move
            // while the export paths are being taken from it.
            this.AutoPlayDispatcherTimer.Stop();

            // IsAnalysisEnabled picks between the recording's own ReportFolder and the
            // measurement-level report folder. The same choice is repeated below, so the folder
            // created here is the one the view model gets.
            if (!System.IO.Directory.Exists(this.IsAnalysisEnabled ? this.Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder))
            {
                System.IO.Directory.CreateDirectory(this.IsAnalysisEnabled ? this.Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder);
            }

            this.imageThumbnailSettingViewModel.ReportFolder = this.IsAnalysisEnabled ? this.Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder;
            this.imageThumbnailSettingViewModel.MeasurementFolder = this.Measurement.RecordingItems.ImageDatabase.SourceFolder;
            this.imageThumbnailSettingViewModel.FolderDividingMethod = this.Measurement.RecordingItems.ImageDatabase.ImageIndex.FolderDividingMethod;
            // Select(item => item).ToList() builds a new list. The dialog can then hold its own
            // list, but the channel objects in it are the same instances.
            this.imageThumbnailSettingViewModel.Channels = this.Measurement.Protocol.Imaging.Protocol.ChannelList.Select(item => item).ToList();

            // The flag is true only when the protocol has exactly one Z slice. A protocol with,
            // for example, 5 slices gives false.
            this.imageThumbnailSettingViewModel.IsOneZSlices = this.Measurement.Protocol.Imaging.Protocol.ZSetting.Slices == 1;

            // The current-image paths are taken only for the CurrentZImage option, and from the
            // option value held before the dialog opens.
            if (this.imageThumbnailSettingViewModel.ThumbnailFileOption == ThumbnailFileOptionEnum.CurrentZImage)
            {
                this.imageThumbnailSettingViewModel.CurrrentImageFromImageViewerFilePath = this.GetFilePathForExportTiffImage();
            }

            this.imageThumbnailSettingWindow = new Welbetor.LS.ICM.OperationWindowICM.Views.ImageThumbnailSettingWindow()
            {
                DataContext = imageThumbnailSettingViewModel
            };

            // The field holds the open window. The Closed handler sets it back to null, so a
            // non-null value means a settings window is open.
            this.imageThumbnailSettingWindow.Closed += imageThumbnailSettingWindow_Closed;

            // ShowDialog returns bool?. A null result is treated like false, so only an explicit
            // true (OK) starts the work.
            if (imageThumbnailSettingWindow.ShowDialog() ?? false)
            {
                {
                    CVMessageDialog msgDlg = new CVMessageDialog()
                    {
                        WorningLevel = CVMessageDialog.Level.Information,
                        Buttons = new[] { EDialogButton.Cancel },
                        Title = "Make Thumbnail",

                        IsCloseBoxEnabled = false,
                    };

                    // The Cancel button is the only button. Closing with it cancels this token,
                    // which is passed both to Task.Run and to MakeThumnail.
                    CancellationTokenSource tokenSource = new CancellationTokenSource();
                    msgDlg.ClosedCallbackDelegate = delegate (CVMessageDialog sender, EDialogButton selectedBtn)
                    {
                        if (selectedBtn == EDialogButton.Cancel)
                            tokenSource.Cancel();
                    };

                    // The work runs on a pool thread while msgDlg.ShowDialog() below blocks the UI
                    // thread in a modal loop. That loop can still process the Invoke in the
                    // finally block.
                    Task.Run(() =>
                    {
                        try
                        {
                            // The progress dialog is passed in so the thumbnail code can report to
                            // it. The token lets a Cancel press stop the work.
                            this.imageThumbnailSettingViewModel.MakeThumnail(msgDlg, tokenSource.Token,this.Measurement);
                        }
                        catch (OperationCanceledException)
                        {
                            Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.OperationLog
                            {
                                Information = "Create Thumbnail Operation Canceled.",
                            });
                        }
                        catch (Exception ex)
                        {
                            Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(new OperationLog
                            {
                                Information = ex.ToString(),
                                Kind = LogKind.Critical,
                            });
                        }
                        finally
                        {
                            // Closing has to run on the UI thread that owns the dialog. Invoke
                            // waits until that thread handles it, and closing ends the modal
                            // ShowDialog call on the UI side. IsLoaded guards the case where the
                            // user already closed it with Cancel.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (msgDlg.IsLoaded)
                                    msgDlg.Close();

                                msgDlg = null;
                            }));

                            // FromThread returns a dispatcher only if one was created on this pool
                            // thread during the work. Shutting it down stops that dispatcher
                            // before the thread returns to the pool.
                            var dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
                            if (dispatcher != null && !dispatcher.HasShutdownStarted)
                                dispatcher.InvokeShutdown();
                        }
                    }, tokenSource.Token);

                    msgDlg.ShowDialog();
                }
            }
        }

        private void imageThumbnailSettingWindow_Closed(object sender, EventArgs e)
        {
            this.imageThumbnailSettingWindow = null;
#pragma warning disable CS1591
        }

        /// <summary>
        /// Always false while a movie is being written. In the two result modes it is true on any
        /// tab except PastMap, Thumbnail and Measurement. On those tabs, and in other modes, it
        /// falls through to the live check: true only when a MeasurementViewModel exists, is Idle,
        /// and its recording mode is not Invalid. For example, result mode on the Thumbnail tab
        /// with an Idle, valid measurement still returns true.
        /// </summary>
        private bool CreateImageThumbnailCommandCanExecute(string parameter)
        {
            if (this.IsMovieWritingBusy) return false;

            if (this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline)
            {
                if (TabSelection != ViewerTabSelection.PastMap &&
                    TabSelection != ViewerTabSelection.Thumbnail &&
                    TabSelection != ViewerTabSelection.Measurement)
                {
                    return true;
                }
            }

            if (this.MeasurementViewModel != null && this.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle)
            {
                if (this.MeasurementViewModel.RecordingMode == ERecordingMode.Invalid)
                    return false;

                return true;
            }

            return false;
        }
        #endregion

        #region Copy image

        public ICommand ExportTiffFileCommand
        {
            get
            {
                if (this.exportTiffFileCommand == null)
                {
                    this.exportTiffFileCommand = new DelegateCommand<string>(
                        this.ExportTiffFileCommandExecute,
                        this.ExportTiffFileCommandCanExecute);
                }

                return this.exportTiffFileCommand;
            }
        }

        /// <summary>
        /// Follows the same dialog, worker-task and progress-dialog sequence as thumbnail creation.
        /// Here the image paths are always taken, and the user's compression parameter is passed
        /// along to CopyTiff.
        /// </summary>
        private void ExportTiffFileCommandExecute(string parameter)
        {
            Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.OperationLog
            {
                Information = "Export Copy Tiff Image",
            });
            this.imageTiffExportSettingViewModel.ReportFolder = this.IsAnalysisEnabled ? this.Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder;
            this.imageTiffExportSettingViewModel.Channels = this.Measurement.Protocol.Imaging.Protocol.ChannelList.Select(item => item).ToList();
            this.imageTiffExportSettingViewModel.RecordingItemsFolderName = this.Measurement.RecordingItemsFolderName;

            // Unlike the thumbnail command, the paths are taken here whatever option the dialog
            // later selects.
            this.imageTiffExportSettingViewModel.CurrrentImageFromImageViewerFilePath = this.GetFilePathForExportTiffImage();
            this.imageTiffExportSettingViewModel.ImageCompressParameter = this.MeasurementContextViewModel.SettingProvider.User.ImageCompressParameter;

            this.imageTiffExportSettingWindow = new Welbetor.LS.ICM.OperationWindowICM.Views.ImageTiffExportSettingWindow()
            {
                DataContext = imageTiffExportSettingViewModel
            };

            this.imageTiffExportSettingWindow.Closed += imageTiffExportSettingWindow_Closed;
            // Here the report folder is created after the window is built but still before it is
            // shown, so it exists whenever the dialog is open.
            if (!System.IO.Directory.Exists(this.IsAnalysisEnabled ? this.Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder))
            {
                System.IO.Directory.CreateDirectory(this.IsAnalysisEnabled ? this.Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder);
            }
            if (imageTiffExportSettingWindow.ShowDialog() ?? false)
            {
                CVMessageDialog msgDlg = new CVMessageDialog()
                {
                    WorningLevel = CVMessageDialog.Level.Information,
                    Buttons = new[] { EDialogButton.Cancel },
                    Title = "Tiff Copy",

                    IsCloseBoxEnabled = false,
                };
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                msgDlg.ClosedCallbackDelegate = delegate (CVMessageDialog sender, EDialogButton selectedBtn)
                {
                    if (selectedBtn == EDialogButton.Cancel)
                        tokenSource.Cancel();
                };
                Task.Run(() =>
                {
                    try
                    {
                        // The live cursor field is passed as it is, together with the viewer mode,
                        // so CopyTiff sees the current navigation position.
                        this.imageTiffExportSettingViewModel.CopyTiff(msgDlg, this.ViewerMode,cursor, tokenSource.Token,this.Measurement);
                    }
                    catch (OperationCanceledException)
                    {
                        Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.OperationLog
                        {
                            Information = "Export Copy Tiff Image Operation Canceled.",
                        });
                    }
                    catch (Exception ex)
                    {
                        Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(new OperationLog
                        {
                            Information = ex.ToString(),
                            Kind = LogKind.Critical,
                        });
                    }
                    finally
                    {
                        // Same teardown as the thumbnail task: close the progress dialog on the UI
                        // thread, then shut down any dispatcher created on this worker thread.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            if (msgDlg.IsLoaded)
                                msgDlg.Close();
                            msgDlg = null;
                        }));
                        var dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
                        if (dispatcher != null && !dispatcher.HasShutdownStarted)
                            dispatcher.InvokeShutdown();
                    }
                }, tokenSource.Token);

                // The message is set just before the modal call, because ShowDialog does not
                // return until the worker closes the dialog or Cancel is pressed.
                msgDlg.Message = "Copying Tiff file.";
                msgDlg.ShowDialog();
            }
        }

        private void imageTiffExportSettingWindow_Closed(object sender, EventArgs e)
        {
            this.imageTiffExportSettingWindow = null;
        }
        /// <summary>
        /// Result modes follow the same tab rule as thumbnails. In live Measurement mode, with
        /// MeasurementViewModel in Idle status, only the three Capture recording modes allow
        /// copying. The plain ZStack, TimeLapse and Immediate modes return false, and any other
        /// state also returns false.
        /// </summary>
        private bool ExportTiffFileCommandCanExecute(string parameter)
        {
            if (this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline)
            {
                if (TabSelection != ViewerTabSelection.PastMap &&
                    TabSelection != ViewerTabSelection.Measurement &&
                    TabSelection != ViewerTabSelection.Thumbnail)
                {
                    return true;
                }
            }

            if (this.ViewerMode == ViewerMode.Measurement && this.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle)
            {
                return (this.MeasurementViewModel.RecordingMode == ERecordingMode.CaptureZStack) ||
                    (this.MeasurementViewModel.RecordingMode == ERecordingMode.CaptureImmediate) ||
                    (this.MeasurementViewModel.RecordingMode == ERecordingMode.CaptureTimeLapse);
            }
            else
            {
                return false;
            }
        }



        #endregion
        //ImageJ書込時に全Z Slice検出に使用する
        public List<string> GetFilePathForImageJZSliceDetection()
        {
            // Only the keys are returned, so the order of the list follows the dictionary built by
            // GetFilePathForExportTiffImage.
            return this.GetFilePathForExportTiffImage().Keys.ToList();
        }

        /// <summary>
        /// Maps each image file to the cursor that selects it. The cursor starts as a copy of the
        /// current position and is then widened per tab. On tabs other than ImageView, Channel,
        /// ZStack, WellPlate and Area, neither lookup branch runs and the result is empty.
        /// </summary>
        private Dictionary<string, ImageCursor> GetFilePathForExportTiffImage()
        {
            List<string> imageFilePathList = new List<string>();
            List<ImageCursor> imageCursorList = new List<ImageCursor>();
            ImageCursor wkcursor = this.MakeLocalImageCursor();

            if (this.tabSelection == ViewerTabSelection.ImageView ||
                this.tabSelection == ViewerTabSelection.Channel ||
                this.tabSelection == ViewerTabSelection.Area ||
                this.tabSelection == ViewerTabSelection.WellPlate)
            {
                // With a Max or Sum projection shown, the Z index is cleared and the matching Mip
                // or Sum flag is set. Otherwise the cursor is pinned to the current Z slice with
                // both flags off.
                if (this.viewZImageType != ZImageType.None)
                {
                    wkcursor.Zindex = null;
                    wkcursor.Mip = this.viewZImageType == ZImageType.Max;
                    wkcursor.Sum = this.viewZImageType == ZImageType.Sum;
                }
                else
                {
                    wkcursor.Zindex = this.cursor.Zindex;
                    wkcursor.Mip = false;
                    wkcursor.Sum = false;
                }

                if (this.tabSelection == ViewerTabSelection.WellPlate)
                {
                    wkcursor.WellIndex = null;
                }
            }
            else if (this.tabSelection == ViewerTabSelection.ZStack)
            {
                // On the ZStack tab the Z index is cleared, while the projection flags stay as
                // MakeLocalImageCursor set them.
                if (this.tabSelection == ViewerTabSelection.ZStack)
                {
                    wkcursor.Zindex = null;
                }
            }

            if (this.tabSelection == ViewerTabSelection.ImageView ||
                this.tabSelection == ViewerTabSelection.Channel ||
                this.tabSelection == ViewerTabSelection.ZStack ||
                this.tabSelection == ViewerTabSelection.WellPlate)
            {
                // One query for the whole widened cursor. Every returned path is paired with the
                // same wkcursor instance, so all entries share one object.
                imageFilePathList = this.measurement.RecordingItems.ImageDatabase.ImageIndex.GetImageFileNames(wkcursor);
                foreach (var imagefilename in imageFilePathList)
                {
                    imageCursorList.Add(wkcursor);
                }
            }
            else if (this.tabSelection == ViewerTabSelection.Area)
            {
                // The Area tab queries once per field in AreaViewerViewModel.FieldIndexes, each
                // with its own clone. For example, fields {0, 2} returning 3 files each give 6
                // entries; the first three map to the clone with FieldIndex 0.
                foreach (var index in this.AreaViewerViewModel.FieldIndexes)
                {
                    ImageCursor wkcursor2 = wkcursor.Clone() as ImageCursor;
                    wkcursor2.FieldIndex = index;
                    List<string> filename = this.measurement.RecordingItems.ImageDatabase.ImageIndex.GetImageFileNames(wkcursor2);
                    imageFilePathList.AddRange(filename);

                    foreach (var item in filename)
                    {
                        imageCursorList.Add(wkcursor2);
                    }
                }
            }
            // The two lists stay index-aligned because one cursor is added per file name.
            // Dictionary.Add throws if the same path appears twice, so the paths are expected to
            // be unique across fields.
            var imagedic = new Dictionary<string, ImageCursor>();
            var number = 0;
            foreach (var image in imageFilePathList)
            {
                imagedic.Add(image, imageCursorList[number]);
                number += 1;
            }
            return imagedic;
        }

        /// <summary>
        /// Handles one live frame. It picks an image for the histogram, refreshes that channel's
        /// histogram, updates indices and maxima, stores the frame with DataUpdate, and then
        /// refreshes the active tab's viewer if the frame forces it.
        /// </summary>
        private void measurementPreviewData_LiveImageUpdated(object sender, ImageUpdateEventArg e)
        {
            YCVImage image;
            // Outside the ZStack tab, a Max or Sum projection shows the channel's MIP or Sum
            // image. Every other case uses the MIP image too, falling back to the raw frame when
            // no MIP exists yet.
            if (this.viewZImageType == ZImageType.Max && this.TabSelection != ViewerTabSelection.ZStack)
                image = this.MeasurementPreviewData.ChannelImageStacks[e.FootPrintCursor.CurrentChannel.Number].MipImage;
            else if (this.viewZImageType == ZImageType.Sum && this.TabSelection != ViewerTabSelection.ZStack)
                image = this.MeasurementPreviewData.ChannelImageStacks[e.FootPrintCursor.CurrentChannel.Number].SumImage;
            else
            {
                image = this.MeasurementPreviewData.ChannelImageStacks[e.FootPrintCursor.CurrentChannel.Number].MipImage;

                if(image == null)
                {
                    image = e.Image;
                }
            }

            // Single requires exactly one presentation parameter per channel number and throws
            // otherwise. This call is outside the try block below.
            ChannelImagePresentationParamViewModel channelImagePresentationParam = this.ChannelImagePresentationParams.Single(prm => prm.ChannelNumber == e.FootPrintCursor.CurrentChannel.Number);

            // The histogram is sized to the channel's UI width in pixels. With no image, null is
            // passed on to UpdateHistogramPlotPoints.
            Histogram histogram = image == null ? null : ImageHistogramMaker.MakeUIHistogram(image.data, (int)channelImagePresentationParam.UIWidth_pixel);
            channelImagePresentationParam.UpdateHistogramPlotPoints(histogram);

            // The maxima and current indices are updated before DataUpdate and the viewer refresh,
            // so those steps see this frame's position.
            this.SetIndexMax_LiveUpdate(e);

            this.DataUpdate(e.Image,e.FootPrintCursor);
            // Only the per-tab refresh is guarded. A failure there is logged as handled, with the
            // tab name, and does not stop later frames.
            try
            {
                if (e.FootPrintCursor.IsForceImageUpdate)
                {
                    if (this.tabSelection == ViewerTabSelection.ImageView)
                    {
                        LiveViewerViewModel.LiveImageUpdate(e.FootPrintCursor);
                    }
                    else if (this.tabSelection == ViewerTabSelection.ZStack)
                    {
                        ZstackViewerViewModel.LiveImageUpdate(e.FootPrintCursor);
                    }
                    else if (this.tabSelection == ViewerTabSelection.Channel)
                    {
                        ChannelViewerViewModel.LiveImageUpdate(e.FootPrintCursor);
                    }
                    else if (this.tabSelection == ViewerTabSelection.Area)
                    {
                        // The Area viewer is not refreshed during a CaptureTimeLapse recording,
                        // even when the frame forces an update.
                        if (this.MeasurementViewModel.RecordingMode != ERecordingMode.CaptureTimeLapse)
                            AreaViewerViewModel.LiveImageUpdate(e.FootPrintCursor);
                    }
                }
            }
            catch (Exception ex)
            {
                Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(new HandledException
                {
                    InnerException = ex,
                    Information = "LiveUpdate_" + this.tabSelection,
                });
            }
        }

        /// <summary>
        /// Z_Max is chosen by precedence. Soft focus takes the frame's Z count. A Z-stack recording
        /// takes the protocol's slice count for the well and field; the cursor leaves preview mode.
        /// Other cases set preview mode: TimeLapse takes the frame count, Snapshot or Immediate use
        /// 1, and anything else uses the current sub-item's slices, or the protocol's when there is
        /// no sub-item. Soft focus leaves IsPreviewMode unchanged.
        /// </summary>
        private void SetIndexMax_LiveUpdate(ImageUpdateEventArg e)
        {
            //Zスライス
            if (e.FootPrintCursor.IsSoftFocus)
            {
                this.Z_Max = e.FootPrintCursor.Z_Count;
            }
            else if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.CaptureZStack
                  || MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.ZStack)
            {
                // W_Current and F_Current are read here before this frame's values are copied into
                // them further down.
                this.Z_Max = MeasurementSetting.Protocol.GetZStackSlicesWellFieldIndex(W_Current, F_Current);
                cursor.IsPreviewMode = false;
            }
            else
            {
                if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.TimeLapse)
                {
                    this.Z_Max = e.FootPrintCursor.Z_Count;
                }
                else if (MeasurementContextViewModel.StackMode == StackMode.Snapshot ||
                         this.MeasurementViewModel.RecordingMode == ERecordingMode.Immediate)
                {
                    this.Z_Max = 1;
                }
                else
                {
                    MeasurementSettingSubItem protocolSub = MeasurementSetting.Protocol.GetCurrentSubItem();
                    if (protocolSub != null)
                        this.Z_Max = protocolSub.ZSetting.Slices;
                    else
                        this.Z_Max = MeasurementSetting.Protocol.ZSetting.Slices;
                }
                cursor.IsPreviewMode = true;
            }

            this.T_Max = e.FootPrintCursor.T;
            this.W_Max = e.FootPrintCursor.W_Count;
            this.F_Max = e.FootPrintCursor.F_Count;
            // The area maximum is the current well's area count only in the two Z-stack recording
            // modes; otherwise it is 1.
            if (this.MeasurementViewModel.RecordingMode == ERecordingMode.CaptureZStack
                || this.MeasurementViewModel.RecordingMode == ERecordingMode.ZStack)
            {
                this.A_Max = e.FootPrintCursor.CurrentWell.Areas.Count;
            }
            else
            {
                this.A_Max = 1;
            }

            // A change of area, well or time point clears the Area viewer's data. A change of
            // field or Z alone does not.
            if ((this.A_Current != e.FootPrintCursor.A) ||
                (this.W_Current != e.FootPrintCursor.W) ||
                (this.T_Current != e.FootPrintCursor.T))
            {
                if (this.A_Current != e.FootPrintCursor.A)
                {
                    this.A_Current = e.FootPrintCursor.A;
                }
                AreaViewerViewModel.AreaViewerDataClear();
            }
            this.W_Current = e.FootPrintCursor.W;
            this.F_Current = e.FootPrintCursor.F;
            this.T_Current = e.FootPrintCursor.T;
            this.Z_Current = e.FootPrintCursor.Z;

            //MaxをOverしないように調整
            if (this.Z_Current > this.Z_Max)
                this.Z_Current = this.Z_Max;

            return;
        }

        /// <summary>
        /// Sets the navigation enable flags and returns whether data access may go ahead. In
        /// Measurement mode, Idle, Ready or Aborting status enables access. The ZStack tab disables
        /// Z and MIP, a shown projection disables Z, and the WellPlate tab disables W.
        /// </summary>
        private bool CheckDataBaseAccess()
        {
            if (this.viewerMode == ViewerMode.Measurement)
            {
                if (this.MeasurementViewModel != null)
                {
                    if (this.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle ||
                        this.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Ready ||
                        this.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Aborting)
                    {
                        this.EnableDataBase = true;
                        this.EnableDataBaseF = true;
                        if (tabSelection == ViewerTabSelection.ZStack)
                        {
                            this.EnableDataBaseZ = false;
                            this.EnableDataBaseMIP = false;
                        }
                        else
                        {
                            if (this.viewZImageType != ZImageType.None)
                                this.EnableDataBaseZ = false;
                            else
                                this.EnableDataBaseZ = true;

                            this.EnableDataBaseMIP = true;
                        }
                        if (this.tabSelection == ViewerTabSelection.WellPlate)
                        {
                            this.EnableDataBaseW = false;
                        }
                        else
                        {
                            this.EnableDataBaseW = true;
                        }
                    }
                    else
                    {
                        // Any other live status disables everything except MIP outside the ZStack
                        // tab, and returns false without checking suppressBaseAccess.
                        this.EnableDataBase = false;
                        this.EnableDataBaseF = false;
                        this.EnableDataBaseZ = false;
                        if (tabSelection == ViewerTabSelection.ZStack)
                        {
                            this.EnableDataBaseMIP = false;
                        }
                        else
                        {
                            this.EnableDataBaseMIP = true;
                        }
                        this.EnableDataBaseW = false;
                        return false;
                    }
                }
                else
                {
                    // With no MeasurementViewModel, the F and W flags keep their previous values
                    // and false is returned.
                    this.EnableDataBase = false;
                    this.EnableDataBaseZ = false;
                    this.EnableDataBaseMIP = false;
                    return false;
                }
            }
            else
            {
                // Result modes follow the Idle rules, except that EnableDataBaseF is only set on
                // tabs other than WellPlate and keeps its previous value on WellPlate.
                this.EnableDataBase = true;
                if (tabSelection == ViewerTabSelection.ZStack)
                {
                    this.EnableDataBaseZ = false;
                    this.EnableDataBaseMIP = false;
                }
                else
                {
                    if (this.viewZImageType != ZImageType.None)
                        this.EnableDataBaseZ = false;
                    else
                        this.EnableDataBaseZ = true;

                    this.EnableDataBaseMIP = true;
                }
                if (this.tabSelection == ViewerTabSelection.WellPlate)
                {
                    this.EnableDataBaseW = false;
                }
                else
                {
                    this.EnableDataBaseW = true;
                    this.EnableDataBaseF = true;
                }
            }

            // The result reflects suppressBaseAccess only on paths that reach this point. The two
            // live-mode paths above have already returned false.
            return !this.suppressBaseAccess;
        }
        #endregion
    }
}
