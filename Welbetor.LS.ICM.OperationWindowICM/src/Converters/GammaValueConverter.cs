using System;
using System.Globalization;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    /// Maps a parameter value between Min and Max to a slider position from 0 to 1 along a gamma
    /// curve: position = ((value - Min) / (Max - Min)) ^ (1 / Gamma). A gamma above 1 gives the low
    /// end of the range more of the slider. The edit controls set Min, Max and Gamma from the
    /// parameter they show.
    /// </summary>
    [ValueConversion(typeof(decimal), typeof(double))]
    public class GammaValueConverter : IValueConverter
    {
        public decimal Min { get; set; } = 0;

        public decimal Max { get; set; } = 1;

        public decimal Gamma { get; set; } = 1;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || Max <= Min)
            {
                return 0d;
            }
            double ratio = (double)((System.Convert.ToDecimal(value, culture) - Min) / (Max - Min));
            ratio = Math.Min(1d, Math.Max(0d, ratio));
            return Math.Pow(ratio, 1d / GammaOrOne());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double position = Math.Min(1d, Math.Max(0d, System.Convert.ToDouble(value, culture)));
            decimal result = Min + (Max - Min) * (decimal)Math.Pow(position, GammaOrOne());
            return System.Convert.ChangeType(result, Nullable.GetUnderlyingType(targetType) ?? targetType, culture);
        }

        private double GammaOrOne()
        {
            return Gamma > 0 ? (double)Gamma : 1d;
        }
    }
}
