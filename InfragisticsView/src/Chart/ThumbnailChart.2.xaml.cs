/*
 * Code-behind for a WPF user control that frames a thumbnail chart with axis grids, an object grid
 * and selection lists. When a ThumbnailChartViewModel arrives as DataContext, the control hands it
 * two callbacks, one for reading the usable chart size and one for setting it, and passes the
 * nested chart view model to the inner chart. The usable size is MainGrid's actual size minus
 * fixed margins of 30 in width and 60 in height; the size-changed handler uses the same margins to
 * resize the inner chart. List selections are forwarded to the inner chart, and mouse enter and
 * leave events set paired on/out flags on the view model.
 */
namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Infragistics.Controls.Charts;
    using Infragistics.Controls.Editors;
    using Infragistics.Controls.Menus;
    using Welbetor.LS.ICM.Analysis.DBManager;
    using Welbetor.LS.ICM.Models.Model.Data;

    /// <summary>
    /// ThumbnailChart.xaml の相互作用ロジック
    /// </summary>
    public partial class ThumbnailChart : UserControl
    {
        /// <summary>
        /// スキャッタチャートの点群をクリック時に呼び出す処理
        /// WellIndex, FieldIndex, ScatterPlotIndex, analysisDataBaseName, MeasData, RawData, StimData
        /// </summary>
        private Action<int, int, int, string, string, long, long>
            dataBaseAccessToImageViewerFromScatter;

        /// <summary>
        /// ヒストグラムの情報を使用して清浄度を呼び出すAction
        /// WellIndex, FieldIndex, analysisDataBaseName, ObjectData
        /// </summary>
        private Action<int, int?, int?, string, List<Analysis.DBManager.ObjectData>>
            dataBaseAccessToImageViewerFromHistogram;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThumbnailChart"/> class.
        /// </summary>
        public ThumbnailChart()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets DataContextをThumnailChartViewModelに変更する
        /// </summary>
        public ThumbnailChartViewModel ThumnailChartViewModel =>
            this.DataContext as ThumbnailChartViewModel;

        /// <summary>
        /// Gets or sets DataBaseAccessToImageViewerFromScatterをプロパティとして公開
        /// WellIndex, FieldIndex, ScatterPlotIndex, analysisDataBaseName, MeasData, RawData, StimData
        /// </summary>
        public Action<int, int, int, string, string, long, long>
            DataBaseAccessToImageViewerFromScatter
        {
            get => this.dataBaseAccessToImageViewerFromScatter;
            set => this.dataBaseAccessToImageViewerFromScatter = value;
        }

        /// <summary>
        /// Gets or sets DataBaseAccessToImageViewerFromHistogramをプロパティとして公開
        /// WellIndex, FieldIndex, analysisDataBaseName, DataObjctList
        /// </summary>
        public Action<int, int?, int?, string, List<Analysis.DBManager.ObjectData>>
            DataBaseAccessToImageViewerFromHistogram
        {
            get => this.dataBaseAccessToImageViewerFromHistogram;
            set => this.dataBaseAccessToImageViewerFromHistogram = value;
        }

        private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {
            // DataContext may be null or of another type, and then nothing is wired, so the view
            // model's size callbacks stay unset until a ThumbnailChartViewModel is assigned.
            var vm = this.DataContext as ThumbnailChartViewModel;
            if (vm == null)
            {
                return;
            }

            // The view model reaches back into this control only through these delegates;
            // assigning them here ties each new view model to this control instance.
            vm.GetMainGridSize = this.GetMainGridSize;
            vm.SetChartSize = this.SetChartSize;
            // The inner chart gets the nested view model explicitly rather than inheriting this
            // control's DataContext.
            this.chartThumbnail.DataContext = vm.ChartThumbnailVM;
        }

        private void MinColorPicker_SelectedColorChanged(object sender, SelectedColorChangedEventArgs e)
        {
        }

        /// <summary>
        /// MainGridのなかの、チャート以外のコントロールに使われているマージン分を引いたサイズを返す
        /// </summary>
        public Size GetMainGridSize()
        {
            // Both margins must leave a positive remainder, otherwise an empty 0x0 Size is
            // returned; for example a 100x50 grid gives 50-60, which is negative, so the result is
            // empty.
            if (this.MainGrid.ActualWidth - 30 > 0 && this.MainGrid.ActualHeight - 60 > 0)
            {
                // For example a 430x360 grid yields a 400x300 chart area.
                return new Size(this.MainGrid.ActualWidth - 30, this.MainGrid.ActualHeight - 60);
            }

            return new Size();
        }

        /// <summary>
        /// Passes the selected field counter to the chart.
        /// </summary>
        private void ListView_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            // Events that only remove a selection (no added items) are ignored, and only the first
            // added item is forwarded.
            if ((sender as ListView).Items.Count == 0 || e.AddedItems.Count == 0)
            {
                return;
            }

            // The direct cast expects a FieldIndexCounter item; the null check only guards against
            // a null entry.
            var select = (FieldIndexCounter)e.AddedItems[0];
            if (select != null)
            {
                this.chartThumbnail.Selected_ThumbnailChart_FieldCounter(select);
            }
        }

        private void ListView_SelectionChanged_2(object sender, SelectionChangedEventArgs e)
        {
            if ((sender as ListView).Items.Count == 0 || e.AddedItems.Count == 0)
            {
                return;
            }

            // Same pattern as the field list, but the items are WellIndexCounter and go to the
            // well-counter handler.
            var select = (WellIndexCounter)e.AddedItems[0];
            if (select != null)
            {
                this.chartThumbnail.Selected_ThumbnailChart_WellCounter(select);
            }
        }

        public RenderTargetBitmap GetCaptureImage()
        {
            Visual visual = null;
            double ActualWidth = 0;
            double ActualHeight = 0;

            ActualWidth = this.MainGrid.ActualWidth;
            ActualHeight = this.MainGrid.ActualHeight;
            visual = this.MainGrid;

            // RenderTargetBitmap rejects zero pixel sizes, so an unmeasured or collapsed grid
            // yields null, which callers must handle.
            if (ActualWidth == 0 || ActualHeight == 0)
            {
                return null;
            }

            // At 96 DPI one pixel equals one device-independent unit, and the size is truncated,
            // so a width of 400.7 gives 400 pixels.
            var bmp = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);

            return bmp;
        }

        private void GridXAxis_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void GridXAxis_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// MainGridのサイズが変わった場合のイベント
        /// チャートUserControlに変更後のサイズを設定
        /// </summary>
        private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // When the margins leave no positive area the resize is skipped, so the chart keeps
            // its previous size rather than shrinking to zero.
            if (this.MainGrid.ActualWidth - 30 > 0 && this.MainGrid.ActualHeight - 60 > 0)
            {
                this.chartThumbnail.ChartThumbnailVM.Resize(
                    new Size(this.MainGrid.ActualWidth - 30, this.MainGrid.ActualHeight - 60));
            }
        }

        /// <summary>
        /// Sets chart size.
        /// </summary>
        /// <param name="w">w.</param>
        /// <param name="h">h.</param>
        public void SetChartSize(double w, double h)
        {
            // Negative sizes are clamped to zero because FrameworkElement Width and Height reject
            // negative values.
            if (w < 0)
            {
                w = 0;
            }

            if (h < 0)
            {
                h = 0;
            }
            // The X axis and object grids follow the chart width and the Y axis grid follows its
            // height, keeping the axes aligned with the plot.
            this.ChartGrid.Width = w;
            this.ChartGrid.Height = h;
            this.XAxisGrid.Width = w;
            this.objectGrid.Width = w;
            this.YAxisGrid.Height = h;
        }

        /// <summary>
        /// ObjectGridのマウスエンターイベント
        /// </summary>
        private void objectGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            // These handlers expect the DataContext to be a ThumbnailChartViewModel; each pair of
            // flags is always set to opposite values.
            this.ThumnailChartViewModel.IsOnMouseObjectGrid = true;
            this.ThumnailChartViewModel.IsOutMouseObjectGrid = false;
        }

        /// <summary>
        /// ObjectGridのマウスリーブイベント
        /// </summary>
        private void objectGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            this.ThumnailChartViewModel.IsOnMouseObjectGrid = false;
            this.ThumnailChartViewModel.IsOutMouseObjectGrid = true;
        }

        /// <summary>
        /// XAxisGridのマウスエンターイベント
        /// </summary>
        private void XAxisGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            // Same paired-flag rule as the object grid, for the X axis area.
            this.ThumnailChartViewModel.IsOnMouseXAxisGrid = true;
            this.ThumnailChartViewModel.IsOutMouseXAxisGrid = false;
        }

        /// <summary>
        /// XAxisGridのマウスリーブイベント
        /// </summary>
        private void XAxisGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            this.ThumnailChartViewModel.IsOnMouseXAxisGrid = false;
            this.ThumnailChartViewModel.IsOutMouseXAxisGrid = true;
        }

        /// <summary>
        /// YAxisGridのマウスエンターイベント
        /// </summary>
        private void YAxisGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            // Same paired-flag rule, for the Y axis area.
            this.ThumnailChartViewModel.IsOnMouseYAxisGrid = true;
            this.ThumnailChartViewModel.IsOutMouseYAxisGrid = false;
        }

        /// <summary>
        /// YAxisGridのマウスリーブイベント
        /// </summary>
        private void YAxisGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            this.ThumnailChartViewModel.IsOnMouseYAxisGrid = false;
            this.ThumnailChartViewModel.IsOutMouseYAxisGrid = true;
        }
    }
}
