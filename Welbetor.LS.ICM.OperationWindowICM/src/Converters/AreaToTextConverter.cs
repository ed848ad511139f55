using System;
using System.Windows.Data;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    /// Area情報をテキストに変換するコンバータ
    /// </summary>
    [ValueConversion(typeof(Area), typeof(string))]
    public class AreaToTextConverter : IValueConverter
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
        /// 変換後の文字列。ソースが Area でない場合は null を返します。
        /// </returns>
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            Area parameterArea = value as Area;
            if (parameterArea == null)
            {
                // Null for non-Area sources keeps the binding quiet instead of failing on a wrong
                // type.
                return null;
            }

            // Example: UniqueID 3 and Label "Top" give "Area 3 [Top]"; a null Label concatenates
            // as empty, giving "Area 3 []".
            return "Area " + parameterArea.UniqueID + " [" + parameterArea.Label + "]";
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
            // One-way only; a two-way binding would throw here.
            throw new NotSupportedException(Resources.EXEC_WellToText_Area_ConvertBack);
        }
    }
}
