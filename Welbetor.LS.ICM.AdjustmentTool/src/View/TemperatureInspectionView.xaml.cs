/*
 * Plots temperature 1 and temperature 2 against time from three sources: live from the inspection
 * model, in bulk from a saved file, or from ready-made series read from CSV. When the DataContext
 * changes, the view hands its chart methods to the view model and its model as callbacks. Every
 * chart change goes through Dispatcher.Invoke, so a worker thread can call the callbacks, and the
 * caller waits until the change is done. UpdateChart and MassUpdate look up the series named Temp1
 * and Temp2, which InitChart creates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.DataVisualization.Charting;
using Welbetor.LS.ICM.AdjustmentTool.Model;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// TemperatureInspectionView.xaml の相互作用ロジック: 温度 1 と温度 2 を時刻に対して描く
    /// </summary>
    public partial class TemperatureInspectionView : UserControl
    {
        public TemperatureInspectionView()
        {
            InitializeComponent();
            // 温度は目標値の近くに集まるので、縦軸は 0 からでなく値の範囲で取る
            this.TemperatureChart.ChartAreas[0].AxisY.IsStartedFromZero = false;
            // Creates Temp1 and Temp2 at once, so points can be added before any view model calls
            // InitChart; on the UI thread the Invoke runs inline.
            this.InitChart();
        }

        /// <summary>
        /// 新しい ViewModel とそのモデルにグラフの処理を渡す
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = e.NewValue as TemperatureInspectionViewModel;
            if (vm == null)
            {
                // A null or other DataContext leaves the callbacks already handed out in place.
                return;
            }
            vm.InitChart = this.InitChart;
            vm.UpdateChartReadingCSV = this.UpdateChartReadingCSV;
            vm.TemperatureInspectionModel.UpdateChart = this.UpdateChart;
            vm.TemperatureInspectionModel.MassUpdate = this.MassUpdate;
            vm.TemperatureInspectionModel.SetMinMaxChart = this.SetMinMaxChart;
        }

        /// <summary>
        /// 系列を作り直して空にする
        /// </summary>
        private void InitChart()
        {
            this.Dispatcher.Invoke(() =>
            {
                // Clearing first drops any series added by UpdateChartReadingCSV, so the chart is
                // left with exactly Temp1 and Temp2.
                this.TemperatureChart.Series.Clear();
                this.TemperatureChart.Series.Add(new Series("Temp1") { ChartType = SeriesChartType.Line, XValueType = ChartValueType.DateTime });
                this.TemperatureChart.Series.Add(new Series("Temp2") { ChartType = SeriesChartType.Line, XValueType = ChartValueType.DateTime });
            });
        }

        /// <summary>
        /// 検査はワーカースレッドで走るので、点は UI スレッドで足す
        /// </summary>
        private void UpdateChart(DateTime time, float temp1, float temp2)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.TemperatureChart.Series["Temp1"].Points.AddXY(time, temp1);
                this.TemperatureChart.Series["Temp2"].Points.AddXY(time, temp2);
            });
        }

        /// <summary>
        /// 保存したファイルから読んだ全点で描き直す
        /// </summary>
        private void MassUpdate(List<TempDataBase> list)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.TemperatureChart.Series["Temp1"].Points.Clear();
                this.TemperatureChart.Series["Temp2"].Points.Clear();
                // An empty list leaves both series empty; each item adds one point to each series
                // at the same time.
                foreach (var item in list)
                {
                    this.TemperatureChart.Series["Temp1"].Points.AddXY(item.Time, item.Temp1);
                    this.TemperatureChart.Series["Temp2"].Points.AddXY(item.Time, item.Temp2);
                }
            });
        }

        private void UpdateChartReadingCSV(List<Series> seriesList)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Replaces every series with the given ones, so afterwards Temp1 and Temp2 exist
                // only if seriesList has series of those names; InitChart must run again before
                // UpdateChart or MassUpdate is used.
                this.TemperatureChart.Series.Clear();
                foreach (var series in seriesList)
                {
                    this.TemperatureChart.Series.Add(series);
                }
            });
        }

        /// <summary>
        /// 軸の最小と最大を今の点に合わせる
        /// </summary>
        private void SetMinMaxChart()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.TemperatureChart.ChartAreas[0].RecalculateAxesScale();
            });
        }
    }
}
