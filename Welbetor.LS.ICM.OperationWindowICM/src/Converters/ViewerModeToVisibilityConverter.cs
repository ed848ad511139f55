/*
 * Shows an element when the bound ViewerMode is one of the modes passed as the converter
 * parameter. The parameter must be an IEnumerable<ViewerMode>, not a string. An empty collection
 * hides the element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(Visibility), typeof(ViewerMode))]
    public class ViewerModeToVisibilityConverter : IValueConverter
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
                // A Visible target writes back the first mode in the parameter collection. An
                // empty collection makes First throw, and any other visibility writes null.
                var enumList = parameter as IEnumerable<ViewerMode> ;

                return enumList.First();
            }
            else
            {
                return null;
            }
            
        }

        /// <summary>
        /// 渡されたモードがパラメータのいずれかと一致する場合にVisibleを戻す。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var v = (ViewerMode)value;
            // The as-cast gives null for a parameter of any other type, and the foreach then
            // throws. The scan stops at the first equal mode.
            foreach (var e in parameter as IEnumerable<ViewerMode>)
            {
                if (e == v)
                    return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }
        #endregion
    }

}
