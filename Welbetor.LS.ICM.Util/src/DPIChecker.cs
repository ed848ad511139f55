/*
 * Reads the screen's horizontal logical DPI through GDI and compares it with 96, the 100% scale.
 */
using System;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 画面の DPI 設定を確かめる
    /// </summary>
    public static class DPIChecker
    {
        private const int LOGPIXELSX = 88;

        /// <summary>アプリケーションが前提とする DPI (100%)</summary>
        private const int ExpectedDpi = 96;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// 画面の DPI が 96 なら true
        /// </summary>
        public static bool CheckSystemDPISetting()
        {
            // GetDC with a zero handle gets the device context of the whole screen, and the
            // finally block releases it even if the query throws. At 125% scaling LOGPIXELSX reads
            // 120, so the check returns false.
            IntPtr hdc = GetDC(IntPtr.Zero);
            try
            {
                return GetDeviceCaps(hdc, LOGPIXELSX) == ExpectedDpi;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }
    }
}
