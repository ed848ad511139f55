/*
 * Turns time spans into short text. TimeSpanToTextConverter shows either the two largest units or,
 * with IsSingleUnit, one fractional value in the largest unit. Its static Convert is also used by
 * IntToTimeTextConverter, which first turns an int count of seconds, scaled by ShiftValue, into a
 * span. TimeSpanToSecConverter stands apart and rounds a span to whole seconds as a decimal and
 * back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
    [ValueConversion(typeof(TimeSpan), typeof(string))]
    public class TimeSpanToTextConverter : IValueConverter
    {

        /// <summary>true なら最も大きい単位一つで表す(例: 1日12時間は "1.5" + 単位)</summary>
        public bool IsSingleUnit { get; set; }

        /// <summary>単位一つで表すときの日、時間、分の数値書式</summary>
        public string DayStringFormat { get; set; } = "0.#";
        /// <summary>
        /// Format for TotalHours when hours is the largest unit; 1 h 20 min is 1.333 h and shows as
        /// "1.3".
        /// </summary>
        public string HourStringFormat { get; set; } = "0.#";
        /// <summary>
        /// Format for TotalMinutes in single-unit mode; the seconds branch always uses "0.#"
        /// instead of a property.
        /// </summary>
        public string MinStringFormat { get; set; } = "0.#";

        /// <summary>単位一つで表すときに単位の前後に付ける文字列</summary>
        public string UnitPrefix { get; set; } = string.Empty;
        /// <summary>
        /// Goes after the unit name. With UnitPrefix " " and UnitSuffix left empty, 90 seconds
        /// reads "1.5 min".
        /// </summary>
        public string UnitSuffix { get; set; } = string.Empty;

        #region IValueConverter メンバ

        /// <summary>
        /// The value is cast straight to TimeSpan, so null throws. IsSingleUnit chooses between the
        /// static two-unit form and the instance single-unit form.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return IsSingleUnit ? ConvertSingleUnit((TimeSpan)value) : Convert((TimeSpan)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException("TimeSpanToTextConverterは双方のコンバートに対応していません。");
        }
        #endregion

        /// <summary>
        /// Chooses the largest unit that holds at least one whole part. The day and hour cases show
        /// two whole components and drop the rest: 1 day 5 h 30 min gives "1day 5h", and 2 h 45 min
        /// gives "2h 45m". Smaller spans show a fraction: 90 s gives "1.5min", 1.5 s gives "1.5sec"
        /// and 250 ms gives "250ms".
        /// </summary>
        public static string Convert(TimeSpan t)
        {
            string s = "0 min";
            // Each test truncates toward zero. A negative span therefore fails all of them and
            // shows only its milliseconds part, so -1.5 s gives "-500ms".
            if ((int)t.TotalDays > 0)
            {
                s = t.Days + "day " + t.Hours + "h";
            }
            else if ((int)t.TotalHours > 0)
            {
                s = t.Hours + "h " + t.Minutes + "m";
            }
            else if ((int)t.TotalMinutes > 0)
            {
                s = t.TotalMinutes.ToString("0.#") + "min";
            }
            else if ((int)t.TotalSeconds > 0)
            {
                s = t.TotalSeconds.ToString("0.#") + "sec";
            }
            else
            {
                // Milliseconds is the 0 to 999 component, and here it covers the whole span
                // because the span is under one second.
                s = t.Milliseconds + "ms";
            }
            return s;
        }

        /// <summary>
        /// Shows the span in its largest whole unit, with the fraction in that unit's format. With
        /// UnitPrefix " [" and UnitSuffix "]", 36 h gives "1.5 [day]".
        /// </summary>
        private string ConvertSingleUnit(TimeSpan t)
        {
            // Uses the same cut-offs as the static form but keeps the fraction: 36 h has TotalDays
            // 1.5 and is shown in days.
            if ((int)t.TotalDays > 0)
            {
                return t.TotalDays.ToString(DayStringFormat) + UnitPrefix + "day" + UnitSuffix;
            }
            if ((int)t.TotalHours > 0)
            {
                return t.TotalHours.ToString(HourStringFormat) + UnitPrefix + "h" + UnitSuffix;
            }
            if ((int)t.TotalMinutes > 0)
            {
                return t.TotalMinutes.ToString(MinStringFormat) + UnitPrefix + "min" + UnitSuffix;
            }
            if ((int)t.TotalSeconds > 0)
            {
                return t.TotalSeconds.ToString("0.#") + UnitPrefix + "sec" + UnitSuffix;
            }
            // Below one second only the whole milliseconds are shown, so the prefix, "ms" and the
            // suffix follow an integer.
            return t.Milliseconds + UnitPrefix + "ms" + UnitSuffix;
        }
    }

    /// <summary>
    /// 秒を時間を表す文字列に変換する。
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class IntToTimeTextConverter : IValueConverter
    {
        /// <summary>数値をドット表示している時の変換値</summary>
        private double shiftValue = 1;

        /// <summary>数値をドット表示している時の変換値を取得、変更します。</summary>
        public double ShiftValue
        {
            get { return this.shiftValue; }
            set { this.shiftValue = value; }
        }

        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One second is 10,000,000 ticks, since a TimeSpan tick is 100 ns.
            long seconds = 10_000_000;
            var val = (int)value;
            // ShiftValue scales the count, so with ShiftValue 0.1 a value of 15 becomes 15,000,000
            // ticks, which is 1.5 s and shows as "1.5sec". The int is widened to long before the
            // multiply, and the double product is then truncated to whole ticks.
            return TimeSpanToTextConverter.Convert(new TimeSpan((long)(val * seconds * (this.ShiftValue))));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException("TimeSpanToTextConverterは双方のコンバートに対応していません。");
        }
        #endregion
    }

    [ValueConversion(typeof(TimeSpan), typeof(decimal))]
    public class TimeSpanToSecConverter : IValueConverter
    {
        /// <summary>
        /// TimeSpanの秒を返します。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Math.Round with no mode rounds half to even, so 2.5 s gives 2 and 3.5 s gives 4.
            return (decimal)(int)(Math.Round(((TimeSpan)value).TotalSeconds, 0));
        }

        /// <summary>
        /// TimeSpanを返します。
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Fractional seconds are kept, so 1.5 gives a 1.5 s span, which Convert would then
            // show as 2.
            return TimeSpan.FromSeconds((double)((decimal)value));

        }
    }
}
