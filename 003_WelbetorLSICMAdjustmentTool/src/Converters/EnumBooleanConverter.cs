using System;
using System.Windows.Data;

namespace Welbetor.LS.ICM.AdjustmentTool.Converters
{
    /// <summary>
    /// Checks a radio button when the bound enum value is the member named by the parameter;
    /// checking it sets that member, unchecking leaves the value as it is.
    /// </summary>
    [ValueConversion(typeof(Enum), typeof(bool))]
    public class EnumBooleanConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value != null && value.ToString() == (string)parameter;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
        }

        #endregion
    }
}
