/*
 * Turns a wavelength number into a SolidColorBrush whose color comes from
 * WaveLengthToColor.GetColorFromWavelength, with white when the value is zero.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(int), typeof(Color))]
    public class WavelengthToColorConverter : IValueConverter
    {
        
        public object Convert(object value, Type targetType,
                    object parameter, System.Globalization.CultureInfo culture)
        {
            var n = (int)value;
            // Zero returns the shared, frozen Brushes.White without asking for a color.
            if (n == 0)
            {
                return Brushes.White;
            }
            return new SolidColorBrush(WaveLengthToColor.GetColorFromWavelength(n));
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            return 0;
        }
    }
}
