/*
 * Formats a Well as display text, either as a row and column pair or as "#" followed by its
 * number, chosen by UsesRowColExplession. Values that are not a Well give null, and converting
 * back throws.
 */
using System;
using System.Windows.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(Well), typeof(string))]
    public class WellToTextConverter : IValueConverter
    {
        /// <summary>
        /// False by default, so the "#" number form is used unless this is set.
        /// </summary>
        public bool UsesRowColExplession { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((value is Well) == false)
                return null;
            var well = value as Well;

            string s;

            if (UsesRowColExplession)
            {
                s = "Row " + well.Column.ToString() + ", Col " + well.Row.ToString();
            }
            else
            {
                // For well number 12 this gives "#12".
                s = "#" + well.Number.ToString();
            }

            return s;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("WellToTextConverter are not supported two way convesion.");
        }
    }
}
