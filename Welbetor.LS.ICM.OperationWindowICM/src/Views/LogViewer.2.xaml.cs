/*
 * Shows logged measurements as Windows Forms charts inside a WPF window, one chart each for
 * chamber temperature, camera temperature, CO2, memory, HDD, and the main and stage AF series. The
 * constructor sets up axes, zooming and cursors, then creates the view model and hands it four
 * methods of this window as callbacks. Through these the view model can replace a chart's series,
 * save a chart as an image, and read a chart's visible range. The integer-code callbacks look up
 * charts through SelectChart, while the two save methods use their own enums. Right-click resets
 * zoom, and the tooltip handlers format the point under the mouse.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms;
using System.IO;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models;
using Welbetor.LS.ICM.Utility.Log;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// LogViewer.xaml 的互動邏輯
    /// </summary>
    public partial class LogViewer : Window
    {
        public LogViewer()
        {
            // Must run first: the chart fields are created from the XAML here, and every
            // ChartAreas access below depends on them.
            InitializeComponent();

            //set format
            ChartMemory.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            // The X values are OLE Automation dates (Chart_GetToolTipText converts them with
            // FromOADate), so the axis labels show only hour and minute.
            ChartCO2.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            ChartChamberTemperature.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            ChartCameraTemperature.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            ChartHDD.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            ChartAF.ChartAreas[0].AxisX.LabelStyle.Format = "HH:mm";
            // Only the AF chart gets a fixed Y range of 150000 to 350000; the other charts keep
            // their automatic limits.
            ChartAF.ChartAreas[0].AxisY.Minimum = 150000;
            ChartAF.ChartAreas[0].AxisY.Maximum = 350000;

            // Zoomable axes plus cursors with user selection let the user drag a rectangle to
            // zoom; Chart_MouseDown undoes the zoom on right-click.
            ChartAF.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartAF.ChartAreas[0].AxisY.ScaleView.Zoomable = true;

            ChartAF.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartAF.ChartAreas[0].CursorY.IsUserEnabled = true;
            ChartAF.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartAF.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            // The cursor and the smallest scroll size are measured in seconds, so selections and
            // zoomed views step in whole seconds of the date axis.
            ChartAF.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartAF.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            //ST
            ChartAF_ST.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            // ChartAF_ST gets zoom and selection but no HH:mm label format or seconds interval
            // type; its tooltip handler likewise shows X as a plain number, not a date.
            ChartAF_ST.ChartAreas[0].AxisY.ScaleView.Zoomable = true;

            ChartAF_ST.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartAF_ST.ChartAreas[0].CursorY.IsUserEnabled = true;
            ChartAF_ST.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartAF_ST.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;


            ChartCO2.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartCO2.ChartAreas[0].AxisY.ScaleView.Zoomable = true;

            ChartCO2.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartCO2.ChartAreas[0].CursorY.IsUserEnabled = true;
            ChartCO2.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartCO2.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartCO2.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartCO2.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            ChartChamberTemperature.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartChamberTemperature.ChartAreas[0].AxisY.ScaleView.Zoomable = true;

            ChartChamberTemperature.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartChamberTemperature.ChartAreas[0].CursorY.IsUserEnabled = true;
            ChartChamberTemperature.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartChamberTemperature.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartChamberTemperature.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartChamberTemperature.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            ChartCameraTemperature.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartCameraTemperature.ChartAreas[0].AxisY.ScaleView.Zoomable = true;

            ChartCameraTemperature.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartCameraTemperature.ChartAreas[0].CursorY.IsUserEnabled = true;
            ChartCameraTemperature.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartCameraTemperature.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartCameraTemperature.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartCameraTemperature.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            ChartHDD.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartHDD.ChartAreas[0].AxisY.ScaleView.Zoomable = true;

            ChartHDD.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartHDD.ChartAreas[0].CursorY.IsUserEnabled = true;
            ChartHDD.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartHDD.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartHDD.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartHDD.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            ChartMemory.ChartAreas[0].AxisX.ScaleView.Zoomable = true;
            ChartMemory.ChartAreas[0].AxisY.ScaleView.Zoomable = true;

            ChartMemory.ChartAreas[0].CursorX.IsUserEnabled = true;
            ChartMemory.ChartAreas[0].CursorY.IsUserEnabled = true;
            ChartMemory.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            ChartMemory.ChartAreas[0].CursorY.IsUserSelectionEnabled = true;

            ChartMemory.ChartAreas[0].CursorX.IntervalType = DateTimeIntervalType.Seconds;
            ChartMemory.ChartAreas[0].AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            // The four method groups become delegates, so the view model can drive the charts
            // without referencing the chart controls directly.
            DataContext = new LogViewerViewModel(UpdateGraphTemparature, SaveGraphImage, SaveAFGraphImage, GetSTChartShowRange);

            // Default icon name, kept when no resource entry matches; if several entries have the
            // Icon name, the last one in the loop wins.
            string iconname = "CQ1AppIcon.ico";

            foreach (Resource iconlist in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (iconlist.Name == EResourceFeature.Icon.ToString())
                {
                    iconname = iconlist.FileName;
                }
            }

            ImageSourceConverter _imageSourceConverter = new ImageSourceConverter();
            // Builds a pack URI into the OperationWindowICM assembly's Resources folder; the
            // as-cast yields null if the converted object is not an ImageSource.
            var img = _imageSourceConverter.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + iconname) as ImageSource;
            this.Icon = img;
        }

        /// <summary>
        /// Typed view of DataContext; it is null if DataContext is replaced with an object of
        /// another type.
        /// </summary>
        public LogViewerViewModel LogViewerViewModel
        {
            get
            {
                return this.DataContext as LogViewerViewModel;
            }
        }

        /// <summary>
        /// Replaces every series on the chart chosen by arg with the given list, in list order. arg
        /// must be a code that SelectChart recognises; otherwise tempChart stays null and Clear
        /// throws. An empty list leaves the chart with no series.
        /// </summary>
        public void UpdateGraphTemparature(int arg, List<Series> listSeries)
        {
            Chart tempChart = null;

            tempChart = SelectChart(arg, tempChart);

            tempChart.Series.Clear();
            foreach (Series series in listSeries)
            {
                tempChart.Series.Add(series);
            }
        }

        /// <summary>
        /// Maps codes to charts: 0 chamber, 1 camera, 2 CO2, 3 memory, 4 HDD, 11 AF, 12 AF stage.
        /// For example, arg 2 returns ChartCO2. Any other code returns the tempChart passed in,
        /// which both callers pass as null.
        /// </summary>
        private Chart SelectChart(int arg, Chart tempChart)
        {
            if (arg == 0)
            {
                tempChart = ChartChamberTemperature;
            }
            if (arg == 1)
            {
                tempChart = ChartCameraTemperature;
            }
            if (arg == 2)
            {
                tempChart = ChartCO2;
            }
            if (arg == 3)
            {
                tempChart = ChartMemory;
            }
            if (arg == 4)
            {
                tempChart = ChartHDD;
            }
            if (arg == 11)
            {
                tempChart = ChartAF;
            }
            if (arg == 12)
            {
                tempChart = ChartAF_ST;
            }

            return tempChart;
        }

        /// <summary>
        /// Writes the chart chosen by the enum into the caller's open stream, in the caller's
        /// format; the stream is not closed here. Only the five non-AF charts are covered; the AF
        /// charts go through SaveAFGraphImage.
        /// </summary>
        public void SaveGraphImage(LogViewrGraphData LogViewrGraphData, ChartImageFormat format, System.IO.FileStream st)
        {
            Chart tempChart = null;

            if (LogViewrGraphData == LogViewrGraphData.ChamberTemp)
            {
                tempChart = ChartChamberTemperature;
            }
            else if (LogViewrGraphData == LogViewrGraphData.Memory)
            {
                tempChart = ChartMemory;
            }
            else if (LogViewrGraphData == LogViewrGraphData.CO2)
            {
                tempChart = ChartCO2;
            }
            else if (LogViewrGraphData == LogViewrGraphData.Camera)
            {
                tempChart = ChartCameraTemperature;
            }
            else if (LogViewrGraphData == LogViewrGraphData.HDD)
            {
                tempChart = ChartHDD;
            }
            tempChart.SaveImage(st, format);
        }

        /// <summary>
        /// Main selects ChartAF and Stage selects ChartAF_ST; the caller still owns the stream.
        /// </summary>
        public void SaveAFGraphImage(LogViewrGraphAFData LogViewrGraphAFData, ChartImageFormat format, System.IO.FileStream st)
        {
            Chart tempChart = null;

            if (LogViewrGraphAFData == LogViewrGraphAFData.Main)
            {
                tempChart = ChartAF;
            }
            else if (LogViewrGraphAFData == LogViewrGraphAFData.Stage)
            {
                tempChart = ChartAF_ST;
            }
            
            tempChart.SaveImage(st, format);
        }

        /// <summary>
        /// Tooltip handler for the date-based charts. Element types not listed, and Gridlines,
        /// leave e.Text unchanged.
        /// </summary>
        private void Chart_GetToolTipText(object sender, ToolTipEventArgs e)
        {
            // Check selected chart element and set tooltip text for it
            switch (e.HitTestResult.ChartElementType)
            {
                case ChartElementType.Axis:
                    e.Text = e.HitTestResult.Axis.Name;
                    break;

                case ChartElementType.DataPoint:
                    // There is no space after "Index", so point 7 shows as "Index7". X is turned
                    // back from an OLE date into seconds precision.
                    e.Text = "Index" + e.HitTestResult.PointIndex + Environment.NewLine +
                             e.HitTestResult.Series.Name + Environment.NewLine +
                             "X= " + DateTime.FromOADate((e.HitTestResult.Object as DataPoint).XValue).ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") + Environment.NewLine +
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

                case ChartElementType.Gridlines:
                    break;
            }
        }

        /// <summary>
        /// Tooltip for the stage chart, where X is not a date. Only data points get text; every
        /// other element keeps the default.
        /// </summary>
        private void Chart_ST_GetToolTipText(object sender, ToolTipEventArgs e)
        {
            // Check selected chart element and set tooltip text for it
            switch (e.HitTestResult.ChartElementType)
            {
                case ChartElementType.DataPoint:
                    e.Text = "Index" + e.HitTestResult.PointIndex + Environment.NewLine +
                             "X= " + (e.HitTestResult.Object as DataPoint).XValue.ToString() + Environment.NewLine +
                             "Y= " + (e.HitTestResult.Object as DataPoint).YValues[0].ToString();
                    break;
            }
        }

        /// <summary>
        /// Right-click on any chart wired to this handler undoes all zoom levels on both axes.
        /// ZoomReset(0) resets every stored view, not just the last one. The sender must be a
        /// Chart.
        /// </summary>
        private void Chart_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                Chart tempChart = sender as Chart;
                tempChart.ChartAreas[0].AxisX.ScaleView.ZoomReset(0);
                tempChart.ChartAreas[0].AxisY.ScaleView.ZoomReset(0);
            }
        }

        /// <summary>
        /// Returns the edge of the currently shown range of the chart chosen by arg, which follows
        /// the user's zoom. The parameter is compared case-sensitively against "XMin", "XMax",
        /// "YMin" and "YMax". arg goes through SelectChart, so an unknown code gives a null chart.
        /// </summary>
        public double GetSTChartShowRange(int arg, string parameter)
        {
            Chart tempChart = null;

            tempChart = SelectChart(arg, tempChart);

            if(parameter == "XMin")
            {
                return tempChart.ChartAreas[0].AxisX.ScaleView.ViewMinimum;
            }
            else if (parameter == "XMax")
            {
                return tempChart.ChartAreas[0].AxisX.ScaleView.ViewMaximum;
            }
            else if (parameter == "YMin")
            {
                return tempChart.ChartAreas[0].AxisY.ScaleView.ViewMinimum;
            }
            else if (parameter == "YMax")
            {
                return tempChart.ChartAreas[0].AxisY.ScaleView.ViewMaximum;
            }

            // Returned for any other parameter string, for example "xmin".
            return 0.0;
        }
    }
}
