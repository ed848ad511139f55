using System;
using System.Windows.Data;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Primitive;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    /// Area ViewModel情報をテキストに変換するコンバータ
    /// </summary>
    [ValueConversion(typeof(AreaViewModel), typeof(string))]
    public class AreaViewModelToTextConverter : IValueConverter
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
        /// 変換後の文字列。ソースが対象外の型の場合は null を返します。
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Sources of any other type, including null, return null so nothing is displayed.
            if (!(value is AreaViewModel) && !(value is AliasObject<AreaViewModel>))
            {
                return null;
            }
            AreaViewModel parameterArea = value as AreaViewModel ?? ((AliasObject<AreaViewModel>)value).Target;            

            // The leading and middle double spaces are part of the display text. Example:
            // StartNumber 2 and Label "Edge" give "  Field 2  Edge".
            return "  Field " + parameterArea.StartNumber + "  " + parameterArea.Area.Label;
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
