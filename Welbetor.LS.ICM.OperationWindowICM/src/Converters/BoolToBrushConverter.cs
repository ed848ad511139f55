/*
 * Maps a boolean selection flag to one of two brushes held by the converter instance. Every call
 * on the same instance returns one of these same two brush objects, not a new brush. Converting
 * back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(Brush), typeof(bool))]
    public class BoolToBrushConverter : IValueConverter
    {
        /// <summary>インスタンスを初期化します</summary>
        public BoolToBrushConverter()
        {
        }

        /// <summary>
        /// Alpha 128 makes the selected brush about half opaque, so whatever lies beneath still
        /// shows through the highlight.
        /// </summary>
        private SolidColorBrush modeSelect = new SolidColorBrush(Color.FromArgb(128, 96, 160, 64));
        /// <summary>
        /// Alpha 0 makes this brush fully transparent, so an unselected element shows no highlight
        /// yet still gets a non-null brush.
        /// </summary>
        private SolidColorBrush modeNotSelect = new SolidColorBrush(Color.FromArgb(0, 0xff, 0xff, 0xff));

        #region IValueConverter メンバ

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException("EnumToStringConverterは双方のコンバートに対応していません。");
        }

        /// <summary>
        /// 選択状態に応じたブラシを戻す。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // The value is unboxed straight to bool, so a null or non-bool value throws instead of
            // picking a brush.
            if ((bool)value)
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
