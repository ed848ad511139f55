using System;
using System.Windows.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    /// Well情報をテキストに変換するコンバータ
    /// </summary>
    [ValueConversion(typeof(Well), typeof(string))]
    public class WellToTextConverter : IValueConverter
    {
        /// <summary>
        /// 行列表記を用いるかどうかのフラグ
        /// true : 行列表記
        /// false: 番号表記
        /// </summary>
        public bool UsesRowColExplession
        {
            get;
            set;
        }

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
        /// 変換後の文字列。ソースが Well でない場合は null を返します。
        /// </returns>
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Any source that is not a Well, including null, yields null, so the bound text shows
            // nothing rather than throwing.
            Well parameterWell = value as Well;
            if (parameterWell == null)
            {
                return null;
            }

            string retStr;
            // The flag is read on every conversion, so changing it only affects values converted
            // afterwards.
            if (UsesRowColExplession)
            {
                retStr = "Row " + parameterWell.Column + ", Col " + parameterWell.Row;
            }
            else
            {
                // Number form, e.g. Number 12 gives "#12".
                retStr = "#" + parameterWell.Number;
            }
            return retStr;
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
            // Only one-way bindings may use this converter; a two-way binding would throw here
            // when the target changes.
            throw new NotSupportedException(Resources.EXEC_WellToText_ConvertBack);
        }
    }
}
