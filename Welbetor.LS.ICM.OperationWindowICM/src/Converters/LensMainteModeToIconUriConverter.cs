/*
 * Maps a lens maintenance mode to the relative pack URI of its icon image for WPF bindings. The
 * constructor fills a dictionary from three URI fields, one per mode, and Convert looks up the
 * bound value in it. ConvertBack is not supported and throws.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows.Controls;
using System.Globalization;
using Welbetor.LS.ICM.LocalizeResource.Properties;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    /// <summary>
    /// レンズメンテナンス状態をアイコン画像ファイルパスに変換するクラス
    /// </summary>
    [ValueConversion(typeof(ELensMainteMode), typeof(Uri))]
    public class LensMainteModeToIconUriConverter : IValueConverter
    {
        /// <summary>
        /// レンズメンテナンス状態からアイコン画像ファイルパスへの辞書
        /// </summary>
        Dictionary<ELensMainteMode, Uri> imgNoDic;


        /// <summary>
        /// Relative pack URIs of the form /assembly;component/path point to images compiled as
        /// resources into the OperationWindowICM assembly. Field initializers run before the
        /// constructor body, so these are already set when the dictionary is built.
        /// </summary>
        Uri uriSourceMaintenance = new Uri("/OperationWindowICM;component/Resources/LensMaintenance.png", UriKind.Relative);
        Uri uriSourceOilDrop = new Uri("/OperationWindowICM;component/Resources/LensOilDrop.png", UriKind.Relative);
        Uri uriSourceOilWipe = new Uri("/OperationWindowICM;component/Resources/LensOilWipe.png", UriKind.Relative);

        /// <summary>
        /// レンズメンテナンス状態に対応した画像ファイルパスの辞書を初期化する
        /// </summary>
        public LensMainteModeToIconUriConverter()
        {
            imgNoDic = new Dictionary<ELensMainteMode, Uri>()
            {
               { ELensMainteMode.Maintenance, uriSourceMaintenance },
               { ELensMainteMode.OilDrop, uriSourceOilDrop },
               { ELensMainteMode.OilWipe, uriSourceOilWipe },
            };
        }

        /// <summary>
        /// レンズメンテナンス状態を画像ファイルパスに変換する
        /// </summary>
        /// <param name="value">レンズメンテナンス状態</param>
        /// <param name="targetType">変換先の型</param>
        /// <param name="parameter">コンバーターパラメータ</param>
        /// <param name="culture">言語情報</param>
        /// <returns>画像ファイルパス</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing throws for null or for a value of another type, and a mode missing from the
            // dictionary makes the indexer throw KeyNotFoundException. Bindings must therefore
            // supply one of the three mapped modes.
            ELensMainteMode lensMainteMode = (ELensMainteMode)value;

            return imgNoDic[lensMainteMode];
        }

        /// <summary>
        /// 逆変換は未実装
        /// </summary>
        /// <param name="value">コンバータソース値</param>
        /// <param name="targetType">変換先の型</param>
        /// <param name="parameter">コンバーターパラメータ</param>
        /// <param name="culture">言語情報</param>
        /// <returns>なし</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException(Resources.EXEC_LensMaintenanceWindow_ConvertBack);
        }
    }
}
