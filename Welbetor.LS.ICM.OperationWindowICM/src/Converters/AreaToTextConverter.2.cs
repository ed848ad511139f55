/*
 * Formats an Area as display text for one-way bindings; converting text back throws.
 */
using System;
using System.Windows.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(Area), typeof(string))]
    public class AreaToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Null fails this type test too, so null in gives null out rather than an exception.
            if ((value is Area) == false)
                return null;
            var area = value as Area;

            // For an Area with UniqueID 3 and Label "Left" this gives "Area 3 [Left]".
            string s = "Area " + area.UniqueID + " [" + area.Label + "]";

            return s;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("AreaToTextConverter are not supported two way convesion.");
        }

    }
}
