/*
 * Drives the viewer's playback, tool actions, image saving and movie export. A DispatcherTimer
 * steps whichever index ViewerIndex names (A, F, T, W or Z) between its minimum and maximum.
 * Commands are created lazily and route by the selected tab through cached dictionaries of
 * delegates. Saving and movie creation take their output folder from the analysis state, capture a
 * RenderTargetBitmap, and hand it to ReportMaker. Movie writing runs on a worker task that sets
 * T_Current per time point and queues each frame's rendering on the dispatcher, then reports
 * through a completion action on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using System.Windows.Interactivity;
using Welbetor.LS.ICM.Correction;
using Infragistics.Themes;
using System.Windows.Threading;
using System.Drawing;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ViewerViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Auto播放

        /// <summary>
        /// The command parameter is one of Start, Stop, Begin, End or Speed; any other string
        /// matches none of the checks and returns without changing anything.
        /// </summary>
        private void AutoPlayCommandExecute(string parameter)
        {
            string key = parameter.ToString();
            if(key =="Start")
            {
                // Start only enables the timer; every index change afterwards happens in
                // DispatcherTimer_Tick, which also decides when playback stops at the maximum.
                AutoPlayDispatcherTimer.Start();
                return;
            }
            if (key == "Stop")
            {
                AutoPlayDispatcherTimer.Stop();
                return;
            }
            // Begin and End stop playback first and then jump the active dimension to its minimum
            // or maximum.
            if(key =="Begin"||key=="End")
            {
                AutoPlayDispatcherTimer.Stop();
                // Only the index named by ViewerIndex jumps; if ViewerIndex is none of A, F, T, W
                // or Z, Begin and End only stop the timer and fall through to the final return.
                if (ViewerIndex == ViewerIndex.A)
                {
                    if (key == "Begin")
                    {
                        A_Current = A_Min;
                        return;
                    }
                    else
                    {
                        A_Current = A_Max;
                        return;
                    }
                }
                else if(ViewerIndex==ViewerIndex.F)
                {
                    if (key == "Begin")
                    {
                        F_Current = F_Min;
                        return;
                    }
                    else
                    {
                        F_Current = F_Max;
                        return;
                    }
                }
                else if (ViewerIndex == ViewerIndex.T)
                {
                    if (key == "Begin")
                    {
                        T_Current = T_Min;
                        return;
                    }
                    else
                    {
                        T_Current = T_Max;
                        return;
                    }
                }
                else if (ViewerIndex == ViewerIndex.W)
                {
                    if (key == "Begin")
                    {
                        W_Current = W_Min;
                        return;
                    }
                    else
                    {
                        W_Current = W_Max;
                        return;
                    }
                }
                else if (ViewerIndex == ViewerIndex.Z)
                {
                    if (key == "Begin")
                    {
                        Z_Current = Z_Min;
                        return;
                    }
                    else
                    {
                        Z_Current = Z_Max;
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            // Each Speed press moves to the next faster step, wrapping after the fastest.
            if (key == "Speed")
            {
                // The increment relies on the AutoPlaySpeed setter to wrap and set the interval:
                // from 4 the sum is 5, which the setter turns back into 1 and 1000 ms.
                AutoPlaySpeed += 1;
            }


        }

        /// <summary>
        /// The parameter is not looked at, so Start, Stop, Begin, End and Speed are all enabled or
        /// disabled together; with no measurement view model every one of them is disabled.
        /// </summary>
        private bool AutoPlayCommandCanExecute(string parameter)
        {
            // Playback is allowed only with a measurement model that is idle, finished or loading.
            if (MeasurementViewModel != null && 
                (
                    MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle || 
                    MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Finished ||
                    MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Loading

                ))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The setter only stores the new timer in autoDispatcherTimer and raises no change notice;
        /// Interval and the tick handler both reach the timer through this field or property.
        /// </summary>
        public DispatcherTimer AutoPlayDispatcherTimer
        {
            get { return autoDispatcherTimer; }
            set {
                autoDispatcherTimer = value;
            }
        }
        /// <summary>
        /// DispatcherTimer_Tick reads this flag each time the active index reaches its maximum, so
        /// changing it during playback takes effect at the next wrap.
        /// </summary>
        public bool IsAutoPlayRepeate
        {
            get { return isRepeate; }
            set {
                isRepeate = value;
                RaisePropertyChanged("IsAutoPlayRepeate");
            }
        }
        /// <summary>
        /// Speed runs from 1 to 4 and wraps from 4 back to 1; each step halves the interval, 1000,
        /// 500, 250, 125 ms. Values of 0 or below also give 125 ms.
        /// </summary>
        public int AutoPlaySpeed
        {
            get { return speed; }
            set {
                speed = value;
                // Only values above 4 wrap; 0 and negative values are stored unchanged and fall
                // into the final else branch.
                if (speed > 4)
                {
                    speed = 1;
                }
                if (speed == 1)
                {
                    // Each branch assigns through the Interval property, whose setter also changes
                    // the running timer's interval at once.
                    Interval = 1000;
                    
                }
                else if(speed == 2)
                {
                    Interval = 500;
                   
                }
                else if (speed == 3)
                {
                    Interval = 250;
                    
                }
                else 
                {
                    Interval = 125;
                    
                }
                // The notice is raised after the wrap, so bindings see the stored value, e.g. 1
                // rather than 5.
                RaisePropertyChanged("AutoPlaySpeed");
            }
        }
        /// <summary>
        /// Milliseconds between playback ticks; it is normally set only through AutoPlaySpeed and
        /// raises no change notice of its own.
        /// </summary>
        public int Interval
        {
            get { return interval; }
            set {
                interval = value;
                // Setting Interval changes the timer at once, so the timer must exist before
                // AutoPlaySpeed is set.
                this.AutoPlayDispatcherTimer.Interval = TimeSpan.FromMilliseconds(value);
            }
        }
        /// <summary>
        /// ViewerIndex is read on every tick, so switching the active dimension while the timer
        /// runs makes the next tick move the newly chosen index.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Ticks do nothing until the database is complete, and the timer keeps running
            // meanwhile.
            if (!IsDataBaseCompleted)
            {
                return;
            }
            // Each tick moves the active dimension by one; at its maximum it wraps to the minimum
            // when repeat is on, and otherwise stops the timer.
            if (ViewerIndex == ViewerIndex.T)
            {
                // For example with T_Min 1 and T_Max 3, starting at 1, ticks give 2, then 3, then
                // 1 again with repeat on, or stop at 3 with repeat off.
                if (T_Current < T_Max)
                {
                    T_Current++;
                }
                else
                {
                    if (IsAutoPlayRepeate)
                    {
                        T_Current = T_Min;
                    }
                    else
                    {
                        // The backing field is used here; it is the same timer object that
                        // AutoPlayDispatcherTimer returns and that Start and Stop act on.
                        autoDispatcherTimer.Stop();
                    }
                }
            }
            else if(ViewerIndex == ViewerIndex.F)
            {
                if (F_Current < F_Max)
                {
                    F_Current++;
                }
                else
                {
                    if (IsAutoPlayRepeate)
                    {
                        F_Current = F_Min;
                    }
                    else
                    {
                        autoDispatcherTimer.Stop();
                    }
                }
            }
            else if (ViewerIndex == ViewerIndex.A)
            {
                if (A_Current < A_Max)
                {
                    A_Current++;
                }
                else
                {
                    if (IsAutoPlayRepeate)
                    {
                        A_Current = A_Min;
                    }
                    else
                    {
                        autoDispatcherTimer.Stop();
                    }
                }
            }
            else if (ViewerIndex == ViewerIndex.W)
            {
                if (W_Current < W_Max)
                {
                    W_Current++;
                }
                else
                {
                    if (IsAutoPlayRepeate)
                    {
                        W_Current = W_Min;
                    }
                    else
                    {
                        autoDispatcherTimer.Stop();
                    }
                }
            }
            else if (ViewerIndex == ViewerIndex.Z)
            {
                if (Z_Current < Z_Max)
                {
                    Z_Current++;
                }
                else
                {
                    if (IsAutoPlayRepeate)
                    {
                        Z_Current = Z_Min;
                    }
                    else
                    {
                        autoDispatcherTimer.Stop();
                    }
                }
            }
        }
        #endregion Auto播放：播放控制

        #region ToolOperation
        /// <summary>
        /// The command is made on first read and kept in toolOperationCommand, so every binding
        /// shares one instance with the same execute and can-execute delegates.
        /// </summary>
        public ICommand ToolOperationCommand
        {
            get 
            {
                if (toolOperationCommand == null)
                {
                    toolOperationCommand = new DelegateCommand<string>(ToolOperationCommandExecute, ToolOperationCommandCanExecute);
                }
                return toolOperationCommand;
            }
        }

        /// <summary>
        /// The tool name string is passed unchanged to the selected tab's viewer model, and the
        /// time stamp is refreshed after the handler returns.
        /// </summary>
        private void ToolOperationCommandExecute(string parameter)
        {
            // With no selected tab the ImageView handler is used; ThreeD and Measurement have no
            // handler and would throw.
            ToolHandleDic[TabSelection ?? ViewerTabSelection.ImageView](parameter.ToString());
            UpdateTimeStamp();
        }
        /// <summary>
        /// The same status gate as playback applies first; only when it passes is the per-tab rule
        /// in CanExecuteDic asked.
        /// </summary>
        private bool ToolOperationCommandCanExecute(string parameter)
        {
            if (MeasurementViewModel != null &&
                    (
                        MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle || 
                        MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Finished||
                        MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Loading
                        )
               )
            {

                return CanExecuteTabSelection(parameter);
            }
            return false;
        }
        /// <summary>
        /// The parameter arrives as object and is turned into a string before the lookup; the key
        /// is the selected tab, or ImageView when no tab is selected.
        /// </summary>
        private bool CanExecuteTabSelection(object parameter)
        {
            string param = parameter.ToString();
            // Thumbnail does not allow ScaleBar, and PastMap and Measurement allow no tool action.
            return CanExecuteDic[TabSelection ?? ViewerTabSelection.ImageView](param);
        }
        /// <summary>
        /// Built on first use and cached in toolHandleDic; each lambda reads its viewer model
        /// property when it runs, so a viewer model replaced later is still the one called.
        /// </summary>
        private Dictionary<ViewerTabSelection, Action<String>> ToolHandleDic
        {
            get
            {
                if (toolHandleDic == null)
                {
                    toolHandleDic = new Dictionary<ViewerTabSelection, Action<String>>()
                    {
                        {ViewerTabSelection.ImageView,(paramter=>{LiveViewerViewModel.ToolOperation(paramter);}) },

                        {ViewerTabSelection.ZStack,(paramter=>{ZstackViewerViewModel.ToolOperation(paramter);}) },

                        {ViewerTabSelection.Channel,(paramter=>{ChannelViewerViewModel.ToolOperation(paramter);}) },

                        {ViewerTabSelection.Area,(paramter=>{AreaViewerViewModel.ToolOperation(paramter);}) },

                        {ViewerTabSelection.WellPlate,(paramter=>{WellPlateViewerViewModel.ToolOperation(paramter);}) },

                        {ViewerTabSelection.Thumbnail,(paramter=>{ThumbnailViewerViewModel.ToolOperation(paramter);}) },
                        
                        {ViewerTabSelection.PastMap,(paramter=>{}) }

                    };

                    
                }
                return toolHandleDic;
            }
        }


        /// <summary>
        /// Built on first use and cached in canExecuteDic; each entry is a predicate over the tool
        /// name string, and most tabs accept every tool name.
        /// </summary>
        private Dictionary<ViewerTabSelection, Func<String, bool>> CanExecuteDic
        {
            get
            {
                if (canExecuteDic == null)
                {
                    canExecuteDic = new Dictionary<ViewerTabSelection, Func<string, bool>>()
                    { 
                        {ViewerTabSelection.ImageView,(paramter=>{return true;}) },

                        {ViewerTabSelection.ZStack,(paramter=>{return true;}) },

                        {ViewerTabSelection.Channel,(paramter=>{return true;}) },

                        {ViewerTabSelection.Area,(paramter=>{return true;}) },

                        {ViewerTabSelection.WellPlate,(paramter=>{return true;}) },

                        {ViewerTabSelection.ThreeD,(paramter=>{return true;}) },

                        {ViewerTabSelection.Thumbnail,(paramter=>{return (paramter != "ScaleBar");}) },

                        {ViewerTabSelection.PastMap,(paramter=>{return false;}) },

                        {ViewerTabSelection.Measurement,(paramter=>{return false;}) },
                    };
                }
                return canExecuteDic;
            }
        }
        #endregion

 

        #region Save Image command...
        /// <summary>
        /// The SendToImageJ object gets this view model and is kept in sendToImageJ, and its own
        /// Execute and CanExecute become the command's delegates, so all calls go through one
        /// instance.
        /// </summary>
        public ICommand SendToImageJCommand
        {
            get
            {
                if (sendToImageJCommand == null)
                {
                    sendToImageJ = new Commands.SendToImageJ() { ViewerViewModel = this };
                    sendToImageJCommand = new DelegateCommand<object>(sendToImageJ.Execute, sendToImageJ.CanExecute);
                }
                return sendToImageJCommand;
            }
        }
        /// <summary>
        /// Made once on first read and cached in openOutputFolderCommand; it takes no parameter.
        /// </summary>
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
            // Nothing is opened until an output folder has been set, even though the path is then
            // replaced below.
            if (ImageExportSetting.OutputFolder == null || ImageExportSetting.OutputFolder == "") return;

            // The folder is reset to the current report folder before it is opened, and made if it
            // does not exist.
            ImageExportSetting.OutputFolder = IsAnalysisEnabled
                                                            ? Measurement.RecordingItems.ReportFolder
                                                            : Measurement.MeasurementReportFolder;

            // Directory.CreateDirectory also creates any missing parent folders of the report
            // path.
            if (!Directory.Exists(ImageExportSetting.OutputFolder))
            {
                Directory.CreateDirectory(ImageExportSetting.OutputFolder);
            }
            
            //********* Open Explorer *************
            ExplorerLauncher.Launch(ImageExportSetting.OutputFolder);
        }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the recording check applies only in
        /// Measurement mode; both result modes need just the context view model and a non-empty
        /// output folder.
        /// </summary>
        private bool OpenoutputFolderCanExecute()
        {
            if (MeasurementContextViewModel == null)
            {
                return false;
            }
            else if (this.ViewerMode == ViewerMode.Measurement && MeasurementContextViewModel.RecordingMode.Status != ERecordingMode.None ||
                                                                this.ViewerMode == ViewerMode.MeasurementResult ||
                                                                this.ViewerMode == ViewerMode.MeasurementResultOffline)
            {
                // A null and an empty output folder both leave the command disabled, matching the
                // first check in OpenoutputFolder.
                if (ImageExportSetting.OutputFolder != null)
                {
                    return ImageExportSetting.OutputFolder != ""; 
                }

            }
            return false;

        }


        /// <summary>
        /// Created on first read and cached in saveImageCommand; its parameter is passed to the
        /// execute method but only logged there.
        /// </summary>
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
        /// 現示画面の取得方法を指定します。
        /// </summary>
        public Func<RenderTargetBitmap > GetCaptureImageOnly { get; set; }
        /// <summary>
        /// Like GetCaptureImageOnly, these are supplied from outside; GetCaptureImage picks one of
        /// them by the capture range ChartOnly1, ChartOnly2 or ChartOnly3.
        /// </summary>
        public Func<RenderTargetBitmap> GetCaptureChartOnly1 { get; set; }
        public Func<RenderTargetBitmap> GetCaptureChartOnly2 { get; set; }
        public Func<RenderTargetBitmap> GetCaptureChartOnly3 { get; set; }

        /// <summary>
        /// 通常時はView側で変更する事ができるように設定されているので、パラメータを無視して処理。
        /// </summary>
        /// <param name="doesNotUse"></param>
        private void SaveImageCommandExecute(string doesNotUse)
        {
            // A null parameter is logged as an empty string, so the trace entry always has some
            // information text.
            Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "SaveImageCommandExecute()", Information = (doesNotUse ?? "").ToString() });

            // The output folder is set again on every save, so a folder chosen earlier is replaced
            // by the recording report folder or the measurement report folder.
            ImageExportSetting.OutputFolder = IsAnalysisEnabled
                                                            ? Measurement.RecordingItems.ReportFolder
                                                            : Measurement.MeasurementReportFolder;

            // The capture is taken before the save entry is chosen, and the same bitmap goes to
            // whichever ReportMaker method the entry calls.
            RenderTargetBitmap bmp = this.GetCaptureImage(ImageExportSetting.CaptureRange);

            // Any capture range other than Original saves the whole window; Original saves by the
            // active tab, ImageView when none is selected.
            var tabselect = ImageExportSetting.CaptureRange != ECaptureRange.Original ? (Enum)ECaptureRange.Window : tabSelection ?? ViewerTabSelection.ImageView;
            // There are no entries for ThreeD, PastMap or Measurement, so saving with Original on
            // those tabs throws KeyNotFoundException.
            SaveImageDic[tabselect].Invoke(bmp);
            // The report folder is updated only after the save delegate returns, so the experiment
            // sees the file just written.
            Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.Experiment.UpdateReportFolder(Measurement); 
        }

        /// <summary>
        /// Original and the three chart ranges come from the view-supplied delegates; every other
        /// range renders the whole main window.
        /// </summary>
        public RenderTargetBitmap GetCaptureImage(ECaptureRange captureRange)
        {
            if (captureRange == ECaptureRange.Original)
            {//Viewerで取得する場合
                return GetCaptureImageOnly.Invoke();
            }
            else if (captureRange == ECaptureRange.ChartOnly1)
            {//Viewerで取得する場合
                return GetCaptureChartOnly1.Invoke();
            }
            else if (captureRange == ECaptureRange.ChartOnly2)
            {//Viewerで取得する場合
                return GetCaptureChartOnly2.Invoke();
            }
            else if (captureRange == ECaptureRange.ChartOnly3)
            {//Viewerで取得する場合
                return GetCaptureChartOnly3.Invoke();
            }
            else
            {//ImageView,Channelのエリアから取得する場合
                // The size is taken from the main window's content, while Render below draws the
                // window itself into a bitmap of that size.
                var rt = Application.Current.MainWindow.Content as FrameworkElement;
                var height = (int)rt.ActualHeight;
                // The window is rendered at 96 dpi in Pbgra32, so the bitmap size equals the
                // content's actual size in device-independent pixels.
                var bmp = new RenderTargetBitmap((int)rt.ActualWidth, height, 96, 96, PixelFormats.Pbgra32);
                // Render draws the window's visual tree as it is now, so the saved image matches
                // what is on screen at the moment of the call.
                bmp.Render(Application.Current.MainWindow);//WithViewerベース
                return bmp;
            }
        }

        /// <summary>
        /// Keyed by Enum so that ECaptureRange.Window and the tab values share one dictionary;
        /// Window is the only capture range key. Each Z argument is Z_Current when ViewZImageType
        /// is 0 and 0 otherwise, and the Thumbnail entry saves through SaveWellPlate like
        /// WellPlate.
        /// </summary>
        private Dictionary<Enum, Action<RenderTargetBitmap>> SaveImageDic
        {
            get
            {
                if (saveImageDic == null)
                {
                    saveImageDic = new Dictionary<Enum, Action<RenderTargetBitmap>>()
                    {
                        {ECaptureRange.Window,(bmp=>{ReportMaker.SaveWindow(bmp, ImageExportSetting); }) },

                        {ViewerTabSelection.ImageView,(bmp=>{ReportMaker.SaveImage(bmp, W_Enabled_Current, F_Current, 0 == this.ViewZImageType ? Z_Current : 0, T_Current,ViewZImageType, ImageExportSetting); }) },

                        {ViewerTabSelection.ZStack,(bmp=>{ReportMaker.SaveZ(bmp, W_Enabled_Current, F_Current, T_Current, ImageExportSetting); }) },

                        {ViewerTabSelection.Channel,(bmp=>{ReportMaker.SaveChannel(bmp, W_Enabled_Current, F_Current, 0 == this.ViewZImageType ? Z_Current : 0, T_Current,ViewZImageType, ImageExportSetting); }) },

                        {ViewerTabSelection.Area,(bmp=>{ReportMaker.SaveImageArea(bmp, W_Enabled_Current, A_Current, 0 == this.ViewZImageType ? Z_Current : 0, T_Current,ViewZImageType, ImageExportSetting); }) },

                        {ViewerTabSelection.WellPlate,(bmp=>{ReportMaker.SaveWellPlate(bmp, W_Enabled_Current, F_Current, 0 == this.ViewZImageType ? Z_Current : 0, T_Current,ViewZImageType, ImageExportSetting); }) },

                        {ViewerTabSelection.Thumbnail,(bmp=>{ReportMaker.SaveWellPlate(bmp, W_Enabled_Current, F_Current,  0 == this.ViewZImageType ? Z_Current : 0, T_Current, ViewZImageType, ImageExportSetting); }) }
                    };
                }
                return saveImageDic;
            }
        }

        /// <summary>
        /// In either result mode any tab but Measurement may save; in Measurement mode saving needs
        /// an idle measurement that has a recording mode set.
        /// </summary>
        private bool SaveImageCommandExecuteCanExecute(string parameter)
        {
            if ((this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline) &&
                TabSelection != ViewerTabSelection.Measurement)
            {
                return true;
            }
            // MeasurementViewModel is not checked for null on this path.
            return this.ViewerMode == ViewerMode.Measurement && 
                   MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle &&
                   MeasurementViewModel.RecordingMode != ERecordingMode.None;
        }


        #endregion Save Image command

        #region Create Movie command...

        /// <summary>
        /// The command is created once and the recording mode subscription is added only in that
        /// first read, so the handler is attached a single time.
        /// </summary>
        public ICommand CreateMovieCommand
        {
            get
            {
                if (createMovieCommand == null)
                {
                    createMovieCommand = new DelegateCommand<string>(CreateMovieCommandExecute, CreateMovieCommandCanExecute);
                    // Creating the command also subscribes it to recording mode changes so its
                    // enabled state follows the recording status.
                    MeasurementContextViewModel.RecordingMode.SatusChanged += (sender, arg) => ((RelayCommand<string>)createMovieCommand).RaiseCanExecuteChanged();
                }
                return createMovieCommand;
            }
        }


        /// <summary>
        /// Set false by the movie completion action; while true, CreateMovieCommandCanExecute
        /// disables movie creation.
        /// </summary>
        public bool IsMovieWritingBusy //Movieの保存中フラグ
        {
            get { return isMovieWritingBusy; }
            set
            {
                // The field is stored before the notice is raised, so IsMovieWritingIdel already
                // returns the new inverse when bindings read it.
                isMovieWritingBusy = value;
                // Only the inverse flag is raised; bindings to IsMovieWritingBusy itself get no
                // change notice.
                RaisePropertyChanged("IsMovieWritingIdel");
            }
        }
        /// <summary>
        /// Computed from the same field with no storage of its own, so it always reads as the
        /// inverse of IsMovieWritingBusy.
        /// </summary>
        public bool IsMovieWritingIdel { get { return !isMovieWritingBusy; } }

        /// <summary>
        /// 動画の各フレームをPNG形式で動画ファイルへ書き込む。
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="movieWriter"></param>
        private void AddMovieFrame(BitmapFrame frame, IMovieWriter movieWriter)
        {
            // Dispatcher.Invoke blocks until the encoder has written into the stream on the UI
            // thread, so the stream holds the whole PNG before the writer gets it; the stream is
            // disposed once the writer returns.
            using (MemoryStream memStream = new MemoryStream())
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder { Frames = { frame } };
                        encoder.Save(memStream);
                    }
                    ));
                movieWriter.AddMovieFrame(memStream);
            }
        }
        /// <summary>
        /// Looked up by TabSelection.Value when the command runs, and each lambda is called by
        /// writeFrame for every output file, so it reads the current W, F, A and Z indices at that
        /// moment; ImageView, ZStack and Channel all build a field movie with the same arguments.
        /// </summary>
        private Dictionary<ViewerTabSelection, Func<IMovieWriter>> CreateMovieDic
        {
            get
            {
                if (createMovieDic == null)
                {
                    createMovieDic = new Dictionary<ViewerTabSelection, Func<IMovieWriter>>()
                    {
                        {ViewerTabSelection.ImageView,(()=>{ return ReportMaker.CreateMovie_Field(W_Enabled_Current, F_Current,0 == this.ViewZImageType ? Z_Current : 0,ViewZImageType, ImageExportSetting); }) },

                        {ViewerTabSelection.ZStack,(()=>{ return ReportMaker.CreateMovie_Field(W_Enabled_Current, F_Current, 0 == this.ViewZImageType ? Z_Current : 0,ViewZImageType, ImageExportSetting); })},

                        {ViewerTabSelection.Channel,(() => { return ReportMaker.CreateMovie_Field(W_Enabled_Current, F_Current, 0 == this.ViewZImageType ? Z_Current : 0, ViewZImageType, ImageExportSetting); })},

                        {ViewerTabSelection.Area,(()=>{ return ReportMaker.CreateMovie_Area(W_Enabled_Current, A_Current, 0 == this.ViewZImageType ? Z_Current : 0,ViewZImageType, ImageExportSetting); })},

                        {ViewerTabSelection.WellPlate,(()=>{ return ReportMaker.CreateMovie_MicroPlate(F_Current, 0 == this.ViewZImageType ? Z_Current : 0, ViewZImageType, ImageExportSetting); })},

                        {ViewerTabSelection.Thumbnail,(()=>{ return ReportMaker.CreateMovie_Thumbnail(F_Current, 0 == this.ViewZImageType ? Z_Current : 0, ViewZImageType, ImageExportSetting); })}
                    };
                    
                }
                return createMovieDic;
            }
        }

        /// <summary>
        /// 通常時はView側で変更する事ができるように設定されているので、パラメータを無視して処理。
        /// </summary>
        /// <param name="doesNotUse"></param>
        private void CreateMovieCommandExecute(string doesNotUse)
        {
            // Logged as an operation before any state changes, so the entry appears even when the
            // capture below turns out empty.
            Provider.Current.WriteLog(new OperationLog() { Information = "Create movie" });

            // Playback is stopped because movie writing sets T_Current itself, and timer ticks
            // would otherwise move the index between frames.
            AutoPlayDispatcherTimer.Stop();

            // Output goes to the recording report folder while analysis is enabled and to the
            // measurement report folder otherwise; it is recomputed on every command.
            ImageExportSetting.OutputFolder = IsAnalysisEnabled
                                                            ? Measurement.RecordingItems.ReportFolder
                                                            : Measurement.MeasurementReportFolder;

            // The report folder may not exist yet for a new recording; CreateDirectory also makes
            // its missing parents.
            if (!Directory.Exists(ImageExportSetting.OutputFolder))
            {
                Directory.CreateDirectory(ImageExportSetting.OutputFolder);
            }

            //CaputureしたImageかCaptureMainWindowより取得
            
            RenderTargetBitmap bmp = this.GetCaptureImage(ImageExportSetting.CaptureRange);
            // A null capture means nothing was rendered yet, and no movie is started.
            if (bmp == null)
            {
                // This is the only way the command ends without starting a writing task or showing
                // the wait dialog.
                System.Windows.MessageBox.Show("Please try again after viewing image or charts.",
                                               "Error");
            }
            else
            {
                // The capture size is stored so the writer is set up with the size of the shown
                // image.
                ImageExportSetting.ImageWidth = bmp.PixelWidth;
                // Height and bits per pixel join the width, all taken from the same capture, so
                // the writer's frame format matches the first bitmap.
                ImageExportSetting.ImageHeight = bmp.PixelHeight;
                ImageExportSetting.BitsPerPixel = bmp.Format.BitsPerPixel;

                // The completion action receives the success flag and every file created; it
                // refreshes the report folder, clears the busy flag, resets the cursor and
                // re-queries the command before showing the result.
                Action<bool, List<FileInfo>> act = (isSuccess,files) =>
                    {
                        Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.Experiment.UpdateReportFolder(Measurement); 
                        IsMovieWritingBusy = false;
                        System.Windows.Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Arrow;
                        ((RelayCommand<string>)createMovieCommand).RaiseCanExecuteChanged();

                        // Only these two outcomes exist: the success flag from CreateMovieAsync
                        // picks the text, with no separate error message.
                        string s = (isSuccess) ? 
                            "A movie has been created." 
                            : 
                            "Canceled.";
                        // On cancel, every file already created is deleted.
                        if (!isSuccess)
                        {
                            // The list holds a FileInfo for each output file opened in writeFrame;
                            // File.Exists guards against files that were never written to disk.
                            files.ForEach(info =>
                                {
                                    if (File.Exists(info.FullName))
                                    {
                                        File.Delete(info.FullName);
                                    }
                                });
                        }
                        // Owned by the main window so the message box stays in front of it after
                        // the wait dialog has been lowered.
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                                                       s,
                                                       "Make Movie",
                                                       MessageBoxButton.OK,
                                                       MessageBoxImage.Asterisk);
                    };
                //Wait Windows
                CVMessageDialog msgdlg = new CVMessageDialog()
                    {
                        Title = "Movie Creating",
                        Message = "Please wait without any operation during processing.",
                        Buttons = new EDialogButton[] { EDialogButton.OK },
                        Owner = Application.Current.MainWindow,
                        Topmost = true,

                    };
                //write
                CreateMovieAsync(
                    msgdlg,
                    ImageExportSetting,
                    CreateMovieDic[TabSelection.Value],
                    act,
                    AppModel.CurrentInstance.SettingProvider.CompatibleCV1000.SplitMP4RowMovieFileSize_MB.Value
                    );
                // ShowDialog blocks here while the async write goes on; CreateMovieAsync returns
                // at its first await before this line.
                msgdlg.ShowDialog();
            }
        }
        /// <summary>
        /// Declared async void, so the caller cannot await it; it switches to the wait cursor, runs
        /// all writing in Task.Run and hands the outcome to completedAct once the task finishes.
        /// </summary>
        public async void CreateMovieAsync(CVMessageDialog msgdlg, ImageExportSetting setting, Func<IMovieWriter> writerCreator, Action<bool,List<FileInfo>> completedAct, double splitFileSizeMB)
        {
            // The wait dialog is lowered so the completion message box can appear above it.
            msgdlg.Topmost = false;
            // The wait cursor is set before the await on the UI thread; the completion action sets
            // it back to the arrow.
            System.Windows.Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;
            // The task returns a tuple of the success flag and the created files, which becomes
            // outcome after the await.
            var outcome = await Task.Run(() =>
               {
                   // Starts as success; the files list is filled by writeFrame as each output file
                   // is opened.
                   var result = true;
                   var ret = new List<FileInfo>();
                   //range
                   var timeList = MakeExpressTimePoints(setting);

                   //Action:1frame write_____________________
                   Action<string, Func<Layer[]>> writeFrame = (file, layerProvider) =>
                    {
                        // Writes each output file name to the debug output only, before anything
                        // is rendered for it.
                        Debug.WriteLine("create:" + file);
                        // Frame rate comes from the frame duration, e.g. 125 ms gives 8 fps; the
                        // integer cast truncates, so 300 ms gives 3 fps.
                        int fps = (int)(1000.0 / setting.MovieFrameMillisec);
                        // The view model's ImageExportSetting is preferred and the setting
                        // parameter is used only when it is null; the device settings, analysis
                        // flag and bit depth come from the current measurement.
                        var pa = new PlayArgument(fps, ImageExportSetting ?? setting, Measurement.RecordingItems.Devices.Settings, IsAnalysisEnabled, BitDepth);
                        // This first render exists to measure the frame; its size is stored before
                        // the writer is created so the file is set up for that size.
                        var bmp = ReportMaker.CreateToRenderTargetBitmap(pa, layerProvider);
                        // These three values go into the view model's ImageExportSetting, which
                        // may be a different object from the setting parameter passed to
                        // CreateMovieFile.
                        ImageExportSetting.ImageWidth = bmp.PixelWidth;
                        ImageExportSetting.ImageHeight = bmp.PixelHeight;
                        ImageExportSetting.BitsPerPixel = bmp.Format.BitsPerPixel;
                        // A new writer is made for each output file, so movie and array outputs do
                        // not share a writer.
                        var movieWriter = writerCreator();
                        // The file is opened with the setting parameter, and every frame queued in
                        // the loop below goes to this writer.
                        movieWriter.CreateMovieFile(file, setting);
                        // Each created file is recorded so the completion action can delete it
                        // when the result is not a success.
                        var info = Provider.Current.FileSystem.CreateFileInfo(file);
                        // The list entry is added before any frame is written, so even a file
                        // still empty is deleted when the outcome is not a success.
                        ret.Add(info);
                        // timeList was computed once before writeFrame from the setting's
                        // StartTimePoint and EndTimePoint.
                        foreach (var t in timeList)
                        {
                            // T_Current is set from the worker thread before the queued frame
                            // runs, so the frame uses whatever time point is current when it
                            // executes.
                            T_Current = t;
                            //Action: make frame
                            Action nextframe = () =>
                            {
                                // With no layer provider, ReportMaker is called with a null
                                // provider; otherwise the wrapper opens each layer and applies the
                                // second-height correction before returning the layers.
                                var pro = layerProvider == null
                                    ? null
                                    : new Func<Layer[]>(() =>
                                        {
                                            var layers = layerProvider();
                                            foreach (var layer in layers)
                                            {
                                                // Each layer is opened before its flags and images
                                                // are read, since the correction below uses _Image,
                                                // _Image2 and the CLUT handle.
                                                layer.Open();
                                                if (layer._Is2ndHeightEnabled)
                                                {
                                                    // The layer image is replaced by the corrected one,
                                                    // and the second-height range is then zeroed so the
                                                    // same layer is not corrected twice.
                                                    layer._Image = OpticalCorrection.Apply2ndLayerHeight(new Bitmap(layer._Image),
                                                                                                                                layer._Image, layer._Image2,
                                                                                                                                layer._Clut._Handle,
                                                                                                                                layer._2ndMin, layer._2ndMax);
                                                    layer._2ndMin = 0;
                                                    layer._2ndMax = 0;
                                                }
                                            }

                                            // The same array the provider returned is passed on,
                                            // with corrected images and zeroed second-height
                                            // ranges where the flag was set.
                                            return layers;
                                        }
                                    );
                                //一般的に使用するほうは軽くしておく
                                using (var ms = new MemoryStream())
                                {
                                    // This assigns the bmp variable shared by the whole writeFrame
                                    // call, replacing the bitmap rendered to measure the frame.
                                    bmp = ReportMaker.CreateToRenderTargetBitmap(pa, pro);
                                    // BitmapFrame.Create wraps the rendered bitmap so
                                    // AddMovieFrame can encode it as PNG.
                                    var frame = BitmapFrame.Create(bmp);
                                    AddMovieFrame(frame, movieWriter);
                                    // Refresh reloads the cached file information of the last
                                    // entry in the list, so its length reflects what the writer
                                    // has added.
                                    ret.LastOrDefault().Refresh();
                                    //百万画素あたり送り保存
                                    var millions = bmp.PixelHeight > (1000 - 1) || bmp.PixelWidth > (1000 - 1)
                                        ? ((double)bmp.PixelHeight * bmp.PixelWidth) / 1000000
                                        : 1; //差分だけだと1フレーム目が保存されない
                                    // The flush threshold grows with image size: 3.0 million
                                    // pixels gives 0.2*3+1 = 1.6. When the limit is off,
                                    // double.MaxValue means the writer is never flushed here.
                                    var sendsize = setting.IsSendOutputLimitOnWrite
                                        ? (0.2*millions)+1
                                        : double.MaxValue;
                                    // The writer is flushed only once its count of million pixels
                                    // exceeds the threshold, e.g. 1.2 for images under 1000 pixels
                                    // on each side.
                                    if (movieWriter.GetMillionPixelsWritten() > sendsize)
                                    {
                                        movieWriter.Flush();
                                    }
                                }
                            };
                           
                            // Frames are rendered on the dispatcher at Send priority because
                            // RenderTargetBitmap work must run on the UI thread; this loop only
                            // queues them and does not wait.
                            Provider.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send,nextframe);
                            // Runs from the worker thread once for every queued frame, not after
                            // the frame has been rendered.
                            AppModel.CurrentInstance.Experiment.UpdateReportFolder(Measurement);
                        }
                        // The file is closed right after the last frame is queued, not after the
                        // queued frames finish.
                        movieWriter.CloseMovieFile();
                    };

                   // The setting chooses between Parallel.For over the express groups and the
                   // plain sequential loop below; both run the same per-group body.
                   if (AppModel.CurrentInstance.SettingProvider.CompatibleCV1000.SaveMovieFramesJpegInParallel)
                   {
                       var opts = new ParallelOptions();
                       // Four parallel groups are allowed only when multi-parallel execution is
                       // enabled; otherwise the loop runs one group at a time.
                       opts.MaxDegreeOfParallelism = (AppModel.CurrentInstance.SettingProvider.CompatibleCV1000.MultiParallelMovieExecution ? 4 : 1);
                       // Group indexes run from 0 to ExpressItems.Count - 1, handed to the body as
                       // long values.
                       Parallel.For(0, setting.ExpressItems.Count, opts, new Action<long>(i =>
                       {
                           // The flag belongs to the shared setting, so it is the same for every
                           // group; when it is false no group writes any file.
                           if (setting._IsArrayCreatedEachGroup)
                           {
                               var writeAsync = new Action<string>((file) =>
                               {
                                   // ExpressItems is keyed by one-based strings, so group i is
                                   // looked up as "i+1"; a ManipurationTime of -1 skips the group.
                                   if (setting.ExpressItems[(i + 1).ToString()].ManipurationTime != -1)
                                   {
                                       // These fields on the shared setting are overwritten for
                                       // each group, and the time points are taken from them when
                                       // writeFrame runs.
                                       setting.ExpressPrefix = setting.ExpressPrefixOriginal + " - " + i.ToString();
                                       setting.StartTimePoint = setting.ExpressItems[(i + 1).ToString()].StartTime;
                                       setting.EndTimePoint = setting.ExpressItems[(i + 1).ToString()].EndTime;
                                       // CreateLayers takes a zero-based time index, hence
                                       // StartTime - 1.
                                       writeFrame(file, () => { return CreateLayers(setting.ExpressItems[(i + 1).ToString()].StartTime - 1, 0); });
                                   }
                               });
                               // Movie and array output each call writeFrame on their own, so with
                               // both flags on the group's frames are rendered twice, once per
                               // file.
                               if (setting.IsOutputMovie)
                               {
                                   writeAsync(setting.MovieFilePath);
                               }
                               // Runs after the movie pass for the same group, with the prefix and
                               // time range still set from that group.
                               if (setting.IsOutputArray)
                               {
                                   writeAsync(setting.ArrayFilepath);
                               }
                           }
                       }));
                   }
                   else
                   {
                       // Same per-group body as the parallel branch, run one group after another
                       // on the worker thread with an int index.
                       foreach (int i in Enumerable.Range(0, setting.ExpressItems.Count))
                       {
                           if (setting._IsArrayCreatedEachGroup)
                           {
                               var writeAsync = new Action<string>((file) =>
                               {
                                   if (setting.ExpressItems[(i + 1).ToString()].ManipurationTime != -1)
                                   {
                                       // The prefix gets the zero-based group index, e.g. group
                                       // key "1" writes under the original prefix plus " - 0".
                                       setting.ExpressPrefix = setting.ExpressPrefixOriginal + " - " + i.ToString();
                                       // StartTimePoint and EndTimePoint are read by
                                       // MakeExpressTimePoints inside writeFrame, so they must be
                                       // set before the call.
                                       setting.StartTimePoint = setting.ExpressItems[(i + 1).ToString()].StartTime;
                                       setting.EndTimePoint = setting.ExpressItems[(i + 1).ToString()].EndTime;
                                       // The layer provider reads ExpressItems again when it runs,
                                       // and passes the group's start time less one as a
                                       // zero-based index.
                                       writeFrame(file, () => { return CreateLayers(setting.ExpressItems[(i + 1).ToString()].StartTime - 1, 0); });
                                   }
                               });
                               if (setting.IsOutputMovie)
                               {
                                   writeAsync(setting.MovieFilePath);
                               }
                               if (setting.IsOutputArray)
                               {
                                   writeAsync(setting.ArrayFilepath);
                               }
                           }
                       }
                   }


                   // result is never set to false here, so the completion action always reports
                   // success.
                   return new Tuple<bool, List<FileInfo>>(result, ret);
               });
            // This runs after the await on the captured context, so the completion action touches
            // the UI on the UI thread.
            completedAct.Invoke(outcome.Item1, outcome.Item2);
        }
        /// <summary>
        /// Returns the time points to write: all of them in order, or with express mode an evenly
        /// spaced subset rounded to the nearest point. For example start 3, end 10 and Express 3
        /// give part 2.67 and the points 3, 6 and 8. When Express is 0 the list is empty; with end
        /// before start and express mode off, Enumerable.Range throws ArgumentOutOfRangeException
        /// for the negative count.
        /// </summary>
        public static List<int> MakeExpressTimePoints(ImageExportSetting setting)
        {
            // Frame count is inclusive of both ends, e.g. StartTimePoint 3 and EndTimePoint 10
            // give 8 time points.
            var total = setting.EndTimePoint - setting.StartTimePoint + 1;
            if (setting.IsExpressModeSelected)
            {
                // Express is capped at the available count so no time point is produced twice by a
                // step below 1.
                var expressMax = setting.Express > total
                                                    ? total
                                                    : setting.Express;
                // Spacing between sampled time points; e.g. 8 points sampled to 3 gives a step of
                // about 2.67.
                var part = total / (double)expressMax;
                // The list is filled in increasing order, and its first entry is always
                // StartTimePoint because i = 0 adds only the 0.5 rounding.
                var arr = new List<int>();
                for (int i = 0; i < expressMax; i++)
                {
                    //index0でループしている
                    int index = (int)(part * i + setting.StartTimePoint + 0.5);
                    // Adding 0.5 before the int cast rounds to the nearest time point, e.g. 2.67 +
                    // 3 + 0.5 = 6.17 gives 6.
                    arr.Add(index);
                }
                // The list has exactly expressMax entries, and no more than the range holds since
                // expressMax is capped by total.
                return arr;
            }
            else
            {
                // Without express mode every time point from start to end is written in order.
                return Enumerable.Range(setting.StartTimePoint, total).ToList();
            }
        }
        /// <summary>
        /// 動画作成コマンドの実行可能項目を制御する。
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        private bool CreateMovieCommandCanExecute(string parameter)
        {
            // Movie creation is disabled while a movie is being written.
            if (IsMovieWritingBusy == false)
            {
                // In either result mode every tab except PastMap and Measurement may create a
                // movie; a null TabSelection differs from both and so counts as allowed here.
                if ((this.ViewerMode == ViewerMode.MeasurementResult || 
                      this.ViewerMode == ViewerMode.MeasurementResultOffline ) &&
                    ((TabSelection != ViewerTabSelection.PastMap && TabSelection != ViewerTabSelection.Measurement)))
                {
                    return true;
                }
                // In Measurement mode a movie needs an existing measurement view model that is
                // idle and has a recording mode set.
                if (MeasurementViewModel != null &&
                    MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle &&
                    MeasurementViewModel.RecordingMode != ERecordingMode.None
                    )
                {
                    return true;
                }
            }
            return false;


        }
        #endregion Create Movie command...

        /// <summary>
        /// Only forwards to UpdateMeasurementSetting; it does nothing else with camera values.
        /// </summary>
        public void UpdateCameraParams()
        {
            UpdateMeasurementSetting();
            
        }
        #region Window...

        /// <summary>
        /// ViewerWindowが再設定された場合に即応するためのWindowフィールド
        /// </summary>
        public System.Windows.Window BindedWindow
        {
            // A plain auto-property with no change notice, so bindings are not told when a
            // different window is assigned.
            get;
            set;
        }
        #endregion Window
    }
}
