/*
 * Shows one small chart per item of an ItemsControl and turns mouse drags on those charts into
 * selections of data objects. ThumbnailMode picks the item template (scatter, pie, or histogram
 * for any other mode). The scatter and histogram charts get their series built in code when each
 * chart's Loaded event fires. Mouse down, move and up handlers share the private fields at the end
 * of the class: the object or bin under the pointer, the drag flags and counter, and the start and
 * end of the drag. On mouse up, the selected objects go to the enclosing ThumbnailChart for the
 * image viewer, and the chart's view model highlights them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Welbetor.LS.ICM.Analysis.DBManager;
using Infragistics.Controls.Charts;
using System.Windows.Markup;
using System.Xaml;
using IGDataChart.Custom.Behaviors;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
      /// <summary>
      /// ChartThumbnail.xaml 的交互逻辑
      /// </summary>
      public partial class ChartThumbnail : UserControl
      {
            #region DependencyProperty
            /// <summary>
            /// The change callback replaces the item template whenever ThumbnailMode changes.
            /// Because the callback runs only on a change, the constructor sets the starting
            /// template itself.
            /// </summary>
            public static readonly DependencyProperty ThumbnailModeProperty = DependencyProperty.Register(
                          "ThumbnailMode",
                          typeof(ThumbnailMode), typeof(ChartThumbnail),
                          new FrameworkPropertyMetadata(OnTargetChanged)
                          );
            #endregion

            #region Constructor
            public ChartThumbnail()
            {
                  this.InitializeComponent();
                  // Scatter is the template in use until ThumbnailMode is first changed, because
                  // the property callback has not run yet.
                  this.itemControl.ItemTemplate = this.Resources["Scatter"] as DataTemplate;
            }
            #endregion

            #region Property
            /// <summary>
            /// Setting this goes through SetValue, so OnTargetChanged swaps the item template.
            /// </summary>
            public ThumbnailMode ThumbnailMode
            {
                  get
                  {
                        return (ThumbnailMode)GetValue(ThumbnailModeProperty);
                  }
                  set
                  {
                        SetValue(ThumbnailModeProperty, value);
                  }
            }
            /// <summary>
            /// Returns null when the DataContext is not a ChartThumbnailVM, so callers that index
            /// ChartConponentVMs need a matching DataContext.
            /// </summary>
            public ChartThumbnailVM ChartThumbnailVM
            {
                  get
                  {
                        return this.DataContext as ChartThumbnailVM;
                  }
            }
            #endregion

            #region Function

            /// <summary>
            /// Scatter and Pie get their own templates, and every other mode falls through to
            /// Histogram. Assigning ItemTemplate regenerates the item containers, so every chart
            /// raises Loaded again and its series are rebuilt by the Loaded handlers below.
            /// </summary>
            private static void OnTargetChanged(DependencyObject sender,
              DependencyPropertyChangedEventArgs e)
            {
                  ChartThumbnail ctl = sender as ChartThumbnail;
                  ThumbnailMode thumbnailMode = ctl.ThumbnailMode;
                  switch (thumbnailMode)
                  {
                        case ThumbnailMode.Scatter:
                              ctl.itemControl.ItemTemplate = ctl.Resources["Scatter"] as DataTemplate;
                              break;
                        case ThumbnailMode.Pie:
                              ctl.itemControl.ItemTemplate = ctl.Resources["Pie"] as DataTemplate;
                              break;
                        default:
                              ctl.itemControl.ItemTemplate = ctl.Resources["Histogram"] as DataTemplate;
                              break;
                  }
            }
            #endregion

            #region Eevent
            private void UserControl_SizeChanged_1(object sender, SizeChangedEventArgs e)
            {
                
            }
            private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
            {

            }
            private void XamDataChart_RefreshCompleted_1(object sender, EventArgs e)
            {

            }
            #endregion

            #region Normal Scatter
            /// <summary>
            /// Keeps changeObejectData in step with the object this StackPanel presents. Its
            /// DataContext is a chart DataContext whose Item is an ObjectData. A null DataContext
            /// or null Item clears the field, and the scatter mouse handlers then treat a press as
            /// landing on empty space.
            /// </summary>
            private void StackPanel_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
            {
                  if ((sender as StackPanel).DataContext == null)
                  {
                        changeObejectData = null;
                        return;
                  }
                  object selectedItem = ((sender as StackPanel).DataContext as DataContext).Item;
                  if (selectedItem != null)
                        changeObejectData = (ObjectData)selectedItem;
                  else
                        changeObejectData = null;
            }
            #endregion

            #region Normal Histogram
            /// <summary>
            /// Records the bin the StackPanel presents and which stacked fragment it belongs to.
            /// The fragment index comes from the series' ValueMemberPath, built in
            /// AddStackedFragmentSeries as "Data[i].Count". For example, "Data[3].Count" is trimmed
            /// to "3" and parsed to 3. A null DataContext leaves both fields unchanged, and
            /// Unloaded clears them.
            /// </summary>
            private void StackPanel_DataContextChanged_2(object sender, DependencyPropertyChangedEventArgs e)
            {
                  if ((sender as StackPanel).DataContext == null)
                        return;
                  if (((sender as StackPanel).DataContext as DataContext).Item != null)
                  {
                        histFeature = (HistFeature)((sender as StackPanel).DataContext as DataContext).Item;
                        string memberPath = ((ColumnFragment)((sender as StackPanel).DataContext as DataContext).Series).ValueMemberPath.Replace("Data[", "").Replace("].Count", "");    // Data[i].Count.ToString()
                        indexHistFeatureData = int.Parse(memberPath);
                  }
                  else
                  {
                        histFeature = null;
                        indexHistFeatureData = null;
                  }
            }
            /// <summary>
            /// Clears the bin under the pointer when the StackPanel leaves the tree, so a later
            /// press does not start a histogram drag from a stale bin.
            /// </summary>
            private void StackPanel_Unloaded_1(object sender, RoutedEventArgs e)
            {
                  histFeature = null;
                  indexHistFeatureData = null;
            }

            /// <summary>
            /// Starts a scatter drag. When an object is under the pointer, the start point is that
            /// object's own X and Y values, read from its DataDic under the view model's member
            /// names. Otherwise the current highlight is cleared, and the pixel position is
            /// converted to data coordinates. Either way, startPoint is in axis units, which lets
            /// mouse up compare it with object values.
            /// </summary>
            private void HighDensityScatter_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
            {
                  isScatterDrag = true;
                  XamDataChart item_dataChart = sender as XamDataChart;
                  ChartConponentViewModel item_chartConponentViewModel = item_dataChart.DataContext as ChartConponentViewModel;
                  if (changeObejectData != null)
                  {
                        FindAnchestor<ThumbnailChart>(this);
                        startPoint = new Point(((IConvertible)changeObejectData.Value.DataDic[item_chartConponentViewModel.XMemberName]).ToDouble(null), 
                              ((IConvertible)changeObejectData.Value.DataDic[item_chartConponentViewModel.YMemberName]).ToDouble(null));
                  }
                  else
                  {
                        item_chartConponentViewModel.NotOutstandChart();
                        Axis xAxis = item_dataChart.Axes.Where(item => item.GetType() == typeof(NumericXAxis)).SingleOrDefault();
                        Axis yAxis = item_dataChart.Axes.Where(item => item.GetType() == typeof(NumericYAxis)).SingleOrDefault();
                        Rect viewPort = GetViewportRect(xAxis);
                        Rect window = item_dataChart.WindowRect;
                        Point position = e.GetPosition(item_dataChart.Series[0]);
                        // GetUnscaledValue maps a pixel position, measured relative to the first
                        // series, back to an axis value. It uses the chart's WindowRect (zoom and
                        // pan) and the axis-sized viewport from GetViewportRect.
                        double x = xAxis.GetUnscaledValue(position.X, new ScalerParams(window, viewPort, false));
                        double y = yAxis.GetUnscaledValue(position.Y, new ScalerParams(window, viewPort, false));
                        startPoint = new Point(x, y);
                  }
            }
            /// <summary>
            /// Draws the selection rectangle while dragging, but only from the third move event
            /// after the press. Down, move, move leaves the counter at 2 and draws nothing, so
            /// small jitter during a click still counts as a click on mouse up.
            /// </summary>
            private void HighDensityScatter_MouseMove(object sender, MouseEventArgs e)
            {
                  if (isScatterDrag)
                  {
                        scatterMoveCounter++;
                        if (scatterMoveCounter > 2)
                        {
                              XamDataChart item_dataChart = sender as XamDataChart;
                              ChartConponentViewModel item_chartConponentViewModel = item_dataChart.DataContext as ChartConponentViewModel;
                              Axis xAxis = item_dataChart.Axes.Where(item => item.GetType() == typeof(NumericXAxis)).SingleOrDefault();
                              Axis yAxis = item_dataChart.Axes.Where(item => item.GetType() == typeof(NumericYAxis)).SingleOrDefault();
                              Rect viewPort = GetViewportRect(xAxis);
                              Rect window = item_dataChart.WindowRect;
                              Point position = e.GetPosition(item_dataChart.Series[0]);
                              double x = xAxis.GetUnscaledValue(position.X, new ScalerParams(window, viewPort, false));
                              double y = yAxis.GetUnscaledValue(position.Y, new ScalerParams(window, viewPort, false));
                              endPoint = new Point(x, y);
                              // The rectangle's start takes the smaller X and the larger Y, and
                              // its end the larger X and the smaller Y. For example, start (2,5)
                              // and end (4,1) give StartX 2, StartY 5, EndX 4, EndY 1.
                              double x_Left = startPoint.X <= endPoint.X ? startPoint.X : endPoint.X;
                              double x_Right = startPoint.X <= endPoint.X ? endPoint.X : startPoint.X;
                              double y_Left = startPoint.Y <= endPoint.Y ? endPoint.Y : startPoint.Y;
                              double y_Right = startPoint.Y <= endPoint.Y ? startPoint.Y : endPoint.Y;
                              InfoStrip rectangle = (InfoStrip)item_dataChart.FindName("infoStripScatter");
                              ChartInfoStripsBehavior rectangleBehavior = (ChartInfoStripsBehavior)item_dataChart.FindName("chartInfoStripsBehaviorScatter");
                              rectangle.StartX = x_Left;
                              rectangle.StartY = y_Left;
                              rectangle.EndX = x_Right;
                              rectangle.EndY = y_Right;
                              rectangle.Fill = Brushes.Gray;
                              rectangleBehavior.RefreshStrips();
                              // Hides the view model's X and Y highlight while a rectangle
                              // selection is in progress.
                              item_chartConponentViewModel.HighlightVisibilityX = Visibility.Collapsed;
                              item_chartConponentViewModel.HighlightVisibilityY = Visibility.Collapsed;
                        }
                  }
            }
            /// <summary>
            /// Ends a scatter gesture in one of three ways: a rectangle selection after more than
            /// two moves, a click on an object, or a click on empty space. The drag flag and move
            /// counter are reset at the end in every case, so the next press starts fresh.
            /// </summary>
            private void HighDensityScatter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                  XamDataChart item_dataChart = sender as XamDataChart;
                  ChartConponentViewModel item_chartConponentViewModel = item_dataChart.DataContext as ChartConponentViewModel;
                  ThumbnailChart thumbnailChart = FindAnchestor<ThumbnailChart>(this);
                  ThumbnailChartViewModel thumbnailChartViewModel = thumbnailChart.DataContext as ThumbnailChartViewModel;
                  if (isScatterDrag && scatterMoveCounter > 2)
                  {
                        // The bounds are normalised from the two corners, and the test below is
                        // strict. With corners (4,1) and (2,5), an object at (3,2) is selected,
                        // but one at (2,3) on the left edge is not.
                        double minx = startPoint.X <= endPoint.X ? startPoint.X : endPoint.X;
                        double miny = startPoint.Y <= endPoint.Y ? startPoint.Y : endPoint.Y;
                        double maxx = startPoint.X <= endPoint.X ? endPoint.X : startPoint.X;
                        double maxy = startPoint.Y <= endPoint.Y ? endPoint.Y : startPoint.Y;
                        List<ObjectData> list = new List<ObjectData>();
                        // Iterates a List copy of AllData and reads each object's X and Y in the
                        // same way as the press handler, so both sides use the same units.
                        foreach (ObjectData item in item_chartConponentViewModel.AllData.ToList())
                        {
                              double x = ((IConvertible)item.DataDic[item_chartConponentViewModel.XMemberName]).ToDouble(null);
                              double y = ((IConvertible)item.DataDic[item_chartConponentViewModel.YMemberName]).ToDouble(null);
                              if (x > minx && x < maxx && y > miny && y < maxy)
                                    list.Add(item);
                        }
                        string tableName = thumbnailChartViewModel.SelectedTableInfo.SourceName;
                        // The viewer and the highlight both use the first selected object's
                        // TimePoint. In Marge mode the well ID passed is null, and otherwise it is
                        // that first object's WellID. An empty selection still calls
                        // OutstandChartScatter, with zeros and a null list.
                        if (list.Count != 0)
                        {
                              thumbnailChart.DataBaseAccessToImageViewerFromHistogram(
                                    list.First().TimePoint,
                                    thumbnailChartViewModel.ShowMode != ShowMode.Marge ? list.First().WellID : (int?)null,
                                    null,
                                    tableName,
                                    list);
                              item_chartConponentViewModel.OutstandChartScatter(list.First().TimePoint, thumbnailChartViewModel.ShowMode != ShowMode.Marge ? list.First().WellID : (int?)null, list);
                        }
                        else
                        {
                              item_chartConponentViewModel.OutstandChartScatter(0, 0, null);
                        }
                  }
                  else if (isScatterDrag && changeObejectData != null)
                  {
                        string selectedTableName = thumbnailChartViewModel.SelectedTableInfo.SourceName;
                        string objectName = thumbnailChartViewModel.SelectedTableInfo.Name;
                        thumbnailChart.DataBaseAccessToImageViewerFromScatter(
                                    changeObejectData.Value.TimePoint,
                                    changeObejectData.Value.WellID,
                                    changeObejectData.Value.FieldIndex,
                                    selectedTableName,
                                    objectName,
                                    changeObejectData.Value.ObjectNumber,
                                    changeObejectData.Value.ID);
                        item_chartConponentViewModel.OutstandChart(changeObejectData.Value.TimePoint, changeObejectData.Value.WellID, changeObejectData.Value.ID);

                        InfoStrip rectangle = (InfoStrip)item_dataChart.FindName("infoStripScatter");
                        ChartInfoStripsBehavior rectangleBehavior = (ChartInfoStripsBehavior)item_dataChart.FindName("chartInfoStripsBehaviorScatter");
                        rectangle.Fill = Brushes.Transparent;
                        rectangleBehavior.RefreshStrips();
                        thumbnailChartViewModel.ClearMultiCellSelectedInformation();
                  }
                  else
                  {
                        // The view model can be null here because the sender's DataContext is only
                        // cast with as.
                        if (item_chartConponentViewModel != null)
                              item_chartConponentViewModel.NotOutstandChart();
                        thumbnailChartViewModel.ClearMultiCellSelectedInformation();
                  }
                  isScatterDrag = false;
                  scatterMoveCounter = 0;
            }
            /// <summary>
            /// Builds the scatter series for one chart item. The item's container is found by
            /// item.Index - 1, so Index counts from one. The chart and its two numeric axes are
            /// then taken from that container's template by name.
            /// </summary>
            private void AddHighDensityScatterSeries(ChartConponentViewModel item)
            {
                  int numberOfSeries = item.NumberOfSeries;
                  ContentPresenter contentPresenter = (ContentPresenter)this.itemControl.ItemContainerGenerator.ContainerFromIndex(item.Index - 1);
                  DataTemplate dataTemplate = contentPresenter.ContentTemplate;
                  XamDataChart xamDataChart = dataTemplate.FindName("xamDataChart", contentPresenter) as XamDataChart;
                  NumericXAxis numericXAxis = dataTemplate.FindName("scatterXAxis", contentPresenter) as NumericXAxis;
                  NumericYAxis numericYAxis = dataTemplate.FindName("scatterYAxis", contentPresenter) as NumericYAxis;

                  // Loaded can fire again on the same chart, for example after a template swap or
                  // scrolling. A chart that already holds scatter series is left as it is, so
                  // series are not added twice.
                  if (xamDataChart.Series.OfType<HighDensityScatterSeries>().Any())
                        return;
                  // Setting the chart's DataContext to the item lets the mouse handlers read the
                  // ChartConponentViewModel from the sender.
                  xamDataChart.DataContext = item;
                  for (int i = 0; i < numberOfSeries; i++)
                  {
                        HighDensityScatterSeries highDensityScatter;
                        // A single series uses the resource with its own tooltip. With several
                        // series each uses the plain resource, and one overlay series added after
                        // the loop supplies the tooltip.
                        if (numberOfSeries == 1)
                              highDensityScatter = this.FindResource("highDensityScatterWithToolTip") as HighDensityScatterSeries;
                        else
                              highDensityScatter = this.FindResource("highDensityScatter") as HighDensityScatterSeries;
                        highDensityScatter.XAxis = numericXAxis;
                        highDensityScatter.YAxis = numericYAxis;
                        // Each series binds one way to its own slot of the item: ItemsSource to
                        // Data[i] and HeatMinimumColor to Color[i]. Replacing an entry in either
                        // list updates that series.
                        Binding newBinding = new Binding("Data[" + i.ToString() + "]");
                        newBinding.Source = item;
                        newBinding.Mode = BindingMode.OneWay;
                        newBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                        highDensityScatter.SetBinding(HighDensityScatterSeries.ItemsSourceProperty, newBinding);
                        Binding newBindingForColor = new Binding("Color[" + i.ToString() + "]");
                        newBindingForColor.Source = item;
                        newBindingForColor.Mode = BindingMode.OneWay;
                        newBindingForColor.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                        highDensityScatter.SetBinding(HighDensityScatterSeries.HeatMinimumColorProperty, newBindingForColor);
                        // Inserting at index 0 reverses the order. With three series the chart
                        // ends with Data[2], Data[1], Data[0] ahead of any series the template
                        // already held.
                        xamDataChart.Series.Insert(0, highDensityScatter);
                  }
                  if (numberOfSeries != 1)
                  {
                        HighDensityScatterSeries highDensityScatter = this.FindResource("overlayhighDensityScatterForTooltip") as HighDensityScatterSeries;
                        highDensityScatter.DataContext = item;
                        highDensityScatter.XAxis = numericXAxis;
                        highDensityScatter.YAxis = numericYAxis;
                        // The overlay goes at index numberOfSeries: after all data series and
                        // before any series the template already held.
                        xamDataChart.Series.Insert(numberOfSeries, highDensityScatter);
                  }
            }
            #endregion

            #region Stacked Histogram
            /// <summary>
            /// Starts a histogram drag only when a bin is under the pointer, as set by the
            /// StackPanel handler. The pointer's X is converted to an axis value, and the bin whose
            /// range strictly contains it becomes both the start and the end. A press outside any
            /// bin clears the highlight, the per-well multi-cell information and the strip.
            /// </summary>
            private void StackedColumnSeries_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
            {
                  XamDataChart item_dataChart = sender as XamDataChart;
                  ChartConponentViewModel item_chartConponentViewModel = item_dataChart.DataContext as ChartConponentViewModel;
                  ThumbnailChart thumbnailChart = FindAnchestor<ThumbnailChart>(this);

                  if (histFeature != null)
                  {
                        isHistogramDrag = true;
                        var item = histFeature.Data[indexHistFeatureData.Value];
                        Axis xAxis = item_dataChart.Axes.Where(itemX => itemX.GetType() == typeof(NumericXAxis)).SingleOrDefault();
                        Axis yAxis = item_dataChart.Axes.Where(item_chart => item_chart.GetType() == typeof(NumericYAxis)).SingleOrDefault();
                        Rect viewPort = GetViewportRect(xAxis);
                        Rect window = item_dataChart.WindowRect;
                        Point position = e.GetPosition(item_dataChart.Series[0]);
                        double newXValue = xAxis.GetUnscaledValue(position.X, new ScalerParams(window, viewPort, false));
                        double newYValue = yAxis.GetUnscaledValue(position.Y, new ScalerParams(window, viewPort, false));
                        startHistFeature = item_chartConponentViewModel.HistFeatures.Where(histFeature => histFeature.RangeMin < newXValue && histFeature.RangeMax > newXValue).SingleOrDefault();
                        endHistFeature = startHistFeature;
                  }
                  else
                  {
                        item_chartConponentViewModel.NotOutstandChart();
                        thumbnailChart.ThumnailChartViewModel.ShowMultiCellSelectedInfomationPerWell(null);
                        InfoStrip infoStrip = (InfoStrip)item_dataChart.FindName("infoStrip");
                        ChartInfoStripsBehavior chartInfoStripsBehavior = (ChartInfoStripsBehavior)item_dataChart.FindName("chartInfoStripsBehavior");
                        infoStrip.Fill = Brushes.Transparent;
                        chartInfoStripsBehavior.RefreshStrips();
                  }
            }
            /// <summary>
            /// Stretches the strip over whole bins while dragging. When the pointer is over no bin,
            /// the last end bin and strip are kept.
            /// </summary>
            private void StackedColumnSeries_MouseMove(object sender, MouseEventArgs e)
            {
                  if (isHistogramDrag)
                  {
                        XamDataChart item_dataChart = sender as XamDataChart;
                        ChartConponentViewModel item_chartConponentViewModel = item_dataChart.DataContext as ChartConponentViewModel;
                        Axis xAxis = item_dataChart.Axes.Where(item => item.GetType() == typeof(NumericXAxis)).SingleOrDefault();
                        Axis yAxis = item_dataChart.Axes.Where(item => item.GetType() == typeof(NumericYAxis)).SingleOrDefault();
                        Rect viewPort = GetViewportRect(xAxis);
                        Rect window = item_dataChart.WindowRect;
                        Point position = e.GetPosition(item_dataChart.Series[0]);
                        double newXValue = xAxis.GetUnscaledValue(position.X, new ScalerParams(window, viewPort, false));
                        double newYValue = yAxis.GetUnscaledValue(position.Y, new ScalerParams(window, viewPort, false));
                        HistFeature histFeatureEndTemp = item_chartConponentViewModel.HistFeatures.Where(histFeature => histFeature.RangeMin < newXValue && histFeature.RangeMax > newXValue).SingleOrDefault();
                        if (histFeatureEndTemp == null)
                              return;
                        endHistFeature = histFeatureEndTemp;
                        InfoStrip infoStrip = (InfoStrip)item_dataChart.FindName("infoStrip");
                        ChartInfoStripsBehavior chartInfoStripsBehavior = (ChartInfoStripsBehavior)item_dataChart.FindName("chartInfoStripsBehavior");
                        // The bins are ordered by their middle, so the strip always runs from the
                        // left bin's RangeMin to the right bin's RangeMax. For example, bins
                        // [10,20] and [30,40] give a strip from 10 to 40, in either drag
                        // direction.
                        if (startHistFeature.RangeMiddle < endHistFeature.RangeMiddle)
                        {
                              infoStrip.StartX = startHistFeature.RangeMin;
                              infoStrip.EndX = endHistFeature.RangeMax;
                        }
                        else
                        {
                              infoStrip.StartX = endHistFeature.RangeMin;
                              infoStrip.EndX = startHistFeature.RangeMax;
                        }
                        infoStrip.Fill = Brushes.Gray;
                        chartInfoStripsBehavior.RefreshStrips();
                  }
            }
            /// <summary>
            /// The viewport is the axis's laid-out area with its origin at 0,0. For example, an
            /// axis 300 wide and 200 high gives Rect(0,0,300,200). Before layout, when either size
            /// is 0 or less, it returns Rect.Empty.
            /// </summary>
            private Rect GetViewportRect(Axis axis)
            {
                  double offset = 0;
                  double height = axis.ActualHeight;
                  double width = axis.ActualWidth - offset;

                  var top_left_width = height - offset;
                  if (width > 0 && top_left_width > 0)
                        return new Rect(offset, 0, width, top_left_width);
                  return Rect.Empty;
            }
            /// <summary>
            /// There is no move threshold for histograms. A press and release on one bin selects
            /// that bin, because the press set start and end to the same bin.
            /// </summary>
            private void StackedColumnSeries_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                  ChartConponentViewModel item_chartConponentViewModel = (sender as XamDataChart).DataContext as ChartConponentViewModel;
                  ThumbnailChart thumbnailChart = FindAnchestor<ThumbnailChart>(this);
                  ThumbnailChartViewModel thumbnailChartViewModel = thumbnailChart.DataContext as ThumbnailChartViewModel;
                  if (isHistogramDrag)
                  {
                        List<ObjectData> objectDatas = new List<ObjectData>();
                        List<HistFeature> histogramFeature;
                        // Selects every bin whose RangeMiddle lies between the start and end
                        // middles, both ends included, regardless of drag direction.
                        if (startHistFeature.RangeMiddle < endHistFeature.RangeMiddle)
                              histogramFeature = item_chartConponentViewModel.HistFeatures.ToList().Where(item => item.RangeMiddle >= startHistFeature.RangeMiddle && item.RangeMiddle <= endHistFeature.RangeMiddle).ToList();
                        else
                              histogramFeature = item_chartConponentViewModel.HistFeatures.ToList().Where(item => item.RangeMiddle >= endHistFeature.RangeMiddle && item.RangeMiddle <= startHistFeature.RangeMiddle).ToList();
                        // Each bin holds one list of objects per stacked fragment. They are
                        // flattened into one list, and its first object gives the time point, and
                        // the well unless in Marge mode.
                        foreach (HistFeature item_HistFeature in histogramFeature)
                        {
                              foreach (List<ObjectData> item_LstObjData in item_HistFeature.Data.ToList())
                                    objectDatas.AddRange(item_LstObjData);
                        }
                        string tableName = thumbnailChartViewModel.SelectedTableInfo.SourceName;
                        thumbnailChart.DataBaseAccessToImageViewerFromHistogram(
                              objectDatas.First().TimePoint,
                              thumbnailChartViewModel.ShowMode != ShowMode.Marge ? objectDatas.First().WellID : (int?)null,
                              null,
                              tableName,
                              objectDatas);
                        item_chartConponentViewModel.OutstandChartHistogram(objectDatas.First().TimePoint, thumbnailChartViewModel.ShowMode != ShowMode.Marge ? objectDatas.First().WellID : (int?)null, objectDatas);
                  }
                  else if (item_chartConponentViewModel != null)
                        item_chartConponentViewModel.NotOutstandChart();
                  // Reset on every release, so the next press decides afresh whether a drag
                  // starts.
                  isHistogramDrag = false;
            }
            /// <summary>
            /// Opens the objects of one field in the image viewer. In Marge mode the first chart's
            /// view model is used; otherwise it is the one whose RealCol and RealRow match the
            /// field's well. The view model only decides whether anything happens. When none
            /// matches, nothing is opened, and SingleOrDefault throws if two match.
            /// </summary>
            public void Selected_ThumbnailChart_FieldCounter(FieldIndexCounter fieldIndexCounter)
            {
                  ThumbnailChart thumbnailChart = FindAnchestor<ThumbnailChart>(this);
                  ThumbnailChartViewModel thumbnailChartViewModel = thumbnailChart.DataContext as ThumbnailChartViewModel;
                  ChartConponentViewModel item_chartConponentViewModel;
                  // In Marge mode the first chart item is taken as the match, if there is one.
                  if (thumbnailChartViewModel.ShowMode == ShowMode.Marge && this.ChartThumbnailVM.ChartConponentVMs.Count != 0)
                        item_chartConponentViewModel = this.ChartThumbnailVM.ChartConponentVMs[0];
                  else
                        item_chartConponentViewModel = this.ChartThumbnailVM.ChartConponentVMs.Where(item => fieldIndexCounter.WellInfo.Column == item.RealCol && fieldIndexCounter.WellInfo.Row == item.RealRow).SingleOrDefault();
                  if (item_chartConponentViewModel != null)
                  {
                        string tableName = thumbnailChartViewModel.SelectedTableInfo.SourceName;
                        List<ObjectData> objectDatas = fieldIndexCounter.Objectdatas;
                        thumbnailChart.DataBaseAccessToImageViewerFromHistogram(
                              objectDatas.First().TimePoint,
                              objectDatas.First().WellID,
                              fieldIndexCounter.FIndex,
                              tableName,
                              objectDatas);
                  }
            }
            /// <summary>
            /// Works like the field variant but for a whole well, so no field index is passed to
            /// the viewer.
            /// </summary>
            public void Selected_ThumbnailChart_WellCounter(WellIndexCounter wellIndexCounter)
            {
                  ThumbnailChart thumbnailChart = FindAnchestor<ThumbnailChart>(this);
                  ThumbnailChartViewModel thumbnailChartViewModel = thumbnailChart.DataContext as ThumbnailChartViewModel;
                  ChartConponentViewModel item_chartConponentViewModel;
                  if (thumbnailChartViewModel.ShowMode == ShowMode.Marge && this.ChartThumbnailVM.ChartConponentVMs.Count != 0)
                        item_chartConponentViewModel = this.ChartThumbnailVM.ChartConponentVMs[0];
                  else
                        item_chartConponentViewModel = this.ChartThumbnailVM.ChartConponentVMs.Where(item => wellIndexCounter.WellInfo.Column == item.RealCol && wellIndexCounter.WellInfo.Row == item.RealRow).SingleOrDefault();
                  if (item_chartConponentViewModel != null)
                  {
                        string tableName = thumbnailChartViewModel.SelectedTableInfo.SourceName;
                        List<ObjectData> objectDatas = wellIndexCounter.Objectdatas;
                        thumbnailChart.DataBaseAccessToImageViewerFromHistogram(
                              objectDatas.First().TimePoint,
                              objectDatas.First().WellID,
                              null,
                              tableName,
                              objectDatas);
                  }
            }
            /// <summary>
            /// Builds the stacked fragments for a newly loaded histogram chart. It then gives the
            /// view model two delegates over this chart's strip behavior: one returns the strip at
            /// an index, and one redraws the strips. A later Loaded replaces both delegates with
            /// ones for the new chart.
            /// </summary>
            private void XamDataChart_Histogram_Loaded_1(object sender, RoutedEventArgs e)
            {
                  var item_chartConponentViewModel = (sender as XamDataChart).DataContext as ChartConponentViewModel;
                  AddStackedFragmentSeries(item_chartConponentViewModel);
                  // A click on an object in the viewer shades its bin with this chart's strip.
                  ChartInfoStripsBehavior chartInfoStripsBehavior = (ChartInfoStripsBehavior)(sender as XamDataChart).FindName("chartInfoStripsBehavior");
                  item_chartConponentViewModel.GetInfoStrip = index => chartInfoStripsBehavior.InfoStrips[index];
                  item_chartConponentViewModel.UpdateInfoStrip = chartInfoStripsBehavior.RefreshStrips;
            }
            /// <summary>
            /// Adds one StackedFragmentSeries per data series to the template's
            /// stackedColumnSeries. Nothing happens when the template has no such series, as with
            /// the scatter and pie templates, or when fragments were already added on an earlier
            /// Loaded.
            /// </summary>
            private void AddStackedFragmentSeries(ChartConponentViewModel item)
            {
                  int numberOfSeries = item.NumberOfSeries;
                  ContentPresenter contentPresenter = (ContentPresenter)this.itemControl.ItemContainerGenerator.ContainerFromIndex(item.Index - 1);
                  DataTemplate dataTemplate = contentPresenter.ContentTemplate;
                  XamDataChart xamDataChart = (XamDataChart)dataTemplate.FindName("xamDataChart", (FrameworkElement)contentPresenter);
                  CategoryXAxis categoryXAxis = (CategoryXAxis)dataTemplate.FindName("histgramXAxis", (FrameworkElement)contentPresenter);
                  NumericYAxis numericYAxis = (NumericYAxis)dataTemplate.FindName("histgramYAxis", (FrameworkElement)contentPresenter);
                  StackedColumnSeries stackedColumnSeries = (StackedColumnSeries)dataTemplate.FindName("stackedColumnSeries", (FrameworkElement)contentPresenter);

                  if (stackedColumnSeries == null)
                        return;
                  if (stackedColumnSeries.Series.Count != 0)
                        return;
                  for (int i = 0; i < numberOfSeries; i++)
                  {
                        StackedFragmentSeries stackedFragmentSeries = this.FindResource("stackedFragmentSeries") as StackedFragmentSeries;
                        // Fragment i reads Data[i].Count, the path that
                        // StackPanel_DataContextChanged_2 parses back into the fragment index. Its
                        // brush is a solid brush of Color[i].
                        stackedFragmentSeries.ValueMemberPath = "Data[" + i.ToString() + "].Count";
                        stackedFragmentSeries.Title = "Row " + item.RealRow + ",Row " + item.RealCol;
                        stackedFragmentSeries.Brush = new SolidColorBrush(item.Color[i]);
                        // Inserting at 0 puts the chart's fragments in reverse order, while
                        // StackedSeriesCollection gets them in forward order. With two series the
                        // chart holds fragment 1 then fragment 0, and the collection holds 0 then
                        // 1.
                        stackedColumnSeries.Series.Insert(0, stackedFragmentSeries);
                        item.StackedSeriesCollection.Add(stackedFragmentSeries);
                  }
            }
            #endregion

            #region update

            /// <summary>
            /// Walks up the visual tree starting from current itself, so it returns current when it
            /// is already a T, and returns null when no ancestor is a T. The handlers use it to
            /// reach the ThumbnailChart hosting this control.
            /// </summary>
            private static T FindAnchestor<T>(DependencyObject current)
             where T : DependencyObject
            {
                  do
                  {
                        if (current is T)
                        {
                              return (T)current;
                        }
                        current = VisualTreeHelper.GetParent(current);
                  }
                  while (current != null);
                  return null;
            }
            /// <summary>
            /// Builds the scatter series when a scatter chart loads. AddHighDensityScatterSeries
            /// leaves a chart that already has them as it is.
            /// </summary>
            private void XamDataChart_Scatter_Loaded_1(object sender, RoutedEventArgs e)
            {
                  var item_chartConponentViewModel = (sender as XamDataChart).DataContext as ChartConponentViewModel;
                  AddHighDensityScatterSeries(item_chartConponentViewModel);
            }
            #endregion

            /// <summary>
            /// The drag corners, in axis units rather than pixels.
            /// </summary>
            Point startPoint;
            Point endPoint;
            bool isScatterDrag = false;
            /// <summary>
            /// Counts move events since the press. The rectangle and the rectangle selection start
            /// only once it exceeds 2.
            /// </summary>
            int scatterMoveCounter = 0;

            bool isHistogramDrag = false;
            /// <summary>
            /// The bin and fragment index under the pointer, kept by the histogram StackPanel
            /// handler. A null histFeature means a press starts no histogram drag.
            /// </summary>
            HistFeature histFeature;
            int? indexHistFeatureData = null;
            /// <summary>
            /// The bins where the histogram drag started and where it currently ends. They are
            /// ordered by RangeMiddle when used.
            /// </summary>
            HistFeature startHistFeature;
            HistFeature endHistFeature;
            /// <summary>
            /// The scatter object under the pointer. It is null when the pointer is over empty
            /// chart area.
            /// </summary>
            ObjectData? changeObejectData = null;
      }
}
