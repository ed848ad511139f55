/*
 * Turns a WPF window's title-bar minimize and close buttons on or off through Win32 calls on its
 * native handle. The minimize box is set by editing the window style bits, and the close box by
 * graying the system menu's Close command. Both methods quietly do nothing while the window has no
 * handle yet.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// WPF ウィンドウのタイトルバーのボタン(最小化・閉じる)の有効/無効を切り替える。
    /// ウィンドウのハンドルができてから(OnSourceInitialized 以降)呼ぶ。
    /// </summary>
    public static class WpfWindowStyleUtil
    {
        /// <summary>
        /// GWL_STYLE selects the window style for Get/SetWindowLong, and WS_MINIMIZEBOX is the
        /// minimize-button bit within it.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_ENABLED = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// 最小化ボタンを有効/無効にする(ウィンドウスタイルの WS_MINIMIZEBOX)
        /// </summary>
        public static void SetMinimizeBoxEnable(Window window, bool isEnabled)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            int style = GetWindowLong(handle, GWL_STYLE);
            // Only the minimize bit changes; turning it off clears 0x00020000 and keeps every
            // other style bit as read.
            style = isEnabled ? (style | WS_MINIMIZEBOX) : (style & ~WS_MINIMIZEBOX);
            SetWindowLong(handle, GWL_STYLE, style);
        }

        /// <summary>
        /// 閉じるボタンを有効/無効にする(システムメニューの「閉じる」)
        /// </summary>
        public static void SetCloseBoxEnable(Window window, bool isEnabled)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            // With bRevert false, GetSystemMenu returns the window's own copy of the system menu
            // for editing, instead of resetting it.
            IntPtr menu = GetSystemMenu(handle, false);
            if (menu != IntPtr.Zero)
            {
                // MF_BYCOMMAND makes SC_CLOSE be read as a command ID rather than a position.
                // MF_ENABLED is zero, so enabling passes only the by-command flag.
                EnableMenuItem(menu, SC_CLOSE, MF_BYCOMMAND | (isEnabled ? MF_ENABLED : MF_GRAYED));
            }
        }
    }
}
