/*
 * Moves a WPF window so it opens next to the mouse pointer, shifted by the given offset and kept
 * inside the primary screen's work area.
 */
using System;
using System.Windows;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// ポップアップの窓をマウスの位置に出す
    /// </summary>
    public static class PopupDialogLocater
    {
        /// <summary>
        /// 窓の左上をマウスの位置から (offsetX, offsetY) ずらした所に置く。画面の作業領域からはみ出さないように寄せる。
        /// </summary>
        public static void LocateFromMousePointer(Window window, double offsetX, double offsetY)
        {
            // The WinForms cursor position is in device pixels.
            var cursor = System.Windows.Forms.Cursor.Position;
            var point = new Point(cursor.X, cursor.Y);
            // A window that has not been shown yet has no PresentationSource, so the main window's
            // source supplies the DPI transform instead.
            var source = PresentationSource.FromVisual(window) ?? (Application.Current?.MainWindow != null ? PresentationSource.FromVisual(Application.Current.MainWindow) : null);
            if (source?.CompositionTarget != null)
            {
                // This converts device pixels to WPF units. At 150% scaling, a cursor X of 1500
                // becomes 1000.
                point = source.CompositionTarget.TransformFromDevice.Transform(point);
            }
            var area = SystemParameters.WorkArea;
            // Before layout, ActualWidth is 0, so the set Width is used. If that is NaN (auto
            // size), the right-edge clamp below is skipped.
            double width = double.IsNaN(window.ActualWidth) || window.ActualWidth <= 0 ? window.Width : window.ActualWidth;
            double height = double.IsNaN(window.ActualHeight) || window.ActualHeight <= 0 ? window.Height : window.ActualHeight;
            double left = point.X + offsetX;
            double top = point.Y + offsetY;
            if (!double.IsNaN(width)) left = Math.Min(left, area.Right - width);
            if (!double.IsNaN(height)) top = Math.Min(top, area.Bottom - height);
            // Max is applied after Min, so when the window is larger than the work area, the left
            // and top edges stay visible.
            window.Left = Math.Max(area.Left, left);
            window.Top = Math.Max(area.Top, top);
        }
    }
}
