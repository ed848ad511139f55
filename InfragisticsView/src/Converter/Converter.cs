/*
 * Value converters that turn chart and histogram data into tooltip text, axis label text and panel
 * visibility for the Infragistics chart views. Each converter works only in the source-to-target
 * direction, and its ConvertBack throws. The tooltip converters read the hovered point from the
 * chart's DataContext. They return either a caption followed by three spaces and a value, or the
 * converter parameter unchanged when the input doesn't match.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using Infragistics.Controls.Charts;
using System.Windows.Controls;
using Welbetor.LS.ICM.Views.InfragisticsView.Chart;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Converter
{
    /// <summary>
    /// Builds tooltip lines for scatter charts, including the high-density kind, by looking up the
    /// hovered item's value under the axis member names held by the series' view model.
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    public class InfraToolTipConverter : IValueConverter
    {
        public string selectItem;
        #region IValueConverter メンバ

        /// <summary>
        /// チャートのデータコンテキストからツールチップ文字列に変換する。
        /// </summary>
        /// <param name="value">変換元オブジェクト（チャートのDataContext）。</param>
        /// <param name="targetType">変換先の型。（使用しない）</param>
        /// <param name="parameter">変換タイプ（"X" または "Y"）を指定するパラメータ。</param>
        /// <param name="culture">カルチャー情報。（使用しない）</param>
        /// <returns>変換したデータ。</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strParam = parameter as string;
            // Any value that is not a chart DataContext skips the lookup and falls through to the
            // final return of the parameter text.
            if (value is DataContext)
            {
                DataContext data = value as DataContext;
                if(data.Item != null && data.Series != null)
                {
                    // Casts the series to ScatterSeries first and to HighDensityScatterSeries
                    // second, so either kind of scatter series is accepted.
                    Infragistics.Controls.Charts.Series sr = data.Series as ScatterSeries;
                    if (sr == null) sr = data.Series as HighDensityScatterSeries;

                    // The series element's own DataContext supplies the member and caption names
                    // for the X and Y axes.
                    var vm = ((FrameworkElement)sr).DataContext as ChartConponentViewModel;
                    // DataDic is keyed by member name, so the same item can answer for either
                    // axis.
                    var _data = (Welbetor.LS.ICM.Analysis.DBManager.ObjectData)data.Item;
                    // For example, with XCaptionName "Weight" and a stored value of 12.5, the
                    // result is "Weight   12.5". If the key is absent, control falls through and
                    // the parameter is returned.
                    if (strParam == "X" && _data.DataDic.ContainsKey(vm.XMemberName))
                        return vm.XCaptionName + "   " + _data.DataDic[vm.XMemberName].ToString();

                    else if (strParam == "Y" && _data.DataDic.ContainsKey(vm.YMemberName))
                        return vm.YCaptionName + "   " + _data.DataDic[vm.YMemberName].ToString();
                }
            }
            // The fallback returns the parameter itself, for example "X" or "Y", or null when the
            // parameter is not a string.
            return strParam;
        }

        /// <summary>
        /// 逆変換はサポートしない。
        /// </summary>
        /// <param name="value">使用しない。</param>
        /// <param name="targetType">使用しない。</param>
        /// <param name="parameter">使用しない。</param>
        /// <param name="culture">使用しない。</param>
        /// <returns>なし。常に例外を送出する。</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 双方のコンバートは、このコンバータではサポートしていないので、エラーを返す。
            throw new System.InvalidOperationException("EnumToStringConverterは双方のコンバートに対応していません。");
        }

        #endregion
    }


    /// <summary>
    /// Builds tooltip lines for histogram bars from the HistFeature bound to the hovered bar.
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    public class InfraToolTipHistgramConverter : IValueConverter
    {
        public string selectItem;
        #region IValueConverter メンバ

        /// <summary>
        /// ヒストグラムのデータコンテキストからツールチップ文字列に変換する。
        /// </summary>
        /// <param name="value">変換元オブジェクト（チャートのDataContext）。</param>
        /// <param name="targetType">変換先の型。（使用しない）</param>
        /// <param name="parameter">変換タイプ（"X" または "Y"）を指定するパラメータ。</param>
        /// <param name="culture">カルチャー情報。（使用しない）</param>
        /// <returns>変換したデータ。</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strParam = parameter as string;
            if (value is DataContext)
            {
                DataContext data = value as DataContext;
                if (data.Item != null && data.Series != null)
                {
                    // The bar's item is expected to be a HistFeature, which carries both the bin
                    // range and the count.
                    HistFeature hist = data.Item as HistFeature;
                    // For example, with caption "Length", RangeMin 10 and RangeMax 20, the result
                    // is "Length   10 - 20".
                    if (strParam == "X")
                        return hist.XCaptionName+ "   " + hist.RangeMin + " - " + hist.RangeMax;

                    else if (strParam == "Y")
                    {
                        // For example, a bin holding 7 items yields "Count   7".
                        return "Count   " + hist.Count;
                    }
                }
            }
            return strParam;
        }

        /// <summary>
        /// 逆変換はサポートしない。
        /// </summary>
        /// <param name="value">使用しない。</param>
        /// <param name="targetType">使用しない。</param>
        /// <param name="parameter">使用しない。</param>
        /// <param name="culture">使用しない。</param>
        /// <returns>なし。常に例外を送出する。</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 双方のコンバートは、このコンバータではサポートしていないので、エラーを返す。
            throw new System.InvalidOperationException("EnumToStringConverterは双方のコンバートに対応していません。");
        }

        #endregion
    }

    /// <summary>
    /// <para>XAxis.Label変換クラス</para>
    /// <para>用途:</para>
    /// <para class="indent1">ヒストグラム編集画面： Xaxisのラベル中央値の表示非表示でRangeMinを返す。</para>
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    public class CategoryXAxisConverter : IValueConverter
    {
        public string selectItem;
        #region IValueConverter メンバ

        /// <summary>
        /// Shows a bin's RangeMin as the category label only when RangeMiddle lies at neither
        /// AxisMin nor AxisMax. Otherwise it returns an empty string, which leaves the label blank.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            HistFeature item = value as HistFeature;
            // A value that is not a HistFeature also produces the empty label.
            if (item != null && item.AxisMax != item.RangeMiddle && item.AxisMin != item.RangeMiddle)
                return item.RangeMin;
            return "";
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.InvalidOperationException("EnumToStringConverterは双方のコンバートに対応していません。");
        }
        #endregion

    }

    /// <summary>
    /// <para>表示状態変換クラス</para>
    /// <para>用途:</para>
    /// <para>ThumbnailChart</para>
    /// </summary>
    [ValueConversion(typeof(ThumbnailMode), typeof(Visibility))]
    public class ThumbnailChartVisiblityConverter : IValueConverter
    {
        public string selectItem;
        #region IValueConverter メンバ

        public object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // This is an unboxing cast, so the bound value must be a ThumbnailMode.
            ThumbnailMode enumValue = (ThumbnailMode)value;
            string paramString = parameter as string;
            // The parameter lists the modes that show this element, one letter per mode and
            // case-sensitive: S for scatter, H for histogram, P for pie. For example, "SH" makes
            // the element visible for Scatter and Histogram but collapsed for Pie.
            if(enumValue == ThumbnailMode.Scatter&& paramString.Contains("S"))
                return Visibility.Visible;
            if (enumValue == ThumbnailMode.Histogram && paramString.Contains("H"))
                return Visibility.Visible;
            if (enumValue == ThumbnailMode.Pie && paramString.Contains("P"))
                return Visibility.Visible;
            // Collapsed rather than Hidden, so a non-matching element takes up no layout space.
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Visibility cannot be mapped back to a mode, so the binding has to be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.InvalidOperationException("EnumToStringConverterは双方のコンバートに対応していません。");
        }
        #endregion

    }

}
