/*
 * Shows a decimal with at most DecimalPlace fraction digits and a placeholder when there is no
 * decimal. It parses edited text back to a decimal and leaves the source unchanged when parsing
 * fails.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(decimal), typeof(string))]
    public class DecimalToStringConverter : IValueConverter
    {
        private string naString = "-.-";
        public string NAString {
            get { return naString; }
            set { naString = value; }
        }
        private int decimalPlace = 1;
        public int DecimalPlace
        {
            get { return decimalPlace; }
            set { decimalPlace = value; }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed decimal passes, so an int or a double is shown as NAString as well.
            if (value == null || !(value is decimal))
                return NAString;
            var result = (decimal)value;
            // Each place adds one optional digit. DecimalPlace 2 gives "#0.##", so 3.456 shows as
            // "3.46" and 3 shows as "3" with no padded zeros. A value of 0 gives a whole number,
            // and a negative value makes Repeat throw.
            var list = Enumerable.Repeat("#", DecimalPlace).ToList();
            string precision = "";
            list.ForEach(s => precision += s );
            return result.ToString("#0." + precision);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // TryParse below uses the thread's current culture, not the culture argument.
            string s = (string)value;
            decimal d;
            // If parsing fails, the source keeps its current value.
            if (!decimal.TryParse(s, out d))
                return Binding.DoNothing;
            return d;
        }
    }
}
