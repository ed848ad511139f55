/*
 * Code-behind for a WPF thumbnail chart control that connects its layout to a
 * ThumbnailChartViewModel. When the DataContext becomes that view model, the control gives it two
 * callbacks: one that reports the usable grid size and one that sizes the chart. It also passes
 * the nested chart view model to the chartThumbnail child. List selections forward the chosen
 * field or well counter to chartThumbnail, and main grid resizes are pushed into the nested view
 * model with the same margin trimmed off. Mouse enter and leave on the object, X axis and Y axis
 * grids set paired on/out flags in the view model.
 */
using Infragistics.Controls.Charts;
using Infragistics.Controls.Editors;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
using Welbetor.LS.ICM.Analysis.DBManager;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// ThumbnailChart.xaml の相互作用ロジック
    /// </summary>
    public partial class ThumbnailChart : UserControl
    {
        /// <summary>
        /// Backing field for DataBaseAccessToImageViewerFromScatter; this class only stores and
        /// returns it.
        /// </summary>
        private Action<int, int, int, string, string, long, long> dataBaseAccessToImageViewerFromScatter;
        /// <summary>
        /// Backing field for DataBaseAccessToImageViewerFromHistogram; this class only stores and
        /// returns it.
        /// </summary>
        private Action<int, int?, int?, string, List<ObjectData>> dataBaseAccessToImageViewerFromHistogram;

        public ThumbnailChart()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Yields null when the DataContext is absent or of another type, and the mouse handlers
        /// below use it without a null check.
        /// </summary>
        public ThumbnailChartViewModel ThumnailChartViewModel => this.DataContext as ThumbnailChartViewModel;

        public Action<int, int, int, string, string, long, long> DataBaseAccessToImageViewerFromScatter
        {
            get
            {
                return dataBaseAccessToImageViewerFromScatter;
            }

            set
            {
                dataBaseAccessToImageViewerFromScatter = value;
            }
        }

        public Action<int, int?, int?, string, List<ObjectData>> DataBaseAccessToImageViewerFromHistogram
        {
            get
            {
                return dataBaseAccessToImageViewerFromHistogram;
            }

            set
            {
                dataBaseAccessToImageViewerFromHistogram = value;
            }
        }

        /// <summary>
        /// Wiring happens here, so the view model cannot call back into the control until a
        /// ThumbnailChartViewModel is assigned as DataContext.
        /// </summary>
        private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {
            ThumbnailChartViewModel thumbnailChartVM = this.DataContext as ThumbnailChartViewModel;
            if (thumbnailChartVM == null)
            {
                return;
            }

            thumbnailChartVM.GetMainGridSize = GetMainGridSize;

            thumbnailChartVM.SetChartSize = SetChartSize;

            // Points chartThumbnail at the nested view model so its bindings resolve there rather
            // than against the outer view model.
            chartThumbnail.DataContext = thumbnailChartVM.ChartThumbnailVM;

        }
        private void MinColorPicker_SelectedColorChanged(object sender, SelectedColorChangedEventArgs e)
        {
        }


        /// <summary>
        /// Reserves 30 units of width and 60 of height: a 330x260 grid gives 300x200. If either
        /// result would be zero or negative, it returns an empty 0x0 Size.
        /// </summary>
        public Size GetMainGridSize()
        {
            if (MainGrid.ActualWidth - 30 > 0 && MainGrid.ActualHeight - 60 > 0)
            {
                return new Size(MainGrid.ActualWidth - 30, MainGrid.ActualHeight - 60);
            }
            else
            {
                return new Size();
            }
        }

        private void ListView_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            // Skips empty lists and events that only removed items, such as a deselection, where
            // AddedItems is empty.
            if((sender as ListView).Items.Count == 0 || e.AddedItems.Count == 0)
            {
                return;
            }
            // The cast throws if the added item is not a FieldIndexCounter, so the null check only
            // handles null items.
            FieldIndexCounter selectedFieldIndex = (FieldIndexCounter)e.AddedItems[0];
            if (selectedFieldIndex != null)
            {
                chartThumbnail.Selected_ThumbnailChart_FieldCounter(selectedFieldIndex);
            }
        }

        private void ListView_SelectionChanged_2(object sender, SelectionChangedEventArgs e)
        {
            if ((sender as ListView).Items.Count == 0 || e.AddedItems.Count == 0)
            {
                return;
            }
            WellIndexCounter selectedWellIndex = (WellIndexCounter)e.AddedItems[0];
            if (selectedWellIndex != null)
            {
                chartThumbnail.Selected_ThumbnailChart_WellCounter(selectedWellIndex);
            }
        }




        /// <summary>　
        /// 画面に表示されている要素をキャプチャする
        /// </summary>　
        public RenderTargetBitmap GetCaptureImage()
        {
            Visual element = null;
            double width = 0;
            double height = 0;
            width = MainGrid.ActualWidth;
            height = MainGrid.ActualHeight;
            element = MainGrid;

            // RenderTargetBitmap needs positive pixel dimensions, so a grid that has not been laid
            // out yields null instead.
            if (width == 0 || height == 0)
            {
                return null;
            }
            // Sizes are truncated to whole pixels, and at 96 DPI one device-independent unit maps
            // to one pixel.
            var rtb = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(element);

            return rtb;
        }
        private void GridXAxis_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void GridXAxis_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Uses the same 30/60 margin as GetMainGridSize, but a grid too small for it skips the
        /// resize rather than sending an empty size.
        /// </summary>
        private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (MainGrid.ActualWidth - 30 > 0 && MainGrid.ActualHeight - 60 > 0)
            {
                chartThumbnail.ChartThumbnailVM.Resize(new Size(MainGrid.ActualWidth - 30, MainGrid.ActualHeight - 60));
            }
        }
        /// <summary>
        /// Negatives are clamped to zero because WPF rejects negative Width and Height values.
        /// </summary>
        public void SetChartSize(double w, double h)
        {
            if (w < 0)
            {
                w = 0;
            }
            if (h < 0)
            {
                h = 0;
            }
            this.ChartGrid.Width = w;
            this.ChartGrid.Height = h;
            // The X axis and object grids follow the chart width and the Y axis follows its
            // height, so the axes stay aligned with the plot.
            this.XAxisGrid.Width = w;
            this.objectGrid.Width = w;
            this.YAxisGrid.Height = h;
        }

        /// <summary>
        /// Both flags are set together, so each grid's On and Out flags stay opposite.
        /// </summary>
        private void objectGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            ThumnailChartViewModel.IsOnMouseObjectGrid = true;
            ThumnailChartViewModel.IsOutMouseObjectGrid = false;
        }

        private void objectGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            ThumnailChartViewModel.IsOnMouseObjectGrid = false;
            ThumnailChartViewModel.IsOutMouseObjectGrid = true;
        }

        private void XAxisGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            ThumnailChartViewModel.IsOnMouseXAxisGrid = true;
            ThumnailChartViewModel.IsOutMouseXAxisGrid = false;
        }

        private void XAxisGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            ThumnailChartViewModel.IsOnMouseXAxisGrid = false;
            ThumnailChartViewModel.IsOutMouseXAxisGrid = true;
        }

        private void YAxisGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            ThumnailChartViewModel.IsOnMouseYAxisGrid = true;
            ThumnailChartViewModel.IsOutMouseYAxisGrid = false;
        }

        private void YAxisGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            ThumnailChartViewModel.IsOnMouseYAxisGrid = false;
            ThumnailChartViewModel.IsOutMouseYAxisGrid = true;
        }
    }
}
