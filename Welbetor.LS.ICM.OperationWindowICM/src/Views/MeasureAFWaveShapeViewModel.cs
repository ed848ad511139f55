/*
 * Captures the autofocus wave buffer from the AF device and saves it, together with the AF
 * settings and result, to a timestamped CSV file in a work folder. It also reads such files back
 * to chart them. A capture starts from the command or from the measurement context's AF error and
 * continuous-detect events; GetCurrentAFWaveShape gets the AF result, reads the device settings
 * and buffer, and writes the file. ReadCVS parses a saved file and fills the parameter arrays and
 * dictionary that DrawAFResult, DrawAFResultTrue, AFSetParameter and AddSmoothDataANDMakePeakList
 * read, so ReadCVS must run before them. Display setters redraw through the DrawAFWave callback
 * that the view supplies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.VisualBasic.FileIO;

using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class MeasureAFWaveShapeViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region 定数

        const string DateFormat = @"yyyy'-'MM'-'dd";
        const string TimeFormat = @"HH'-'mm'-'ss";
        const string DateTimeFormat = @"yyyy'-'MM'-'dd'T'HH'-'mm'-'ss";

        /// <summary>
        /// Header row and value row of the file last parsed by ReadCVS. In the layout
        /// GetCurrentAFWaveShape writes, index 0 is AFResult and index 1 is OBSOFFSET, which
        /// DrawAFResult and DrawAFResultTrue read by position.
        /// </summary>
        private string[] afParameterNames;  //CVSファイルに書かれている
        private string[] afParameterValus;  //CVSファイルに書かれている
        /// <summary>
        /// The same header and value rows keyed by column name, so AddSmoothDataANDMakePeakList can
        /// look settings up by name. ReadCVS rebuilds it for each file.
        /// </summary>
        private Dictionary<string, string> afParameterDic;
        #endregion

        #region メンバ

        private IAF af;
        /// <summary>
        /// Does the smoothing and peak search for AddSmoothDataANDMakePeakList; one instance is
        /// kept for the lifetime of the view model.
        /// </summary>
        private AFAnalyzer AFAnalyzer;
        #endregion

        #region プロテクト

        /// <summary>
        /// Device events and the capture loop can run off the UI thread, so a change notification
        /// from another thread is sent through the WPF dispatcher. Dispatcher.Invoke blocks the
        /// caller until the UI thread has raised it.
        /// </summary>
        protected void RaisePropertyChanged( string propertyName )
        {
            if(Thread.CurrentThread != System.Windows.Application.Current.Dispatcher.Thread)
            {
                Action<string> act = base.RaisePropertyChanged;
                System.Windows.Application.Current.Dispatcher.Invoke(act, new object[] { propertyName });
            }
            else
            {
                base.RaisePropertyChanged(propertyName);
            }
        }

        #endregion

        #region プロパティー
        private string currentFolder;
        private MeasurementContextViewModel measurementContextViewModel;
        public string CurrentFolder
        {
            get
            {
                return currentFolder;
            }
            set
            {
                currentFolder = value;
                RaisePropertyChanged("CurrentFolder");
            }
        }

        private string fnPrefix = "AF_";
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return measurementContextViewModel;
            }
            set
            {
                measurementContextViewModel = value;
            }
        }

        /// <summary>
        /// This flag and CanGetAFWaveDebugEveryTime are stored in the shared measurement context
        /// and exclude each other: setting one true sets the other false. The recursion stops
        /// because the cleared setter receives false and does not reach back.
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

        /// <summary>
        /// The step choices offered for BiningNumber, filled in the constructor.
        /// </summary>
        public List<int> BiningNumberList
        {
            get;
            set;
        }

        /// <summary>The step of the buffer read; the list's first choice until one is picked (0 would never advance).</summary>
        public int BiningNumber
        {
            get;
            set;
        }

        private int dataProgressValue;
        public int DataProgressValue
        {
            get
            {
                return dataProgressValue;
            }
            set
            {
                dataProgressValue = value;
                this.RaisePropertyChanged("DataProgressValue");
            }
        }


        /// <summary>
        /// Each display setter below stores its value, notifies, and calls the DrawAFWave callback
        /// so the chart redraws at once. The chart type is later cast to SeriesChartType, so the
        /// two enums must share numeric values.
        /// </summary>
        private LogViewerChartType logViewerChartType = LogViewerChartType.Line;
        public LogViewerChartType LogViewerChartType
        {
            get
            {
                return logViewerChartType;
            }
            set
            {
                logViewerChartType = value;
                this.RaisePropertyChanged("LogViewerChartType");
                this.DrawAFWave();
            }
        }

        private System.Windows.Forms.DataVisualization.Charting.MarkerStyle chartMarkerStyle = System.Windows.Forms.DataVisualization.Charting.MarkerStyle.Triangle;
        public System.Windows.Forms.DataVisualization.Charting.MarkerStyle ChartMarkerStyle
        {
            get
            {
                return chartMarkerStyle;
            }
            set
            {
                chartMarkerStyle = value;
                this.RaisePropertyChanged("ChartMarkerStyle");
                this.DrawAFWave();
            }
        }


        private int chartMarkSize = 5;
        public int ChartMarkSize
        {
            get
            {
                return chartMarkSize;
            }
            set
            {
                chartMarkSize = value;
                this.RaisePropertyChanged("ChartMarkSize");
                this.DrawAFWave();
            }
        }


        private int chartLineWidth = 2;
        public int ChartLineWidth
        {
            get
            {
                return chartLineWidth;
            }
            set
            {
                chartLineWidth = value;
                this.RaisePropertyChanged("ChartLineWidth");
                this.DrawAFWave();
            }
        }

        /// <summary>
        /// These visibility flags only store a value and redraw. DrawAFWaveShape still builds all
        /// three series whatever they hold.
        /// </summary>
        private bool canShowWAVE = true;
        public bool CanShowWAVE
        {
            get
            {
                return canShowWAVE;
            }
            set
            {
                canShowWAVE = value;
                this.RaisePropertyChanged("CanShowWAVE");
                this.DrawAFWave();
            }
        }

        private bool canShowWAVER = true;
        public bool CanShowWAVER
        {
            get
            {
                return canShowWAVER;
            }
            set
            {
                canShowWAVER = value;
                this.RaisePropertyChanged("CanShowWAVER");
                this.DrawAFWave();
            }
        }


        private bool canShowWAVES1 = false;
        public bool CanShowWAVES1
        {
            get
            {
                return canShowWAVES1;
            }
            set
            {
                canShowWAVES1 = value;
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
                canShowWAVES2 = value;
                this.RaisePropertyChanged("CanShowWAVES2");
                this.DrawAFWave();
            }
        }


        /// <summary>
        /// GetCurrentAFWaveShapeCommand can execute only while this is false. A capture sets it
        /// true at the start and false on every return path shown below.
        /// </summary>
        private bool isGettingDataNow;
        public bool IsGettingDataNow
        {
            get
            {
                return this.isGettingDataNow;
            }
            set
            {
                isGettingDataNow = value;
                RaisePropertyChanged("IsGettingDataNow");
            }
        }

        /// <summary>
        /// In DrawAFWaveShapeBase this selects whether Z stays in pulses or is scaled by
        /// zMotorMicroMeterPerPulse; the AF result lines divide by 10 when it is MicroMeter.
        /// </summary>
        private ZMoterUnit zMoterUnit;
        public ZMoterUnit ZMoterUnit
        {
            get
            {
                return zMoterUnit;
            }
            set
            {
                zMoterUnit = value;
                RaisePropertyChanged("ZMoterUnit");
                this.DrawAFWave();
            }
        }

        /// <summary>
        /// In DrawAFWaveShapeBase this selects whether the wave stays in ADU or is multiplied by
        /// AUDToVolt.
        /// </summary>
        private SignalUnit signalUnit;
        public SignalUnit SignalUnit
        {
            get
            {
                return signalUnit;
            }
            set
            {
                this.signalUnit = value;
                RaisePropertyChanged("SignalUnit");
                this.DrawAFWave();
            }
        }

        /// <summary>
        /// The ADU-to-volt factor for the connected equipment, set in the constructor.
        /// </summary>
        private double AUDToVolt { get; set; } = AUDToVolt_CQ1;


        /// <summary>
        /// The Z motor resolution from the equipment configuration. It stays 0 when no equipment
        /// provider is given, which would place every micrometer-scaled point at Z = 0.
        /// </summary>
        private double zMotorMicroMeterPerPulse { get; set; }



        /// <summary>
        /// The ADU-to-volt factors for each equipment family; the constructor picks one of them.
        /// </summary>
        private const double AUDToVolt_CQ1 = 0.00015273704;
        private const double AUDToVolt_SS2000 = 3.815570580424597E-05;
        private const double AUDToVolt_CQ = 7.631141160849193E-05;
        
        #endregion

        #region コンストラクタ

        /// <summary>
        /// mContext must not be null, because its flags and events are used right away. The two
        /// callbacks come from the view: one writes the chart image to a stream, the other redraws
        /// the chart.
        /// </summary>
        public MeasureAFWaveShapeViewModel(
            Action<Stream, ChartImageFormat> saveImage,
            Action drawAFWave,
            IAF deviceAF,
            MeasurementContextViewModel mContext,
            EquipmentProvider equipmentProvider)
        {
            // CQ1 is the default; a CQV machine takes the CQ factor and an SS2000 the SS2000
            // factor, and CQV is tested first.
            this.AUDToVolt = AUDToVolt_CQ1;
            if (equipmentProvider != null)
            {
                if (equipmentProvider.IsCQV)
                {
                    this.AUDToVolt = AUDToVolt_CQ;
                }
                else if (equipmentProvider.IsSS2000)
                {
                    this.AUDToVolt = AUDToVolt_SS2000;
                }
            }
            if (equipmentProvider != null)
            {
                this.zMotorMicroMeterPerPulse = (double)equipmentProvider.Config.MotorsSpecification.ZMotorResolution;
            }


            this.SaveImage = saveImage;
            this.DrawAFWave = drawAFWave;

            this.TimeTable = new ObservableCollection<string>();
            this.afParameterDic = new Dictionary<string, string>();
            this.AFAnalyzer = new AFAnalyzer();
            af = deviceAF;
            this.MeasurementContextViewModel = mContext;
            // These subscriptions keep this instance attached to the measurement context until
            // Close_Window removes them.
            this.MeasurementContextViewModel.AFErrorDetectEventHandler +=
                new EventHandler<AFPeaks>(measurementContextViewModel_AFErrorDetect);
            this.MeasurementContextViewModel.AFContinuouslyDetectEventHandler += MeasurementContextViewModel_AFContinuouslyDetect;
            // BiningNumber starts at 1, so every buffer sample is read until the user picks a
            // coarser step.
            this.BiningNumberList = new List<int>();
            this.BiningNumberList.Add(1);
            this.BiningNumberList.Add(2);
            this.BiningNumberList.Add(5);
            this.BiningNumberList.Add(10);
            this.BiningNumberList.Add(20);
            this.BiningNumberList.Add(40);
            this.BiningNumberList.Add(100);
            this.BiningNumber = 1;

            ///フォルダを作る    ⇒　ユーザー設定フォルダ配下に作る
            if (Directory.Exists(FolderUtil.GetUserSettingFolder()))
            {
                // The AFWork folder goes under the user-setting folder when that folder exists,
                // and on the desktop otherwise. It is created when missing.
                var dir = Path.Combine(FolderUtil.GetUserSettingFolder(), "AFWork");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                this.CurrentFolder = dir;
            }
            else
            {
                //デスクトップパス
                var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var dir = Path.Combine(desktopPath, "AFWork");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                this.CurrentFolder = dir;
            }
        }

        
        /// <summary>
        /// Both event paths pass the peaks already found and false, so the device is not queried
        /// again and the new file is not added to TimeTable.
        /// </summary>
        private void measurementContextViewModel_AFErrorDetect(object sender, AFPeaks pulse)
        {
            this.GetCurrentAFWaveShape(false, pulse);
        }
        private void MeasurementContextViewModel_AFContinuouslyDetect(object sender, AFPeaks pulse)
        {
            this.GetCurrentAFWaveShape(false, pulse);
        }
        #endregion

        #region Close

        /// <summary>
        /// Must be called when the window closes, or the measurement context keeps calling into
        /// this instance. Removing with a new delegate works because delegates compare equal by
        /// target and method.
        /// </summary>
        public void Close_Window()
        {
            this.MeasurementContextViewModel.AFErrorDetectEventHandler -=
                new EventHandler<AFPeaks>(measurementContextViewModel_AFErrorDetect);

            this.MeasurementContextViewModel.AFContinuouslyDetectEventHandler -= MeasurementContextViewModel_AFContinuouslyDetect;

        }


        #endregion


        #region GetCurrentAFWaveShape
        ICommand getCurrentAFWaveShapeCommand;
        public ICommand GetCurrentAFWaveShapeCommand
        {
            get
            {
                if (getCurrentAFWaveShapeCommand == null)
                {
                    // An interactive capture passes true and no peaks, so GetCurrentAFWaveShape
                    // queries the device and lists the new file.
                    getCurrentAFWaveShapeCommand = new DelegateCommand(() =>
                    {
                        this.GetCurrentAFWaveShape(true, null);
                    }, () => { return !this.IsGettingDataNow; });
                }
                return getCurrentAFWaveShapeCommand;
            }
        }

        /// <summary>
        /// A device command error is turned into an Error result, so the caller still gets
        /// peaks to record. Any other exception propagates.
        /// </summary>
        public static AFPeaks QueryAFResult(IAF af, ObjectiveLens lens, SampleContainer sample)
        {
            // The peak-detect logic depends on the sample container and the lens, so both must be
            // the current ones.
            var ast = AFConditionProvider.GetPeakDetectLogic(sample, lens);

            var afMethod = new AFSurfaceDetectionProcess();

            // The detection process reads peak pulse and intensity through these delegates, which
            // call the AF device by peak number.
            afMethod.ReadAFPeakPulse = (num) =>
            {
                return af.GetAFResult_pulse(num);
            };
            afMethod.ReadAFPeakIntensity = (num) =>
            {
                return af.GetAFResultI(num);
            };

            AFPeaks result;
            try
            {
                result = afMethod.Process(ast, lens, sample, null, true);
            }
            catch (RemoteDeviceBaseCommandException)
            {
                Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(
                            new Welbetor.LS.ICM.FrameWorkService.TraceLog()
                            {
                                ClassName = "AFWaveShapeView",
                                MethodName = "AFExecCurrentFieldBase()",
                                Information = "AF_COMMAND_ERROR"
                            });
                // The Error pattern lets GetAFResult and IsAFSuccessed report a failure instead of
                // throwing.
                return new AFPeaks
                {
                    Pattern = EPattern.Error
                };
            }

            return result;
        }

        /// <summary>
        /// 現在のAFでコマンド送信してデータを取得する
        /// </summary>
        /// <param name="parameter"></param>
        public void GetCurrentAFWaveShape(bool parameter, AFPeaks pulse_)
        {
            // Raising this first disables the command for the whole capture, including the
            // DoEvents pumping below, which could otherwise start a second capture.
            IsGettingDataNow = true;

            ///１）CVSファイルにAF波形データを保存する（AFパラメータと一緖に）

            //まずは予めAF波形データを取る

            ObjectiveLens lens =
                MainViewModel.Current.MeasurementViewModel != null
                && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens != null
                ? MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source
                : null;

            SampleContainer sample =
                MainViewModel.Current.MeasurementContextViewModel != null
                && MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer != null
                ? MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer
                : null;

            // Without a lens and a sample container neither the AF result nor the file names can
            // be formed, so the capture ends here with nothing written.
            if (lens == null || sample == null)
            {
                IsGettingDataNow = false;
                return;
            }

            int wavelen;
            int[] wavedata;
            int obsoffset, afgain, rectthresh, avrgnum1, avrgnum2, cgrange, peakNum, cgthick, reclen, recInterval, revision;
            int start;
            string lensDataName = "";
            string sampleContainerDataName = "";

            var beforeEnable = MainViewModel.Current.ConnectionManagerViewModel.Source.IsTraceable;
            MainViewModel.Current.ConnectionManagerViewModel.Source.IsTraceable = false;

            var strAFResult = "Error";
            try
            {
                // Any failure while getting the result is swallowed, and the file then records
                // "Error" in the AFResult column. A successful result records MainResult.P.
                var tmp = GetAFResult(af, pulse_, lens, sample);
                var ssrResult = (int?)tmp.Item2.MainResult.P;
                var isSuccessed = tmp.Item3;

                if (isSuccessed)
                {
                    strAFResult = ssrResult.ToString();
                }
            }
            catch
            {

            }

            try
            {
                // If any setting or buffer read throws, the catch below reports a readout error
                // and no file is written.
                obsoffset = af.OBSOFFSET;
                afgain = af.AFGain;
                rectthresh = af.RECTHRESH;
                avrgnum1 = af.AVRGNUM1;
                avrgnum2 = af.AVRGNUM2;
                cgrange = af.CGRANGE;
                peakNum = af.PEAKNUM;
                cgthick = af.CGTHICK;
                reclen = af.RECLEN;
                recInterval = af.RECINTERVAL;
                revision = af.REVISION;

                // recInterval keeps the device value only on CQ-series machines; otherwise it is
                // forced to 1, which changes the Z spacing written to the file.
                if (EnumExtendMethod.IsCQSeries(MainViewModel.Current.EquipmentProvider.MachineType))
                {
                    recInterval = af.RECINTERVAL;
                }
                else
                {
                    recInterval = 1;
                }

                // If 波形データの数を知れば、For文係数 * すれば、1段階ずつ、プログレスバー長がアップ
                wavelen = af.GETBUFLEN;
                // With a step above 1 only every BiningNumber-th index is read; the rest stay 0.
                // The file loop uses the same step, so only the read entries are written.
                wavedata = new int[wavelen];
                for (int i = 0; i < wavelen; i += this.BiningNumber)
                {
                    wavedata[i] = af.GETBUF(i);
                    // Integer percentage: with wavelen 2000 and i 1000 the value is 1000 * 100 /
                    // 2000 = 50.
                    var progressValue = i * 100 / wavelen;

                    if (this.DataProgressValue != progressValue)
                    {
                        this.DataProgressValue = progressValue;
                        // The capture runs on the UI thread from the command, so the message queue
                        // is pumped to let the progress bar repaint. It only happens when the
                        // percentage changes, at most about 100 times.
                        UIThreadUtil.DoEvents();
                    }
                }
                this.DataProgressValue = 100;

                start = af.GETBUFSTART; // ここまで確実にtry集合の中で済まそう

                lensDataName = MainViewModel.Current.MeasurementViewModel != null
                    && MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens != null
                         ? MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source.ProductInformation.Name
                         : "";

                sampleContainerDataName =
                    MainViewModel.Current.MeasurementContextViewModel != null
                    && MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer != null
                         ? MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer.ToString()
                             : "";

                MainViewModel.Current.ConnectionManagerViewModel.Source.IsTraceable = beforeEnable;
            }
            catch
            {
                this.AddMessage("Readout Error",
                            "AF wave data has not recorded.", "");
                IsGettingDataNow = false;
                return;
            }

            // An empty buffer gives no wave to save, so it is reported like a failed read.
            if (wavelen == 0)
            {
                this.AddMessage("Readout Error",
                            "AF wave data has not recorded.", "");
                IsGettingDataNow = false;
                return;
            }



            // 日時取得
            var nowTime = DateTime.Now.ToString(DateTimeFormat);


            var sw = new System.IO.StreamWriter(
                                Path.Combine(CurrentFolder, fnPrefix + nowTime + ".csv"),
                                false);

            // Row 1 holds the column names and row 2 their values; ReadCVS expects this order and
            // takes the third row as the wave table header.
            string line = "\"AFResult\",\"OBSOFFSET\",\"Gain\",\"RECTHRESH\",\"AVRGNUM1\",\"AVRGNUM2\",\"CGRANGE\",\"PEAKNUM\",\"CGTHICK\",\"RECLEN\",\"RECINTERVAL\",\"REVISION\",\"LENS\",\"SampleContainer\"";
            sw.Write(line);
            sw.Write("\r\n");

            line = "\"" + strAFResult + "\",\""
                + obsoffset.ToString() + "\",\""
                + afgain.ToString() + "\",\""
                + rectthresh.ToString() + "\",\""
                + avrgnum1.ToString() + "\",\""
                + avrgnum2.ToString() + "\",\""
                + cgrange.ToString() + "\",\""
                + peakNum.ToString() + "\",\""
                + cgthick.ToString() + "\",\""
                + reclen.ToString() + "\",\""
                + recInterval.ToString() + "\",\""
                + revision.ToString() + "\",\""
                + lensDataName + "\",\""
                + sampleContainerDataName
                + "\"";
            sw.Write(line);
            sw.Write("\r\n");

            line = "\"ZMORTER\",\"WaveValue\"";
            sw.Write(line);
            sw.Write("\r\n");

            for (int i = 0; i < wavelen; i += this.BiningNumber)
            {
                // Z is rebuilt from the buffer start and the index: with start 1000, recInterval 1
                // and i 3 it is 1000 + 3 * (1 + 1) = 1006.
                line = "\"" + (start + i * (recInterval + 1)).ToString() + "\",\"" + wavedata[i].ToString() + "\"";
                sw.Write(line);
                sw.Write("\r\n");
            }
            sw.Close();

            // Only the command path adds the new file to TimeTable; the event paths write the file
            // without listing it.
            if (parameter)
            {
                this.AddCVSList(nowTime);
            }

            IsGettingDataNow = false;
        }


        /// <summary>
        /// 現在のAFでコマンド送信してデータを取得する
        /// </summary>
        public static Tuple<string, AFPeaks, bool> GetAFResult(IAF af, AFPeaks handledResult,
            ObjectiveLens lens, SampleContainer sampleContainer)
        {
            AFPeaks pulse = null;

            // A null handledResult makes this query the device; otherwise the given peaks are only
            // analysed.
            if (handledResult == null)
            {
                pulse = MeasureAFWaveShapeViewModel.QueryAFResult(af, lens, sampleContainer);
            }
            else
            {
                pulse = handledResult;
            }

            bool successed = AFResultAnalysis.IsAFSuccessed(pulse);

            var observOrigin = AFResultAnalysis.CalculateObservOrigin(
                sampleContainer, pulse, out var wtopFindCnt);

            // On success the first item is the calculated observation origin; on failure it is the
            // pattern name, such as Error.
            return new Tuple<string, AFPeaks, bool>(successed? observOrigin.ToString() : pulse.Pattern.ToString(), pulse, successed);
        }

        private string MakeLensPrefix(ObjectiveLens lens)
        {
            return lens.Magnification.ToString() + "x" + lens.Immersion.ToString();
        }

        /// <summary>
        /// Defaults to doing nothing, so readout errors are only shown once the host assigns a
        /// handler.
        /// </summary>
        private Action<string, string, string> addMessage = (title, msg, action) =>
        {
            return;
        };
        public Action<string, string, string> AddMessage
        {
            get
            {
                return this.addMessage;
            }
            set
            {
                addMessage = value;
            }
        }

        #endregion

        #region OpenAFWorkFolderCommand

        ICommand openAFWorkFolderCommand;
        public ICommand OpenAFWorkFolderCommand
        {
            get
            {
                if (openAFWorkFolderCommand == null)
                {
                    openAFWorkFolderCommand = new DelegateCommand(() =>
                    {
                        // Opens the current work folder in the system file browser.
                        ExplorerLauncher.Launch(CurrentFolder);
                    });
                }
                return openAFWorkFolderCommand;
            }
        }

        #endregion

        #region Change Directory Command

        ICommand directoryChangeCommand;
        public ICommand DirectoryChangeCommand
        {
            get
            {
                if (directoryChangeCommand == null)
                {
                    directoryChangeCommand = new DelegateCommand(() =>
                    {
                        System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                        dialog.SelectedPath = this.CurrentFolder;
                        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // After the folder changes, TimeTable is rebuilt from the files in the
                            // new folder.
                            this.CurrentFolder = dialog.SelectedPath;
                            this.MakeCVSList();
                        }
                    });
                }
                return directoryChangeCommand;
            }
        }

        #endregion

        #region Save Graph Command
        Action<Stream, ChartImageFormat> SaveImage;
        Action DrawAFWave;
        DelegateCommand<string> saveGraphCommand;
        public ICommand SaveGraphCommand
        {
            get
            {
                if (saveGraphCommand == null)
                {
                    saveGraphCommand = new DelegateCommand<string>(faileName =>
                    {
                        SaveFileDialog saveFileDialog = new SaveFileDialog();

                        saveFileDialog.Filter = "Png Image|*.png";
                        saveFileDialog.FilterIndex = 0;
                        if (faileName != null)
                        {
                            // Suggests a name from the selected CSV file; Replace changes every
                            // "csv" in the string, not only the extension.
                            saveFileDialog.FileName = faileName.Replace("csv", "png");
                        }

                        saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        if (saveFileDialog.ShowDialog() == DialogResult.OK)
                        {
                            // The chart image is written by the view's SaveImage callback; the
                            // using block closes the file when it returns.
                            using (var stm = new FileStream(saveFileDialog.FileName, FileMode.Create))
                            {
                                this.SaveImage(stm, ChartImageFormat.Png);
                            }
                        }
                    });
                }
                return saveGraphCommand;
            }
        }

        #endregion

        #region AFWave用のグラフ描画

        public List<Series> DrawAFWaveShape(DataTable dt)
        {
            // The three series use columns 1 to 3, which match AFWave, Smooth1 and Smooth2 in the
            // table from AddSmoothDataANDMakePeakList.
            return new List<Series>
            {
                this.DrawAFWaveShapeBase(dt, 1, "AFWave"),
                this.DrawAFWaveShapeBase(dt, 2, "S1"),
                this.DrawAFWaveShapeBase(dt, 3, "S2")
            };
        }

        public Series DrawAFWaveShapeBase(DataTable dt, int number, string legend)
        {
            Series series = null;
            // A new series is built on every call, so the color, points and style always reflect
            // the current settings.
            if (series == null)
            {
                series = new Series();
                series.LegendText = legend;
                series.Name = legend;
            }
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

            // Pulse leaves Z unscaled and ADU leaves the signal unscaled. For example, 1000 ADU on
            // CQ1 is 1000 * 0.00015273704, about 0.153 V.
            var microMetarPerPulse = this.ZMoterUnit == ZMoterUnit.Pulse ? 1.0 : this.zMotorMicroMeterPerPulse;
            var signalVoltPerAUD = this.SignalUnit == SignalUnit.ADU ? 1.0 : this.AUDToVolt;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Both cells must parse as Int32; a non-integer cell throws FormatException to the
                // caller.
                DataPoint point = new DataPoint(Int32.Parse(dt.Rows[i].ItemArray[0].ToString()) * microMetarPerPulse, Int32.Parse(dt.Rows[i].ItemArray[number].ToString()) * signalVoltPerAUD); 
                series.Points.Add(point);
            }
            SeriesChartType chartType = (SeriesChartType)this.LogViewerChartType;
            series.ChartType = chartType;
            series.BorderWidth = this.ChartLineWidth;
            series.MarkerSize = this.ChartMarkSize;
            series.MarkerStyle = this.ChartMarkerStyle;
            return series;
        }

        private Series afResultSeries;
        /// <summary>
        /// The series object is reused between calls and only its points are replaced. The vertical
        /// line marks the AF result from the last file read.
        /// </summary>
        public Series DrawAFResult(DataTable dt)
        {
            if (afResultSeries == null)
            {
                afResultSeries = new Series();
                afResultSeries.Name = "Result";
                afResultSeries.Color = System.Drawing.Color.Blue;
                afResultSeries.ChartType = SeriesChartType.Line;
                afResultSeries.BorderWidth = 2;
                afResultSeries.LegendText = "AFResult";
            }
            afResultSeries.Points.Clear();

            int ssr;
            try
            {
                // A file whose AFResult is "Error" fails to parse, and the method returns null so
                // no result line is drawn. In micrometers the value is divided by 10 in integer
                // arithmetic, so 1234 becomes 123.
                ssr = Int32.Parse(this.afParameterValus[0]);

                if(this.ZMoterUnit == ZMoterUnit.MicroMeter)
                {
                    ssr = ssr / 10;
                }
            }
            catch
            {
                return null;
            }

            
            int maxValue = 0;
            // The line height is the largest wave value. The scan starts at row 1 and the maximum
            // starts at 0, so with only negative values the line ends at 0.
            for (int i = 1; i < dt.Rows.Count; i++)
            {
                var cur = Int32.Parse(dt.Rows[i].ItemArray[1].ToString());
                if (cur > maxValue)
                {
                    maxValue = cur;
                }
            }

            // Two points at the same X draw a vertical line from 0 to the peak height.
            afResultSeries.Points.Add(new System.Windows.Forms.DataVisualization.Charting.DataPoint(ssr, 0));
            afResultSeries.Points.Add(new System.Windows.Forms.DataVisualization.Charting.DataPoint(ssr, maxValue));

            return afResultSeries;
        }

        private Series afResultTrueSeries;
        public Series DrawAFResultTrue(DataTable dt)
        {
            if (afResultTrueSeries == null)
            {
                afResultTrueSeries = new Series();
                afResultTrueSeries.Color = System.Drawing.Color.Green;
                afResultTrueSeries.ChartType = SeriesChartType.Line;
                afResultTrueSeries.BorderWidth = 2;
                afResultTrueSeries.Name = "ResultTrue";
                afResultTrueSeries.LegendText = "AFResultTrue";
            }
            afResultTrueSeries.Points.Clear();

            int ssr;
            try
            {
                ssr = Int32.Parse(this.afParameterValus[0]);
            }
            catch
            {
                return null;
            }
  
            // Subtracts OBSOFFSET (value column 1) from the result. Only the first parse is
            // guarded, so a non-numeric OBSOFFSET throws to the caller. For example, 5000 - 300 =
            // 4700, or 470 in micrometers.
            int realSsr = ssr - Int32.Parse(this.afParameterValus[1]);

            if (this.ZMoterUnit == ZMoterUnit.MicroMeter)
            {
                realSsr = realSsr / 10;
            }


            int maxValue = 0;
            for (int i = 1; i < dt.Rows.Count; i++)
            {
                var cur = Int32.Parse(dt.Rows[i].ItemArray[1].ToString());
                if (cur > maxValue)
                {
                    maxValue = cur;
                }
            }


            afResultTrueSeries.Points.Add(new System.Windows.Forms.DataVisualization.Charting.DataPoint(realSsr, 0));
            afResultTrueSeries.Points.Add(new System.Windows.Forms.DataVisualization.Charting.DataPoint(realSsr, maxValue));

            return afResultTrueSeries;
        }

        #endregion

        #region CVS読み込み

        public ObservableCollection<string> TimeTable
        {
            get;
            set;
        }

        /// <summary>
        /// Rebuilds the file list from the current folder. Both checks are substring tests on the
        /// whole path, not only on the file name.
        /// </summary>
        public void MakeCVSList()
        {
            this.TimeTable.Clear();

            var files = Directory.GetFiles(this.CurrentFolder);
            foreach (var file in files)
            {
                if (file.Contains(this.fnPrefix) && file.Contains(".csv"))
                {
                    this.TimeTable.Add(Path.GetFileName(file));
                }
            }
        }


        /// <summary>
        /// Adds the name in the same form GetCurrentAFWaveShape used to write the file, so it
        /// matches what MakeCVSList would find.
        /// </summary>
        public void AddCVSList(string timePath)
        {
            this.TimeTable.Add(this.fnPrefix + timePath + ".csv");
        }

        /// <summary>
        /// Turns a TimeTable entry back into a full path in the current folder.
        /// </summary>
        public string GetFilePathFromTimePath(string timePath)
        {
            return Path.Combine(this.CurrentFolder, timePath);
        }


        #region AF Setting用
        /// <summary>
        /// ReadCVS must have run first. Each entry becomes " name=value,", with a line break after
        /// entries 3, 6, 9 and 12, so the 14 columns written by a capture fill five lines.
        /// </summary>
        public string AFSetParameter()
        {
            string bf = "";
            var size = this.afParameterNames.Count();
            for (int i = 0; i < size; i++)
            {
                bf += " " + this.afParameterNames[i] + "=" + this.afParameterValus[i] + ",";

                if (i == 2 || i == 5 || i == 8 || i == 11)
                    bf += Environment.NewLine;
            }
            return bf;
        }


        /// <summary>
        /// The peak number is counted from 1 in the text. size must not exceed the length of either
        /// array.
        /// </summary>
        public string AFSetPEAKNUMBER(int[] I, int[] Z, int size)
        {
            string bf = "";
            for (int i = 0; i < size; i++)
            {
                bf += "Peak No." + (i + 1).ToString() + " Z=" + Z[i].ToString() + ",I=" + I[i].ToString() + Environment.NewLine;
            }
            return bf;

        }
        #endregion

        /// <summary>
        /// The file must have the parameter name and value rows before the wave rows; on a file
        /// with fewer than two rows the parameter loop cannot run.
        /// </summary>
        public DataTable ReadCVS(string filePath)
        {
            DataTable dt = new DataTable();

            /// ※1000行までは今すぐできる．それ以上だと心配だからそこは要調整

            TextFieldParser parser = new TextFieldParser(filePath, System.Text.Encoding.UTF8);
            // TextFieldParser removes the quotes that GetCurrentAFWaveShape wrote around every
            // field, so the values parse as integers later.
            parser.TextFieldType = FieldType.Delimited;
            parser.SetDelimiters(",");


            //１行目は測定パラメータ説明のためﾊﾟｽ．このデータを使って，AF設定画面を書きかえる．

            this.afParameterNames = parser.ReadFields();
            this.afParameterValus = parser.ReadFields();
            this.afParameterDic.Clear();
            // Dictionary.Add throws if a column name is repeated in the header row.
            for (int i = 0; i < this.afParameterNames.Count(); i++)
            {
                this.afParameterDic.Add(this.afParameterNames[i], this.afParameterValus[i]);
            }


            // The third row ("ZMORTER","WaveValue" in captured files) gives the DataTable column
            // names; every row after it becomes a data row.
            if (!parser.EndOfData)
            {
                string[] row = parser.ReadFields();
                int columnSize = row.Length;
                for (int i = 0; i < columnSize; i++)
                {
                    dt.Columns.Add(new DataColumn(row[i]));
                }
            }
            while (!parser.EndOfData)
            {
                string[] row = parser.ReadFields();
                DataRow dr = dt.NewRow();
                // Only as many cells as there are columns are copied; a shorter row throws
                // IndexOutOfRangeException.
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    dr[i] = row[i];
                }
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// CVSに保存された波形データのスムージングデータ付加と，ピーク計算 (AFパラメータの関数を利用できるように)
        /// </summary>
        /// <returns></returns>
        public DataTable AddSmoothDataANDMakePeakList(DataTable dt, out int[] zResult, out int[] iResult)
        {
            // Row 0's Z is the start position passed to the analyzer; an empty table throws here.
            var start = Int32.Parse(dt.Rows[0].ItemArray[0].ToString());
            var A1 = new int[dt.Rows.Count];
            var Z1 = new int[dt.Rows.Count];

            // The settings are looked up by column name, so a file without any of these headers
            // throws KeyNotFoundException.
            var reclen = Int32.Parse(this.afParameterDic["RECLEN"]);
            var obsOffset = Int32.Parse(this.afParameterDic["OBSOFFSET"]);
            var recInterval = Int32.Parse(this.afParameterDic["RECINTERVAL"]);
            var avrgnum1 = Int32.Parse(this.afParameterDic["AVRGNUM1"]);
            var avrgnum2 = Int32.Parse(this.afParameterDic["AVRGNUM2"]);
            var peakNum = Int32.Parse(this.afParameterDic["PEAKNUM"]);

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Z1[i] = Int32.Parse(dt.Rows[i].ItemArray[0].ToString());
                A1[i] = Int32.Parse(dt.Rows[i].ItemArray[1].ToString());
            }
            var size = A1.Length;

            // Fallback step from the record length, rounded: reclen 1000 over 300 rows gives 3.33
            // + 0.5, which truncates to 3.
            var steprate = (int)(((float)reclen / (float)size) + 0.5);

            // With two or more rows the step comes from the Z spacing instead: a file written with
            // step 5 and recInterval 1 has spacing 10, so steprate is 10 / 2 = 5.
            if (Z1.Length >= 2)
            {
                steprate = (int)((Z1[1] - Z1[0]) / (double)(recInterval + 1));
            }

            int[] averagedData;
            int[] averagedData2; 
            // The analyzer fills both smoothed arrays and the peak Z and intensity arrays. The
            // loop below expects both smoothed arrays to have at least one entry per row.
            this.AFAnalyzer.Analyze(A1, start, reclen, obsOffset, recInterval, avrgnum1, avrgnum2, peakNum, steprate,
                out averagedData, out averagedData2, out zResult, out iResult);

            DataTable smoothDt = new DataTable();

            //CVSの一番目の行は計測パラメーター，二番目の行は変数名
            var ColTitle = new string[] { "Z", "AFWave", "Smooth1", "Smooth2" };
            for (int i = 0; i < 4; i++)
            {
                smoothDt.Columns.Add(new DataColumn(ColTitle[i]));
            }

            var Points = new int[4];
            //更新処理Loop
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Each output row holds Z, the raw wave and the two smoothed values, in the column
                // order DrawAFWaveShape reads.
                DataRow dr = smoothDt.NewRow();
                Points[0] = Z1[i];
                Points[1] = A1[i];
                Points[2] = averagedData[i];
                Points[3] = averagedData2[i];
                for (int k = 0; k < 4; k++)
                {
                    dr[k] = Points[k];
                }
                smoothDt.Rows.Add(dr);
            }
            return smoothDt;
        }
        #endregion
    }
}
