/*
 * Static helpers for a WPF desktop tool: message boxes with one fixed caption, calls marshalled to
 * the application dispatcher, a before/work/after runner built on those calls, path and folder
 * helpers, well row/column/ID text, byte-size text, and a Win32 call sequence that gives a window
 * a dialog frame. The dispatcher helpers and RunWorker need a running WPF Application.
 * SetDialogStyle changes only a window that already has an HWND.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Threading;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.Model.Models.Report.ICEFormat
{
    // 各種ユーティリティメソッドを提供します。
    //
    // すべてのメソッドはスレッド安全です。
    public static class Util
    {
        /// <summary>
        /// Caption shared by all four message-box methods.
        /// </summary>
        private const string TITLE = "ICE Generator for CQ1";

        /// <summary>
        /// User32 entry points used only by SetDialogStyle. The constants that follow are the Win32
        /// style, flag and message values passed to them.
        /// </summary>
        [DllImport("User32", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("User32", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("User32", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("User32", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool SendMessage(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_DLGMODALFRAME = 0x01;
        private const int SWP_NOSIZE = 0x01;
        private const int SWP_NOMOVE = 0x02;
        private const int SWP_NOZORDER = 0x04;
        private const int SWP_FRAMECHANGED = 0x20;
        private const uint WM_SETICON = 0x80;
        private const int ICON_BIG = 1;
        private const int ICON_SMALL = 0;

        // エラーメッセージボックスを表示します。
        public static void ErrorMessage(string message)
        {
            MessageBox.Show(message, TITLE, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        // エラーメッセージボックスを表示します。
        public static void ErrorMessage(Window owner, string message)
        {
            MessageBox.Show(owner, message, TITLE, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        // インフォメーションメッセージボックスを表示します。
        public static void InfoMessage(string message)
        {
            MessageBox.Show(message, TITLE, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // インフォメーションメッセージボックスを表示します。
        public static void InfoMessage(Window owner, string message)
        {
            MessageBox.Show(owner, message, TITLE, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ディスパッチャースレッドで actionを呼び出し、終了を待機します。
        public static void DispatchSync(Action action)
        {
            // Invoke blocks the caller until the action finishes. If Application.Current is null,
            // this line throws before anything runs.
            Application.Current.Dispatcher.Invoke(action);
        }

        // ディスパッチャースレッドで actionを予約します。予約の完了を待機しません。
        public static void DispatchAsync(Action action)
        {
            // BeginInvoke only queues the action and returns at once. Exceptions from the action
            // surface on the dispatcher thread, not to the caller.
            Application.Current.Dispatcher.BeginInvoke(action);
        }

        // ディスパッチャースレッドで beforeActionを呼び出し、終了を待機します。
        // 次に mainActionをスレッドプール上で実行します。
        // 最後に afterActionをディスパッチャースレッドで実行します。
        // 各メソッドの引数に渡される cookieは、 mainAction中の例外が外部に漏れないことを保証します。
        public delegate void RefAction<T>(ref T cookie);
        /// <summary>
        /// Runs beforeAcion, then mainAction, then afterAction, all sharing one cookie through ref.
        /// afterAction always runs on the dispatcher thread, even when mainAction throws; that
        /// exception is caught on the pool thread and not passed on.
        /// </summary>
        public static void RunWorker<T>(T defaultValue, RefAction<T> beforeAcion, RefAction<T> mainAction, RefAction<T> afterAction)
        {
            // The lambdas capture cookie, so all three ref parameters refer to the same variable,
            // and a value set by one action is what the next action sees.
            T cookie = defaultValue;

            DispatchSync(() =>
            {
                // beforeAcion finishes before the work item is queued. RunWorker returns after
                // queueing, not after mainAction or afterAction.
                beforeAcion(ref cookie);

                ThreadPool.QueueUserWorkItem((state) =>
                {
                    try
                    {
                        // Runs on a pool thread, so mainAction must marshal any UI access itself,
                        // for example through DispatchSync.
                        mainAction(ref cookie);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The pool thread waits here until afterAction has finished on the
                        // dispatcher.
                        DispatchSync(() =>
                        {
                            afterAction(ref cookie);
                        });
                    }
                });
            });
        }

        // 指定されたパスを、絶対パスに変換して返します。
        // 最初の引数はベースパスです。
        // 残りの引数は連結されて処理対象パスを構成します。
        public static string MakeFullPath(string basePath, params string[] paths)
        {
            // Path.Combine drops earlier parts when a later part is rooted, so a rooted element in
            // paths makes basePath ignored. GetFullPath then resolves ".." segments: base
            // "C:\base" with "..", "x" gives "C:\x".
            string path = Path.Combine(paths);
            return Path.GetFullPath(Path.Combine(basePath, path));
        }

        // 指定されたパスにディレクトリを作成します。
        // 失敗した場合は InvalidOperationExceptionをスローします。
        public static void CreateDirectory(string path)
        {
            try
            {
                // This succeeds without error when the directory already exists. Only IOException
                // is turned into InvalidOperationException; other exceptions, such as
                // UnauthorizedAccessException, pass through unchanged.
                Directory.CreateDirectory(path);
            }
            catch (IOException)
            {
                throw new InvalidOperationException("Failed to create directory: " + path);
            }
        }

        // 指定されたパスにユニークな名前のディレクトリを作成します。
        // 成功すると、作成したディレクトリ名を返します。
        // 失敗した場合は InvalidOperationExceptionをスローします。
        public static string CreatePreferredDirectory(string preferredPath)
        {
            // Bounds the retry loop. With the 100 ms sleep, the worst case waits about 100000
            // seconds.
            const int MaxTries = 1000000;
            string path = preferredPath;
            bool failed = true;
            for (int cnt = 1; cnt <= MaxTries; cnt++)
            {
                try
                {
                    // The suffix is "_" plus a 15-character timestamp to the second, so two calls
                    // within the same second produce the same candidate name.
                    path = preferredPath + "_" + DateTime.Now.ToString("yyyyMMdd'T'HHmmss");

                    // A name already in use means the clock has not moved on. Sleeping and
                    // retrying waits for the next second to give a new timestamp.
                    if (!Directory.Exists(path))
                    {
                        failed = false;
                        break;
                    }

                    Thread.Sleep(100);
                }
                catch (IOException)
                {
                }
            }

            // Reached only if every try found an existing directory.
            if (failed)
            {
                throw new InvalidOperationException("Failed to create directory: " + preferredPath);
            }
            // May throw InvalidOperationException as well, so callers see the same exception type
            // for both failure paths.
            CreateDirectory(path);
            return path;
        }

        // baseFolderPathから目標ファイル targetFilePathへの相対パスを返します。
        // 先頭の要素(ドライブなど)が一致しない場合は targetFilePathがそのまま返ります。

        public static string GetRelativePath(string baseFolderPath, string targetFilePath)
        {
            // A trailing backslash would make Split yield an empty last segment, which would count
            // as an extra level and add a stray "..\".
            if (baseFolderPath.EndsWith("\\"))
            {
                baseFolderPath = baseFolderPath.TrimEnd('\\');
            }

            int dirEndPosition = 1;
            int targetDirNum = 1;
            StringBuilder sb = new StringBuilder();

            // Splits on backslash only, so forward slashes are treated as part of a segment name.
            string[] splitedBaseFile = baseFolderPath.Split('\\');
            string[] splitedTargetFile = targetFilePath.Split('\\');

            //最初の文字列が一致しない場合は異なるドライブなど、比較できない要素があると判断し、
            //そのまま targetFilePathを返す
            if (string.Compare(splitedBaseFile[0], splitedTargetFile[0], true) != 0)
            {
                return targetFilePath;
            }

            // Counts leading segments that match case-insensitively. dirEndPosition ends at the
            // index of the first segment that differs.
            for (int i = 1; i < splitedBaseFile.Length; i++)
            {
                if (string.Compare(splitedBaseFile[i], splitedTargetFile[i], true) != 0)
                {
                    break;
                }

                dirEndPosition++;
            }
            targetDirNum = dirEndPosition;

            // Adds one "..\" for each base segment after the common part.
            if (dirEndPosition < splitedBaseFile.Length)
            {
                for (int i = dirEndPosition; i < splitedBaseFile.Length; i++)
                {
                    sb.Append("..\\");
                }
            }

            // Adds the target's remaining folder segments. The last segment is excluded here
            // because it is the file name.
            if (targetDirNum < (splitedTargetFile.Length - 1))
            {
                for (int i = targetDirNum; i < (splitedTargetFile.Length - 1); i++)
                {
                    sb.Append(splitedTargetFile[i] + "\\");
                }
            }

            // Example: base "C:\a\b" and target "C:\a\c\f.txt" share "C:" and "a", so
            // dirEndPosition is 2. That gives one "..\", then "c\", then "f.txt", for
            // "..\c\f.txt".
            sb.Append(splitedTargetFile[splitedTargetFile.Length - 1]);

            return sb.ToString();
        }

        /// <summary>
        /// Index 0 holds "0" and indexes 1 to 16 hold "A" to "P", so row numbers start at 1.
        /// </summary>
        public static string[] WELL_ROW_LETTERS = new string[] { "0", "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P" };

        // 指定された行のIDを作成します。
        public static string MakeRowID(int row)
        {
            // Rows 1 to 16 become letters (1 gives "A", 16 gives "P"). Row 17 and above become
            // two-digit numbers, so 17 gives "17".
            return row < WELL_ROW_LETTERS.Length ? WELL_ROW_LETTERS[row] : string.Format("{0:d2}", row);
        }

        // 指定された列のIDを作成します。
        public static string MakeColumnID(int col)
        {
            // Zero-padded to at least two digits: 3 gives "03" and 123 gives "123".
            return string.Format("{0:d2}", col);
        }

        // 指定されたセル位置からウェルIDを作成します。
        public static int MakeWellID(int cols, int row, int col)
        {
            // Row-major numbering from 1: with cols = 24, row 2, col 3 gives 24 * 1 + 3 = 27, and
            // row 1, col 1 gives 1.
            return cols * (row - 1) + col;
        }

        // 指定されたファイルパスに対応する URLを返します。
        public static string URLFromFilePath(string filePath)
        {
            return "file://" + filePath.Replace('\\', '/');
        }

        // 指定された Byte数を最大３桁の数値と単位の文字列に変換して返します。
        public static string GetDisplayBytes(long bytes)
        {
            if (bytes < 1024)
            { // ～1023B
                return bytes.ToString() + " bytes";
            }
            else if (bytes < 1048576)
            { // ～1023KB
                // Example: 1536 bytes gives 1.5, shown as "1.5 KB".
                return FormatNumber3(bytes / 1024.0) + " KB";
            }
            // Each shift divides by 1024 and drops the remainder, so after this line bytes counts
            // whole KB. The same 1048576 limit then means under 1 GB. Example: 5242880 becomes
            // 5120, and 5120 / 1024 gives "5 MB".
            bytes >>= 10;
            if (bytes < 1048576)
            { // ～1023MB
                return FormatNumber3(bytes / 1024.0) + " MB";
            }
            bytes >>= 10;
            if (bytes < 1048576)
            { // ～1023GB
                return FormatNumber3(bytes / 1024.0) + " GB";
            }
            bytes >>= 10;
            // TB has no upper limit, so very large values print as many digits through the F0
            // branch.
            return FormatNumber3(bytes / 1024.0) + " TB";
        }

        // 数値3桁を表示するための文字列にフォーマットして返します。
        private static string FormatNumber3(double d)
        {
            // At 999.5 or more, G3 would round to 1000 and switch to scientific form ("1E+03"), so
            // F0 is used instead: 1023.9 gives "1024". Below that, G3 keeps three significant
            // digits: 123.456 gives "123". Both formats use the current culture's decimal
            // separator.
            if (d < 999.5)
            {
                return string.Format("{0:G3}", d);
            }
            else
            {
                return string.Format("{0:F0}", d);
            }
        }

        public static void SetDialogStyle(System.Windows.Window window)
        {
            // FromVisual returns null until the window has an HWND, for example before it is
            // shown. In that case the method changes nothing.
            HwndSource hSource = PresentationSource.FromVisual(window) as HwndSource;

            if (hSource == null)
            {
                return;
            }

            // Reads the current extended style and adds the dialog-frame flag to it, so the other
            // extended bits are kept.
            int attrib = GetWindowLong(hSource.Handle, GWL_EXSTYLE);
            SetWindowLong(hSource.Handle, GWL_EXSTYLE, attrib | WS_EX_DLGMODALFRAME);
            // A style change is not drawn until the frame is recalculated. SWP_FRAMECHANGED forces
            // that, and the other flags leave position, size and Z-order unchanged.
            SetWindowPos(hSource.Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
            // Sending WM_SETICON with a zero icon handle clears both the large and the small icon,
            // leaving the frame without one. The return values of these calls are not checked.
            SendMessage(hSource.Handle, WM_SETICON, new IntPtr(ICON_BIG), IntPtr.Zero);
            SendMessage(hSource.Handle, WM_SETICON, new IntPtr(ICON_SMALL), IntPtr.Zero);
        }
    }
}
