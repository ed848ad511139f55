/*
 * Scales a value by powers of 1000 and returns the scaled number as text together with its byte
 * unit.
 */
using System;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// バイト数などの値を SI 接頭辞付きの表示にする
    /// </summary>
    public static class SIValue
    {
        private static readonly string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// 値を 1000 ごとに接頭辞を上げた数と単位にする(例: 1,500,000,000 は ("1.5", "GB")、小数は 2 桁まで)
        /// </summary>
        public static Tuple<string, string> GetFormedText(double value)
        {
            int index = 0;
            // Math.Abs lets negative values scale too. Scaling stops at PB, so 2e18 gives ("2000",
            // "PB").
            while (Math.Abs(value) >= 1000 && index < units.Length - 1)
            {
                value /= 1000;
                index++;
            }
            // "0.##" rounds to at most two decimals and drops trailing zeros, so 1,234,567 gives
            // "1.23" and "MB". The current culture chooses the decimal separator.
            return Tuple.Create(value.ToString("0.##"), units[index]);
        }
    }
}
