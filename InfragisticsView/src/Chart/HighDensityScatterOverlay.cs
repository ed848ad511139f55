/*
 * A transparent high-density scatter series that only tracks the mouse: once loaded, it hides
 * itself, enables mouse-over and listens to the chart's SeriesMouseMove. When the pointer is over
 * an overlay, UpdateHeatColors finds which other high-density series holds the hovered item. It
 * then copies that series' heat colours into ActualHeatMaximumColor and ActualHeatMinimumColor,
 * which notify listeners through RaisePropertyChanged.
 */
using Infragistics.Controls.Charts;
using System.Windows;
using System.Windows.Media;
using System.Linq;
using Welbetor.LS.ICM.Analysis.DBManager;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    public class HighDensityScatterOverlay : HighDensityScatterSeries
    {
        public HighDensityScatterOverlay()
            : base()
        {
            this.Loaded += new RoutedEventHandler(HighDensityScatterOverlay_Loaded);
        }

        /// <summary>
        /// Opacity 0 hides the series, while MouseOverEnabled still lets it take part in mouse
        /// events.
        /// </summary>
        void HighDensityScatterOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            Opacity = 0;
            MouseOverEnabled = true;
            SeriesViewer.SeriesMouseMove += SeriesViewer_SeriesMouseMove;
        }

        /// <summary>
        /// The chart reports moves for any series; only moves over an overlay update the colours.
        /// </summary>
        private void SeriesViewer_SeriesMouseMove(object sender, ChartMouseEventArgs e)
        {
            var item = e.Series;
            if (item is HighDensityScatterOverlay)
            {
                UpdateHeatColors(sender as XamDataChart, e);
            }
        }

        /// <summary>
        /// Searches chart.Series from the end, skipping overlays, and takes the heat colours of the
        /// first series whose ItemsSource contains the hovered item; if none does, the colours keep
        /// their previous values. e.Item is cast directly to ObjectData.
        /// </summary>
        public void UpdateHeatColors(XamDataChart chart, ChartMouseEventArgs e)
        {
            ObjectData pickedValue = (ObjectData)e.Item;
            if (SeriesViewer == null) return;
            foreach (var series in chart.Series.OfType<HighDensityScatterSeries>().Reverse())
            {
                if (series is HighDensityScatterOverlay)
                    continue;
                var source = series.ItemsSource as System.Collections.Generic.IEnumerable<ObjectData>;
                if (source != null && source.Contains(pickedValue))
                {
                    ActualHeatMaximumColor = series.HeatMaximumColor;
                    ActualHeatMinimumColor = series.HeatMinimumColor;
                    return;
                }
            }
        }
        /// <summary>
        /// Defaults to Transparent until a hover finds a series; the callback forwards old and new
        /// values through the series' own property-change notification.
        /// </summary>
        public static readonly DependencyProperty ActualHeatMaximumColorProperty = DependencyProperty.Register(
            "ActualHeatMaximumColor",
            typeof(Color),
            typeof(HighDensityScatterOverlay),
            new PropertyMetadata(Colors.Transparent, (sender, e) =>
            {
                (sender as HighDensityScatterOverlay).RaisePropertyChanged("ActualHeatMaximumColor", e.OldValue, e.NewValue);
            })
        );

        /// <summary>
        /// Name string for bindings and change notifications; it matches the registered name.
        /// </summary>
        public const string ActualHeatMaximumColorPropertyName = "ActualHeatMaximumColor";
        public Color ActualHeatMaximumColor
        {
            get
            {
                return (Color)GetValue(ActualHeatMaximumColorProperty);
            }
            set
            {
                SetValue(ActualHeatMaximumColorProperty, value);
            }
        }

        /// <summary>
        /// Same pattern as the maximum colour, with its own default of Transparent.
        /// </summary>
        public static readonly DependencyProperty ActualHeatMinimumColorProperty = DependencyProperty.Register(
            "ActualHeatMinimumColor",
            typeof(Color),
            typeof(HighDensityScatterOverlay),
            new PropertyMetadata(Colors.Transparent, (sender, e) =>
            {
                (sender as HighDensityScatterOverlay).RaisePropertyChanged("ActualHeatMinimumColor", e.OldValue, e.NewValue);
            })
        );

        public const string ActualHeatMinimumColorPropertyName = "ActualHeatMinimumColor";
        public Color ActualHeatMinimumColor
        {
            get
            {
                return (Color)GetValue(ActualHeatMinimumColorProperty);
            }
            set
            {
                SetValue(ActualHeatMinimumColorProperty, value);
            }
        }
    }
}
