/*
 * Shows logged equipment data in a WPF window that hosts WinForms charts: chamber and camera
 * temperature, CO2, memory, HDD, AF and AF stage. The constructor sets up axis label formats,
 * zooming and cursors, then creates a LogViewerViewModel and hands it four of this window's
 * private methods as callbacks. Through these callbacks the view model can replace a chart's
 * series, save a chart image to a stream and read a chart's zoomed range without holding any chart
 * itself. Two methods pick a chart by the integer codes 0–4, 11 and 12, and the two save methods
 * pick one by enum value. The handlers below build tooltip text for chart elements and reset zoom
 * on a right click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Media;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels.Dialog;

namespace Welbetor.LS.ICM.OperationWindowICM.Views {
    /// <summary>
    /// Interaction logic for LogViewer.xaml
    /// </summary>
    public partial class LogViewer : Window {
        #region Constructor
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0017:Simplify object initialization", Justification = "<保留中>")]
        public LogViewer(EquipmentProvider equipment) {
            // InitializeComponent creates the chart fields from the XAML, so it must run before
            // any of the chart setup below or those fields are still null.
            InitializeComponent();

            // "HH:mm" labels the X axis by hour and minute, which only makes sense because X
            // values are dates stored as OLE Automation doubles; Chart_GetToolTipText turns them
            // back with DateTime.FromOADate.
            ChartMemory.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            ChartCO2.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            ChartChamberTemperature.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            ChartCameraTemperature.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            ChartHDD.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            ChartAF.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            // The AF Y axis has a fixed range instead of scaling to the data, so points outside
            // 150000–350000 fall outside the plot until the user zooms.
            ChartAF.ChartAreas[0].AxisY.Minimum = 150000;
            ChartAF.ChartAreas[0].AxisY.Maximum = 350000;

            // Zoomable scale views together with user-enabled cursors and selection let the user
            // drag a rectangle to zoom both axes; Chart_MouseDown undoes the zoom on a right
            // click.
            ChartAF.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartAF.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            ChartAF.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartAF.ChartAreas[0].CursorY.IsUserEnabled = true;
            // Allow user selection for Zoom.
            ChartAF.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartAF.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            // Seconds are the unit for both the cursor interval and the minimum scroll size on the
            // time axis, so the user can select and zoom down to single seconds.
            ChartAF.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartAF.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;


            // ChartAF_ST is the only chart here that gets zooming without an "HH:mm" format or a
            // seconds interval, which matches its tooltip showing X as a plain number rather than
            // a time.
            ChartAF_ST.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartAF_ST.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            ChartAF_ST.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartAF_ST.ChartAreas[0].CursorY.IsUserEnabled = true;
            // Allow user selection for Zoom.
            ChartAF_ST.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartAF_ST.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartCO2.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartCO2.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            ChartCO2.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartCO2.ChartAreas[0].CursorY.IsUserEnabled = true;
            // Allow user selection for Zoom.
            ChartCO2.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartCO2.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartCO2.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartCO2.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            ChartChamberTemperature.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartChamberTemperature.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            ChartChamberTemperature.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartChamberTemperature.ChartAreas[0].CursorY.IsUserEnabled = true;
            // Allow user selection for Zoom.
            ChartChamberTemperature.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartChamberTemperature.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartChamberTemperature.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartChamberTemperature.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            ChartCameraTemperature.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartCameraTemperature.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            ChartCameraTemperature.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartCameraTemperature.ChartAreas[0].CursorY.IsUserEnabled = true;
            // Allow user selection for Zoom.
            ChartCameraTemperature.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartCameraTemperature.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartCameraTemperature.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartCameraTemperature.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            ChartHDD.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartHDD.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            ChartHDD.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartHDD.ChartAreas[0].CursorY.IsUserEnabled = true;
            // Allow user selection for Zoom.
            ChartHDD.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartHDD.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartHDD.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartHDD.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            ChartMemory.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartMemory.ChartAreas[0].AxisY.ScaleView.Zoomable = true;
            ChartMemory.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartMemory.ChartAreas[0].CursorY.IsUserEnabled = true;
            // Allow user selection for Zoom.
            ChartMemory.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartMemory.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartMemory.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartMemory.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            // The view model is created after all chart setup, so any series it pushes through
            // UpdateGraphTemparature lands on charts that are already configured; the
            // LogViewerViewModel property reads it back from DataContext.
            this.DataContext = new LogViewerViewModel(UpdateGraphTemparature, SaveGraphImage, SaveAFGraphImage, GetSTChartShowRange, equipment);

            // This default icon file is kept when the deployment resource set has no entry named
            // after EResourceFeature.Icon; if several entries match, the last one wins.
            string filename = "CQAppIcon.ico";
            foreach (Resource resource in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet) {
                if (resource.Name == Enum.GetName(typeof(EResourceFeature), EResourceFeature.Icon)) {
                    filename = resource.FileName;
                }
            }

            var converter = new ImageSourceConverter();
            // The pack URI points at the Resources folder of the OperationWindowICM assembly, so
            // the chosen file name must exist there as a resource.
            ImageSource myImageSource = (ImageSource)converter.ConvertFromString(@"pack://application:,,,/OperationWindowICM;component/Resources/" + filename);
            this.Icon = myImageSource;
        }
        #endregion
        #region Property
        public LogViewerViewModel LogViewerViewModel {
            get {
                // The as cast returns null if DataContext has been set to anything other than a
                // LogViewerViewModel.
                return DataContext as LogViewerViewModel;
            }
        }
        #endregion

        #region プライベートメソッド
        /// <summary>
        /// Temparature画面チャート描画処理
        /// </summary>
        /// <param name="arg">描画チャート区分</param>
        /// <param name="listSeries">作成データList</param>
        private void UpdateGraphTemparature(int arg, List<Series> listSeries) {
            // The codes 0–4, 11 and 12 match SelectChart; any other code leaves tempChart null and
            // the call fails on Series.Clear, so callers must pass one of these codes.
            Chart tempChart = null;
            switch (arg) {
                //Chamber
                case 0:
                    tempChart = this.ChartChamberTemperature;
                    break;
                //Camera
                case 1:
                tempChart = this.ChartCameraTemperature;
                    break;
                //CO2
                case 2:
                    tempChart = this.ChartCO2;
                    break;
                //Memory
                case 3:
                    tempChart = this.ChartMemory;
                    break;
                //HDD
                case 4:
                    tempChart = this.ChartHDD;
                    break;
                //AF
                case 11:
                tempChart = this.ChartAF;
                    break;
                //AF_ST
                case 12:
                tempChart = this.ChartAF_ST;
                    break;

            }
            // Clearing first makes the call a full replacement: given a list of two series, the
            // chart ends up showing exactly those two, whatever it showed before.
            tempChart.Series.Clear();
            foreach (Series tempSeries in listSeries) {
                tempChart.Series.Add(tempSeries);
            }
        }

        /// <summary>
        /// Temparature画面チャートSave処理
        /// </summary>
        /// <param name="LogViewerGraphData">Save対象Chart</param>
        /// <param name="format">Save対象形式</param>
        /// <param name="st">保存先File状態</param>
        private void SaveGraphImage(LogViewerGraphData LogViewerGraphData, ChartImageFormat format, FileStream st) {
            // Only the five non-AF charts are chosen here, because the AF charts have their own
            // enum and go through SaveAFGraphImage; an enum value outside these five leaves
            // tempChart null.
            Chart tempChart = null;
            if (LogViewerGraphData == LogViewerGraphData.Chamber) {
                tempChart = this.ChartChamberTemperature;
            } else if (LogViewerGraphData == LogViewerGraphData.Memory) {
                tempChart = this.ChartMemory;
            } else if (LogViewerGraphData == LogViewerGraphData.CO2) {
                tempChart = this.ChartCO2;
            } else if (LogViewerGraphData == LogViewerGraphData.Camera) {
                tempChart = this.ChartCameraTemperature;
            } else if (LogViewerGraphData == LogViewerGraphData.HDD) {
                tempChart = this.ChartHDD;
            }
            // The image is written into the caller's open FileStream in the requested format, and
            // the stream is left open, so the caller creates and closes it.
            tempChart.SaveImage(st, format);
        }

        /// <summary>
        /// Temparature画面チャートSave処理
        /// </summary>
        /// <param name="LogViewerGraphAFData">Save対象Chart</param>
        /// <param name="format">Save対象形式</param>
        /// <param name="st">保存先File状態</param>
        private void SaveAFGraphImage(LogViewerGraphAFData LogViewerGraphAFData, ChartImageFormat format, FileStream st) {
            // AFGetResult selects the AF chart and Stage the AF stage chart; no other value is
            // handled, so tempChart stays null for it.
            Chart tempChart = null;
            if (LogViewerGraphAFData == LogViewerGraphAFData.AFGetResult) {
                tempChart = this.ChartAF;
            } else if (LogViewerGraphAFData == LogViewerGraphAFData.Stage) {
                tempChart = this.ChartAF_ST;
            }
            // As in SaveGraphImage, the stream comes from the caller and stays open after the
            // image is written.
            tempChart.SaveImage(st, format);
        }

        /// <summary>
        /// For a data point the tooltip shows its index, series name, X as a date and time and the
        /// first Y value; the quoted '-' and ':' in the format are literals, so the separators stay
        /// fixed whatever the current culture.
        /// </summary>
        private void Chart_GetToolTipText(object sender, ToolTipEventArgs e) {
            // Check selected chart element and set tooltip text for it
            switch (e.HitTestResult.ChartElementType) {
                case ChartElementType.Axis:
                    e.Text = e.HitTestResult.Axis.Name;
                    break;

                case ChartElementType.DataPoint:
                    e.Text = LocalizeResource.Properties.Resources.LGV_Index_ToolTip
                            + e.HitTestResult.PointIndex
                            + Environment.NewLine
                            + e.HitTestResult.Series.Name
                            + Environment.NewLine
                            + LocalizeResource.Properties.Resources.LGV_X_ToolTip
                            + DateTime.FromOADate((e.HitTestResult.Object as DataPoint).XValue).ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss")
                            + Environment.NewLine
                            + LocalizeResource.Properties.Resources.LGV_Y_ToolTip
                            + (e.HitTestResult.Object as DataPoint).YValues[0];
                    break;

                case ChartElementType.LegendArea:
                    e.Text = LocalizeResource.Properties.Resources.LGV_LegendArea_ToolTip;
                    break;

                case ChartElementType.LegendItem:
                    e.Text = LocalizeResource.Properties.Resources.LGV_LegendItem_ToolTip;
                    break;

                case ChartElementType.PlottingArea:
                    e.Text = LocalizeResource.Properties.Resources.LGV_PlotArea_ToolTip;
                    break;

                case ChartElementType.StripLines:
                    e.Text = LocalizeResource.Properties.Resources.LGV_StripLines_ToolTip;
                    break;

                case ChartElementType.TickMarks:
                    e.Text = LocalizeResource.Properties.Resources.LGV_TickMarks_ToolTip;
                    break;

                case ChartElementType.Title:
                    e.Text = LocalizeResource.Properties.Resources.LGV_Title_ToolTip;
                    break;

                // Gridlines get no text on purpose, and element types not listed keep whatever
                // e.Text already holds.
                case ChartElementType.Gridlines:
                    break;
            }
        }

        /// <summary>
        /// For the stage chart only data points get a tooltip, and X is printed as the raw double
        /// because this chart's X axis is not formatted as time.
        /// </summary>
        private void Chart_ST_GetToolTipText(object sender, ToolTipEventArgs e) {
            // Check selected chart element and set tooltip text for it
            switch (e.HitTestResult.ChartElementType) {

                case ChartElementType.DataPoint:
                    e.Text = LocalizeResource.Properties.Resources.LGV_Index_ToolTip
                            + e.HitTestResult.PointIndex
                            + Environment.NewLine
                            + "X= "
                            + (e.HitTestResult.Object as DataPoint).XValue
                            + Environment.NewLine
                            + "Y= "
                            + (e.HitTestResult.Object as DataPoint).YValues[0];
                    break;
            }
        }

        private void Chart_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {

            // ZoomReset(0) drops every stored zoom level on both axes in one step, so a single
            // right click brings back the full view; sender is cast to Chart, so this handler
            // expects to be attached to a Chart.
            if (e.Button == System.Windows.Forms.MouseButtons.Right) {
                Chart c = sender as Chart;
                c.ChartAreas[0].AxisX.ScaleView.ZoomReset(0);
                c.ChartAreas[0].AxisY.ScaleView.ZoomReset(0);
            }
        }
        /// <summary>
        /// チャートのズーム範囲を取得し、返却する。
        /// </summary>
        /// <param name="arg">対象チャートを識別するパラメータ</param>
        /// <param name="parameter">X or Yの最小値、最大値を指定するパラメータ</param>
        /// <returns>X or Yの最小値、最大値</returns>
        private double GetSTChartShowRange(int arg, string parameter) {
            // Passing null lets SelectChart return null for an unknown code; the later ScaleView
            // access would then fail, so arg must be one of the chart codes.
            Chart tempChart = null;
            tempChart = SelectChart(arg, tempChart);
            // The key must be exactly "XMin", "XMax", "YMin" or "YMax" (the match is
            // case-sensitive); e.g. after the user zooms X to 10..20, "XMax" returns 20, and any
            // other key returns 0.
            if (parameter == "XMin") {
                return tempChart.ChartAreas[0].AxisX.ScaleView.ViewMinimum;
            }
            if (parameter == "XMax") {
                return tempChart.ChartAreas[0].AxisX.ScaleView.ViewMaximum;
            }
            if (parameter == "YMin") {
                return tempChart.ChartAreas[0].AxisY.ScaleView.ViewMinimum;
            }
            if (parameter == "YMax") {
                return tempChart.ChartAreas[0].AxisY.ScaleView.ViewMaximum;
            }
            return 0;
        }
        #endregion

        #region SelectChartView
        /// <summary>
        /// チャート選択
        /// </summary>
        /// <param name="arg"></param>
        /// <param name="tempChart"></param>
        /// <returns></returns>
        private Chart SelectChart(int arg, Chart tempChart) {
            // The codes mirror those in UpdateGraphTemparature; when arg matches no case, the
            // tempChart argument is returned unchanged, so the caller's value acts as the default.
            switch (arg) {
                //Chamber
                case 0:
                    tempChart = this.ChartChamberTemperature;
                    break;
                //Camera
                case 1:
                    tempChart = this.ChartCameraTemperature;
                    break;
                //CO2
                case 2:
                    tempChart = this.ChartCO2;
                    break;
                //Memory
                case 3:
                    tempChart = this.ChartMemory;
                    break;
                //HDD
                case 4:
                    tempChart = this.ChartHDD;
                    break;
                //AF
                case 11:
                    tempChart = this.ChartAF;
                    break;
                //AF_ST
                case 12:
                    tempChart = this.ChartAF_ST;
                    break;
            }
            return tempChart;
        }

        #endregion
    }
}
