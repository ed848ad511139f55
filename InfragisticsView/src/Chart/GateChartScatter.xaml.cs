/*
 * Shows a scatter chart whose series are rebuilt from the view model's chart components, with a
 * draggable quad gate crosshair drawn on a canvas over it. When the DataContext becomes a
 * GateChartScatterViewModel, the control hands AddPoist to it as the AddPoint callback, and from
 * then on the view model drives series rebuilding. The button handler places a horizontal bar, a
 * vertical bar and a center thumb in the middle of the canvas. Dragging the thumb moves both bars
 * with it, and SetQuadGate converts the thumb's center from pixels to axis values through the
 * first series' axes before the values are pushed to the view model's quad gate. Mouse movement
 * over the canvas shows the axis values under the cursor.
 */
using Infragistics.Controls.Charts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Shapes;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Analysis;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// GateChartScatter.xaml の相互作用ロジック
    /// </summary>
    public partial class GateChartScatter : UserControl
    {
        /// <summary>
        /// Yields null whenever the DataContext is unset or of another type.
        /// </summary>
        public GateChartScatterViewModel GateChartScatterViewModel
        {
            get { return this.DataContext as GateChartScatterViewModel; }
        }
        private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {

            // Registers AddPoist as the view model's callback so that its DataBaseAccess can
            // rebuild this control's series; a DataContext of another type leaves any earlier
            // callback as it was.
            var viewModel = this.DataContext as GateChartScatterViewModel;
            if (viewModel != null)
            {
                viewModel.AddPoint = AddPoist;
            }
        }


        /// <summary>
        /// These label settings are assigned to the axes in the constructor; assigning a new object
        /// through the property afterwards only replaces the field, and the axes keep the instance
        /// they were given.
        /// </summary>
        AxisLabelSettings axisLabelSettingsX = new AxisLabelSettings() { Visibility = System.Windows.Visibility.Visible, Location = AxisLabelsLocation.OutsideLeft, Extent = 30 };
        public AxisLabelSettings AxisLabelSettingsX
        {
            get { return axisLabelSettingsX; }
            set { axisLabelSettingsX = value; }
        }
        AxisLabelSettings axisLabelSettingsY = new AxisLabelSettings() { Visibility = System.Windows.Visibility.Visible, Location = AxisLabelsLocation.OutsideTop, Extent = 30 };
        public AxisLabelSettings AxisLabelSettingsY
        {
            get { return axisLabelSettingsY; }
            set { axisLabelSettingsY = value; }
        }

        /// <summary>
        /// The thumb and the two bars make up the quad gate crosshair. They are created once and
        /// re-added to GateDrawCanvas by the button handler, and the drag and resize handlers move
        /// them relative to their current Canvas positions.
        /// </summary>
        Thumb quadThumCenter = new Thumb() { Name = "QuadThumCenter", Width = 50, Height = 50, Foreground = System.Windows.Media.Brushes.Green };
        Rectangle rectangleH = new Rectangle() { Height = 5, Fill = System.Windows.Media.Brushes.Gray };
        Rectangle rectangleV = new Rectangle() { Width = 5, Fill = System.Windows.Media.Brushes.Gray };
        List<GateSetting> gateSettings = new List<GateSetting>() { new GateSetting { Name = "ALLLLLLL", InputName = "ALL" } };
        GateSetting currentGateSetting = new GateSetting();
        /// <summary>
        /// Holds the gate values computed by SetQuadGate; its XValue and YValue are what the
        /// handlers pass on to the view model.
        /// </summary>
        QuadScatterGateSetting quad1 = new QuadScatterGateSetting() { XMemberPath = "aaa", YMemberPath = "bbb" };
        public GateChartScatter()
        {

            InitializeComponent();
            ScatterXAxis.LabelSettings = AxisLabelSettingsX;
            ScatterYAxis.LabelSettings = AxisLabelSettingsY;
            // Drag handling is attached in code because the thumb is built in code rather than in
            // markup.
            quadThumCenter.DragDelta += quadThumCenter_DragDelta;

        }

        /// <summary>
        /// grapの要素を設定するメソッド
        /// </summary>
        /// 
        public void AddPoist(GateChartScatterViewModel parentData)
        {
            // Rebuilds every series from scratch, one HighDensityScatterSeries per chart
            // component. Each series is bound one-way to its component, so later property changes
            // on a component restyle its series without another rebuild.
            this.GateScatterChart.Series.Clear();

            foreach (var item in parentData.ChartConponentVMs)
            {

                var csd = new HighDensityScatterSeries();

                //dot要素
                csd.UseBruteForce = true;

                //Pointデータ
                var bindingItemSource = new Binding("Points");
                // The binding source is the component itself, not the DataContext, so each series
                // follows its own component.
                bindingItemSource.Source = item;
                bindingItemSource.Mode = BindingMode.OneWay;
                bindingItemSource.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                csd.SetBinding(HighDensityScatterSeries.ItemsSourceProperty, bindingItemSource);

                //Dotsize
                var bindingPointExtend = new Binding("DotSize");
                bindingPointExtend.Source = item;
                bindingPointExtend.Mode = BindingMode.OneWay;
                bindingPointExtend.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                csd.SetBinding(HighDensityScatterSeries.PointExtentProperty, bindingPointExtend);

                //XValuePath
                var bindingXValuePath = new Binding("XMemberPath");
                bindingXValuePath.Source = item;
                bindingXValuePath.Mode = BindingMode.OneWay;
                bindingXValuePath.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                csd.SetBinding(HighDensityScatterSeries.XMemberPathProperty, bindingXValuePath);

                //YValuePath
                var bindingYValuePath = new Binding("YMemberPath");
                bindingYValuePath.Source = item;
                bindingYValuePath.Mode = BindingMode.OneWay;
                bindingYValuePath.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                csd.SetBinding(HighDensityScatterSeries.YMemberPathProperty, bindingYValuePath);

                //MinColorPath
                var bindingMinColorPath = new Binding("MinColor");
                bindingMinColorPath.Source = item;
                bindingMinColorPath.Mode = BindingMode.OneWay;
                bindingMinColorPath.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                csd.SetBinding(HighDensityScatterSeries.HeatMinimumColorProperty, bindingMinColorPath);

                //MaxColorPath                
                var bindingMaxColorPath = new Binding("MaxColor");
                bindingMaxColorPath.Source = item;
                bindingMaxColorPath.Mode = BindingMode.OneWay;
                bindingMaxColorPath.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                csd.SetBinding(HighDensityScatterSeries.HeatMaximumColorProperty, bindingMaxColorPath);

                //axis                
                csd.XAxis = ScatterXAxis;
                csd.YAxis = ScatterYAxis;

                GateScatterChart.Series.Add(csd);


            }
            // This writes to this control's DataContext view model rather than to parentData; the
            // two are the same object when the call comes through the AddPoint callback. With no
            // components both paths become empty strings.
            if (parentData.ChartConponentVMs.Count == 0)
            {
                this.GateChartScatterViewModel.XValuePath = "";
                this.GateChartScatterViewModel.YValuePath = "";
            }
            else
            {
                var tmp = parentData.ChartConponentVMs.First();
                this.GateChartScatterViewModel.XValuePath = tmp.XMemberPath;
                this.GateChartScatterViewModel.YValuePath = tmp.YMemberPath;
            }

        }
        //Graph上でのXY値取得用
        private void GateScatterChart_MouseMove_1(object sender, MouseEventArgs e)
        {

        }
        private void ScatterXAxis_MouseMove_1(object sender, MouseEventArgs e)
        {

        }
        private void HighDensityScatterSeries1_PreviewMouseMove_1(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// Shows the axis values under the cursor and does nothing until at least one series
        /// exists.
        /// </summary>
        private void GateDrawCanvas_MouseMove_1(object sender, MouseEventArgs e)
        {

            var tmp = this.GateScatterChart.Series.FirstOrDefault();

            if (tmp == null)
            {
                return;
            }

            //guipoint
            var point = e.GetPosition(tmp);

            //Graph view情報
            if (((XamDataChart)tmp.SeriesViewer).Axes.OfType<NumericXAxis>().Any())
            {
                // Builds ScalerParams from the chart's current zoom window and a rectangle sized
                // to the axes' actual pixel extent, then asks each axis to map the pixel
                // coordinate back to a data value. X and Y need separate params because each axis
                // has its own IsInverted flag.
                var axis = ((XamDataChart)tmp.SeriesViewer).Axes.OfType<NumericXAxis>().First();
                var axisY = ((XamDataChart)tmp.SeriesViewer).Axes.OfType<NumericYAxis>().First();
                var container = new Rect(0, 0, axis.ActualWidth, axisY.ActualHeight);
                var scaleParams = new ScalerParams(
                   tmp.SeriesViewer.WindowRect,
                    container,
                    axis.IsInverted);

                var unscaledValueX = axis.GetUnscaledValue(point.X, scaleParams);

                scaleParams = new ScalerParams(
                    tmp.SeriesViewer.WindowRect,
                     container,
                     axisY.IsInverted);

                var unscaledValueY = axisY.GetUnscaledValue(point.Y, scaleParams);

                // Values are shown with two decimals, so 3.14159 appears as "3.14".
                this.XPosTextBlok.Text = string.Format("{0:0.00}", unscaledValueX);
                this.YPosTextBlok.Text = string.Format("{0:0.00}", unscaledValueY);

                var pos = e.GetPosition(GateDrawCanvas);
            }



        }


        /// <summary>
        /// Places the crosshair at the canvas center. For a 400 by 300 canvas, the horizontal bar's
        /// top is 150 - 2.5 = 147.5, the vertical bar's left is 200 - 2.5 = 197.5, and the 50-pixel
        /// thumb sits at (175, 125).
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (currentGateSetting == null)
            {
                return;
            }



            var width = GateDrawCanvas.ActualWidth;
            var height = GateDrawCanvas.ActualHeight;
            rectangleH.Width = width;
            rectangleV.Height = height;

            Canvas.SetLeft(rectangleH, 0);
            Canvas.SetTop(rectangleH, (height / 2) - (rectangleH.Height / 2));

            Canvas.SetLeft(rectangleV, (width / 2) - (rectangleV.Width / 2));
            Canvas.SetTop(rectangleV, 0);

            Canvas.SetLeft(quadThumCenter, (width / 2) - (quadThumCenter.Width / 2));
            Canvas.SetTop(quadThumCenter, (height / 2) - (quadThumCenter.Height / 2));

            // Clearing first lets repeated clicks re-add the same three elements, because adding
            // an element that is already a child of the canvas would throw.
            GateDrawCanvas.Children.Clear();
            GateDrawCanvas.Children.Add(rectangleH);
            GateDrawCanvas.Children.Add(rectangleV);
            GateDrawCanvas.Children.Add(quadThumCenter);

            // The order matters. SetQuadGate fills quad1, then CheakAndAddQuadGate creates and
            // registers the view model's quad gate if none exists for the ALL input, and only then
            // are quad1's values copied into it.
            SetQuadGate((width / 2), (height / 2));
            this.GateChartScatterViewModel.CheakAndAddQuadGate();
            this.GateChartScatterViewModel.SetValueToQuadScatterGateSetting("", "", quad1.XValue, quad1.YValue);
        }

        /// <summary>
        /// Computes where the thumb's center would land after this delta. If that center would
        /// leave the open range (0, size) on either axis, the whole delta is ignored, which keeps
        /// the crosshair inside the canvas. Example: a thumb left of 175, a width of 50 and a
        /// horizontal change of 10 give a center x of 210.
        /// </summary>
        private void quadThumCenter_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Thumb item = sender as Thumb;
            if (item == null)
            {
                return;
            }

            double maxX = Canvas.GetLeft(item) + e.HorizontalChange + item.ActualWidth / 2;
            double maxY = Canvas.GetTop(item) + e.VerticalChange + item.ActualHeight / 2;
            if (!(GateDrawCanvas.ActualHeight > maxY) || !(0 < maxY) || !(GateDrawCanvas.ActualWidth > maxX) || !(0 < maxX))
            {
                return;
            }

            // The bars move by the same deltas as the thumb. This keeps the horizontal bar on the
            // thumb's center row and the vertical bar on its center column.
            Canvas.SetLeft(item, Canvas.GetLeft(item) + e.HorizontalChange);
            Canvas.SetTop(item, Canvas.GetTop(item) + e.VerticalChange);

            Canvas.SetLeft(rectangleH, 0);
            Canvas.SetTop(rectangleH, Canvas.GetTop(rectangleH) + e.VerticalChange);
            Canvas.SetLeft(rectangleV, Canvas.GetLeft(rectangleV) + e.HorizontalChange);
            Canvas.SetTop(rectangleV, 0);

            // maxX and maxY are the new thumb center in canvas pixels; SetQuadGate maps them as
            // pixel positions along the axes.
            SetQuadGate(maxX, maxY);
            this.GateChartScatterViewModel.SetValueToQuadScatterGateSetting("", "", quad1.XValue, quad1.YValue);
        }

        /// <summary>
        /// Converts a pixel position into axis values the same way the mouse-move handler does and
        /// stores them in quad1 together with the view model's current value paths. With no series
        /// it returns early and quad1 keeps its previous values.
        /// </summary>
        void SetQuadGate(double posX, double posY)
        {

            var tmp = this.GateScatterChart.Series.FirstOrDefault();
            if (tmp == null)
            {
                return;
            }

            var axis = ((XamDataChart)tmp.SeriesViewer).Axes.OfType<NumericXAxis>().First();
            var axisY = ((XamDataChart)tmp.SeriesViewer).Axes.OfType<NumericYAxis>().First();
            var container = new Rect(0, 0, axis.ActualWidth, axisY.ActualHeight);
            var scaleParams = new ScalerParams(
               tmp.SeriesViewer.WindowRect,
                container,
                axis.IsInverted);

            var unscaledValueX = axis.GetUnscaledValue(posX, scaleParams);

            scaleParams = new ScalerParams(
                tmp.SeriesViewer.WindowRect,
                 container,
                 axisY.IsInverted);

            var unscaledValueY = axisY.GetUnscaledValue(posY, scaleParams);
            // The double results are cast to decimal, and a NaN or infinite value would make these
            // casts throw OverflowException.
            quad1.XValue = (decimal)unscaledValueX;
            quad1.YValue = (decimal)unscaledValueY;

            quad1.XMemberPath = this.GateChartScatterViewModel.XValuePath;
            quad1.YMemberPath = this.GateChartScatterViewModel.YValuePath;
        }

        /// <summary>
        /// Scales the crosshair's center by the ratio of new size to old size so the gate keeps its
        /// relative place. Going from 400 to 800 wide moves a thumb center at 200 to 400, which
        /// puts its left edge at 375.
        /// </summary>
        private void GateDrawCanvas_SizeChanged_1(object sender, SizeChangedEventArgs e)
        {
            var width = GateDrawCanvas.ActualWidth;
            var height = GateDrawCanvas.ActualHeight;
            rectangleH.Width = width;
            rectangleV.Height = height;

            // When PreviousSize is zero, as on the first layout, these divisions give infinity or
            // NaN, and the positions computed below are then not finite numbers.
            var wr = e.NewSize.Width / e.PreviousSize.Width;
            var hr = e.NewSize.Height / e.PreviousSize.Height;


            Canvas.SetLeft(quadThumCenter, ((Canvas.GetLeft(quadThumCenter) + (quadThumCenter.Width / 2)) * wr) - (quadThumCenter.Width / 2));
            Canvas.SetTop(quadThumCenter, ((Canvas.GetTop(quadThumCenter) + (quadThumCenter.Height / 2)) * hr) - (quadThumCenter.Height / 2));

            Canvas.SetTop(rectangleH, ((Canvas.GetTop(rectangleH) + (rectangleH.Height / 2)) * hr) - (rectangleH.Height / 2));
            Canvas.SetLeft(rectangleV, ((Canvas.GetLeft(rectangleV) + (rectangleV.Width / 2)) * wr) - (rectangleV.Width / 2));

        }
    }
}
