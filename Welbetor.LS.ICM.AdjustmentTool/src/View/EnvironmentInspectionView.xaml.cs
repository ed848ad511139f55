/*
 * Plots temperature, CO2 and O2 readings against time by handing chart callbacks to the view model
 * and its inspection model whenever the DataContext changes. The Init callbacks clear a series and
 * the Update callbacks add one point, both through the dispatcher, so the model can call them from
 * any thread. Series are looked up by name, so the names here must match series the chart already
 * has.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// EnvironmentInspectionView.xaml の相互作用ロジック: 検査中の温度、CO2、O2 の読みを時刻に対して描く
    /// </summary>
    public partial class EnvironmentInspectionView : UserControl
    {
        public EnvironmentInspectionView()
        {
            InitializeComponent();
            // 読みは目標値の近くに集まるので、縦軸は 0 からでなく値の範囲で取る
            foreach (var area in this.EnvironmentChart.ChartAreas)
            {
                area.AxisY.IsStartedFromZero = false;
            }
        }

        /// <summary>
        /// 新しい ViewModel にグラフの処理を渡し、まだなら環境校正の値を読む
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = e.NewValue as EnvironmentInspectionViewModel;
            if (vm == null)
            {
                // A null or other DataContext leaves the callbacks of the last view model in
                // place.
                return;
            }
            vm.InitChart = () => this.ClearSeries("Temperature");
            vm.InitCO2Chart = () => this.ClearSeries("CO2");
            vm.InitO2Chart = () => this.ClearSeries("O2");
            vm.EnvironmentInspectionModel.UpdateTempChart = (time, value) => this.AddPoint("Temperature", time, value);
            vm.EnvironmentInspectionModel.UpdateCO2Chart = (time, value) => this.AddPoint("CO2", time, value);
            vm.EnvironmentInspectionModel.UpdateO2Chart = (time, value) => this.AddPoint("O2", time, value);
            if (!vm.IsInitialValue)
            {
                // Calibration values are read only while IsInitialValue is false.
                vm.GetEnvironmentCalibrationParameter();
            }
        }

        private void ClearSeries(string name)
        {
            // Invoke is synchronous: the calling thread waits until the UI thread has changed the
            // chart.
            this.Dispatcher.Invoke(() =>
            {
                this.EnvironmentChart.Series[name].Points.Clear();
            });
        }

        /// <summary>
        /// 検査はワーカースレッドで走るので、点は UI スレッドで足す
        /// </summary>
        private void AddPoint(string name, DateTime time, float value)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.EnvironmentChart.Series[name].Points.AddXY(time, value);
            });
        }
    }
}
