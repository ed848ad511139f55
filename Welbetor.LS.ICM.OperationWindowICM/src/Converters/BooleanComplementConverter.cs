/*
 * Flips a bound bool in both directions, so the target shows and writes back the opposite of the
 * source value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
  [ValueConversion(typeof(bool), typeof(bool))]
  public class BooleanComplementConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // A null or non-bool value makes the unboxing cast throw.
      return !(bool)value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return !(bool)value;
    }
  }
}
