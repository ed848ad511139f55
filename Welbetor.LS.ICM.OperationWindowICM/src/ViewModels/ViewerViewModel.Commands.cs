/*
 * Drives the viewer window's commands and view state: tab switching, window teardown, report and
 * analysis availability, timed auto-play, per-tab tool operations, image and chart capture and
 * export, and movie frame encoding. Tab changes set TabSelection, and the tool, can-execute and
 * save lookups all key on that value, so every command follows whichever sub-viewer is showing.
 * Auto-play runs on a single DispatcherTimer wired when AutoPlayCommand is first read, and
 * AutoPlaySpeed and Interval retune that same timer. Saving an image first sets the output folder,
 * then captures a bitmap through delegates or the main window, then passes it to ReportMaker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel
    {
        public void TabSelectionChangedProcess(int selectedIndex)
        {
            // Indexes 0 to 8 follow the tab order; any other index, including a negative one,
            // falls back to ImageView.
            if (selectedIndex == 0) TabSelection = ViewerTabSelection.ImageView;
            else if (selectedIndex == 1) TabSelection = ViewerTabSelection.ZStack;
            else if (selectedIndex == 2) TabSelection = ViewerTabSelection.Channel;
            else if (selectedIndex == 3) TabSelection = ViewerTabSelection.Area;
            else if (selectedIndex == 4) TabSelection = ViewerTabSelection.WellPlate;
            else if (selectedIndex == 5) TabSelection = ViewerTabSelection.ThreeD;
            else if (selectedIndex == 6) TabSelection = ViewerTabSelection.Thumbnail;
            else if (selectedIndex == 7) TabSelection = ViewerTabSelection.PastMap;
            else if (selectedIndex == 8) TabSelection = ViewerTabSelection.Measurement;
            else TabSelection = ViewerTabSelection.ImageView;

            // Branches on the tabSelection field rather than the TabSelection property.
            if (this.tabSelection == ViewerTabSelection.ImageView)
            {
                // Returning to the image view clears the live viewer's object data and resets its
                // zoom to 1:1 on both axes.
                this.LiveViewerViewModel.ObjectDataReset();
                LiveViewerViewModel.ScaleX = 1.0;
                LiveViewerViewModel.ScaleY = 1.0;
            }

            // The Area tab shows the area controls and hides the field controls and the feature
            // table; every other tab does the reverse.
            if (this.tabSelection == ViewerTabSelection.Area)
            {
                this.AreaVisibility = Visibility.Visible;
                this.FieldVisibility = Visibility.Collapsed;
                this.VisibilityChangedFeatureTable(false);
            }
            else
            {
                this.AreaVisibility = Visibility.Collapsed;
                this.FieldVisibility = Visibility.Visible;
                this.VisibilityChangedFeatureTable(true);
            }

            // When wells do not share one setting, area and field limits can differ per well, so
            // the maxima are recomputed for the current well.
            if (!measurement.ImagingProtocol.Protocol.Wells.UsesSameSettingParWell)
            {
                UpdateAreasFieldsMaxOnCurrentWell();
            }

            // Runs on every tab change, after the visibility and limit updates above.
            DataBaseAccess();
        }

        public void WindowCloseProcess()
        {
            // Each sub-viewer is told the window is closing before the event handlers below are
            // detached.
            ZstackViewerViewModel.CloseingViewerWindow();
            LiveViewerViewModel.CloseingViewerWindow();
            ChannelViewerViewModel.CloseingViewerWindow();
            AreaViewerViewModel.CloseingViewerWindow();
            WellPlateViewerViewModel.CloseingViewerWindow();

            if (this.measurementPreviewData != null)
            {
                // Detaching these handlers stops the longer-lived measurement objects from calling
                // back into this view model after close.
                this.measurementPreviewData.LiveImageUpdated -= this.measurementPreviewData_LiveImageUpdated;
            }

            if (this.measurementContextViewModel != null)
            {
                this.measurementContextViewModel.SampleContainerSelected -= this.measurementContextViewModel_SampleContainerSelected;
            }

            if (this.MeasurementViewModel != null)
            {
                this.MeasurementViewModel.MeasurementStatusChanged -= this.measurementViewModel_MeasurementStatusChanged;
                this.MeasurementViewModel.MeasurementSettingReloaded -= this.measurementViewModel_MeasurementSettingReloaded;
                this.MeasurementViewModel.CalibRatioChanged -= value_CalibRatioChanged;
                // ChannelRegisted carries three subscribers: this view model, the channel viewer
                // and the live viewer, and each is removed separately.
                this.MeasurementViewModel.ChannelRegisted -= ChannelRegisted;
                this.MeasurementViewModel.ChannelRegisted -= ChannelViewerViewModel.ChannelRegisted;
                this.MeasurementViewModel.ChannelRegisted -= LiveViewerViewModel.ChannelRegisted;
            }

            if (this.LiveViewerViewModel != null)
            {
                // The same InfoImageMouseChanged handler is shared by all five sub-viewers, so it
                // is removed from each one.
                this.LiveViewerViewModel.InfoImageMouseChanged -= EachTabViewer_InfoImageMouseChanged;
            }

            if (this.ZstackViewerViewModel != null)
            {
                this.ZstackViewerViewModel.InfoImageMouseChanged -= EachTabViewer_InfoImageMouseChanged;
            }

            if (this.ChannelViewerViewModel != null)
            {
                this.ChannelViewerViewModel.InfoImageMouseChanged -= EachTabViewer_InfoImageMouseChanged;
            }

            if (this.AreaViewerViewModel != null)
            {
                this.AreaViewerViewModel.InfoImageMouseChanged -= EachTabViewer_InfoImageMouseChanged;
            }

            if (this.WellPlateViewerViewModel != null)
            {
                this.WellPlateViewerViewModel.InfoImageMouseChanged -= EachTabViewer_InfoImageMouseChanged;
            }
        }




        public ViewerIndex ViewerIndex
        {
            get
            {
                return viewerIndex;
            }
            set
            {
                viewerIndex = value;
                RaisePropertyChanged("ViewerIndex");
            }
        }

        public ImageExportSettingViewModel ImageExportSettingViewModel
        {
            get
            {
                // Built once on first read; TotalTimePointCount uses LastTimePoint when it has a
                // value and t_Max otherwise, and is not refreshed later.
                if (imageExportSettingViewModel == null)
                {
                    imageExportSettingViewModel = new ImageExportSettingViewModel()
                    {
                        Source = ImageExportSetting,
                        MeasurementContextViewModel = MeasurementContextViewModel,
                        TotalTimePointCount = MeasurementContextViewModel.LastTimePoint ?? t_Max,
                    };
                }
                return imageExportSettingViewModel;
            }
        }

        public ImageExportSetting ImageExportSetting
        {
            get
            {
                return imageExportSetting;
            }
        }

        public ReportMaker ReportMaker
        {
            get
            {
                return reportMaker;
            }
            set
            {
                reportMaker = value;
            }
        }

        public bool CanReportData
        {
            get
            {
                return canReportData;
            }
            set
            {
                canReportData = value;
                RaisePropertyChanged("CanReportData");
            }
        }

        public bool CanAnalysisData
        {
            get
            {
                return canAnalysisData;
            }
            set
            {
                canAnalysisData = value;
                RaisePropertyChanged("CanAnalysisData");
            }
        }


        public void UpdateReportPropertry(string reportFolder)
        {
            this.ImageExportSetting.OutputFolder = reportFolder;

            // Reporting needs the measurement to be Idle and a non-empty folder; for example a
            // folder of "" gives false whatever the status.
            this.CanReportData = (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle) && reportFolder != null && reportFolder != "";
            // Analysis additionally needs a Measurement whose RecordingItems has a
            // FeatureDataBase, so it can only be true when CanReportData is true.
            this.CanAnalysisData = this.CanReportData && (reportFolder != null) && (Measurement != null) && (Measurement.RecordingItems != null) && (Measurement.RecordingItems.FeatureDataBase != null) && (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle);
        }

        /// <summary>
        /// Play/TimeLapseCommand
        /// </summary>
        public ICommand AutoPlayCommand
        {
            get
            {
                // The Tick handler and the 1000 ms default interval are set inside this null
                // check, so they are attached only once, together with the command.
                if (autoPlayCommand == null)
                {
                    autoPlayCommand = new DelegateCommand<string>(AutoPlayCommandExecute, AutoPlayCommandCanExecute);
                    AutoPlayDispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
                    // 1000 ms matches the interval that AutoPlaySpeed 1 sets.
                    AutoPlayDispatcherTimer.Interval = TimeSpan.FromMilliseconds(1000);
                }
                return autoPlayCommand;
            }
        }

        private void AutoPlayCommandExecute(string parameter)
        {
            string para = parameter.ToString();
           
            // Start and Stop only control the timer; Begin and End stop playback and jump the
            // active dimension to its bound; Speed steps the playback rate.
            switch (para)
            {
                case "Start":
                    AutoPlayDispatcherTimer.Start();
                    break;

                case "Stop":
                    AutoPlayDispatcherTimer.Stop();
                    break;
                case "Begin":
                case "End":
                    AutoPlayDispatcherTimer.Stop();
                    // Only the dimension named by ViewerIndex is moved; for example "End" with
                    // ViewerIndex.T sets T_Current to T_Max.
                    if (ViewerIndex == ViewerIndex.A)
                    {
                        A_Current = para == "Begin" ? A_Min : A_Max;
                    }
                    else if (ViewerIndex == ViewerIndex.F)
                    {
                        F_Current = para == "Begin" ? F_Min : F_Max;
                    }
                    else if (ViewerIndex == ViewerIndex.T)
                    {
                        T_Current = para == "Begin" ? T_Min : T_Max;
                    }
                    else if (ViewerIndex == ViewerIndex.W)
                    {
                        W_Current = para == "Begin" ? W_Min : W_Max;
                    }
                    else if (ViewerIndex == ViewerIndex.Z)
                    {
                        Z_Current = para == "Begin" ? Z_Min : Z_Max;
                    }
                    break;

                ///Button speed
                case "Speed":
                    // Each press adds one, and the setter wraps 5 back to 1, so speed cycles 1, 2,
                    // 3, 4, 1.
                    AutoPlaySpeed = AutoPlaySpeed + 1;
                    break;
            }
        }


        private bool AutoPlayCommandCanExecute(string parameter)
        {
            // Auto-play is allowed only while the measurement is idle, paused or recording-idle,
            // and never when there is no MeasurementViewModel.
            if (this.MeasurementViewModel != null)
            {
                return this.MeasurementViewModel.MeasurementStatus.IsIdleOrPausedOrRecordingIdle();
            }
            return false;
        }

        /// <summary>
        /// AutoPlayDispatcherTimer
        /// </summary>
        public DispatcherTimer AutoPlayDispatcherTimer
        {
            get { return autoDispatcherTimer; }
            set { autoDispatcherTimer = value; }
        }

        /// <summary>
        /// IsRepeate
        /// </summary>
        public bool IsAutoPlayRepeate
        {
            get
            {
                return isRepeate;
            }
            set
            {
                isRepeate = value;
                RaisePropertyChanged("IsAutoPlayRepeate");
            }
        }

        public int AutoPlaySpeed
        {
            get { return speed; }
            set
            {
                speed = value;
                // Any value of 5 or more is reset to 1 before the interval is chosen.
                if (speed >= 5)
                {
                    speed = 1;
                }
                // Each step halves the tick interval: 1 gives 1000 ms, 2 gives 500 ms, 3 gives 250
                // ms, and any other value below 5, including 4, gives 125 ms.
                if (speed == 1)
                {
                    this.Interval = 1000;
                }
                else if (speed == 2)
                {
                    this.Interval = 500;
                }
                else if (speed == 3)
                {
                    this.Interval = 250;
                } 
                else
                {
                    this.Interval = 125;
                }
                RaisePropertyChanged("AutoPlaySpeed");
            }
        }

        /// <summary>
        /// Interval
        /// </summary>
        public int Interval
        {
            get
            {
                return interval;
            }
            set
            {
                interval = value;
                // Writing Interval also retunes the shared timer, so a speed change takes effect
                // on the next tick even while playing.
                AutoPlayDispatcherTimer.Interval = TimeSpan.FromMilliseconds(value);
            }
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Ticks are ignored until database access reports completion, so playback waits for
            // data without stopping the timer.
            if (!this.IsDataBaseCompleted)
            {
                return;
            }
            // Each tick advances the dimension chosen by ViewerIndex by one step; other dimensions
            // are untouched.
            if (ViewerIndex == ViewerIndex.A)
            {
                // At or beyond the maximum, repeat mode wraps to the minimum and otherwise the
                // timer stops; for example T_Current 3 with T_Max 3 and repeat on becomes T_Min.
                if ((A_Current) >= (A_Max))
                {
                    if (IsAutoPlayRepeate)
                    {
                        A_Current = A_Min;
                    }
                    else
                    {
                        AutoPlayDispatcherTimer.Stop();
                    }
                }
                else
                {
                    A_Current++;
                }
            }
            else if (ViewerIndex == ViewerIndex.F)
            {
                if ((F_Current) >= (F_Max))
                {
                    if (IsAutoPlayRepeate)
                    {
                        F_Current = F_Min;
                    }
                    else
                    {
                        AutoPlayDispatcherTimer.Stop();
                    }
                }
                else
                {
                    F_Current++;
                }
            }
            else if (ViewerIndex == ViewerIndex.T)
            {
                if ((T_Current) >= (T_Max))
                {
                    if (IsAutoPlayRepeate)
                    {
                        T_Current = T_Min;
                    }
                    else
                    {
                        AutoPlayDispatcherTimer.Stop();
                    }
                }
                else
                {
                    T_Current++;
                }
            }
            else if (ViewerIndex == ViewerIndex.W)
            {
                if ((W_Current) >= (W_Max))
                {
                    if (IsAutoPlayRepeate)
                    {
                        W_Current = W_Min;
                    }
                    else
                    {
                        AutoPlayDispatcherTimer.Stop();
                    }
                }
                else
                {
                    W_Current++;
                }
            }
            else if (ViewerIndex == ViewerIndex.Z)
            {
                if ((Z_Current) >= (Z_Max))
                {
                    if (IsAutoPlayRepeate)
                    {
                        Z_Current = Z_Min;
                    }
                    else
                    {
                        AutoPlayDispatcherTimer.Stop();
                    }
                }
                else
                {
                    Z_Current++;
                }
            }
            return;

        }




        public ICommand ToolOperationCommand
        {
            get
            {
                if (toolOperationCommand == null)
                {
                    toolOperationCommand = new DelegateCommand<string>(
                        ToolOperationCommandExecute,
                        ToolOperationCommandCanExecute
                    );

                }
                return toolOperationCommand;
            }
        }

        public bool VisibleAddCellSamplingPosition
        {
            get
            {
                // Computed on every read with no setter, so UpdateToolOperationStatus raises its
                // change notice by hand.
                return this.measurementViewModel != null && this.measurementViewModel.IsSS;
            }
        }

        private void ToolOperationCommandExecute(string parameter)
        {
            // Routes the tool name to the sub-viewer of the current tab; a null selection looks up
            // the enum's default (zero) value. The timestamp is refreshed after every tool
            // operation.
            ToolHandleDic[TabSelection.GetValueOrDefault()].Invoke(parameter.ToString());
            UpdateTimeStamp();
        }

        private bool ToolOperationCommandCanExecute(string parameter)
        {
            // A tool runs only when a MeasurementViewModel exists, the status is idle, paused or
            // recording-idle, and the current tab accepts that tool name.
            return
                this.MeasurementViewModel != null
                && this.MeasurementViewModel.MeasurementStatus.IsIdleOrPausedOrRecordingIdle()
                && CanExecuteTabSelection(parameter);
        }

        private bool CanExecuteTabSelection(object parameter)
        {
            string param = parameter.ToString();
            // CanExecuteDic holds an entry for each of the nine tabs that
            // TabSelectionChangedProcess can set.
            return CanExecuteDic[TabSelection.GetValueOrDefault()].Invoke(param);
        }

        private Dictionary<ViewerTabSelection, Action<string>> ToolHandleDic
        {
            get
            {
                if (toolHandleDic == null)
                {
                    // Built once on first use; the lambdas read the sub-viewer properties at call
                    // time rather than capturing them when the table is built. The PastMap entry
                    // accepts any tool and does nothing.
                    toolHandleDic = new Dictionary<ViewerTabSelection, Action<string>>()
                    {
                        {ViewerTabSelection.ImageView, (paramter) => LiveViewerViewModel.ToolOperation(paramter)},
                        {ViewerTabSelection.ZStack, (paramter) => ZstackViewerViewModel.ToolOperation(paramter)},
                        {ViewerTabSelection.Channel, (paramter) => ChannelViewerViewModel.ToolOperation(paramter)},
                        {ViewerTabSelection.Area, (paramter) => AreaViewerViewModel.ToolOperation(paramter)},
                        {ViewerTabSelection.WellPlate, (paramter) => WellPlateViewerViewModel.ToolOperation(paramter)},
                        {ViewerTabSelection.Thumbnail, (paramter) => ThumbnailViewerViewModel.ToolOperation(paramter)},
                        {ViewerTabSelection.PastMap, (paramter) => { }},
                    };
                }

                return toolHandleDic;
            }
        }

        private Dictionary<ViewerTabSelection, Func<string, bool>> CanExecuteDic
        {
            get
            {
                if (canExecuteDic == null)
                {
                    // Every tab refuses "CellSamplingPosition" except ImageView, and the Thumbnail
                    // tab also refuses "ScaleBar".
                    canExecuteDic = new Dictionary<ViewerTabSelection, Func<string, bool>>()
                    {
                        {
                            ViewerTabSelection.ImageView, (paramter) =>
                            {
                                // On the image view, cell sampling positions are allowed only when
                                // the measurement status is exactly Idle, which is stricter than
                                // the paused or recording-idle states that the outer check
                                // accepts.
                                return paramter != "CellSamplingPosition"  || (this.MeasurementViewModel != null && this.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle);
                            }
                        },
                        {
                            ViewerTabSelection.ZStack, (paramter) =>
                            {
                                return paramter != "CellSamplingPosition";
                            }
                        },
                        {
                            ViewerTabSelection.Channel, (paramter) =>
                            {
                                return paramter != "CellSamplingPosition";
                            }
                        },
                        {
                            ViewerTabSelection.Area, (paramter) =>
                            {
                                return paramter != "CellSamplingPosition";
                            }
                        },
                        {
                            ViewerTabSelection.WellPlate, (paramter) =>
                            {
                                return paramter != "CellSamplingPosition";
                            }
                        },
                        {
                            ViewerTabSelection.ThreeD, (paramter) =>
                            {
                                return paramter != "CellSamplingPosition";
                            }
                        },
                        {
                            ViewerTabSelection.Thumbnail, (paramter) =>
                            {
                                return paramter != "ScaleBar" && paramter != "CellSamplingPosition";
                            }
                        },
                        {
                            ViewerTabSelection.PastMap, (paramter) =>
                            {
                                return paramter != "CellSamplingPosition";
                            }
                        },
                        {
                            ViewerTabSelection.Measurement, (paramter) =>
                            {
                                return paramter != "CellSamplingPosition";
                            }
                        },
                    };
                }

                return canExecuteDic;
            }
        }

        private void UpdateToolOperationStatus()
        {
            // VisibleAddCellSamplingPosition has no setter, so bindings learn of a change only
            // through this notice.
            RaisePropertyChanged("VisibleAddCellSamplingPosition");
        }

        public ICommand SendToImageJCommand
        {
            get
            {
                if (sendToImageJCommand == null)
                {
                    // The SendToImageJ helper gets a back-reference to this view model, and the
                    // command wraps its Execute and CanExecute.
                    sendToImageJ = new SendToImageJ()
                    {
                        ViewerViewModel = this
                    };
                    sendToImageJCommand = new DelegateCommand<object>(sendToImageJ.Execute, sendToImageJ.CanExecute);
                }

                return sendToImageJCommand;
            }
        }

        public ICommand OpenOutputFolderCommand
        {
            get
            {
                if (openOutputFolderCommand == null)
                {
                    openOutputFolderCommand = new DelegateCommand(OpenoutputFolder, OpenoutputFolderCanExecute);
                }

                return openOutputFolderCommand;
            }
        }

        private void OpenoutputFolder()
        {
            // The empty check uses the folder value from before it is replaced below.
            if (ImageExportSetting.OutputFolder == null || ImageExportSetting.OutputFolder == "")
                return;

            // The folder is re-derived each time: the recording report folder when analysis is
            // enabled, the measurement report folder otherwise.
            ImageExportSetting.OutputFolder = this.IsAnalysisEnabled ? Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder;

            // The folder is created if missing so that the explorer always opens an existing path.
            if (!Directory.Exists(ImageExportSetting.OutputFolder))
                Directory.CreateDirectory(ImageExportSetting.OutputFolder);
            ExplorerLauncher.Launch(ImageExportSetting.OutputFolder);
        }

        private bool OpenoutputFolderCanExecute()
        {
            if (MeasurementContextViewModel == null)
                return false;
            // The command is enabled in Preview only once the recording mode is determined, and in
            // either result mode at any time, in both cases only with a non-empty folder.
            if ((ViewerMode == ViewerMode.Preview && MeasurementContextViewModel.RecordingMode.Status != ERecordingMode.Undetermined) ||
                (ViewerMode == ViewerMode.MeasurementResult || ViewerMode == ViewerMode.MeasurementResultOffline))
            {
                return ImageExportSetting.OutputFolder != null && ImageExportSetting.OutputFolder != "";
            }
            return false;
        }

        public ICommand SaveImageCommand
        {
            get
            {
                if (saveImageCommand == null)
                {
                    saveImageCommand = new DelegateCommand<string>(SaveImageCommandExecute, SaveImageCommandExecuteCanExecute);
                }
                return saveImageCommand;
            }
        }

        /// <summary>
        /// Capture delegates invoked by GetCaptureImage for the whole view and the three thumbnail
        /// charts; each must be assigned before a capture of its range is requested.
        /// </summary>
        public Func<RenderTargetBitmap> GetCaptureImageOnly { get; set; }
        public Func<RenderTargetBitmap> GetCaptureChartOnly1 { get; set; }
        public Func<RenderTargetBitmap> GetCaptureChartOnly2 { get; set; }
        public Func<RenderTargetBitmap> GetCaptureChartOnly3 { get; set; }

        private void SaveImageCommandExecute(string doesNotUse)
        {
            //do tracelog
            Provider.Current.WriteLog(new TraceLog()
            {
                ClassName = GetType().ToString(),
                MethodName = "SaveImageCommandExecute()",
                Information = ((string)doesNotUse ?? "").ToString()
            });

            // Uses the same folder rule as OpenoutputFolder, so the output path is set before
            // ReportMaker saves.
            ImageExportSetting.OutputFolder = this.IsAnalysisEnabled ? Measurement.RecordingItems.ReportFolder : Measurement.MeasurementReportFolder;

            var bmp = GetCaptureImage(ImageExportSetting.CaptureRange);
            // An all-view capture is saved by the current tab's saver; any other range, such as a
            // single chart, is saved through the Graphs entry.
            var caputreRangeTarget = ImageExportSetting.CaptureRange == ECaptureRange.AllView ?
                (Enum)tabSelection.GetValueOrDefault() : ECaptureRange.Graphs;
            SaveImageDic[caputreRangeTarget].Invoke(bmp);

            // Runs after the save so the experiment records the measurement's report folder.
            Model.Models.AppModel.CurrentInstance.Experiment.UpdateReportFolder(Measurement);
        }

        public RenderTargetBitmap GetCaptureImage(ECaptureRange captureRange)
        {
            // Each named range first brings its dock pane forward, so the delegate captures
            // content that has been laid out and rendered.
            if (captureRange == ECaptureRange.AllView)
            {
                ActivateDockManagerContent(DockManagerContent.Map);
                return GetCaptureImageOnly();
            }
            else if (captureRange == ECaptureRange.Chart1)
            {
                ActivateDockManagerContent(DockManagerContent.ThumbnailChart1);
                return GetCaptureChartOnly1();
            }
            else if (captureRange == ECaptureRange.Chart2)
            {
                ActivateDockManagerContent(DockManagerContent.ThumbnailChart2);
                return GetCaptureChartOnly2();
            }
            else if (captureRange == ECaptureRange.Chart3)
            {
                ActivateDockManagerContent(DockManagerContent.ThumbnailChart3);
                return GetCaptureChartOnly3();
            }
            else
            {
                // Any other range renders the whole main window at its current content size,
                // truncated to whole pixels, at 96 DPI.
                FrameworkElement element = Application.Current.MainWindow.Content as FrameworkElement;
                var height = (int)element.ActualHeight;
                var width = (int)element.ActualWidth;
                RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(Application.Current.MainWindow as Visual);

                return bitmap;
            }
        }

        private void ActivateDockManagerContent(DockManagerContent contents)
        {
            var showImageChartCommand = MainViewModel.Current.MenuCommands.AddControlToDockMangerCommand;
            // The dock command runs only when it can execute; pending UI work is still processed
            // either way.
            if (showImageChartCommand.CanExecute(contents))
            {
                showImageChartCommand.Execute(contents);
            }
            // Lets the dispatcher finish pending layout and rendering before the caller captures
            // the pane.
            Util.UIThreadUtil.DoEvents();
        }


        private Dictionary<System.Enum, Action<RenderTargetBitmap>> SaveImageDic
        {
            get
            {
                if (saveImageDic == null)
                {
                    // Keys mix ECaptureRange.Graphs with ViewerTabSelection values, hence the
                    // System.Enum key type; built once on first use.
                    saveImageDic = new Dictionary<Enum, Action<RenderTargetBitmap>>()
                    {
                        {ECaptureRange.Graphs, (bmp) => this.ReportMaker.SaveWindow(bmp, ImageExportSetting)},
                        {ViewerTabSelection.ImageView,
                            (bmp) => {

                                // The Z argument is Z_Current only for slice view and 0 for any
                                // other Z image type; the Channel, Area, WellPlate and Thumbnail
                                // savers below use the same rule.
                                this.ReportMaker.SaveImage(bmp, W_Enabled_Current, F_Current, viewZImageType == ZImageType.Slice ? Z_Current : 0, T_Current, viewZImageType, ImageExportSetting);
                            }
                        },
                        {ViewerTabSelection.ZStack,
                            (bmp) => {

                                // The Z-stack saver receives no Z index, since it saves the stack
                                // view as a whole.
                                this.ReportMaker.SaveZ(bmp, W_Enabled_Current, F_Current, T_Current, ImageExportSetting);
                            }
                        },
                        {ViewerTabSelection.Channel,
                            (bmp) => {

                                this.ReportMaker.SaveChannel(bmp, W_Enabled_Current, F_Current, viewZImageType == ZImageType.Slice ? Z_Current : 0, T_Current, viewZImageType, ImageExportSetting);
                            }
                        },
                        {ViewerTabSelection.Area,
                            (bmp) => {
                                // The area saver takes A_Current in place of F_Current.
                                this.ReportMaker.SaveImageArea(bmp, W_Enabled_Current, A_Current, viewZImageType == ZImageType.Slice ? Z_Current : 0, T_Current, viewZImageType, ImageExportSetting);
                            }
                        },
                        {ViewerTabSelection.WellPlate,
                            (bmp) => {

                                this.ReportMaker.SaveWellPlate(bmp, W_Enabled_Current, F_Current, viewZImageType == ZImageType.Slice ? Z_Current : 0, T_Current, viewZImageType, ImageExportSetting);
                            }
                        },
                        { ViewerTabSelection.Thumbnail,
                            (bmp) => {
                                // The Thumbnail tab saves through the same SaveWellPlate call and
                                // arguments as the WellPlate tab.
                                this.ReportMaker.SaveWellPlate(bmp, W_Enabled_Current, F_Current, viewZImageType == ZImageType.Slice ? Z_Current : 0, T_Current, viewZImageType, ImageExportSetting);
                            }
                        },
                    };
                }

                return saveImageDic;
            }
        }

        private bool SaveImageCommandExecuteCanExecute(string parameter)
        {
            // In either result mode, saving is allowed on any tab except Measurement.
            if ((ViewerMode == ViewerMode.MeasurementResult
                || ViewerMode == ViewerMode.MeasurementResultOffline)
                && TabSelection != ViewerTabSelection.Measurement)
            {
                return true;
            }
            // In Preview, saving needs an Idle measurement and a determined recording mode; every
            // other case returns false.
            if (this.ViewerMode == ViewerMode.Preview
                && this.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle)
            {
                return this.MeasurementViewModel.RecordingMode != ERecordingMode.Undetermined;
            }
            return false;
        }



        public ICommand CreateMovieCommand
        {
            get 
            { 
                if (createMovieCommand == null)
                {
                    createMovieCommand = new DelegateCommand<string>(CreateMovieCommandExecute, CreateMovieCommandCanExecute);

                    // Subscribed once, together with the command, so the movie button's enabled
                    // state is re-evaluated whenever the recording mode status changes.
                    this.MeasurementContextViewModel.RecordingMode.SatusChanged += (sender, arg) => { ((RelayCommand<string>)createMovieCommand).RaiseCanExecuteChanged(); };
                }

                return createMovieCommand; 
            }
        }

        public bool IsMovieWritingBusy
        {
            get
            {
                return isMovieWritingBusy;
            }
            set
            {
                isMovieWritingBusy = value;
                // Notifies IsEnabled because that property reads this flag.
                RaisePropertyChanged("IsEnabled");
            }
        }

        public bool IsEnabled
        {
            get
            {
                // Effective enablement is false while a movie is being written, whatever
                // _isEnabled holds.
                return _isEnabled && !IsMovieWritingBusy;
            }
            set
            {
                _isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        private void AddMovieFrame(BitmapFrame frame, IMovieWriter movieWriter)
        {
            using (var memStream = new MemoryStream())
            {
                // Encoding runs synchronously on the UI dispatcher, so a frame tied to the UI
                // thread can be read and the stream is filled before the writer gets it.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(frame);
                    encoder.Save(memStream);
                });
                // The memory stream is disposed when the using block ends, after the writer call
                // returns.
                movieWriter.AddMovieFrame(memStream);
            }
        }
    }
}
