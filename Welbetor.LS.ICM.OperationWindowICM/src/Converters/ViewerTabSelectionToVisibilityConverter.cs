/*
 * Makes an element visible only while the bound ViewerTabSelection equals the member named by the
 * converter parameter. Going back, it writes that member when the element is Visible and null
 * otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(Visibility), typeof(ViewerTabSelection))]
    public class ViewerTabSelectionToVisibilityConverter : IValueConverter
    { 
        #region IValueConverter メンバ
        /// <summary>
        /// 逆変換処理
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((Visibility)value == Visibility.Visible)
            {
                // ToString accepts either the member name or the enum value itself; a name that is
                // not a member throws ArgumentException, and a null parameter throws.
                ViewerTabSelection en = (ViewerTabSelection)Enum.Parse(typeof(ViewerTabSelection), parameter.ToString());
                
                return en;
            }
            else
            {
                return null;
            }
            
        }

        /// <summary>
        /// 渡されたタブがパラメータと一致する場合にVisibleを戻す。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is parsed again on each call. Collapsed rather than Hidden is
            // returned, so a non-matching element takes no layout space.
            if (((ViewerTabSelection)value) == (ViewerTabSelection)Enum.Parse(typeof(ViewerTabSelection), parameter.ToString()))
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }
        #endregion
    }

}
