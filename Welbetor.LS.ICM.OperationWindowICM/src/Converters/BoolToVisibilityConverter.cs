/*
 * Turns a bool into a Visibility. Both the bool that counts as visible and the hidden state can be
 * set, so one class serves plain and inverted bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToVisibilityConverter : IValueConverter {

        /// <summary>
        /// 状態によって表示を切り替える
        /// falseが渡されたらCollapsedを渡す
        /// </summary>
        #region public properties variables

        public bool VisibleStateIsTrue { get; set; } = true;

        /// <summary>
        /// Hidden keeps the element's layout space; the default Collapsed frees it.
        /// </summary>
        public Visibility InvisibleState { get; set; } = Visibility.Collapsed;

        #endregion

        #region public methods
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // With VisibleStateIsTrue set to false, true maps to InvisibleState and false maps to
            // Visible.
            return (bool)value == VisibleStateIsTrue ? Visibility.Visible : InvisibleState;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any state other than Visible, Hidden included, reads back as the opposite of
            // VisibleStateIsTrue.
            return (((Visibility)value) == Visibility.Visible) == VisibleStateIsTrue;
        }
        #endregion

    }
}
