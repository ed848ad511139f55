/*
 * Draws a horizontal strip that stays black up to the Min position, ramps linearly to Color at the
 * Max position and stays at Color after it, with two arrows marking Min and Max. Every change to a
 * registered property redraws the strip through UpdateVisual, and Min, Max and Color also raise
 * their matching changed event with the old and new values. A mouse press on the arrow strip picks
 * the arrow nearer the pointer, each move shifts that arrow by the pointer offset as a fraction of
 * the strip width, and release ends the drag. The fields nDrag, oxDrag and oxValue hold the drag
 * state between these three handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// PreviewColorView.xaml の相互作用ロジック
    /// </summary>
    public partial class PreviewColorView : UserControl
    {
        /// <summary>
        /// Min and Max are fractions of the strip width, used both as gradient offsets and as
        /// multipliers of the strip's pixel width; the drag handler keeps them within 0 to 1, while
        /// values set directly are used as given.
        /// </summary>
        public static readonly DependencyProperty MinProperty = DependencyProperty.Register("Min", typeof(double), typeof(PreviewColorView), new PropertyMetadata(OnMinChanged));
        public static readonly DependencyProperty MaxProperty = DependencyProperty.Register("Max", typeof(double), typeof(PreviewColorView), new PropertyMetadata(OnMaxChanged));
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(PreviewColorView), new PropertyMetadata(OnColorChanged));
        public static readonly DependencyProperty IsArrowVisibleProperty = DependencyProperty.Register("IsArrowVisible", typeof(bool), typeof(PreviewColorView), new PropertyMetadata(OnChanged));
        public static readonly DependencyProperty IsNumberVisibleProperty = DependencyProperty.Register("IsNumberVisible", typeof(bool), typeof(PreviewColorView), new PropertyMetadata(OnChanged));

        // コントラスト変更通知
        public event EventHandler ContrastChanged = (sender, arg) => { };
        public PreviewColorView()
        {
            InitializeComponent();

            // 初期値
            this.Min = 0.0;
            // Min already equals its default of 0.0, so setting it raises no callback, but Max,
            // Color and IsArrowVisible differ from their defaults, so each one fires its callback
            // and redraws; InitializeComponent must run first so that the named elements exist.
            this.Max = 1.0;
            this.Color = Colors.White;
            this.IsArrowVisible = true;

            // An nDrag of 0 means no drag is in progress, so mouse moves change no property.
            this.nDrag = 0;
            this.oxDrag = 0.0;
            this.oxValue = 0.0;
        }
        public double Min
        {
            get { return (double)this.GetValue(MinProperty); }
            set { this.SetValue(MinProperty, value); }
        }
        public double Max
        {
            get { return (double)this.GetValue(MaxProperty); }
            set { this.SetValue(MaxProperty, value); }
        }
        public Color Color
        {
            get { return (Color)this.GetValue(ColorProperty); }
            set { this.SetValue(ColorProperty, value); }
        }
        public bool IsArrowVisible
        {
            get { return (bool)this.GetValue(IsArrowVisibleProperty); }
            set { this.SetValue(IsArrowVisibleProperty, value); }
        }
        //--------------------------------------------------------------------------------
        // Property changed events
        public event RoutedPropertyChangedEventHandler<double> MinChanged;
        public event RoutedPropertyChangedEventHandler<double> MaxChanged;
        public event RoutedPropertyChangedEventHandler<Color> ColorChanged;
        //--------------------------------------------------------------------------------
        // Call backs
        static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PreviewColorView self = (PreviewColorView)d;
            self.UpdateVisual();
        }
        static void OnMinChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PreviewColorView self = (PreviewColorView)d;
            self.UpdateVisual();

            if (self.MinChanged != null)
            {
                self.MinChanged(self, new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue));
            }
        }
        static void OnMaxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PreviewColorView self = (PreviewColorView)d;
            self.UpdateVisual();

            if (self.MaxChanged != null)
            {
                self.MaxChanged(self, new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue));
            }
        }
        static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PreviewColorView self = (PreviewColorView)d;
            self.UpdateVisual();

            if (self.ColorChanged != null)
            {
                self.ColorChanged(self, new RoutedPropertyChangedEventArgs<Color>((Color)e.OldValue, (Color)e.NewValue));
            }
        }
        //--------------------------------------------------------------------------------
        // Events
        void OnLoaded(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.UpdateVisual();
        }
        /// <summary>
        /// Arrow positions come from the strip's current ActualWidth, for example a width of 200
        /// and a Min of 0.25 put the Min arrow at 50; before layout the width is 0, so OnLoaded and
        /// the size-change handler call this again.
        /// </summary>
        void UpdateVisual()
        {
            double min = this.Min;
            double max = this.Max;
            Color color = this.Color;

            if (this.IsArrowVisible)
            {
                this.arrowBase.Visibility = Visibility.Visible;
            }
            else
            {
                this.arrowBase.Visibility = Visibility.Collapsed;
            }

            // Arrow位置.
            double tone = this.colorTone.ActualWidth;
            Canvas.SetLeft(this.minArrow, tone * min);
            Canvas.SetLeft(this.maxArrow, tone * max);

            // Tone.
            LinearGradientBrush brush = new LinearGradientBrush();
            // Start and end points are relative to the filled shape, so the ramp runs across its
            // whole width; with a Min of 0.2 and a Max of 0.6 the strip is black over the first
            // 20%, blends to Color by 60% and stays Color after that.
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(1, 0);
            brush.GradientStops.Add(new GradientStop(Colors.Black, 0.0));
            brush.GradientStops.Add(new GradientStop(Colors.Black, min));
            brush.GradientStops.Add(new GradientStop(color, max));
            brush.GradientStops.Add(new GradientStop(color, 1.0));
            this.colorTone.Fill = brush;
        }
        private int nDrag; // -1:min, 1:max
        /// <summary>
        /// oxDrag is the pointer X at press time in arrowBase coordinates, and oxValue is the
        /// grabbed arrow's value at that moment; moves measure from this fixed origin.
        /// </summary>
        private double oxDrag;
        private double oxValue;
        void OnArrowBaseMouseDown(System.Object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and release events coming to arrowBase even when the
            // pointer leaves it.
            Mouse.Capture(this.arrowBase);
            this.oxDrag = Mouse.GetPosition(this.arrowBase).X;
            // A press left of the midpoint grabs Min, otherwise Max; with a Min of 0.2 and a Max
            // of 0.6 the midpoint is 0.4, so a press at 100 px on a 400 px strip gives 0.25 and
            // picks Min.
            double ox = (this.Min + this.Max) * 0.5; // 中間点.
            if ((this.oxDrag / this.arrowBase.ActualWidth) < ox)
            {
                this.nDrag = -1;
                this.oxValue = this.Min;
            }
            else
            {
                this.nDrag = +1;
                this.oxValue = this.Max;
            }
        }
        void OnArrowBaseMouseUp(object sender, MouseButtonEventArgs e)
        {
            Mouse.Capture(null);
            this.nDrag = 0;
        }
        void OnArrowBaseMouseMove(System.Object sender, MouseEventArgs e)
        {
            Point pt = Mouse.GetPosition(this.arrowBase);
            double dx = pt.X - this.oxDrag;
            // With an oxValue of 0.2 and a pointer 40 px right of the press point on a 400 px
            // strip, the value is 0.3; it is then clamped to the range 0 to 1.
            double value = this.oxValue + dx / this.arrowBase.ActualWidth;
            if (value < 0.0)
            {
                value = 0.0;
            }
            else if (value > 1.0)
            {
                value = 1.0;
            }
            switch (this.nDrag)
            {
                case -1:
                    // If the dragged Min would reach or pass Max, the two swap: Min takes the old
                    // Max, Max takes the pointer value and the drag continues on Max, so Min never
                    // ends above Max; the +1 case mirrors this.
                    if (value < this.Max)
                    {
                        this.Min = value;
                    }
                    else
                    {
                        this.Min = this.Max;
                        this.Max = value;
                        this.nDrag = +1;
                    }
                    break;
                case +1:
                    if (value > this.Min)
                    {
                        this.Max = value;
                    }
                    else
                    {
                        this.Max = this.Min;
                        this.Min = value;
                        this.nDrag = -1;
                    }
                    break;
            }
            // ContrastChanged is raised on every move while a drag is active, with null arguments,
            // even when the value did not change.
            if (this.nDrag != 0)
            {
                this.ContrastChanged(this, (EventArgs)null);
            }
        }
        /// <summary>
        /// Arrow positions depend on the strip width, so a resize must reposition them.
        /// </summary>
        void OnArrowBaseSizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.UpdateVisual();
        }
    }
}
