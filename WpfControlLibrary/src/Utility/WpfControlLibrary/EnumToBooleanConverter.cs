/*
 * Binds radio buttons to an enum property. Each button's ConverterParameter names one member,
 * Convert checks the button matching the value, and checking a button sets that member.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Welbetor.LS.ICM.Utility.WpfControlLibrary
{
    /// <summary>
    /// <para>列挙値とラジオボタンの変換クラス</para>
    /// <para>用途:</para>
    /// <para>ThumbnailChart、調整ツールのカメラ画面： パラメータの名前の値のときチェックし、チェックされたらその値にする。</para>
    /// </summary>
    [ValueConversion(typeof(Enum), typeof(bool))]
    public class EnumToBooleanConverter : IValueConverter
    {
        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching compares the enum's exact, case-sensitive name, so a misspelt parameter
            // leaves the button unchecked.
            return value != null && value.ToString() == (string)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // チェックが外れたときは値を変えない。
            return (bool)value ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
        }
        #endregion
    }
}
