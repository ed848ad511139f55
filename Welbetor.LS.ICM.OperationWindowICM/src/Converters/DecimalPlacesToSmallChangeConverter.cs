/*
 * Turns a count of decimal places into the step size 10 to the power minus that count, for a
 * numeric control's SmallChange; the reverse direction is not supported and throws with a
 * localized message.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using LsRes = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
  [ValueConversion(typeof(int), typeof(double))]
  public class DecimalPlacesToSmallChangeConverter : IValueConverter
  {
    /// <summary>
    /// 小数点以下有効桁数をSmallChange値に変換（1 → 0.1）
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      //int型でないと例外がスローされます。
      var decimalPlaces = (int)value;
      // E.g. 2 gives 0.01, 0 gives 1 and -1 gives 10.
      return Math.Pow(10, -decimalPlaces);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException(LsRes.EXEC_DecimalPlacesToSmallChange_ConvertBack);
    }
  }
}
