/*
 * Keeps a copy of the current culture's date-time format whose long time pattern has lone hour
 * letters doubled; the static constructor builds it once. Also wraps the Windows high-resolution
 * performance counter and its frequency.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 共通ユーティリティ。
  /// </summary>
  public static class Util
  {
    // 時刻表示用の書式情報（時を2桁表示にしたもの）
    private static DateTimeFormatInfo dateTimeFormatInfo;

    [DllImport("Kernel32", EntryPoint = "QueryPerformanceCounter", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool QueryPerformanceCounterNative(ref long lpPerformanceCount);

    [DllImport("Kernel32", EntryPoint = "QueryPerformanceFrequency", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool QueryPerformanceFrequencyNative(ref long lpFrequency);

    static Util()
    {
      // Cloned, so the change below does not touch the culture's own format, which may be
      // read-only.
      dateTimeFormatInfo = (DateTimeFormatInfo)((DateTimeFormatInfo)CultureInfo.CurrentCulture.GetFormat(typeof(DateTimeFormatInfo))).Clone();

      // 1文字の時指定（H, h）を2文字にする。
      StringBuilder builder = new StringBuilder();
      char pending = '\0';
      string pattern = dateTimeFormatInfo.LongTimePattern;
      // A lone H or h is doubled and a pair is kept: "h:mm:ss tt" becomes "hh:mm:ss tt", while
      // "HH:mm:ss" is unchanged.
      for (int i = 0; i < pattern.Length; i++)
      {
        char c = pattern[i];
        if (pending == '\0')
        {
          if (c == 'H' || c == 'h')
          {
            pending = c;
          }
          builder.Append(c);
        }
        else
        {
          if (c != pending)
          {
            builder.Append(pending);
          }
          builder.Append(c);
          pending = '\0';
        }
      }
      dateTimeFormatInfo.LongTimePattern = builder.ToString();
    }

    /// <summary>
    /// 高分解能パフォーマンスカウンタの値を取得する。
    /// </summary>
    public static long QueryPerformanceCounter()
    {
      // long.MinValue is returned unchanged if the native call does not write a value.
      long count = long.MinValue;
      QueryPerformanceCounterNative(ref count);
      return count;
    }

    /// <summary>
    /// 高分解能パフォーマンスカウンタの周波数を取得する。
    /// </summary>
    public static long QueryPerformanceFrequency()
    {
      // Counts per second; dividing a difference of two counter readings by this gives the elapsed
      // seconds.
      long frequency = long.MinValue;
      QueryPerformanceFrequencyNative(ref frequency);
      return frequency;
    }
  }
}
