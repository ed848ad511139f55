/*
 * Shows an AF wave chart for the entry picked in a list box, and reports failures in a message
 * dialog that is reused while it stays open. The constructor gives the view model the chart's
 * SaveImage, the DrawAFWave redraw and AddMessage as callbacks, so the view model can redraw and
 * report without knowing about the window. DrawAFWave rebuilds every series whenever the selection
 * or the bound source changes. It reads a DataTable through the view model, adds the raw, result
 * and smoothed series that the view model's flags allow, and sets axis titles and ranges from the
 * unit settings. AddMessage can be called from any thread and moves onto the dispatcher thread
 * before it touches the dialog.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using System.Windows.Forms.DataVisualization.Charting;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

using Welbetor.LS.ICM.Model.ViewModels;
namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// AFWaveShapeView.xaml の相互作用ロジック
    /// </summary>
    public partial class AFWaveShapeView : Window
    {
        /// <summary>
        /// A dialog is created lazily and replaced once the user closes it. The single msgVM below
        /// is handed to every new dialog, so cautions build up across dialogs.
        /// </summary>
        private CVMessageListDialog msgDlg = null;
        private CVMessageListViewModel msgVM = new CVMessageListViewModel();

        public AFWaveShapeView(IAF af, MeasurementContextViewModel measurementContextViewModel, EquipmentProvider equipemnt)
        {
            InitializeComponent();

            // DataContext has to be set before MakeCVSList below, because AFWaveShapeViewModel
            // reads it back from DataContext and would otherwise be null.
            this.DataContext = new MeasureAFWaveShapeViewModel(this.AFChart.SaveImage,
                            this.DrawAFWave, af, measurementContextViewModel, equipemnt)
            {
                AddMessage = this.AddMessage
            };

            AFWaveShapeViewModel.MakeCVSList();

            // The icon file name is looked up in the OperationWindowICM assembly's Resources
            // folder through the pack URI built below.
            string iconName = "CQAppIcon.ico";
            // The last resource named Icon wins; with none, the default icon
            // stays.
            foreach (Welbetor.LS.ICM.Models.ModelData.Schema.Resource r in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (r.Name == Models.ModelData.Schema.EResourceFeature.Icon.ToString())
                {
                    iconName = r.FileName;
                }
            }

            // 显式定义 ImageSource
            System.Windows.Media.ImageSource imageSource;
            // 创建 ImageSourceConverter 实例
            ImageSourceConverter converter = new ImageSourceConverter();
            // 使用 pack URI 指定资源字符串
            imageSource = (ImageSource)converter.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + iconName);
            // 将 Source 属性设置为创建的 ImageSource
            this.Icon = imageSource;

            // With zoom and user selection on for both cursors, dragging the mouse zooms into a
            // region; Chart_MouseDown undoes the zoom on right click.
            this.AFChart.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            this.AFChart.ChartAreas[0].AxisY.ScaleView.Zoomable = true;

            this.AFChart.ChartAreas[0].CursorX.IsUserEnabled = true;
            this.AFChart.ChartAreas[0].CursorY.IsUserEnabled = true;
            this.AFChart.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            this.AFChart.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;
        }

        /// <summary>
        /// Off the dispatcher thread, this blocks in Dispatcher.Invoke until AddMessage_ has run on
        /// the UI thread, which owns the dialog and its view model.
        /// </summary>
        private void AddMessage(string title, string msg, string detail)
        {
            // メインスレッドから呼び出されていない場合は、その旨を記録しておくこと
            if(Thread.CurrentThread != System.Windows.Application.Current.Dispatcher.Thread)
            {
                Action<string, string, string> actinvoke = AddMessage_;

                System.Windows.Application.Current.Dispatcher.Invoke(actinvoke, title, msg, detail);
                return;
            }

            AddMessage_(title, msg, detail);
        }

        /// <summary>
        /// Reuses the open dialog; if there is none, or the user closed it (IsVisible false), a new
        /// one owned by this window is built on the shared msgVM. Show is modeless, so this call
        /// returns while the dialog stays open.
        /// </summary>
        void AddMessage_(string title, string msg, string detail)
        {
            if (msgDlg == null || msgDlg.IsVisible == false)
            {
                msgDlg = new Views.CVMessageListDialog()
                {
                    Owner = this,
                    Title = "AF Wave Failure",
                    DataContext = msgVM,
                };
            }

            msgVM.AddCaution(title, msg, detail);

            if (msgDlg.IsVisible != true)
            {
                msgDlg.Show();
            }
        }

        /// <summary>
        /// Null whenever DataContext is not a MeasureAFWaveShapeViewModel; every caller here relies
        /// on the constructor having set it.
        /// </summary>
        public MeasureAFWaveShapeViewModel AFWaveShapeViewModel
        {
            get
            {
                return this.DataContext as MeasureAFWaveShapeViewModel;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DrawAFWave();
        }

        /// <summary>
        /// After new list contents arrive through the binding, the collection view's current item
        /// moves to the last entry before the chart is redrawn.
        /// </summary>
        private void ListBox_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            listBox.Items.MoveCurrentToLast();
            DrawAFWave();
        }

        private void DrawAFWave()
        {
            // Clearing first leaves nothing stale, so with no selection the chart stays empty.
            this.AFChart.Series.Clear();

            if (this.listBox.SelectedItem == null)
            {
                return;
            }

            // The selected item is taken as a string, which the view model maps to a file path
            // before reading the table.
            DataTable dataTable = this.AFWaveShapeViewModel.ReadCVS(AFWaveShapeViewModel.GetFilePathFromTimePath(this.listBox.SelectedItem as string));

            // AF脉冲列线画图
            Series series = this.AFWaveShapeViewModel.DrawAFWaveShapeBase(dataTable, 1, "AFWave");

            // The raw series is built even when hidden, because the axis limits below are computed
            // from its points and need at least one of them.
            if (this.AFWaveShapeViewModel.CanShowWAVE)
            {
                this.AFChart.Series.Add(series);
            }

            // The X range snaps outward to multiples of 100 pulses: points from 1234 to 5678 give
            // a minimum of 1200 and a maximum of 5700.
            if (AFWaveShapeViewModel.ZMoterUnit == ZMoterUnit.Pulse)
            {
                this.AFChart.ChartAreas[0].AxisX.Title = "Z-Motor(Pulse)";
                this.AFChart.ChartAreas[0].AxisX.Minimum = ((int)(series.Points[0].XValue / 100)) * 100;
                this.AFChart.ChartAreas[0].AxisX.Maximum = ((int)(series.Points.Last().XValue / 100) + 1) * 100;
            }
            else
            {
                // In μm the step is 10: points from 23.4 to 87.6 give a minimum of 20 and a
                // maximum of 90.
                this.AFChart.ChartAreas[0].AxisX.Title = "Z-Motor(μm)";
                this.AFChart.ChartAreas[0].AxisX.Minimum = ((int)(series.Points[0].XValue / 10)) * 10;
                this.AFChart.ChartAreas[0].AxisX.Maximum = ((int)(series.Points.Last().XValue / 10) + 1) * 10;
            }


            //区分信号输出单位
            if (AFWaveShapeViewModel.SignalUnit == SignalUnit.Volt)
            {
                this.AFChart.ChartAreas[0].AxisY.Title = "Signal(Volt)";
                // Only the Y maximum is set: a peak of 3.2 V gives 4.
                this.AFChart.ChartAreas[0].AxisY.Maximum = (int)series.Points.Max(x => x.YValues[0]) + 1;
            }
            else
            {
                this.AFChart.ChartAreas[0].AxisY.Title = "Signal(ADU)";
                // ADU rounds up to the next multiple of 2000 above the peak: 4500 gives (2 + 1) *
                // 2000 = 6000.
                this.AFChart.ChartAreas[0].AxisY.Maximum = ((int)(series.Points.Max(x => x.YValues[0]) / 2000) + 1) * 2000;
            }

            // AF计算结果画图
            if (this.AFWaveShapeViewModel.CanShowWAVER)
            {
                // Either result series may come back null, and is then left off the chart.
                var seriesAF = AFWaveShapeViewModel.DrawAFResult(dataTable);
                if(seriesAF != null)
                {
                    this.AFChart.Series.Add(seriesAF);
                }

                //最佳位置xp和matlab一样
                var seriesAFTrue = AFWaveShapeViewModel.DrawAFResultTrue(dataTable);
                if (seriesAFTrue != null)
                {
                    this.AFChart.Series.Add(seriesAFTrue);

                    // If the first point of the true result lies left of the raw data, the X
                    // minimum widens to its multiple of 100 (even in μm mode): 950 gives 900.
                    if (seriesAFTrue.Points[0].XValue < this.AFChart.ChartAreas[0].AxisX.Minimum)
                    {
                        this.AFChart.ChartAreas[0].AxisX.Minimum = ((int)(seriesAFTrue.Points[0].XValue / 100)) * 100;
                    }
                }
            }
            Commnet.Text = AFWaveShapeViewModel.AFSetParameter();

            // Any exception from smoothing or peak finding becomes a "Smoothing fault" message,
            // and the raw and result series already added stay on the chart.
            try
            {
                // 脉冲列平滑化画图
                dataTable = AFWaveShapeViewModel.AddSmoothDataANDMakePeakList(dataTable, out int[] listPeak, out int[] listPeakNum);
                // The table returned by the smoothing step is drawn with 2 and 3 for S1 and S2,
                // where the raw wave used 1.
                var seriesS1 = AFWaveShapeViewModel.DrawAFWaveShapeBase(dataTable, 2, "S1");
                var seriesS2 = AFWaveShapeViewModel.DrawAFWaveShapeBase(dataTable, 3, "S2");
                if (this.AFWaveShapeViewModel.CanShowWAVES1)
                {
                    this.AFChart.Series.Add(seriesS1);
                }
                if (this.AFWaveShapeViewModel.CanShowWAVES2)
                {
                    this.AFChart.Series.Add(seriesS2);
                }

                // The count passed is simply the length of listPeakNum.
                Commnet2.Text = AFWaveShapeViewModel.AFSetPEAKNUMBER(listPeakNum, listPeak, listPeakNum.Count());
            }
            catch
            {
                AddMessage("Smoothing fault", "", "");
            }

        }

        /// <summary>
        /// Data points show their index and X/Y values after localized prefixes, the other listed
        /// elements show a fixed localized text, and any other element leaves the tooltip text
        /// untouched.
        /// </summary>
        private void Chart_GetToolTipText(object sender, System.Windows.Forms.DataVisualization.Charting.ToolTipEventArgs e)
        {
            switch (e.HitTestResult.ChartElementType)
            {
                case ChartElementType.Axis:       //Ranges of the chart axis.
                    {
                        e.Text = e.HitTestResult.Axis.Name;
                        break;
                    }
                case ChartElementType.DataPoint:  //Series data point.               
                    {
                        e.Text = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MAFWS_Index_ToolTip + e.HitTestResult.PointIndex.ToString() +
                                Environment.NewLine + Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MAFWS_X_ToolTip + (e.HitTestResult.Object as DataPoint).XValue.ToString() +
                                Environment.NewLine + Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MAFWS_Y_ToolTip + (e.HitTestResult.Object as DataPoint).YValues[0].ToString();
                        break;
                    }
                case ChartElementType.LegendArea: //Legend area.                      
                    {
                        e.Text = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MAFWS_LegendArea_ToolTip;
                        break;
                    }
                case ChartElementType.LegendItem: //Legend items.                     
                    {
                        e.Text = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MAFWS_LegendItem_ToolTip;
                        break;
                    }
                case ChartElementType.PlottingArea:   //Actual plotting area.       
                    {
                        e.Text = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MAFWS_PlottingArea_ToolTip;
                        break;
                    }
                case ChartElementType.StripLines:     //Strip lines.                  
                    {
                        e.Text = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MAFWS_StripLines_ToolTip;
                        break;
                    }
                case ChartElementType.TickMarks:      //Tick marks.                   
                    {
                        e.Text = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MAFWS_TickMarks_ToolTip;
                        break;
                    }
                case ChartElementType.Title:      //Chart titles.                 
                    {
                        e.Text = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MAFWS_Title_ToolTip;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Right click undoes the zoom on both axes; ZoomReset(0) resets all stored zoom levels,
        /// not just the last one.
        /// </summary>
        private void Chart_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                this.AFChart.ChartAreas[0].AxisX.ScaleView.ZoomReset(0);
                this.AFChart.ChartAreas[0].AxisY.ScaleView.ZoomReset(0);
            }
        }

        /// <summary>
        /// Rebuilds the list on demand with the same call the constructor makes once.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.AFWaveShapeViewModel.MakeCVSList();
        }
    }
}
