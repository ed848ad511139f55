/*
 * Highlights the element whose MapMode, named by the converter parameter, equals the bound mode.
 * It returns a half-opaque brush on a match and a transparent brush otherwise, and both brushes
 * are shared across calls on the instance.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Welbetor.LS.ICM.OperationWindowICM.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(Brush), typeof(MapMode))]
    public class MapModeToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Alpha 128 makes the highlight about half opaque.
        /// </summary>
        private SolidColorBrush modeSelect = new SolidColorBrush(Color.FromArgb(128, 96, 160, 64));
        /// <summary>
        /// Alpha 0 makes the non-selected brush fully transparent while keeping it non-null.
        /// </summary>
        private SolidColorBrush modeNotSelect = new SolidColorBrush(Color.FromArgb(0, 0xff, 0xff, 0xff));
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
            if ((System.Windows.Visibility)value == System.Windows.Visibility.Visible)
            {
                MapMode en = (MapMode)Enum.Parse(typeof(MapMode), parameter.ToString());

                return en;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// 渡されたモードがパラメータと一致する場合に選択色のブラシを戻す。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is parsed again on each call. ToString lets either a MapMode value or
            // its name be passed; a null parameter or a name that is not a member throws.
            if (((MapMode)value) == (MapMode)Enum.Parse(typeof(MapMode), parameter.ToString()))
            {
                return modeSelect;
            }
            else
            {
                return modeNotSelect;
            }
        }
        #endregion
    }
}
