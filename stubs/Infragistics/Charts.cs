// Stand-in for the Infragistics data chart: the chart, its axes and series as plain WPF elements
// with the properties the views set and bind and the calls they make. Nothing is drawn; the chart
// hosts its axes and series in a grid, so they are loaded, sized and found like the real ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Infragistics.Controls.Charts
{
    public enum NumericScaleMode
    {
        Linear,
        Logarithmic,
    }

    public enum AxisLabelsLocation
    {
        InsideTop,
        OutsideLeft,
        OutsideTop,
    }

    /// <summary>A chart area: hosts the series (and, in <see cref="XamDataChart"/>, the axes).</summary>
    public class SeriesViewer : Control
    {
        private readonly Grid host = new Grid();

        public SeriesViewer()
        {
            this.Series.CollectionChanged += (sender, e) => this.UpdateHost();
            this.AddVisualChild(this.host);
        }

        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();

        /// <summary>The visible part of the plot in unit coordinates (0..1); the whole plot unless zoomed.</summary>
        public Rect WindowRect { get; set; } = new Rect(0, 0, 1, 1);

#pragma warning disable CS0067 // raised by a renderer, which the stand-in does not have
        public event EventHandler<ChartMouseEventArgs> SeriesMouseMove;
#pragma warning restore CS0067

        protected override int VisualChildrenCount => 1;

        /// <summary>The elements the host grid holds, in drawing order.</summary>
        protected virtual IEnumerable<UIElement> HostedElements => this.Series;

        /// <summary>Puts the hosted elements into the grid again and tells each series its chart.</summary>
        protected void UpdateHost()
        {
            this.host.Children.Clear();
            foreach (UIElement element in this.HostedElements)
            {
                this.host.Children.Add(element);
            }

            foreach (Series series in this.Series)
            {
                series.SeriesViewer = this;
            }
        }

        protected override Visual GetVisualChild(int index) => this.host;

        protected override Size MeasureOverride(Size constraint)
        {
            this.host.Measure(constraint);
            return this.host.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            this.host.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }

    public class XamDataChart : SeriesViewer
    {
        public XamDataChart()
        {
            this.Axes.CollectionChanged += (sender, e) => this.UpdateHost();
        }

        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();

        protected override IEnumerable<UIElement> HostedElements => this.Axes.Cast<UIElement>().Concat(this.Series);
    }

    public class AxisLabelSettings
    {
        public AxisLabelsLocation Location { get; set; }

        public double Extent { get; set; }

        public Visibility Visibility { get; set; }
    }

    /// <summary>Window and viewport of a chart, for converting between pixels and axis values.</summary>
    public class ScalerParams
    {
        public ScalerParams(Rect windowRect, Rect viewportRect, bool isInverted)
        {
            this.WindowRect = windowRect;
            this.ViewportRect = viewportRect;
            this.IsInverted = isInverted;
        }

        public Rect WindowRect { get; }

        public Rect ViewportRect { get; }

        public bool IsInverted { get; }
    }

    public class HorizontalLinearScaler
    {
    }

    public abstract class Axis : Control
    {
        public AxisLabelSettings LabelSettings { get; set; }

        public bool IsInverted { get; set; }

        protected abstract double ActualMinimum { get; }

        protected abstract double ActualMaximum { get; }

        protected virtual bool IsLogarithmic => false;

        protected virtual bool IsVertical => false;

        /// <summary>
        /// Converts a pixel position in the viewport into a value on this axis: the position is
        /// taken through the zoom window onto the range, from the left (or, on a vertical axis,
        /// from the bottom), on a log scale in the log of the values. An empty viewport gives NaN.
        /// </summary>
        public double GetUnscaledValue(double scaledValue, ScalerParams p)
        {
            Rect view = p.ViewportRect;
            Rect window = p.WindowRect;
            if (view.IsEmpty || window.IsEmpty || view.Width <= 0 || view.Height <= 0)
            {
                return double.NaN;
            }

            double unit = this.IsVertical
                ? window.Top + ((scaledValue - view.Top) / view.Height * window.Height)
                : window.Left + ((scaledValue - view.Left) / view.Width * window.Width);
            if (this.IsVertical != p.IsInverted)
            {
                unit = 1 - unit;
            }

            double min = this.ActualMinimum;
            double max = this.ActualMaximum;
            if (this.IsLogarithmic)
            {
                return Math.Exp(Math.Log(min) + (unit * (Math.Log(max) - Math.Log(min))));
            }

            return min + (unit * (max - min));
        }
    }

    public abstract class NumericAxisBase : Axis
    {
        public static readonly DependencyProperty MinimumValueProperty = DependencyProperty.Register(
            "MinimumValue", typeof(double), typeof(NumericAxisBase), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty MaximumValueProperty = DependencyProperty.Register(
            "MaximumValue", typeof(double), typeof(NumericAxisBase), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty ScaleModeProperty = DependencyProperty.Register(
            "ScaleMode", typeof(NumericScaleMode), typeof(NumericAxisBase), new PropertyMetadata(NumericScaleMode.Linear));

        private TickmarkValues linearTickmarks;
        private TickmarkValues logarithmicTickmarks;

        /// <summary>Lowest value shown; NaN (the default) shows from 0.</summary>
        public double MinimumValue
        {
            get => (double)this.GetValue(MinimumValueProperty);
            set => this.SetValue(MinimumValueProperty, value);
        }

        /// <summary>Highest value shown; NaN (the default) shows up to one above the minimum.</summary>
        public double MaximumValue
        {
            get => (double)this.GetValue(MaximumValueProperty);
            set => this.SetValue(MaximumValueProperty, value);
        }

        public NumericScaleMode ScaleMode
        {
            get => (NumericScaleMode)this.GetValue(ScaleModeProperty);
            set => this.SetValue(ScaleModeProperty, value);
        }

        /// <summary>The tick values of the current scale mode; the same instance on each read.</summary>
        public TickmarkValues ActualTickmarkValues => this.IsLogarithmic
            ? this.logarithmicTickmarks ?? (this.logarithmicTickmarks = new LogarithmicTickmarkValues())
            : this.linearTickmarks ?? (this.linearTickmarks = new TickmarkValues());

        protected override double ActualMinimum => double.IsNaN(this.MinimumValue) ? 0 : this.MinimumValue;

        protected override double ActualMaximum => double.IsNaN(this.MaximumValue) ? this.ActualMinimum + 1 : this.MaximumValue;

        protected override bool IsLogarithmic => this.ScaleMode == NumericScaleMode.Logarithmic;
    }

    public class NumericXAxis : NumericAxisBase
    {
    }

    public class NumericYAxis : NumericAxisBase
    {
        protected override bool IsVertical => true;
    }

    /// <summary>An axis of categories, one per item of its source, each a unit wide.</summary>
    public class CategoryXAxis : Axis
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(CategoryXAxis));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)this.GetValue(ItemsSourceProperty);
            set => this.SetValue(ItemsSourceProperty, value);
        }

        protected override double ActualMinimum => 0;

        protected override double ActualMaximum => this.ItemsSource == null ? 0 : this.ItemsSource.Cast<object>().Count();
    }

    public class TickmarkValuesInitializationParameters
    {
        public double VisibleMinimum { get; set; }

        public double VisibleMaximum { get; set; }

        public bool HasUserInterval { get; set; }

        public double UserInterval { get; set; }
    }

    /// <summary>Tick values of a linear axis over the visible range.</summary>
    public class TickmarkValues
    {
        protected TickmarkValuesInitializationParameters Parameters { get; private set; }

        public virtual void Initialize(TickmarkValuesInitializationParameters initializationParameters)
        {
            this.Parameters = initializationParameters;
        }

        /// <summary>
        /// Multiples of the interval inside the visible range. The interval is the user's when one
        /// is given and leaves at most 1000 ticks, else 1, 2 or 5 times a power of ten that gives
        /// 5 to 10 ticks: 0 to 47 gives 0, 5, ... 45.
        /// </summary>
        public virtual IEnumerable<double> MajorValues()
        {
            double min = this.Parameters.VisibleMinimum;
            double max = this.Parameters.VisibleMaximum;
            double range = max - min;
            if (!(range > 0))
            {
                yield break;
            }

            double step = this.Parameters.HasUserInterval ? this.Parameters.UserInterval : double.NaN;
            if (!(step > 0) || range / step > 1000)
            {
                double power = Math.Pow(10, Math.Floor(Math.Log10(range)));
                double leading = range / power;
                step = leading >= 5 ? power : leading >= 2 ? power / 2 : power / 5;
            }

            for (double value = Math.Ceiling(min / step) * step; value <= max; value += step)
            {
                yield return value;
            }
        }

        public virtual IEnumerable<double> MinorValues()
        {
            return new double[0];
        }
    }

    /// <summary>Tick values of a logarithmic axis: the powers of ten inside the visible range.</summary>
    public class LogarithmicTickmarkValues : TickmarkValues
    {
        public override IEnumerable<double> MajorValues()
        {
            double min = this.Parameters.VisibleMinimum;
            double max = this.Parameters.VisibleMaximum;
            if (!(min > 0) || !(max >= min))
            {
                yield break;
            }

            for (double exponent = Math.Ceiling(Math.Log10(min)); exponent <= Math.Floor(Math.Log10(max)); exponent++)
            {
                yield return Math.Pow(10, exponent);
            }
        }
    }

    /// <summary>The item under the pointer and its series, as a tooltip's data context.</summary>
    public class DataContext
    {
        public object Item { get; set; }

        public Series Series { get; set; }
    }

    public class ChartMouseEventArgs : EventArgs
    {
        public object Item { get; set; }

        public Series Series { get; set; }
    }

    public abstract class Series : Control, INotifyPropertyChanged
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(Series));

        public event PropertyChangedEventHandler PropertyChanged;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)this.GetValue(ItemsSourceProperty);
            set => this.SetValue(ItemsSourceProperty, value);
        }

        /// <summary>The chart holding this series; null until it is added to one.</summary>
        public SeriesViewer SeriesViewer { get; internal set; }

        public bool MouseOverEnabled { get; set; }

        protected void RaisePropertyChanged(string propertyName, object oldValue, object newValue)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class ScatterSeries : Series
    {
    }

    public class HighDensityScatterSeries : Series
    {
        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register(
            "XAxis", typeof(NumericXAxis), typeof(HighDensityScatterSeries));

        public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register(
            "YAxis", typeof(NumericYAxis), typeof(HighDensityScatterSeries));

        public static readonly DependencyProperty XMemberPathProperty = DependencyProperty.Register(
            "XMemberPath", typeof(string), typeof(HighDensityScatterSeries));

        public static readonly DependencyProperty YMemberPathProperty = DependencyProperty.Register(
            "YMemberPath", typeof(string), typeof(HighDensityScatterSeries));

        public static readonly DependencyProperty HeatMinimumColorProperty = DependencyProperty.Register(
            "HeatMinimumColor", typeof(Color), typeof(HighDensityScatterSeries));

        public static readonly DependencyProperty HeatMaximumColorProperty = DependencyProperty.Register(
            "HeatMaximumColor", typeof(Color), typeof(HighDensityScatterSeries));

        public static readonly DependencyProperty PointExtentProperty = DependencyProperty.Register(
            "PointExtent", typeof(int), typeof(HighDensityScatterSeries), new PropertyMetadata(1));

        public NumericXAxis XAxis
        {
            get => (NumericXAxis)this.GetValue(XAxisProperty);
            set => this.SetValue(XAxisProperty, value);
        }

        public NumericYAxis YAxis
        {
            get => (NumericYAxis)this.GetValue(YAxisProperty);
            set => this.SetValue(YAxisProperty, value);
        }

        public string XMemberPath
        {
            get => (string)this.GetValue(XMemberPathProperty);
            set => this.SetValue(XMemberPathProperty, value);
        }

        public string YMemberPath
        {
            get => (string)this.GetValue(YMemberPathProperty);
            set => this.SetValue(YMemberPathProperty, value);
        }

        public Color HeatMinimumColor
        {
            get => (Color)this.GetValue(HeatMinimumColorProperty);
            set => this.SetValue(HeatMinimumColorProperty, value);
        }

        public Color HeatMaximumColor
        {
            get => (Color)this.GetValue(HeatMaximumColorProperty);
            set => this.SetValue(HeatMaximumColorProperty, value);
        }

        public int PointExtent
        {
            get => (int)this.GetValue(PointExtentProperty);
            set => this.SetValue(PointExtentProperty, value);
        }

        public bool UseBruteForce { get; set; }
    }

    /// <summary>Columns stacked from fragments, one fragment per value member of each item.</summary>
    public class StackedColumnSeries : Series
    {
        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register(
            "XAxis", typeof(CategoryXAxis), typeof(StackedColumnSeries));

        public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register(
            "YAxis", typeof(NumericYAxis), typeof(StackedColumnSeries));

        public CategoryXAxis XAxis
        {
            get => (CategoryXAxis)this.GetValue(XAxisProperty);
            set => this.SetValue(XAxisProperty, value);
        }

        public NumericYAxis YAxis
        {
            get => (NumericYAxis)this.GetValue(YAxisProperty);
            set => this.SetValue(YAxisProperty, value);
        }

        public StackedSeriesCollection Series { get; } = new StackedSeriesCollection();
    }

    public class StackedFragmentSeries : FrameworkElement
    {
        public string ValueMemberPath { get; set; }

        public object Title { get; set; }

        public Brush Brush { get; set; }
    }

    public class StackedSeriesCollection : ObservableCollection<StackedFragmentSeries>
    {
    }

    /// <summary>The series a chart draws for one stacked fragment.</summary>
    public class ColumnFragment : Series
    {
        public string ValueMemberPath { get; set; }
    }
}
