/*
 * Maps each flag kind to a relative pack URI for a flag image in the OperationWindowICM assembly's
 * Resources folder. The lookup table is built once per instance in the constructor. Convert is a
 * single dictionary lookup, and converting back throws.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(EFlagKind), typeof(Uri))]
    public class FlagKindToIconUriConverter : IValueConverter
    {
        /// <summary>
        /// Holds exactly four entries, for R, G, B and Y; any other EFlagKind value has no icon.
        /// </summary>
        System.Collections.Generic.Dictionary<EFlagKind, Uri> imgNoDic;

        /// <summary>
        /// Pack URIs of the form /Assembly;component/path; being relative, they are resolved
        /// against the application when an image source loads them.
        /// </summary>
        Uri uriSourceR = new Uri("/OperationWindowICM;component/Resources/FlagRed.png", UriKind.Relative);
        Uri uriSourceG = new Uri("/OperationWindowICM;component/Resources/FlagGreen.png", UriKind.Relative);
        Uri uriSourceB = new Uri("/OperationWindowICM;component/Resources/FlagBlue.png", UriKind.Relative);
        Uri uriSourceY = new Uri("/OperationWindowICM;component/Resources/FlagYellow.png", UriKind.Relative);

        /// <summary>
        ///  インスタンスを初期化します。
        /// </summary>
        public FlagKindToIconUriConverter()
        {
            // Field initializers run before the constructor body, so the four URI fields are
            // already set when the table reads them.
            imgNoDic = new System.Collections.Generic.Dictionary<EFlagKind, Uri>()
        {
           {EFlagKind.R,uriSourceR},
           {EFlagKind.G,uriSourceG},
           {EFlagKind.B,uriSourceB},
           {EFlagKind.Y,uriSourceY}
        };
        }

        /// <summary>
        ///  フラグの種類からアイコンのUriを求めます。
        /// </summary>
        /// <param name="value">EFlagKind</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value throws on this unboxing, and a kind with no entry makes the indexer
            // throw KeyNotFoundException.
            var key = (EFlagKind)value;
            return imgNoDic[key];
        }

        /// <summary>
        /// 利用しません。
        /// Convertで利用している値のみなので、逆変換はできません。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("AreaToTextConverter are not supported two way convesion.");
        }
    }
}
