/*
 * Looks up an Image element in a host UserControl's resources, using the bound string as the
 * resource key. ParentContainer has to be set before the first conversion. Converting back throws.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    /// 倍率名イメージ変換Converterのクラス
    /// </summary>
    [ValueConversion(typeof(string), typeof(Image))]
    public class LensNameToImageConverter : IValueConverter
    {
        /// <summary>
        /// リソース取得領域
        /// </summary>
        private UserControl parentContainer;

        /// <summary>
        /// リソース取得領域
        /// </summary>
        public UserControl ParentContainer
        {
            get
            {
                return parentContainer;
            }

            set
            {
                parentContainer = value;
            }
        }

        /// <summary>
        /// 変換処理
        /// </summary>
        /// <param name="value">変換対象値</param>
        /// <param name="targetType">変換先の型</param>
        /// <param name="parameter">パラメータ</param>
        /// <param name="culture">カルチャ</param>
        /// <returns>変換後の値</returns>
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            string s = (string)value;
            // The indexer searches this control's dictionary and its merged dictionaries, but not
            // parent elements or application resources. A missing key gives null, and the as-cast
            // gives null for a resource that is not an Image. A null ParentContainer throws here.
            Image image = ParentContainer.Resources[s] as Image;
            return image;
        }

        /// <summary>
        /// 反対変換処理
        /// </summary>
        /// <param name="value">変換対象値</param>
        /// <param name="targetType">変換先の型</param>
        /// <param name="parameter">パラメータ</param>
        /// <param name="culture">カルチャ</param>
        /// <returns>変換後の値</returns>
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
