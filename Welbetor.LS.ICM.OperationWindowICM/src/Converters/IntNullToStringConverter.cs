/*
 * Shows a nullable int as text, with "----" when it has no value. It parses edited text back to an
 * int, or to null when the text is not a whole number.
 */
using System;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    ///  int?型をString型に変換するコンバータです。
    /// </summary>
    [ValueConversion(typeof(string), typeof(int?))]
    public class IntNullToStringConverter : IValueConverter
    {
        public object ConvertBack(object value,
                    Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = (string)value;
            try
            {
                return int.Parse(s);
            }
            catch
            {
                // Failures of int.Parse on empty or null text, letters, decimals such as "1.5", or
                // numbers beyond the Int32 range all end here as null.
                return null;
            }
        }

        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            string rtString;
            var nullInt = (int?)value;
            if (!nullInt.HasValue)
            {
                rtString = "----";
            }
            else
            {
                // Uses the default integer format, so 12345 shows as "12345" with no group
                // separators.
                rtString = nullInt.ToString();
            }
            return rtString;
        }
    }
}
