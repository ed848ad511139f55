using System;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(TimeSpan), typeof(decimal))]
    public class TimeSpanToMilliSecDecimalConverter : IValueConverter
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
            // Math.Round uses banker's rounding: 2.5 ms gives 2 and 3.5 ms gives 4. The int cast
            // limits the range to int.MaxValue ms, about 24.8 days.
            return (decimal)(int)(Math.Round(((TimeSpan)value).TotalMilliseconds, 0));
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
            // The value must be a boxed decimal; any other numeric type throws on the unboxing.
            return TimeSpan.FromMilliseconds((double)((decimal)value));

        }
    }
}
