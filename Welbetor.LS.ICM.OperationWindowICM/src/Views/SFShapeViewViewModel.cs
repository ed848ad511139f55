/*
 * Holds the state behind the peak-waveform chart window: a work folder, the saved result files in
 * it, display options and commands. Each display-option setter raises its change and then calls
 * the redraw callback passed in at construction, so the chart follows the options at once. When
 * automatic saving is on, SaveSFData writes a result to a timestamped CSV in the current folder.
 * ReadDataFile parses that same layout back into points, the answer, coefficients and text.
 * MakeCVSList rebuilds the file list from the folder, which the constructor chooses and a command
 * can change.
 */
using System;
using GalaSoft.MvvmLight;
using System.IO;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Util;
using System.Windows.Forms.DataVisualization.Charting;
using Welbetor.LS.ICM.Model.ViewModels;
using System.Windows;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Models;
using System.Security;
using System.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class SFShapeViewViewModel : ViewModelBase
    {
        private string[] afParameterNames;

        private string[] afParameterValus;

        /// <summary>
        ///     日付表現形式。
        /// </summary>
        private const String DateFormat = "yyyy'-'MM'-'dd";

        /// <summary>
        ///     時間表現形式。
        /// </summary>
        private const String TimeFormat = "HH'-'mm'-'ss";
        /// <summary>
        ///     時間を含んだ日付表現形式。
        /// </summary>
        private const String DateTimeFormat = DateFormat + "'T'" + TimeFormat;
        /// <summary>
        ///      ファイル名に付けるprefixを保存。
        /// </summary>
        private string fnPrefix = "SF_";
        private string currentFolder;
        private MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// Gates SaveSFData; while false, nothing is written.
        /// </summary>
        private bool canAutoSFSave;
        /// <summary>
        /// カーブフィッティングの結果文字列（L/Uの比と回帰式）の格納領域
        /// </summary>
        private string luSolveString = "";
        /// <summary>
        /// グラフのプロットマーカーの大きさ
        /// </summary>
        private int chartMarkSize = 15;
        /// <summary>
        /// グラフの線の太さ
        /// </summary>
        private int chartLineWidth = 2;
        /// <summary>
        /// ピークデータをプロットするかどうか
        /// </summary>
        private bool canShowData = true;
        /// <summary>
        /// カーブフィッティングの結果をプロットするかどうか
        /// </summary>
        private bool canShowFit = true;
        /// <summary>
        /// カーブフィッティングの初期値をプロットするかどうか
        /// </summary>
        private bool canShowInitValue = true;
        /// <summary>
        /// ピーク波形の最大値をプロットするかどうか
        /// </summary>
        private bool canShowAnswer = true;
        /// <summary>
        /// 回帰式の表示・非表示を制御
        /// </summary>
        private Visibility fitVisibility = Visibility.Collapsed;

        /// <summary>
        /// saveImage writes the chart image to a stream for SaveGraphCommand; drawAFWave redraws
        /// the chart from the view's cached data.
        /// </summary>
        public SFShapeViewViewModel(Action<Stream, ChartImageFormat> saveImage,Action drawAFWave,MeasurementContextViewModel mContext)
        {
            this.SaveImage = saveImage;
            this.DrawAFWave = drawAFWave;
            this.TimeTable = new ObservableCollection<string>();
            this.MeasurementContextViewModel = mContext;
            string sfworkDir;
            // The work folder is SFWork under the user setting folder when that folder exists,
            // otherwise SFWork on the desktop; either one is created if absent, so CurrentFolder
            // names an existing folder after construction.
            if (Directory.Exists(FolderUtil.GetUserSettingFolder()))
            {
                sfworkDir = Path.Combine(FolderUtil.GetUserSettingFolder(), "SFWork");
                if (!Directory.Exists(sfworkDir))
                {
                    Directory.CreateDirectory(sfworkDir);
                }
                this.CurrentFolder = sfworkDir;
            }
            else
            {
                sfworkDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SFWork");
                if (!Directory.Exists(sfworkDir))
                {
                    Directory.CreateDirectory(sfworkDir);
                }
                this.CurrentFolder = sfworkDir;
            }
        }
        public void Close_Window()
        {
        }
        public string CurrentFolder
        {
            get
            {
                return this.currentFolder;
            }
            set
            {
                this.currentFolder = value;
                this.RaisePropertyChanged("CurrentFolder");
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return this.measurementContextViewModel;
            }
            set
            {
                this.measurementContextViewModel = value;
            }
        }

        public string LUSolveString
        {
            get
            {
                return luSolveString;
            }
            set
            {
                luSolveString = value;
                this.RaisePropertyChanged("LUSolveString");
            }
        }

        /// <summary>
        /// Reads and writes the measurement context's flag, so the context given to the constructor
        /// must not be null when this is used.
        /// </summary>
        public bool CanAutoGetSFData
        {
            get
            {
                return this.measurementContextViewModel.CanAutoGetSFData;
            }
            set
            {
                this.measurementContextViewModel.CanAutoGetSFData = value;
                this.RaisePropertyChanged("CanAutoGetData");
            }
        }

        public bool CanAutoSFSave
        {
            get
            {
                return canAutoSFSave;
            }
            set
            {
                canAutoSFSave = value;
                this.RaisePropertyChanged("CanAutoSFSave");
            }
        }
        /// <summary>
        /// グラフのタイプ（点、線、等）を保存
        /// </summary>
        private LogViewerChartType logViewerChartType = LogViewerChartType.Line;
        /// <summary>
        /// グラフのプロットマーカーの形状
        /// </summary>
        private MarkerStyle chartMarkerStyle = MarkerStyle.Triangle;
        /// <summary>
        /// Like the other display options below, setting this redraws the chart at once through
        /// DrawAFWave.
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
        public bool CanShowData //ピークデータを表示するか
        {
            get
            {
                return this.canShowData;
            }
            set
            {
                this.canShowData = value;
                this.RaisePropertyChanged("CanShowData");
                this.DrawAFWave();
            }
        }
        public bool CanShowFit //カーブフィッティング（回帰式）を表示するか
        {
            get
            {
                return this.canShowFit;
            }
            set
            {
                this.canShowFit = value;
                this.RaisePropertyChanged("CanShowFit");
                this.DrawAFWave();
            }
        }
        public bool CanShowInitValue //カーブフィッティングの初期値を表示するか
        {
            get
            {
                return this.canShowInitValue;
            }
            set
            {
                this.canShowInitValue = value;
                this.RaisePropertyChanged("CanShowInitValue");
                this.DrawAFWave();
            }
        }
                public bool CanShowAnswer //ピーク波形の最大値を表示するか
        {
            get
            {
                return this.canShowAnswer;
            }
            set
            {
                this.canShowAnswer = value;
                this.RaisePropertyChanged("CanShowAnswer");
                this.DrawAFWave();
            }
        }
        /// <summary>
        /// The view sets this on each draw from whether fit coefficients exist. Unlike the options
        /// above, it does not call DrawAFWave; doing so here would queue a new draw from inside
        /// every draw.
        /// </summary>
        public Visibility FitVisibility
        {
            get
            {
                return fitVisibility;
            }
            set
            {
                fitVisibility = value;
                this.RaisePropertyChanged("FitVisibility");
            }
        }
        /// <summary>
        ///     保存先フォルダを開く。
        /// </summary>
        private DelegateCommand openSFWorkFolderCommand;
        public ICommand OpenSFWorkFolderCommand
        {
            get
            {
                // Created on first access and reused; it opens the current folder through
                // ExplorerLauncher.
                if (this.openSFWorkFolderCommand == null)
                {
                    this.openSFWorkFolderCommand = new DelegateCommand(
                (System.Action)
            (() => {
                ExplorerLauncher.Launch((string)this.CurrentFolder);
            }
            )
            );
                }
                return this.openSFWorkFolderCommand;
            }
        }

        private DelegateCommand directoryChangeCommand;
        public ICommand DirectoryChangeCommand
        {
            get
            {
                if (this.directoryChangeCommand == null) {
                    // Starts the browser at the current folder. On OK it switches folders and
                    // rebuilds the file list; on cancel nothing changes.
                    this.directoryChangeCommand = new DelegateCommand((System.Action)(() =>
                    {
                        System.Windows.Forms.FolderBrowserDialog fb = new System.Windows.Forms.FolderBrowserDialog();
                        fb.SelectedPath = this.CurrentFolder;
                        if (fb.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            this.CurrentFolder = fb.SelectedPath;
                            MakeCVSList();
                        }
                    }));
                }
                return this.directoryChangeCommand;
            }
        }
        private System.Action<Stream, ChartImageFormat> SaveImage;

        private System.Action DrawAFWave;

        private Welbetor.LS.ICM.Model.Commands.DelegateCommand<string> saveGraphCommand;
        /// <summary>
        ///     グラフを画像として保存
        /// </summary>
        public ICommand SaveGraphCommand
        {
            get
            {
                if (this.saveGraphCommand == null)
                {
                    this.saveGraphCommand
                    = new DelegateCommand<string>((string faileName) =>
                    {
                        System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
                        sfd.Filter = "Png Image|*.png";
                        sfd.FilterIndex = 0;
                        if(faileName != null)
                        {
                            sfd.FileName = faileName.Replace("csv", "png");
                        }
                        // The dialog starts on the desktop, not in the work folder.
                        sfd.InitialDirectory
                        = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                        if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // FileMode.Create replaces an existing file; the using block closes
                            // the stream after SaveImage writes the PNG.
                            using (var fs = new FileStream(sfd.FileName, FileMode.Create))
                            {
                                this.SaveImage(fs, ChartImageFormat.Png);
                            }
                        }
                    });
                }
                return this.saveGraphCommand;
            }
        }
        /// <summary>
        /// Bare file names of saved results; the view combines the selected one with CurrentFolder
        /// through GetFilePathFromTimePath.
        /// </summary>
        public ObservableCollection<string> TimeTable
        {
            get;
            set;
        }

        /// <summary>
        /// フォルダ内を検索して、名前にfnPrefixを含むファイルを
        /// ListBoxの要素に追加
        /// </summary>
        public void MakeCVSList()
        {
            TimeTable.Clear();
            // Only the top level of the folder is scanned.
            string[] dirs = Directory.GetFiles(this.CurrentFolder);
            foreach(string path in dirs)
            {
                // The test runs on the full path, so either piece of text may also match in the
                // folder part; only the file name is stored.
                if (path.Contains(fnPrefix) && path.Contains(".csv"))
                {
                    TimeTable.Add(Path.GetFileName(path));
                }
            }
        }
        /// <summary>
        /// ファイル保存したとき、ListBoxの要素に追加
        /// </summary>
        /// <param name="timePath"></param>
        public void AddCVSList(string timePath)
        {
            // Builds the same name that SaveSFData writes for the given timestamp text.
            TimeTable.Add(fnPrefix +  timePath + ".csv");
        }
        /// <summary>
        /// ListBoxの要素（ファイル名）からフルパスを生成
        /// </summary>
        /// <param name="timePath"></param>
        /// <returns></returns>
        public string GetFilePathFromTimePath(string timePath)
        {
             // Entries hold only file names, so they resolve against whichever folder is current
             // at the time of the call.
             return Path.Combine(CurrentFolder , timePath);
        }


        /// <summary>
        /// カーブフィッティングの結果（回帰式と、ピーク波形データ）をファイルに保存する
        /// </summary>
        /// <param name="pp">ピーク波形データ</param>
        /// <param name="cutpp">フィッティングに使ったピーク波形データ</param>
        /// <param name="answer">ピーク波形データの最大値の時刻</param>
        /// <param name="a">カーブフィッティングで作成した回帰式の係数</param>
        /// <param name="luSolve">フィッティング時に作成した連立一次方程式の式</param>
        public void SaveSFData(List<System.Windows.Point> pp, List<System.Windows.Point> cutpp, double answer, double[] a, string luSolve)
        {
            if (this.CanAutoSFSave)
            {
                // Timestamp to the second: year-month-day, a literal T, then hour-minute-second,
                // all separated by hyphens, since Windows file names cannot contain colons. Two
                // saves within the same second target the same name, and the later one replaces
                // the file.
                String timePath = DateTime.Now.ToString(DateTimeFormat);
                // With append set to false, an existing file of that name is overwritten.
                var sw = new StreamWriter(Path.Combine(CurrentFolder , fnPrefix + timePath + ".csv"), false);
                foreach (var item in pp)
                {
                    string statement;
                    // Point compares by value, so a point is flagged true when an equal point is
                    // in cutpp; ReadDataFile rebuilds cutpp from this flag.
                    if(cutpp.Contains(item))
                    {
                        statement = item.X.ToString() + "," + item.Y.ToString() + ",true";
                    }
                    else
                    {
                        statement = item.X.ToString() + "," + item.Y.ToString() + ",false";
                    }
                    
                    sw.Write(statement);
                    sw.Write("\r\n");
                }
                // After the point rows come an Answer line and its value, then, if coefficients
                // exist, a LUAnswer line and one line of coefficients each followed by a comma,
                // and finally the luSolve text.
                sw.WriteLine("Answer");
                sw.WriteLine(answer);
                if(a != null)
                {
                    sw.WriteLine("LUAnswer");
                    for (int i = 0; i < a.Count(); i++)
                    {
                        // The comma after the last coefficient produces an extra empty field on
                        // split, which ReadDataFile skips because it parses only the first seven
                        // fields.
                        sw.Write(a[i] + ",");
                    }
                    sw.Write("\r\n");
                }
                sw.WriteLine(luSolve);
                sw.Close();
            }
        }

        /// <summary>
        /// ファイルからデータを抜き出し、グラフ作成に使う情報や、回帰式の係数を算出する
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="pp"></param>
        /// <param name="cutpp"></param>
        /// <param name="answer"></param>
        /// <param name="a"></param>
        /// <param name="luSolve"></param>
        public void ReadDataFile(string filePath, ref List<System.Windows.Point> pp, ref List<System.Windows.Point> cutpp, out double answer, out double[] a, out string luSolve)
        {
            // Clears pp but only appends to cutpp, so the caller must clear cutpp first, as
            // DrawSFFromList does.
            pp.Clear();
            luSolve = "";

            answer = 0.0;
            // counter tracks the section: 0 while reading point rows, 1 after the Answer value, 2
            // after the coefficients.
            int counter = 0;
            a = null;
            var sr = new StreamReader(filePath);
            // Peek returns -1 at the end of the stream, which ends the loop.
            while (sr.Peek() > -1)
            {
                string single = sr.ReadLine();
                // On the Answer marker the next line is parsed as the answer; single then holds
                // that value line, so the else below appends it to luSolve after the word Answer.
                if (single == "Answer" && counter == 0)
                {
                    single = sr.ReadLine();
                    answer = double.Parse(single);
                    luSolve += "Answer" + Environment.NewLine;
                    counter++;
                }
                if(single == "LUAnswer" && counter == 1)
                {
                    // Needs at least seven comma-separated fields. With SaveSFData's trailing
                    // comma, seven coefficients give eight fields, and the empty last one is
                    // ignored.
                    string[] af = sr.ReadLine().Split(',');
                    double[] temp = new double[7];
                    for (int i = 0; i < 7; i++)
                    {
                        temp[i] = double.Parse(af[i]);
                    }
                    a = temp;
                    counter++;
                }
                // Point rows are x, y and a true/false flag; double.Parse and bool.Parse throw on
                // any other text, so a marker out of place stops the read.
                if(counter == 0)
                {
                    string[] row = single.Split(',');
                    double x = double.Parse(row[0]);
                    double y = double.Parse(row[1]);
                    bool isInCut = bool.Parse(row[2]);
                    var pos = new System.Windows.Point(x, y);
                    pp.Add(pos);
                    if(isInCut)
                    {
                        cutpp.Add(pos);
                    }
                }
                else
                {
                    // Trace for a file holding Answer, 1.5, LUAnswer, a coefficient line and a
                    // text line: luSolve becomes Answer, 1.5, LUAnswer and the text line, each
                    // ending in a newline, and the coefficient line itself is not added.
                    luSolve += single + Environment.NewLine;
                }
            }
            sr.Close();
        }
    }
}
