using System;
using System.Windows.Data;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Primitive;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    /// Special Well ViewModel情報をテキストに変換するコンバータ
    /// </summary>
    [ValueConversion(typeof(WellBtnViewModel), typeof(string))]
    public class SpecialWellViewModelToTextConverter : IValueConverter
    {
        /// <summary>
        /// 変換を行うメソッド
        /// </summary>
        /// <param name="value">変換を行うソース</param>
        /// <param name="targetType">
        /// 未使用
        /// </param>
        /// <param name="parameter">
        /// 未使用
        /// </param>
        /// <param name="culture">
        /// 未使用
        /// </param>
        /// <returns>
        /// 変換後の文字列。ソースが対象外の型、またはサブアイテムが無い場合は null を返します。
        /// </returns>
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Other types, including null, return null and leave the text empty.
            if (!(value is WellBtnViewModel) && !(value is AliasObject<WellBtnViewModel>))
            {
                return null;
            }
            WellBtnViewModel parameterArea = value as WellBtnViewModel ?? ((AliasObject<WellBtnViewModel>)value).Target;
            // Only wells whose sub item has a Source get a label; otherwise, or when an alias has
            // no current well, the result is null.
            if (parameterArea?.SubItemViewModel == null || parameterArea.SubItemViewModel.Source == null)
            {
                return null;
            }
            else
            {
                // The two joined pieces leave two spaces before the number. Example: ListNumber 7
                // gives "Special  7".
                return "Special " + " " + parameterArea.SubItemViewModel.ListNumber;
            }
        }
        /// <summary>
        /// 逆変換を行うメソッド
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only; writing back from the target throws.
            throw new NotSupportedException(Resources.EXEC_WellToText_Area_ConvertBack);
        }
    }
}
