using System;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(TimeSpan), typeof(double))]
    public class TimeSpanToMilliSecDoubleConverter : IValueConverter
    {
        /// <summary>
        /// TimeSpanのmsを返します。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Rounds to whole milliseconds with banker's rounding, as in the decimal converter, and
            // gives the double that ConvertBack takes.
            return (double)(int)(Math.Round(((TimeSpan)value).TotalMilliseconds, 0));
        }

        /// <summary>
        /// TimeSpanを返します。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed double exactly; a boxed int or decimal throws
            // InvalidCastException.
            return TimeSpan.FromMilliseconds((double)value);

        }
    }
}
