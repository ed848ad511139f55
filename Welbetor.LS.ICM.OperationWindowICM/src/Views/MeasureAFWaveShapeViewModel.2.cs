/*
 * Captures the instrument's autofocus (AF) wave buffer into timestamped CSV files in a work
 * folder, lists those files, reads them back and turns them into chart series for display. A
 * capture starts either from GetCurrentAFWaveShapeCommand or from the two measurement-context
 * events subscribed in the constructor. Each capture records the AF result and the device
 * parameters in the file's first two rows, then one row per sample. ReadCVS must run on a file
 * before AFSetParameter, DrawAFResult, DrawAFResultTrue or AddSmoothDataANDMakePeakList, because
 * they read the parameter arrays and dictionary it fills. Chart-option setters redraw through the
 * DrawAFWave callback supplied by the view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Model.Commands;
using System.Windows.Forms.DataVisualization.Charting;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;


namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class MeasureAFWaveShapeViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Hyphens stand in for the usual date and time separators so the formatted timestamp can
        /// be used directly in a file name, giving names like AF_yyyy-MM-ddTHH-mm-ss.csv.
        /// </summary>
        private const string DateFormat = "yyyy'-'MM'-'dd";
        private const string TimeFormat = "HH'-'mm'-'ss";
        private const string DateTimeFormat = DateFormat + "'T'" + TimeFormat;

        /// <summary>
        /// Filled by ReadCVS from the first CSV row; index i here pairs with index i in
        /// afParameterValus.
        /// </summary>
        private string[] afParameterNames; //Array for variable names
        /// <summary>
        /// Filled by ReadCVS from the second CSV row; index 0 holds the AF result text and index 1
        /// the OBSOFFSET value, matching the header order written by GetCurrentAFWaveShape.
        /// </summary>
        private string[] afParameterValus; //Array for parameters' values
        /// <summary>
        /// Same name/value pairs keyed by name, so AddSmoothDataANDMakePeakList can look parameters
        /// up without depending on column order.
        /// </summary>
        private Dictionary<string, string> afParameterDic; // for parameter and value dictionary
        private IAF af;
        private AFAnalyzer AFAnalyzer;

        private string currentFolder = null;
        /// <summary>
        /// Prefix of every capture file name; MakeCVSList also uses it to pick capture files out of
        /// the folder.
        /// </summary>
        private string fnPrefix = "AF_";
        
        private LogViewerChartType logViewerChartType = LogViewerChartType.Line;
        private MarkerStyle chartMarkerStyle = MarkerStyle.Triangle;
        private int chartMarkSize = 5;
        private int chartLineWidth = 2;
        private bool canShowWAVE = true;
        private bool canShowWAVER = true;

        private MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// The view supplies callbacks to save the chart image and to redraw it. The work folder
        /// becomes "AFWork" under the user setting folder when that folder exists, otherwise
        /// "AFWork" on the desktop, and it is created if missing. The handlers attached here keep
        /// this instance referenced by the measurement context until Close_Window detaches them.
        /// </summary>
        public MeasureAFWaveShapeViewModel(Action<Stream, ChartImageFormat> saveImage, Action drawAFWave, IAF deviceAF, MeasurementContextViewModel mContext)
        {
            this.SaveImage = saveImage;
            this.DrawAFWave = drawAFWave;
            this.TimeTable = new ObservableCollection<string>();
            afParameterDic = new Dictionary<string, string>();
            this.AFAnalyzer = new AFAnalyzer();
            this.af = deviceAF;
            this.MeasurementContextViewModel = mContext;
            this.MeasurementContextViewModel.AFErrorDetectEventHandler += measurementContextViewModel_AFErrorDetect;
            this.MeasurementContextViewModel.AFContinuouslyDetectEventHandler += MeasurementContextViewModel_AFContinuouslyDetect;
            // Offered choices for BiningNumber, the stride used when reading and writing wave
            // samples.
            this.BiningNumberList = new List<int>();
            this.BiningNumberList.Add(1);
            this.BiningNumberList.Add(2);
            this.BiningNumberList.Add(5);
            this.BiningNumberList.Add(10);
            this.BiningNumberList.Add(20);
            this.BiningNumberList.Add(40);
            this.BiningNumberList.Add(100);
            if (Directory.Exists(FolderUtil.GetUserSettingFolder()))
            {
                var userStoragePath = Path.Combine(FolderUtil.GetUserSettingFolder(), "AFWork");
                if (!Directory.Exists(userStoragePath))
                {
                    Directory.CreateDirectory(userStoragePath);
                }
                this.CurrentFolder = userStoragePath;
                
            }
            else
            {
                var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "AFWork");
                if (!Directory.Exists(desktop))
                {
                    Directory.CreateDirectory(desktop);
                }
                this.CurrentFolder = desktop;
            }
                
        }

        /// <summary>
        /// Captures triggered by an event use the peaks that came with the event instead of
        /// querying the device again, and pass false so the new file is not added to TimeTable.
        /// </summary>
        void measurementContextViewModel_AFErrorDetect(object sender, AFPeaks pulse)
        {
            GetCurrentAFWaveShape(false,pulse);
        }

        void MeasurementContextViewModel_AFContinuouslyDetect(object sender, AFPeaks pulse)
        {
            GetCurrentAFWaveShape(false,pulse);
        }

        /// <summary>
        /// Detaches both event handlers so the measurement context stops triggering captures and
        /// file writes through this instance after the window closes.
        /// </summary>
        public void Close_Window()
        {
            this.MeasurementContextViewModel.AFErrorDetectEventHandler -= measurementContextViewModel_AFErrorDetect;
            this.MeasurementContextViewModel.AFContinuouslyDetectEventHandler -= MeasurementContextViewModel_AFContinuouslyDetect;
        }

        /// <summary>
        /// When called from a thread other than the WPF dispatcher thread, such as during a capture
        /// started by a device event, the notification is run synchronously on the dispatcher
        /// thread through Invoke, and the method returns after that.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (System.Threading.Thread.CurrentThread != System.Windows.Application.Current.Dispatcher.Thread)
            {
                Action action = () => base.RaisePropertyChanged(propertyName);
                System.Windows.Application.Current.Dispatcher.Invoke(action);
                return;
            }
            base.RaisePropertyChanged(propertyName);
        }

        public string CurrentFolder
        {
            get
            {
                return currentFolder;
            }
            set
            {
                currentFolder = value;
                this.RaisePropertyChanged("CurrentFolder");
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return this.measurementContextViewModel; }
            set { this.measurementContextViewModel = value; }
        }

        /// <summary>
        /// This flag and CanGetAFWaveDebugEveryTime are mutually exclusive: turning one on turns
        /// the other off. The chained setter receives false, so it does not call back again.
        /// </summary>
        public bool CanGetAFDebug
        {
            get
            {
                return this.measurementContextViewModel.CanGetAFWaveDebug;
            }
            set
            {
                this.measurementContextViewModel.CanGetAFWaveDebug = value;
                if (value && this.CanGetAFWaveDebugEveryTime)
                {
                    this.CanGetAFWaveDebugEveryTime = false;
                }
                this.RaisePropertyChanged("CanGetAFDebug");
            }
        }

        public bool CanGetAFWaveDebugEveryTime
        {
            get
            {
                return this.measurementContextViewModel.CanGetAFWaveDebugEveryTime;
            }
            set
            {
                this.measurementContextViewModel.CanGetAFWaveDebugEveryTime = value;
                if (value && this.CanGetAFDebug)
                {
                    this.CanGetAFDebug = false;
                }
                this.RaisePropertyChanged("CanGetAFWaveDebugEveryTime");
            }
        }

        public List<int> BiningNumberList
        {
            get;
            set;
        }

        /// <summary>
        /// Sampling stride used by GetCurrentAFWaveShape: only every BiningNumber-th buffer entry
        /// is read and written. It raises no change notification.
        /// </summary>
        public int BiningNumber
        {
            get;
            set;
        }
        
        /// <summary>
        /// Percentage from 0 to 100 reported while the device buffer is being read.
        /// </summary>
        private int dataProgressValue;
        public int DataProgressValue
        {
            get
            {
                return this.dataProgressValue;
            }
            set
            {
                this.dataProgressValue = value;
                this.RaisePropertyChanged("DataProgressValue");
            }
        }
        /// <summary>
        /// Every chart-style setter from here on stores the value, notifies, then calls the view's
        /// DrawAFWave callback so the chart is rebuilt at once.
        /// </summary>
        public LogViewerChartType LogViewerChartType
        {
            get
            {
                return this.logViewerChartType;
            }
            set
            {
                this.logViewerChartType = value;
                this.RaisePropertyChanged("LogViewerChartType");
                this.DrawAFWave();
            }
        }
        public MarkerStyle ChartMarkerStyle
        {
            get
            {
                return this.chartMarkerStyle;
            }
            set
            {
                this.chartMarkerStyle = value;
                this.RaisePropertyChanged("ChartMarkerStyle");
                this.DrawAFWave();
            }
        }
        public int ChartMarkSize
        {
            get
            {
                return this.chartMarkSize;
            }
            set
            {
                this.chartMarkSize = value;
                this.RaisePropertyChanged("ChartMarkSize");
                this.DrawAFWave();
            }
        }
        public int ChartLineWidth
        {
            get
            {
                return this.chartLineWidth;
            }
            set
            {
                this.chartLineWidth = value;
                this.RaisePropertyChanged("ChartLineWidth");
                this.DrawAFWave();
            }
        }
        public bool CanShowWAVE
        {
            get
            {
                return this.canShowWAVE;
            }
            set
            {
                this.canShowWAVE = value;
                this.RaisePropertyChanged("CanShowWAVE");
                this.DrawAFWave();
            }
        }
        public bool CanShowWAVER
        {
            get
            {
                return this.canShowWAVER;
            }
            set
            {
                this.canShowWAVER = value;
                this.RaisePropertyChanged("CanShowWAVER");
                this.DrawAFWave();
            }
        }

        private bool canShowWAVES1 = false;

        public bool CanShowWAVES1
        {
            get
            {
                return this.canShowWAVES1; 
            }
            set
            {
                this.canShowWAVES1 = value;
                this.RaisePropertyChanged("CanShowWAVES1");
                this.DrawAFWave();
            }
        }

        private bool canShowWAVES2 = false;
        public bool CanShowWAVES2
        {
            get
            {
                return canShowWAVES2;
            }
            set
            {
                this.canShowWAVES2 = value;
                this.RaisePropertyChanged("CanShowWAVES2");
                this.DrawAFWave();
            }
        }


        /// <summary>
        /// True for the duration of a capture; GetCurrentAFWaveShapeCommand cannot execute while it
        /// is set.
        /// </summary>
        private bool isGettingDataNow = false;

        public bool IsGettingDataNow
        {
            get
            {
                return this.isGettingDataNow; 
            }
            set
            {
                this.isGettingDataNow = value;
                this.RaisePropertyChanged("IsGettingDataNow");
            }
        }

        const double AUDToVolt = 0.00015273704;


        /// <summary>
        /// Selects the Z axis scale in DrawAFWaveShapeBase and the tenfold division of the result
        /// lines in DrawAFResult and DrawAFResultTrue.
        /// </summary>
        private ZMoterUnit zMoterUnit = ZMoterUnit.MicroMeter;

        public ZMoterUnit ZMoterUnit
        {
            get
            {
                return this.zMoterUnit;
            }
            set
            {
                this.zMoterUnit = value;
                this.RaisePropertyChanged("ZMoterUnit");
                this.DrawAFWave();
            }
        }

        /// <summary>
        /// When not Arbitrary, wave values are multiplied by AUDToVolt before plotting.
        /// </summary>
        private SignalUnit signalUnit = SignalUnit.Arbitrary;
        public SignalUnit SignalUnit
        {
            get
            {
                return this.signalUnit;
            }
            set
            {
                this.signalUnit = value;
                this.RaisePropertyChanged("SignalUnit");
                this.DrawAFWave();
            }
        }

        private DelegateCommand getCurrentAFWaveShapeCommand;
        /// <summary>
        /// The command is created lazily and cached. A manual capture passes true so the new file
        /// is appended to TimeTable, and its CanExecute is false while a capture is running.
        /// </summary>
        public ICommand GetCurrentAFWaveShapeCommand
        {
            get
            {
                if (getCurrentAFWaveShapeCommand == null)
                {
                    getCurrentAFWaveShapeCommand =
                        new DelegateCommand(() =>
                        {

                            this.GetCurrentAFWaveShape(true,null);
                        },
                        () =>
                                 !this.IsGettingDataNow
                        );
                }
                return getCurrentAFWaveShapeCommand;
            }
        }

        /// <summary>
        /// Runs the peak-detection process for the given sample and lens, with delegates that read
        /// each peak's pulse and intensity from the device. A RemoteDeviceBaseCommandException is
        /// logged and turned into an AFPeaks whose Pattern is CommunicationError instead of being
        /// rethrown; other exceptions reach the caller.
        /// </summary>
        public AFPeaks QueryAFResult(IAF af, ObjectiveLens lens, SampleContainer sample)
        {
            var logic = AFConditionProvider.GetPeakDetectLogic(sample, lens);

            var detail = new AFSurfaceDetectionProcess()
            {
                ReadAFPeakPulse = (pkNum) =>
                {
                    return af.GetAFResult_pulse(pkNum);
                },
                ReadAFPeakIntensity = (pkNum) =>
                {
                    return af.GetAFResultI(pkNum);
                }
            };
            AFPeaks afResult;
            try
            {
                afResult = detail.Process(logic,lens,sample);
            }
            catch (RemoteDeviceBaseCommandException)
            {
                Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = this.GetType().ToString(),
                    MethodName = "AFExecCurrentFieldBase()",
                    Information = "AF_COMMAND_ERROR"
                });
                return new AFPeaks() { Pattern = EPattern.CommunicationError };
            }
            return afResult;
        }

        /// <summary>
        /// Reads the AF result, the device parameters and the wave buffer, then writes them to a
        /// new CSV file in CurrentFolder. If reading parameters or buffer throws, or the buffer
        /// length is 0, it shows a readout error message through AddMessage, clears
        /// IsGettingDataNow and writes no file. The parameter argument decides whether the file
        /// name is added to TimeTable.
        /// </summary>
        public void GetCurrentAFWaveShape(bool parameter, AFPeaks pulse_)
        {
            this.IsGettingDataNow = true;
            var lens = MainViewModel.Current.MeasurementViewModel != null && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens != null ? MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source : null;
            var sample = MainViewModel.Current.MeasurementContextViewModel != null && MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer != null ? MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer : null;

            int binLen;
            int[] binBuf;
            int step;
            int GETBUFSTART;
            int OBSOFFSET, Gain, RECTHRESH, AVRGNUM1, AVRGNUM2, CGRANGE, PEAKNUM, CGTHICK, RECLEN, REVISION;
            string lensName = "";
            string sampleContainerName = "";
            // Device tracing is switched off during the reads; the saved flag is put back once
            // parameters and buffer have been read.
            bool recbaseFlg = MainViewModel.Current.ConnectionManagerViewModel.Source.IsTraceable;
            MainViewModel.Current.ConnectionManagerViewModel.Source.IsTraceable = false;
            // Stays "Error" unless GetAFResult reports success, in which case it becomes the main
            // result's P value; any exception from the result query is swallowed so the wave can
            // still be saved.
            string res = "Error";
            try
            {
                var afKaekka = GetAFResult(pulse_, lens, sample);
                int? tmpRes = afKaekka.Item2.MainResult.P;
                if (afKaekka.Item3)
                {
                    res = tmpRes.ToString();
                }
            }
            catch { }

            string infomationTitle = "Readout Error";
            string informationText = "AF wave data has not recorded.";
            try
            {
                OBSOFFSET = this.af.OBSOFFSET;
                Gain = this.af.AFGain;
                RECTHRESH = this.af.RECTHRESH;
                AVRGNUM1 = this.af.AVRGNUM1;
                AVRGNUM2 = this.af.AVRGNUM2;
                CGRANGE = this.af.CGRANGE;
                PEAKNUM = this.af.PEAKNUM;
                CGTHICK = this.af.CGTHICK;
                RECLEN = this.af.RECLEN;
                step = this.af.RECINTERVAL;
                REVISION = this.af.REVISION;
                // On LEXT machines the step written to the file is the device RECINTERVAL; on
                // other machines it is fixed at 1. The file's "RECINTERVAL" column holds this
                // step.
                if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.LEXT)
                {
                    step = this.af.RECINTERVAL;
                }
                else
                {
                    step = 1;
                }
                binLen = this.af.GETBUFLEN;
                binBuf = new int[binLen];
                // Only indices 0, BiningNumber, 2·BiningNumber and so on are read; other slots
                // stay 0 and are never written to the file.
                for (int i = 0; i < binLen; i += this.BiningNumber)
                {
                    binBuf[i] = this.af.GETBUF(i);
                    // Progress is the integer percentage of the buffer index, for example i = 500
                    // of binLen = 2000 gives 25. The UI is pumped only when the value changes, so
                    // the bar repaints during the synchronous read.
                    int newProgress = i * 100 / binLen;
                    if (this.DataProgressValue != newProgress)
                    {
                        this.DataProgressValue = newProgress;
                        UIThreadUtil.DoEvents();
                    }
                }
                this.DataProgressValue = 100;
                GETBUFSTART = this.af.GETBUFSTART;
                if (MainViewModel.Current.MeasurementViewModel != null && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens != null)
                {
                    lensName = MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source.ProductInformation.Name;
                }
                if (MainViewModel.Current.MeasurementContextViewModel != null && MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer != null)
                {
                    sampleContainerName = MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer.ToString();
                }
                MainViewModel.Current.ConnectionManagerViewModel.Source.IsTraceable = recbaseFlg;
            }
            catch
            {
                this.AddMessage(infomationTitle, informationText, "");
                this.IsGettingDataNow = false;
                return;
            }

            if (binLen == 0)
            {
                this.AddMessage(infomationTitle, informationText, "");
                this.IsGettingDataNow = false;
                return;
            }

            // The same timestamp text names the file and, through AddCVSList, the TimeTable entry,
            // so the two always match.
            var dateTimePath = DateTime.Now.ToString(DateTimeFormat);

            var sw = new StreamWriter(Path.Combine(this.CurrentFolder, fnPrefix + dateTimePath + ".csv"), false);
            // Layout read back by ReadCVS: row 1 parameter names, row 2 their values, row 3 the
            // column names, then one row per sample.
            sw.Write("\"AFResult\",\"OBSOFFSET\",\"Gain\",\"RECTHRESH\",\"AVRGNUM1\",\"AVRGNUM2\",\"CGRANGE\",\"PEAKNUM\",\"CGTHICK\",\"RECLEN\",\"RECINTERVAL\",\"REVISION\",\"LENS\",\"SampleContainer\"");
            sw.Write("\r\n");
            sw.Write("\"" + res + "\"," +
                "\"" + OBSOFFSET + "\"," +
                "\"" + Gain + "\"," +
                "\"" + RECTHRESH + "\"," +
                "\"" + AVRGNUM1 + "\"," +
                "\"" + AVRGNUM2 + "\"," +
                "\"" + CGRANGE + "\"," +
                "\"" + PEAKNUM + "\"," +
                "\"" + CGTHICK + "\"," +
                "\"" + RECLEN + "\"," +
                "\"" + step + "\"," +
                "\"" + REVISION + "\"," +
                "\"" + lensName + "\"," +
                "\"" + sampleContainerName + "\"");
            sw.Write("\r\n");
            sw.Write("\"ZMORTER\",\"WaveValue\"");
            sw.Write("\r\n");

            for (int i = 0; i < binLen; i += this.BiningNumber)
            {
                // Z is rebuilt from the buffer start and the step, Z = GETBUFSTART + i·(step + 1).
                // For example GETBUFSTART 1000, step 3 and i 2 give 1008.
                // AddSmoothDataANDMakePeakList later divides the Z spacing by step + 1 again.
                string strLine = "\"" + (GETBUFSTART + i * (step + 1)) + "\"," + "\"" + binBuf[i] + "\"";
                sw.Write(strLine);
                sw.Write("\r\n");
            }
            sw.Close();
            if (parameter)
            {
                AddCVSList(dateTimePath);
            }

            this.IsGettingDataNow = false;
        }

        /// <summary>
        /// Uses the peaks passed in when present, otherwise queries the device through
        /// QueryAFResult. Item1 is the computed observe origin when AF succeeded, otherwise the
        /// pattern name; Item2 is the peaks used and Item3 the success flag.
        /// </summary>
        private Tuple<string, AFPeaks, bool> GetAFResult(AFPeaks handledResult, ObjectiveLens lens, SampleContainer sampleContainer)
        {
            AFPeaks resulWave = null;
            bool isAfSuccessed = false;

            resulWave = handledResult == null ?
                                this.QueryAFResult(af, lens, sampleContainer) : handledResult;

            isAfSuccessed = AFResultAnalysis.IsAFSuccessed(resulWave);
            int resultIntensity;
            var observeOrigin = AFResultAnalysis.CalculateObservOrigin(sampleContainer, resulWave, out resultIntensity);
            return new Tuple<string, AFPeaks, bool>(
                isAfSuccessed ? observeOrigin.ToString() : resulWave.Pattern.ToString(),
                resulWave,
                isAfSuccessed);
        }

        /// <summary>
        /// Produces text such as magnification, "x", then the immersion value.
        /// </summary>
        private string MakeLensPrefix(ObjectiveLens lens)
        {
            return lens.Magnification + "x" + lens.Immersion;
        }

        /// <summary>
        /// Defaults to a no-op so capture errors do nothing until a view assigns a handler; the
        /// arguments are title, message and action text.
        /// </summary>
        private Action<string, string, string> addMessage = (title, msg, action) => { };
        public Action<string, string, string> AddMessage
        {
            get { return this.addMessage; }
            set { this.addMessage = value; }
        }

        private DelegateCommand openAFWorkFolderCommand;
        /// <summary>
        /// Opens the current work folder in the file explorer.
        /// </summary>
        public ICommand OpenAFWorkFolderCommand
        {
            get
            {
                if (openAFWorkFolderCommand == null)
                {

                    openAFWorkFolderCommand =
                        new DelegateCommand(
                        () =>
                        {
                            ExplorerLauncher.Launch(this.CurrentFolder);
                        });
                }
                return this.openAFWorkFolderCommand;
            }
        }

        private DelegateCommand directoryChangeCommand;
        /// <summary>
        /// After the user picks a new folder, TimeTable is rebuilt from that folder's capture
        /// files, so the list always reflects CurrentFolder.
        /// </summary>
        public ICommand DirectoryChangeCommand
        {
            get
            {
                if (this.directoryChangeCommand == null)
                {
                    this.directoryChangeCommand =
                    new DelegateCommand(
                        () =>
                        {
                            var dialog = new System.Windows.Forms.FolderBrowserDialog();
                            dialog.SelectedPath = this.CurrentFolder;
                            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                this.CurrentFolder = dialog.SelectedPath;
                                MakeCVSList();
                            }
                        });
                }
                return this.directoryChangeCommand;
            }
        }

        private Action<Stream, ChartImageFormat> SaveImage;
        private DelegateCommand<string> saveGraphCommand;
        private Action DrawAFWave;
        /// <summary>
        /// The parameter is the selected CSV file name; its "csv" text is replaced by "png" to
        /// suggest an image name. The dialog starts on the desktop, not in the work folder, and the
        /// opened file stream is handed to the view's SaveImage callback together with the PNG
        /// format.
        /// </summary>
        public ICommand SaveGraphCommand
        {
            get
            {
                if (saveGraphCommand == null)
                {
                    saveGraphCommand =
                        new DelegateCommand<string>(
                        (faileName) =>
                        {
                            var dialog = new System.Windows.Forms.SaveFileDialog();
                            dialog.Filter = "Png Image|*.png";
                            dialog.FilterIndex = 0;
                            if (faileName != null)
                            {
                                dialog.FileName = faileName.Replace("csv", "png");
                            }
                            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                var stream = new System.IO.FileStream(dialog.FileName, System.IO.FileMode.Create);
                                var format = ChartImageFormat.Png;
                                this.SaveImage(stream, format);
                            }
                        });
                }
                return saveGraphCommand;
            }
        }

        /// <summary>
        /// Expects a table laid out like the one from AddSmoothDataANDMakePeakList: column 0 is Z
        /// and columns 1 to 3 are the raw wave and the two smoothed waves.
        /// </summary>
        public List<Series> DrawAFWaveShape(DataTable dt)
        {
            return new List<Series>() { 
                this.DrawAFWaveShapeBase(dt,1,"AFWave"),
                this.DrawAFWaveShapeBase(dt,2,"S1"),
                this.DrawAFWaveShapeBase(dt,3,"S2")
            };
        }

        /// <summary>
        /// Builds one series from column 0 (X) and column number (Y). Colors are red for 1, sky
        /// blue for 2 and dark blue for any other number. X is scaled by 1.0 in MicroMeter mode and
        /// 0.1 otherwise; Y is scaled by AUDToVolt unless SignalUnit is Arbitrary. Cells must parse
        /// as int or int.Parse throws.
        /// </summary>
        public Series DrawAFWaveShapeBase(DataTable dt, int number, string legend)
        {
            var series = new Series();
            series.LegendText = legend;
            series.Name = legend;
            if (number == 1)
            {
                series.Color = System.Drawing.Color.Red;
            }
            else if (number == 2)
            {
                series.Color = System.Drawing.Color.SkyBlue;
            }
            else
            {
                series.Color = System.Drawing.Color.DarkBlue;
            }
            series.Points.Clear();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataPoint dp;
                double unit = this.ZMoterUnit == ZMoterUnit.MicroMeter ? 1.0 : 0.1;
                double volt = this.SignalUnit == SignalUnit.Arbitrary ? 1.0 : AUDToVolt;
                dp = new DataPoint(int.Parse(dt.Rows[i].ItemArray[0].ToString()) * unit, int.Parse(dt.Rows[i].ItemArray[number].ToString()) * volt);
                series.Points.Add(dp);
            }
            var chartType = this.LogViewerChartType;
            // The style enum is converted to SeriesChartType by numeric value, so both enums must
            // keep matching values.
            var seriesType = (SeriesChartType)chartType;
            series.ChartType = seriesType;
            series.BorderWidth = this.ChartLineWidth;
            series.MarkerSize = this.ChartMarkSize;
            series.MarkerStyle = this.ChartMarkerStyle;
            return series;
        }

        private Series afResultSeries;
        /// <summary>
        /// Returns a vertical line at the recorded AF result, reusing one cached series whose
        /// points are cleared first. If the result text is not an integer, such as the "Error"
        /// written on a failed AF, the method returns null.
        /// </summary>
        public Series DrawAFResult(DataTable dt)
        {
            if (afResultSeries == null)
            {
                afResultSeries = new Series()
                {
                    Name = "Result",
                    Color = System.Drawing.Color.Blue,
                    ChartType = SeriesChartType.Line,
                    BorderWidth = 2,
                    LegendText = "AFResult"
                };
            }
            afResultSeries.Points.Clear();
            int yxisSlope = 0;
            try
            {
                yxisSlope = int.Parse(afParameterValus[0]);
                if (this.ZMoterUnit == ZMoterUnit.MicroMeter)
                {
                    // In MicroMeter mode the result is divided by 10 with integer truncation, for
                    // example 12345 becomes 1234.
                    yxisSlope = yxisSlope / 10;
                }
            }
            catch
            {
                return null;
            }
            int max = 0;
            // The line height is the largest wave value in column 1 from row index 1 onward, and
            // it is never below 0 because max starts at 0.
            for (int i = 1; i < dt.Rows.Count; i++)
            {
                int value = Int32.Parse(dt.Rows[i].ItemArray[1].ToString());
                if (value > max) max = value;
            }
            afResultSeries.Points.Add(new DataPoint(yxisSlope, 0));
            afResultSeries.Points.Add(new DataPoint(yxisSlope, max));
            return afResultSeries;
        }

        private Series afResultTrueSeries;
        /// <summary>
        /// Like DrawAFResult, but the line sits at the AF result minus OBSOFFSET (value index 1).
        /// For example, result 12345 and offset 345 give 12000, shown as 1200 in MicroMeter mode.
        /// Returns null when the result is not an integer.
        /// </summary>
        public Series DrawAFResultTrue(DataTable dt)
        {
            if (afResultTrueSeries == null)
            {

                afResultTrueSeries = new Series()
                {
                    Color = System.Drawing.Color.Green,
                    ChartType = SeriesChartType.Line,
                    BorderWidth = 2,
                    Name = "ResultTrue",
                    LegendText = "AFResultTrue"
                };
            }
            afResultTrueSeries.Points.Clear();
            int afResult = 0;
            try
            {
                afResult = int.Parse(afParameterValus[0]);
            }
            catch
            {
                return null;
            }
            int yxisSlope = afResult - int.Parse(afParameterValus[1]);
            if (this.ZMoterUnit == ZMoterUnit.MicroMeter)
            {
                yxisSlope = yxisSlope / 10;
            }
            int max = 0;
            for (int i = 1; i < dt.Rows.Count; i++)
            {
                int value = Int32.Parse(dt.Rows[i].ItemArray[1].ToString());
                if (value > max) max = value;
            }
            afResultTrueSeries.Points.Add(new DataPoint(yxisSlope, 0));
            afResultTrueSeries.Points.Add(new DataPoint(yxisSlope, max));
            return afResultTrueSeries;
        }

        /// <summary>
        /// File names of captures in CurrentFolder, bound to the view's file list.
        /// </summary>
        public ObservableCollection<string> TimeTable
        {
            get;
            set;
        }

        /// <summary>
        /// The test uses the full path, so any file whose path contains both the prefix and ".csv"
        /// is listed. Only the file name is stored.
        /// </summary>
        public void MakeCVSList()
        {
            this.TimeTable.Clear();
            foreach (string filePath in Directory.GetFiles(this.CurrentFolder))
            {
                if (filePath.Contains(fnPrefix) && filePath.Contains(".csv"))
                {
                    this.TimeTable.Add(Path.GetFileName(filePath));
                }
            }
        }

        /// <summary>
        /// Builds the same name GetCurrentAFWaveShape used for the file, so the entry matches
        /// without rescanning the folder.
        /// </summary>
        public void AddCVSList(string timePath)
        {
            this.TimeTable.Add(fnPrefix + timePath +".csv");
        }

        /// <summary>
        /// Turns a TimeTable entry (a file name) back into a full path in the current folder.
        /// </summary>
        public string GetFilePathFromTimePath(string timePath)
        {
            return Path.Combine(this.CurrentFolder, timePath);

        }

        /// <summary>
        /// Formats the parameters last read by ReadCVS as " name=value," pairs, three per line: a
        /// line break follows indices 2, 5, 8 and 11, so the 14 saved parameters give lines of 3,
        /// 3, 3, 3 and 2.
        /// </summary>
        public string AFSetParameter()
        {
            string stParameter = "";
            int size = this.afParameterNames.Count();
            for (int i = 0; i < size; i++)
            {
                stParameter += " " + afParameterNames[i] + "=" + afParameterValus[i] + ",";
                if (i == 2 || i == 5 ||
                        i == 8 || i == 11)
                {
                    stParameter += Environment.NewLine;
                }
            }
            return stParameter;
        }

        /// <summary>
        /// One line per peak, numbered from 1, for example "Peak No.1 Z=…,I=…". size must not
        /// exceed the length of either array.
        /// </summary>
        public string AFSetPEAKNUMBER(int[] I, int[] Z, int size)
        {
            string stParameter = "";
            for (int i = 0; i < size; i++)
            {
                stParameter += "Peak No." + (i + 1) + " Z=" + Z[i] + ",I=" + I[i] + Environment.NewLine;
            }
            return stParameter;
        }

        /// <summary>
        /// The first two records fill the parameter arrays and dictionary used by the other
        /// readers; the dictionary is cleared first, and a repeated name would make Add throw.
        /// Because flag is true, the third record supplies the column names. Each remaining record
        /// becomes a row holding only as many fields as there are columns. TextFieldParser strips
        /// the surrounding quotes written by GetCurrentAFWaveShape.
        /// </summary>
        public DataTable ReadCVS(string filePath)
        {
            DataTable dataTable = new DataTable();
            bool flag = true;
            Microsoft.VisualBasic.FileIO.TextFieldParser textFieldParser = new Microsoft.VisualBasic.FileIO.TextFieldParser(filePath, System.Text.Encoding.UTF8);
            textFieldParser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited;
            textFieldParser.SetDelimiters(",");

            //read parameters
            this.afParameterNames = textFieldParser.ReadFields();
            this.afParameterValus = textFieldParser.ReadFields();
            this.afParameterDic.Clear();
            
            for (int i = 0; i < this.afParameterNames.Count(); i++)
            {
                this.afParameterDic.Add(afParameterNames[i], afParameterValus[i]);
            }
            //read column
            if (!textFieldParser.EndOfData)
            {
                string[] columnArray = textFieldParser.ReadFields();
                int columnLen = columnArray.Length;
                if (flag)
                {
                    for (int i = 0; i < columnLen; i++)
                    {
                        dataTable.Columns.Add(new DataColumn(columnArray[i]));
                    }
                }
                else
                {
                    for (int i = 0; i < columnLen; i++)
                    {
                        dataTable.Columns.Add(new DataColumn("col" + i.ToString()));
                    }
                    DataRow row = dataTable.NewRow();
                    for (int i = 0; i < columnLen; i++)
                    {
                        row[i] = columnArray[i];
                    }
                    dataTable.Rows.Add(row);
                }
            }

            //read rows
            while (!textFieldParser.EndOfData)
            {
                string[] rowArray = textFieldParser.ReadFields();
                DataRow row = dataTable.NewRow();
                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    row[i] = rowArray[i];
                }
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }

        /// <summary>
        /// Requires a table from ReadCVS with at least one row and the parameter dictionary from
        /// the same file. Column 0 (Z) and column 1 (wave) are parsed to ints, AFAnalyzer produces
        /// the two smoothed waves and the peak Z and intensity arrays, and a four-column table Z,
        /// AFWave, Smooth1, Smooth2 is returned for DrawAFWaveShape.
        /// </summary>
        public DataTable AddSmoothDataANDMakePeakList(DataTable dt, out int[] zResult, out int[] iResult)
        {

            int Z = int.Parse(dt.Rows[0].ItemArray[0].ToString());
            int[] data_ = new int[dt.Rows.Count];
            int[] zBuff = new int[dt.Rows.Count];
            for (int i = 0; i < dt.Rows.Count; ++i)
            {
                zBuff[i] = int.Parse(dt.Rows[i].ItemArray[0].ToString());
                data_[i] = int.Parse(dt.Rows[i].ItemArray[1].ToString());
            }

            var recBuf = int.Parse(afParameterDic["RECLEN"]);
            var obsOffset = int.Parse(afParameterDic["OBSOFFSET"]);
            var recInterval = int.Parse(afParameterDic["RECINTERVAL"]);
            var avgBunbu1 = int.Parse(afParameterDic["AVRGNUM1"]);
            var avgBunbu2 = int.Parse(afParameterDic["AVRGNUM2"]);
            var pkNum = int.Parse(afParameterDic["PEAKNUM"]);

            var sampling_len = data_.Length;
            // Fallback step is the record length over the sample count, rounded to nearest; for
            // example 1000 / 400 = 2.5 becomes 3.
            var step = (int)(((float)recBuf / (float)sampling_len) + 0.5);
            if (zBuff.Length >= 2)
            {
                // With two or more rows the step is recovered from the Z spacing written by
                // GetCurrentAFWaveShape, (Z1 − Z0) / (RECINTERVAL + 1). For example a saved step
                // of 3 and a stride of 5 give a spacing of 20, and 20 / 4 = 5.
                step = (int)((zBuff[1] - zBuff[0]) / (recInterval + 1));
            }
            int[] smooth1_, smooth2_;

            this.AFAnalyzer.Analyze(
                        data_,
                        Z,
                        recBuf,
                        obsOffset,
                        recInterval,
                        avgBunbu1,
                        avgBunbu2,
                        pkNum,
                        step,
                        out smooth1_,
                        out smooth2_,
                        out zResult,
                        out iResult
                        );

            DataTable newDT;
            string[] columns = { "Z", "AFWave", "Smooth1", "Smooth2" };
            newDT = new DataTable();
            for (int i = 0; i < 4; i++)
            {
                newDT.Columns.Add(new DataColumn(columns[i]));
            }
            int[] arr = new int[4];
            // Assumes both smoothed arrays have at least one entry per input row.
            for (int i = 0; i < dt.Rows.Count; i++)
            {

                DataRow row = newDT.NewRow();
                arr[0] = zBuff[i];
                arr[1] = data_[i];
                arr[2] = smooth1_[i];
                arr[3] = smooth2_[i];
                for (int j = 0; j < 4; ++j)
                {
                    row[j] = arr[j];
                }
                newDT.Rows.Add(row);
            }
            return newDT;
        }
    }

}
