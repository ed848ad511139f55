/*
 * Converts a double to a Point with that value as X and zero as Y for WPF bindings, and converts
 * back by taking X. Any other value type fails the cast.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Welbetor.LS.ICM.Utility.WpfControlLibrary
{
    [ValueConversion(typeof(double), typeof(Point))]
    public class DoubleToPoint : IValueConverter
    {
        public object Convert(object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return new Point((double)value, 0);
        }

        public object ConvertBack(object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return ((Point)value).X;
        }
    }
}
