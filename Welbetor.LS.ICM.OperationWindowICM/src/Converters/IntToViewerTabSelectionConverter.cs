/*
 * Turns an integer from the target back into a ViewerTabSelection member by checking it against
 * the numeric value of each member in turn.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(int?), typeof(ViewerTabSelection?))]
    public class IntToViewerTabSelectionConverter : IValueConverter
    {
        #region IValueConverter メンバ
        public object ConvertBack(object value,
            Type targetType, object parameter, CultureInfo culture)
        {
            ViewerTabSelection v;

            int i;
            // A null value passes through as null, so a nullable source can be cleared.
            if (value != null)
            {
                // The value must be a boxed int; a long or a string throws on this unboxing.
                i = (int)value;
            }
            else
            {
                return null;
            }

            // The match is by each member's numeric value, not by its position in this chain. Any
            // number that matches none of the nine members, such as -1, falls back to ImageView.
            if (i == (int)ViewerTabSelection.ImageView)
                v = ViewerTabSelection.ImageView;
            else if (i == (int)ViewerTabSelection.ZStack)
                v = ViewerTabSelection.ZStack;
            else if (i == (int)ViewerTabSelection.Channel)
                v = ViewerTabSelection.Channel;
            else if (i == (int)ViewerTabSelection.Area)
                v = ViewerTabSelection.Area;
            else if (i == (int)ViewerTabSelection.WellPlate)
                v = ViewerTabSelection.WellPlate;
            else if (i == (int)ViewerTabSelection.ThreeD)
                v = ViewerTabSelection.ThreeD;
            else if (i == (int)ViewerTabSelection.Thumbnail)
                v = ViewerTabSelection.Thumbnail;
            else if (i == (int)ViewerTabSelection.PastMap)
                v = ViewerTabSelection.PastMap;
            else if (i == (int)ViewerTabSelection.Measurement)
                v = ViewerTabSelection.Measurement;
            else
                v = ViewerTabSelection.ImageView;

            return v;
        }

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }
        #endregion IValueConverter メンバ
    }
}
