/*
 * Detects another running process with the same name as this one and brings its main window
 * forward through user32 calls. FindPrevious picks the earliest-started such process. Exists and
 * ActivatePrevious each search again, so their results can differ if processes start or stop in
 * between.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 同じプログラムが既に動いているかを調べ、動いていればそのウィンドウを前面に出す
    /// </summary>
    public static class PrevProcessInstance
    {
        /// <summary>
        /// ShowWindowAsync posts the show command to the target window's thread instead of waiting
        /// for it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// 自分以外で同じ名前のプロセス(先に起動したもの)
        /// </summary>
        private static Process FindPrevious()
        {
            // The process name is the executable name without its extension, so any program with
            // the same file name matches.
            var current = Process.GetCurrentProcess();
            return Process.GetProcessesByName(current.ProcessName)
                .Where(p => p.Id != current.Id)
                .OrderBy(p => p.StartTime)
                .FirstOrDefault();
        }

        /// <summary>
        /// 同じプログラムが既に起動しているか
        /// </summary>
        public static bool Exists()
        {
            return FindPrevious() != null;
        }

        /// <summary>
        /// 先に起動したプログラムのメインウィンドウを表示して前面に出す
        /// </summary>
        /// <param name="showCommand">ShowWindow の表示方法(1: 通常の表示、9: 元のサイズに戻す)</param>
        public static void ActivatePrevious(int showCommand = 9)
        {
            var previous = FindPrevious();
            // MainWindowHandle is zero when the process has no main window, and then nothing is
            // done.
            if (previous == null || previous.MainWindowHandle == IntPtr.Zero)
            {
                return;
            }
            // The default of 9 restores a minimized window before it is brought to the front.
            ShowWindowAsync(previous.MainWindowHandle, showCommand);
            // The return values are not checked; Windows can decline a foreground change.
            SetForegroundWindow(previous.MainWindowHandle);
        }
    }
}
