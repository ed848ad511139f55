using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welbetor.LS.ICM.Utility.WpfControlLibrary
{
    /// <summary>
    /// Number entry box. The text is read into Value on Enter or when focus leaves; the Up and Down
    /// keys step the value by one unit of the last decimal place. Value binds two-way by default,
    /// and ValueChanged is raised whenever it changes.
    /// </summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((NumericUpDown)d).OnValueChanged()));

        private int decimalPlaces;

        public NumericUpDown()
        {
            this.ShowValue();
        }

        public event EventHandler ValueChanged;

        public double Value
        {
            get => (double)this.GetValue(ValueProperty);
            set => this.SetValue(ValueProperty, value);
        }

        /// <summary>Digits shown after the decimal point.</summary>
        public int DecimalPlaces
        {
            get => this.decimalPlaces;
            set
            {
                this.decimalPlaces = value;
                this.ShowValue();
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            this.ReadText();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            double step = Math.Pow(10, -this.DecimalPlaces);
            if (e.Key == Key.Enter)
            {
                this.ReadText();
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                this.ReadText();
                this.Value += e.Key == Key.Up ? step : -step;
                e.Handled = true;
            }
        }

        private void OnValueChanged()
        {
            this.ShowValue();
            this.ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Takes a number typed into the box as the value; other text is replaced by the value.</summary>
        private void ReadText()
        {
            if (double.TryParse(this.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
            {
                this.Value = value;
            }

            this.ShowValue();
        }

        private void ShowValue()
        {
            this.Text = this.Value.ToString("F" + this.DecimalPlaces, CultureInfo.CurrentCulture);
        }
    }
}
