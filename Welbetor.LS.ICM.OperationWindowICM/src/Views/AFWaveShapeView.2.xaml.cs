/*
 * Shows a window that plots AF wave data on a Windows Forms chart, one entry of the list box at a
 * time. The constructor builds the view model and hands it the chart's image saver, the redraw
 * method and the message sink, then fills the list. Changing the selection or updating the source
 * calls DrawAFWave. DrawAFWave reads the selected CSV data, adds the series the view model allows,
 * sizes the axes to the data and fills both comment text boxes. Errors go to one reused message
 * dialog, always on the dispatcher thread.
 */
using System;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows;
using WpfControlLibrary.Dialogs;
using Viewer = System.Windows.Controls;
using ViewModels = Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using OIF = Welbetor.LS.ICM.Devices.DeviceInterface;
using OperationWindowICM.ViewModels.Tool;
using WpfControlLibrary.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// AFWaveShapeView.xaml の相互作用ロジック
    /// </summary>
    public partial class AFWaveShapeView : Window
    {
        /// <summary>
        /// Cast of DataContext; it is null if DataContext holds any other type, so every member
        /// below relies on the constructor's assignment.
        /// </summary>
        public MeasureAFWaveShapeViewModel AFWaveShapeViewModel
        {
            get
            {
                return this.DataContext as MeasureAFWaveShapeViewModel;
            }
        }

        public AFWaveShapeView(OIF.IAF af, Welbetor.LS.ICM.Model.ViewModels.MeasurementContextViewModel measurementContextViewModel)
        {
            InitializeComponent();
            // Passing DrawAFWave and the chart's SaveImage lets the view model redraw or save the
            // chart itself; AddMessage is set by the initializer, before any call below can report
            // an error.
            this.DataContext = new MeasureAFWaveShapeViewModel(AFChart.SaveImage, DrawAFWave, af, measurementContextViewModel)
            {
                AddMessage = this.AddMessage
            }; 
            // Must follow the DataContext assignment, because the property reads DataContext.
            AFWaveShapeViewModel.MakeCVSList();

            string icoFileName = "CQ1AppIcon.ico"; // 初期値
            // Every matching resource overwrites the name, so the last match wins; with no match
            // the default file name is kept.
            foreach (var res in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (res.Name == Models.ModelData.Schema.EResourceFeature.AppIconFileName.ToString())
                {
                    icoFileName = res.FileName;
                }
            }
            // ウィンドウ左上のアイコンをセット
            System.Windows.Media.ImageSourceConverter converter = new System.Windows.Media.ImageSourceConverter();
            System.Windows.Media.ImageSource imageSource = 
            (System.Windows.Media.ImageSource)converter.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + icoFileName);
            Icon = imageSource;

            #region Zoom&Scroll Settings
            // Zoomable axes together with user selection let a mouse drag zoom into a range;
            // Chart_MouseDown undoes this on a right click.
            AFChart.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            AFChart.ChartAreas[0].AxisY.ScaleView.Zoomable = true;

            AFChart.ChartAreas[0].CursorX.IsUserEnabled = true;
            AFChart.ChartAreas[0].CursorY.IsUserEnabled = true;
            AFChart.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            AFChart.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;
            #endregion
        }

        /// <summary>
        /// Reused while visible so messages collect in one window; a closed WPF window cannot be
        /// shown again, so a new one is made when it is not visible.
        /// </summary>
        private CVMessageListDialog msgDlg;
        /// <summary>
        /// Shared by every dialog instance, so cautions added earlier still appear in a dialog
        /// created later.
        /// </summary>
        private CVMessageListViewModel msgVM = new CVMessageListViewModel();

        private void AddMessage(string title, string msg, string detail)
        {
            // Invoke is synchronous, so a worker-thread caller waits until the message has been
            // added on the UI thread.
            if (!System.Threading.Thread.CurrentThread.Equals(System.Windows.Application.Current.Dispatcher.Thread))
            {
                Action<string, string, string> action = this.AddMessage_;
                System.Windows.Application.Current.Dispatcher.Invoke(action, title, msg, detail);
            }
            else
            {
                this.AddMessage_(title, msg, detail);
            }
        }

        private void AddMessage_(string title, string msg, string detail)
        {
            if (msgDlg == null || !msgDlg.IsVisible)
            {
                msgDlg = new CVMessageListDialog
                {
                    Owner = this,
                    Title = "AF Wave Failure",
                    DataContext = msgVM,
                };
            }
            msgVM.AddCaution(title, msg, detail);

            if (!msgDlg.IsVisible)
            {
                msgDlg.Show();
            }
        }

        #region Event
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            DrawAFWave();  //波形偏置の描画
        }

        private void ListBox_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            // Moves the items view's current position to the last entry before redrawing.
            listBox.Items.MoveCurrentToLast();
            DrawAFWave();  //波形偏置の描画
        }

        private void DrawAFWave()
        {
            // Series are cleared before the null check, so the chart is empty when nothing is
            // selected.
            AFChart.Series.Clear();
            if (listBox.SelectedItem == null) return;

            // The list shows strings that the view model maps to a file path before reading the
            // CSV.
            var csvdata = AFWaveShapeViewModel.ReadCVS(AFWaveShapeViewModel.GetFilePathFromTimePath(listBox.SelectedItem as string));

            #region 波形の描画
            // Built even when hidden, because the axis ranges below are taken from its points.
            var s1 = AFWaveShapeViewModel.DrawAFWaveShapeBase(csvdata, 1, "AFWave");
            if (AFWaveShapeViewModel.CanShowWAVE)
            {
                AFChart.Series.Add(s1);
            }
            #endregion

            #region AFWave.xValueの最大値と最小値
            if (AFWaveShapeViewModel.ZMoterUnit == ZMoterUnit.Pulse)
            {
                AFChart.ChartAreas[0].AxisX.Title = "Z-Moter(Pulse)";
                // Rounds outward to whole hundreds: a first X of 1234.5 gives 1200 and a last X of
                // 5678 gives 5600 + 100 = 5700.
                AFChart.ChartAreas[0].AxisX.Minimum = (int)(s1.Points[0].XValue / 100) * 100;
                AFChart.ChartAreas[0].AxisX.Maximum = (int)(s1.Points.Last().XValue / 100) * 100 + 100;
            }
            else
            {
                AFChart.ChartAreas[0].AxisX.Title = "Z-Moter(μm)";
                // Same scheme in steps of ten: 123.4 gives 120 and a last X of 456.7 gives 450 +
                // 10 = 460.
                AFChart.ChartAreas[0].AxisX.Minimum = (int)(s1.Points[0].XValue / 10) * 10;
                AFChart.ChartAreas[0].AxisX.Maximum = (int)(s1.Points.Last().XValue / 10) * 10 + 10;
            }
            #endregion

            #region AFWave.yValueの最大値
            if (AFWaveShapeViewModel.SignalUnit == SignalUnit.Volt)
            {
                AFChart.ChartAreas[0].AxisY.Title = "Signal(Volt)";
                // Only the maximum is set; the minimum is left to the chart. A peak of 3.7 V gives
                // (int)4.7 = 4.
                AFChart.ChartAreas[0].AxisY.Maximum = (int)(s1.Points.Max(x => x.YValues[0]) + 1);
            }
            else
            {
                AFChart.ChartAreas[0].AxisY.Title = "Signal(ADU)";
                // A peak of 4500 ADU gives 2 × 2000 + 2000 = 6000.
                AFChart.ChartAreas[0].AxisY.Maximum = (int)(s1.Points.Max(x => x.YValues[0]) / 2000) * 2000 + 2000;
            }
            #endregion

            #region 波形・ピーク位置の描画
            if (AFWaveShapeViewModel.CanShowWAVER)
            {
                var s_ResultWAVE = AFWaveShapeViewModel.DrawAFResult(csvdata);
                if (s_ResultWAVE != null)
                {
                    AFChart.Series.Add(s_ResultWAVE);
                }

                var s_ResultWAVETRUE = AFWaveShapeViewModel.DrawAFResultTrue(csvdata);
                if (s_ResultWAVETRUE != null)
                {
                    AFChart.Series.Add(s_ResultWAVETRUE);

                    // The result series may start left of the wave, so the minimum is widened; it
                    // is rounded in steps of 100 whatever the X unit.
                    if (s_ResultWAVETRUE.Points[0].XValue < AFChart.ChartAreas[0].AxisX.Minimum)
                    {
                        AFChart.ChartAreas[0].AxisX.Minimum = (int)(s_ResultWAVETRUE.Points[0].XValue / 100) * 100;
                    }
                }
            }
            #endregion

            Commnet.Text = AFWaveShapeViewModel.AFSetParameter();

            try
            {
                int[] peakNumber, peakNumber2;
                // Replaces csvdata with data that has extra smoothed columns: 1 is the raw wave, 2
                // and 3 are the S1 and S2 curves plotted next.
                csvdata = AFWaveShapeViewModel.AddSmoothDataANDMakePeakList(csvdata, out peakNumber2, out peakNumber);

                #region 波形ピーク位置平滑化
                var s_s1 = AFWaveShapeViewModel.DrawAFWaveShapeBase(csvdata, 2, "S1");
                var s_s2 = AFWaveShapeViewModel.DrawAFWaveShapeBase(csvdata, 3, "S2");
                if (AFWaveShapeViewModel.CanShowWAVES1)
                {
                    AFChart.Series.Add(s_s1);
                }
                if (AFWaveShapeViewModel.CanShowWAVES2)
                {
                    AFChart.Series.Add(s_s2);
                }
                Commnet2.Text = AFWaveShapeViewModel.AFSetPEAKNUMBER(peakNumber, peakNumber2, peakNumber.Count()); 
                #endregion
            }
            catch
            {
                this.AddMessage("Smoothing falut", "", "");
            }
        }

        private void Chart_GetToolTipText(object sender, ToolTipEventArgs e)
        {
            // Element types not listed leave the tooltip text unchanged.
            switch (e.HitTestResult.ChartElementType)
            {
                case ChartElementType.Axis:
                    e.Text = e.HitTestResult.Axis.Name;
                    break;
                case ChartElementType.DataPoint:
                    // Shows the point's index in its series and its X and first Y value.
                    e.Text = "Index" + e.HitTestResult.PointIndex.ToString() + System.Environment.NewLine +
                    "X= " + (e.HitTestResult.Object as DataPoint).XValue.ToString() + System.Environment.NewLine +
                    "Y= " + (e.HitTestResult.Object as DataPoint).YValues[0].ToString();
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
            }
        }

        private void Chart_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)  //如果是右击
            {
                // ZoomReset(0) undoes every zoom level on both axes, not only the last one.
                AFChart.ChartAreas[0].AxisX.ScaleView.ZoomReset(0);  //取消显示范围的缩小
                AFChart.ChartAreas[0].AxisY.ScaleView.ZoomReset(0);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Rebuilds the list of CSV files.
            AFWaveShapeViewModel.MakeCVSList();
        }
        #endregion
    }
}
