/*
 * Static WPF view helpers with no shared state: a Windows Forms folder picker that returns the
 * chosen path or null, reading the first folder from a file drop, picking an owner window for
 * message boxes, and asking WPF to re-check command availability.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 画面の部品(ダイアログ、ドラッグ＆ドロップ、コマンド)に関するユーティリティ
    /// </summary>
    public static class ControlUtil
    {
        /// <summary>
        /// フォルダ選択ダイアログを出し、選ばれたフォルダを返す(キャンセルなら null)。
        /// selectedPath は最初に選んでおくフォルダ(null なら指定しない)。
        /// </summary>
        public static string OpenFolderDialog(string description, string selectedPath, bool showNewFolderButton)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = showNewFolderButton;
                // A null, empty or missing path leaves the dialog's default start folder, with no
                // error.
                if (!string.IsNullOrEmpty(selectedPath) && Directory.Exists(selectedPath))
                {
                    dialog.SelectedPath = selectedPath;
                }
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// ドロップされたファイルのうち最初のフォルダ(なければ null)。
        /// </summary>
        public static string GetFirstFolderString(DragEventArgs e)
        {
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Files are skipped and only existing directories count; the result is null when the
            // drop holds no file list.
            return paths?.FirstOrDefault(Directory.Exists);
        }

        /// <summary>
        /// dataContext を DataContext に持つ窓、なければ今アクティブな窓、なければメインの窓。
        /// メッセージボックスの親にする。
        /// </summary>
        public static Window GetTargetWindow(object dataContext)
        {
            // Without a WPF application this returns null; the window list is copied once for the
            // searches below.
            var windows = Application.Current?.Windows.OfType<Window>().ToList();
            if (windows == null)
            {
                return null;
            }
            // The order is the window whose DataContext is this exact object, then the active
            // window, then MainWindow, which may be null. A null dataContext skips the first test.
            return windows.FirstOrDefault(w => dataContext != null && ReferenceEquals(w.DataContext, dataContext))
                ?? windows.FirstOrDefault(w => w.IsActive)
                ?? Application.Current.MainWindow;
        }

        /// <summary>
        /// 画面の部品にコマンドの CanExecute をもう一度問い合わせさせる。updateCommands はその前に走らせる更新。
        /// </summary>
        public static void ForceControlToCallCanExecute(Action updateCommands)
        {
            updateCommands?.Invoke();
            // InvalidateRequerySuggested only raises RequerySuggested, and controls query
            // CanExecute afterwards, so the update has to run before it.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
