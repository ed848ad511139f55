using System;
using System.Windows.Data;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Primitive;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    /// Special Area ViewModel情報をテキストに変換するコンバータ
    /// </summary>
    [ValueConversion(typeof(AreaViewModel), typeof(string))]
    public class SpecialAreaViewModelToTextConverter : IValueConverter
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
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Other types, including null, return null and leave the text empty.
            if (!(value is AreaViewModel) && !(value is AliasObject<AreaViewModel>))
            {
                return null;
            }
            AreaViewModel parameterArea = value as AreaViewModel ?? ((AliasObject<AreaViewModel>)value).Target;
            // Only areas whose sub item has a Source get a label; without one, or when an alias has
            // no current area, the result is null.
            if (parameterArea?.SubItemViewModel == null || parameterArea.SubItemViewModel.Source == null)
            {
                return null;
            }
            else
            {
                // "Special " plus " " leaves two spaces before the number. Example: ListNumber 4
                // gives "Special  4".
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
