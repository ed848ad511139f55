/*
 * A WPF binding converter that turns a bool into a Visibility. VisibleStateIsTrue picks which bool
 * value means shown, and InvisibleState picks Collapsed or Hidden for the other value.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Welbetor.LS.ICM.AdjustmentTool.Converters
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToVisibilityConverter : IValueConverter
    {
        private bool visibleStateIsTrue = true;
        private Visibility invisibleState = Visibility.Collapsed;

        public bool VisibleStateIsTrue
        {
            get { return visibleStateIsTrue; }
            set { visibleStateIsTrue = value; }
        }

        public Visibility InvisibleState
        {
            get { return invisibleState; }
            set { invisibleState = value; }
        }

        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visible when the value equals VisibleStateIsTrue. For example, with
            // VisibleStateIsTrue set to false, false gives Visible and true gives InvisibleState.
            // A value that is not a bool throws on the cast.
            return (((bool)value == VisibleStateIsTrue) ? Visibility.Visible : InvisibleState);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only Visible counts as shown, so Hidden and Collapsed both map back to the opposite
            // of VisibleStateIsTrue.
            return (((Visibility)value == Visibility.Visible) == VisibleStateIsTrue);
        }

        #endregion
    }

}
