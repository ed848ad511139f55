/*
 * Shows a nullable double as text, with "----" when it has no value, and uses the binding
 * parameter as the number format. Edited text is parsed back to a double, or to null when parsing
 * fails.
 */
using System;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    ///  double?型をString型に変換するコンバータです。
    /// </summary>
    [ValueConversion(typeof(string), typeof(double?))]
    public class DoubleNullToStringConverter : IValueConverter
    {
        public object ConvertBack(object value,
            Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = (string)value;
            try
            {
                return double.Parse(s);
            }
            catch
            {
                // Any parse failure, empty or null text included, writes null to the source.
                return null;
            }
        }

        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            string rtString;
            var doubleNull = (double?)value;
            if (!doubleNull.HasValue)
            {
                rtString = "----";
            }
            else
            {
                // A null parameter gives the default number format; a parameter that is not a
                // string makes this cast throw.
                string param = (string)parameter;
                rtString = doubleNull.Value.ToString(param);
            }
            return rtString;
        }
    }
}
