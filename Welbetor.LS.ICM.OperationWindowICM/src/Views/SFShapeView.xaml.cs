/*
 * Plots a peak waveform and its curve-fitting result on a WinForms chart as four series: the raw
 * points, the fitted curve, an initial-value marker and an answer marker. Data reaches the chart
 * in one of two ways. DrawSFFromMeasurementContext takes it from the measurement side and also
 * saves it through the view model. DrawSFFromList takes the CSV file chosen in the list and has
 * the view model parse it. Both paths cache the points, coefficients and result text in fields, so
 * DrawSFUpdate, which the view model calls back whenever a display option changes, redraws the
 * same data. Drawing and saving are queued on the application dispatcher instead of running in
 * place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.ViewModels;
using System.Collections.Generic;
using GalaSoft.MvvmLight.CommandWpf;
using Welbetor.LS.ICM.Model.Commands;
using System.Windows.Input;
using Welbetor.LS.ICM.Util;
using System.Windows.Forms.DataVisualization.Charting;

using System.Linq;
using Microsoft.Win32;

using System.Windows.Markup;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using System.Windows.Data;
using System.Windows.Media;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Models;
namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// SFShapeView.xaml の相互作用ロジック
    /// </summary>
    public partial class SFShapeView : Window
    {
        /// <summary>
        /// The four series are created once and kept; each redraw clears their points and re-adds
        /// them to the chart, so their colors and legend texts stay as set here.
        /// </summary>
        Series ssData;
        Series ssFit;
        Series ssInit;
        Series ssAnswer;
        /// <summary>
        /// Cached inputs of the last draw: all peak points, the subset used for fitting, the answer
        /// X value, the fit coefficients (null when there is no fit) and the result text.
        /// DrawSFUpdate redraws from these.
        /// </summary>
        List<System.Windows.Point> ppData = new List<System.Windows.Point>();
        List<System.Windows.Point> cutData = new List<System.Windows.Point>();
        double[] currentA;
        double currentAnser;
        string currentLUstring;
        public SFShapeView(MeasurementContextViewModel measurementContextViewModel)
        {
            InitializeComponent();
            // The view model gets the chart's SaveImage for its save-graph command, and
            // DrawSFUpdate as the callback its display-option setters run.
            DataContext = new SFShapeViewViewModel(Chart.SaveImage, DrawSFUpdate,measurementContextViewModel);
            // Fills the file list from the work folder that the view model constructor chose.
            this.SFShapeViewViewModel.MakeCVSList();
            // Enables zooming by range selection on both axes; a right click undoes it in
            // Chart_MouseDown.
            Chart.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            Chart.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            Chart.ChartAreas[0].CursorX.IsUserEnabled = true;
            Chart.ChartAreas[0].CursorY.IsUserEnabled = true;
            Chart.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            Chart.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;
            if (ssData is null)
            {
                ssData = new Series();
                ssData.Color = System.Drawing.Color.Green;
                ssData.ChartType = SeriesChartType.Point;
                ssData.BorderWidth = 2;
                ssData.Name = "Data";
                ssData.LegendText = "Data";
            }
            if (ssFit is null)
            {
                ssFit = new Series();
                ssFit.Color = System.Drawing.Color.Black;
                ssFit.ChartType = SeriesChartType.Line;
                ssFit.BorderWidth = 2;
                ssFit.Name = "Fit";
                ssFit.LegendText = "Fitting";
            }
            if (ssInit is null)
            {
                ssInit = new Series();
                ssInit.Color = System.Drawing.Color.Blue;
                ssInit.ChartType = SeriesChartType.Line;
                ssInit.BorderWidth = 1;
                ssInit.Name = "Init";
                ssInit.LegendText = "InitialValue";
            }
            if (ssAnswer is null)
            {
                ssAnswer = new Series();
                ssAnswer.Color = System.Drawing.Color.Red;
                ssAnswer.ChartType = SeriesChartType.Line;
                ssAnswer.BorderWidth = 1;
                ssAnswer.Name = "answer";
                ssAnswer.LegendText = "Answer";
            }

            // This order holds only until the first redraw, which clears the chart and re-adds
            // series according to the view model's show flags.
            Chart.Series.Add(ssData);
            Chart.Series.Add(ssFit);
            Chart.Series.Add(ssInit);
            Chart.Series.Add(ssAnswer);

            // Default icon, replaced by the file name of a deploy-setting resource named after
            // EResourceFeature.Icon; if several match, the last one wins.
            var iconFileName = "CQ1AppIcon.ico";

            foreach (Resource item in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (item.Name == EResourceFeature.Icon.ToString()) iconFileName = item.FileName;
            }
            var converter = new ImageSourceConverter();

            // Pack URI into the OperationWindowICM assembly's Resources folder, so the chosen file
            // name must exist there as a resource.
            var img = (ImageSource)converter.ConvertFromString($"pack://application:,,,/OperationWindowICM;component/Resources/{iconFileName}");
            this.Icon = img;
        }
        /// <summary>
        /// DataContextからViewModelを取得
        /// </summary>
        public SFShapeViewViewModel SFShapeViewViewModel
        {
            get { return DataContext as SFShapeViewViewModel; }
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// ピーク波形の一覧（時刻表示）の選択が変化したとき
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DrawSFFromList();
        }
        /// <summary>
        /// ピーク波形の一覧（時刻表示）に時刻が追加されたとき
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListBox_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            // Moves the current position of the list's items view to its last entry, then draws
            // whatever entry is selected.
            listBox.Items.MoveCurrentToLast();
            DrawSFFromList(); 
        }
        /// <summary>
        /// ピーク波形の一覧（時刻表示）からグラフを作成する
        /// </summary>
        public void DrawSFFromList()
        {
            // Nothing is drawn without a selection; entries are bare file names, resolved to full
            // paths under the view model's current folder.
            if (listBox.SelectedItem is null) return;
            string filePath = this.SFShapeViewViewModel.GetFilePathFromTimePath(listBox.SelectedItem as string);
            // Both lists are cleared here because ReadDataFile clears only pp and appends to
            // cutpp. After DrawSFFromMeasurementContext these fields refer to the caller's lists,
            // so these clears empty those same lists.
            ppData.Clear();
            cutData.Clear();
            // Overwrites the cached answer, coefficients and text, so later option changes redraw
            // this file's data.
            this.SFShapeViewViewModel.ReadDataFile(filePath,ref ppData,ref cutData,out currentAnser, out currentA, out currentLUstring);
            DrawSF(ppData, cutData, currentAnser, currentA,currentLUstring);
        }
        /// <summary>
        /// SFShapeViewViewModel から呼ばれるメソッド（コールバック）
        /// </summary>
        public void DrawSFUpdate()
        {
            // Redraws from the cached fields; before any data arrives ppData and cutData are empty
            // and currentA is null.
            DrawSF(ppData, cutData, currentAnser, currentA, currentLUstring);
        }
        /// <summary>
        /// 最新のピーク波形とカーブフィッティングの結果をグラフにする
        /// </summary>
        /// <param name="p"></param>
        /// <param name="cutp"></param>
        /// <param name="answer"></param>
        /// <param name="a"></param>
        ///  <param name="luSolve"></param>
        public void DrawSFFromMeasurementContext(List<System.Windows.Point> p, List<System.Windows.Point> cutp, double answer, double[] a,string luSolve)
        {
            // The fields keep references to the caller's lists, not copies, so option changes
            // redraw this data until a file from the list is read.
            ppData = p;
            cutData=cutp;
            currentAnser=answer;
            currentA=a;
            currentLUstring=luSolve;
            DrawSF(ppData, cutData, currentAnser, currentA, currentLUstring);
            // The save writes a file only when the view model's CanAutoSFSave is set.
            SaveSFData(ppData, cutData, currentAnser, currentA, currentLUstring);
        }
        /// <summary>
        /// 引数を元にグラフをプロットする
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="cutpp"></param>
        /// <param name="answer"></param>
        /// <param name="a"></param>
        private void DrawSF(List<System.Windows.Point> pp,List<System.Windows.Point> cutpp, double answer, double[] a, string luSolve )
        {
            // BeginInvoke queues the draw on the UI dispatcher and returns at once, so callers on
            // other threads can use this. The lists go by reference, so the draw sees their
            // contents at the time it runs, not at the time it was queued.
            Action<List<System.Windows.Point>, List<System.Windows.Point>, double, double[], string> action = DrawSFFBase;
            Application.Current.Dispatcher.BeginInvoke(action, pp,cutpp, answer, a, luSolve);
        }
        private void DrawSFFBase(List<System.Windows.Point> pp, List<System.Windows.Point> cutpp, double answer, double[] a, string luSolve)
        {
            // A null coefficient array means there is no fit: the fit and init series are then
            // left off the chart, and the answer line ends at the highest Y of the cut data
            // instead of on the curve.
            if (a is null)
            {
                this.SFShapeViewViewModel.FitVisibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.SFShapeViewViewModel.FitVisibility = System.Windows.Visibility.Visible;
            }
            ssData.Points.Clear();
            // Marker and line settings are read from the view model on every draw, which is how
            // its setters take effect through the DrawAFWave callback.
            ssData.MarkerStyle = this.SFShapeViewViewModel.ChartMarkerStyle;
            ssData.MarkerSize = this.SFShapeViewViewModel.ChartMarkSize;
            ssData.BorderWidth = this.SFShapeViewViewModel.ChartLineWidth;
            // The cast goes by numeric value, so each LogViewerChartType member must share its
            // value with the matching SeriesChartType member.
            ssData.ChartType = (SeriesChartType)this.SFShapeViewViewModel.LogViewerChartType;
            foreach (var item in pp)
            {
                ssData.Points.Add(new DataPoint(item.X, item.Y));
            }
            if (this.SFShapeViewViewModel.FitVisibility == System.Windows.Visibility.Visible)
            {
                // Min and Max require cutpp to hold at least one point.
                var minX = cutpp.Min(item => item.X);
                var maxX = cutpp.Max(item => item.X);
                var maxY = cutpp.Max(item => item.Y);
                // highPoint is the X of the first cut point with the largest Y; when several
                // points tie, Find returns the earliest.
                var highPoint = cutpp.Find(item=>item.Y == maxY).X;
                // The curve is sampled every 0.1 on X starting at minX. For example, minX 2.0 and
                // maxX 3.0 give 10 samples from 2.0 to 2.9, so maxX itself is not sampled, and a
                // span under 0.1 truncates to zero samples.
                var AxisLength = (int)((maxX-minX)/0.1);
                ssFit.Points.Clear();
                ssFit.BorderWidth = this.SFShapeViewViewModel.ChartLineWidth;
                for (int i = 0; i < AxisLength; ++i)
                {
                    double X = minX + 0.1 * i;
                    // Each Y comes from NewtonMethod.Func with the coefficients a at that X.
                    ssFit.Points.Add(new DataPoint(X, NewtonMethod.Func(a, X)));
                }
                //SPCのinitialvalueを追加
                ssInit.Points.Clear();
                // Vertical segment at highPoint, from 0 up to the curve's value there.
                ssInit.Points.Add(new DataPoint(highPoint, 0));
                ssInit.Points.Add(new DataPoint(highPoint, NewtonMethod.Func(a, highPoint)));
            }
            // The answer is drawn as a vertical segment at X = answer, from 0 up to the curve's
            // value or, without a fit, up to the largest Y of cutpp, which then must not be empty.
            ssAnswer.Points.Clear();
            ssAnswer.Points.Add(new DataPoint(answer, 0));
            if (this.SFShapeViewViewModel.FitVisibility == System.Windows.Visibility.Visible)
            {
                ssAnswer.Points.Add(new DataPoint(answer, NewtonMethod.Func(a, answer)));
            }
            else
            {
                var Y_Max = cutpp.Max(item => item.Y);
                ssAnswer.Points.Add(new DataPoint(answer, Y_Max));
            }
            // Shows the cached currentLUstring field rather than the luSolve argument; both
            // drawing paths set that field before queuing the draw.
            this.SFShapeViewViewModel.LUSolveString = currentLUstring;
            // Series are hidden by clearing the chart and re-adding only those whose show flag is
            // set; the series objects and their points are kept.
            Chart.Series.Clear();
            if (this.SFShapeViewViewModel.CanShowData)
            {
                Chart.Series.Add(ssData);
            }
            if (this.SFShapeViewViewModel.CanShowAnswer)
            {
                Chart.Series.Add(ssAnswer);
            }
            // Fit and init series are added only when a fit exists, whatever their own show flags
            // say.
            if (this.SFShapeViewViewModel.FitVisibility == System.Windows.Visibility.Visible)
            {
                if (this.SFShapeViewViewModel.CanShowFit)
                {
                    Chart.Series.Add(ssFit);
                }
                if (this.SFShapeViewViewModel.CanShowInitValue)
                {
                    Chart.Series.Add(ssInit);
                }
            }
        }
        /// <summary>
        /// 最新のピーク波形とカーブフィッティングの結果をファイルに保存する
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="cutpp"></param>
        /// <param name="answer"></param>
        /// <param name="a"></param>
        /// <param name="luSolve"></param>
        private void SaveSFData(List<System.Windows.Point> pp, List<System.Windows.Point> cutpp, double answer, double[] a, string luSolve)
        {
            // Queued after DrawSF's call at the same default priority, so the save runs after the
            // draw.
            Action<List<System.Windows.Point>, List<System.Windows.Point>, double, double[], string> action = SaveSFDataBase;
            Application.Current.Dispatcher.BeginInvoke(action, pp, cutpp, answer, a, luSolve);
        }
        /// <summary>
        /// 引数を元にファイルに保存する
        /// </summary>
        /// <param name="pp"></param>
        /// <param name="cutpp"></param>
        /// <param name="answer"></param>
        /// <param name="a"></param>
        /// <param name="luSolve"></param>
        private void SaveSFDataBase(List<System.Windows.Point> pp, List<System.Windows.Point> cutpp, double answer, double[] a, string luSolve)
        {
            // The view model writes only when CanAutoSFSave is set; it also defines the file
            // layout.
            this.SFShapeViewViewModel.SaveSFData(pp, cutpp, answer, a, luSolve);
        }

        /// <summary>
        /// グラフの上にマウスオーバーしたときのコールバック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Chart_GetToolTipText(object sender, System.Windows.Forms.DataVisualization.Charting.ToolTipEventArgs e)
        {
            // Chooses tooltip text by the element under the mouse; gridlines and unlisted element
            // types leave the text unset.
            switch (e.HitTestResult.ChartElementType)
            {
                case ChartElementType.Axis:
                    e.Text = e.HitTestResult.Axis.Name;
                    break;
                case ChartElementType.DataPoint:
                    // Shows the point index within its series, and the point's X value and first Y
                    // value.
                    e.Text = "Index" + e.HitTestResult.PointIndex.ToString()
                        + Environment.NewLine
                        + "X= "
                        + (e.HitTestResult.Object as System.Windows.Forms.DataVisualization.Charting.DataPoint).XValue.ToString()
                        + Environment.NewLine
                        + "Y= "
                        + (e.HitTestResult.Object as System.Windows.Forms.DataVisualization.Charting.DataPoint).YValues[0].ToString();
                        break;
                case ChartElementType.LegendArea:
                    e.Text = "Legend Area";
                    break;
                case ChartElementType.LegendItem:
                    e.Text = "Legend Item";
                    break;
                case ChartElementType.PlottingArea:
                    e.Text = "Plotting Area";
                    break;
                case ChartElementType.StripLines:
                    e.Text = "Strip Lines";
                    break;
                case ChartElementType.TickMarks:
                    e.Text = "Tick Marks";
                    break;
                case ChartElementType.Title:
                    e.Text = "Title";
                    break;
                case ChartElementType.Gridlines:
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// グラフの上で右クリックしたとき
        /// 拡大縮小率を初期値に戻す
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Chart_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // A right click returns both axes to the unzoomed view.
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                this.Chart.ChartAreas[0].AxisX.ScaleView.ZoomReset(0);
                this.Chart.ChartAreas[0].AxisY.ScaleView.ZoomReset(0);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
             // Rescans the current folder so that files written since the last scan appear in the
             // list.
             this.SFShapeViewViewModel.MakeCVSList();
        }
    }
}
