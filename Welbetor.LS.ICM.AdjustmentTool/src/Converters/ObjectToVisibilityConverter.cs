/*
 * A WPF binding converter that shows an element when the bound value is non-null and otherwise
 * returns InvisibleState.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Welbetor.LS.ICM.AdjustmentTool.Converters
{
    [ValueConversion(typeof(object), typeof(Visibility))]
    public class ObjectToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Hidden keeps the element's layout space and Collapsed gives it up, so this field decides
        /// which of the two the null case uses.
        /// </summary>
        private Visibility invisibleState = Visibility.Collapsed;

        public Visibility InvisibleState
        {
            get { return invisibleState; }
            set { invisibleState = value; }
        }

        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value != null ? Visibility.Visible : InvisibleState;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: converting back always yields null.
            return null;
        }

        #endregion
    }
}
