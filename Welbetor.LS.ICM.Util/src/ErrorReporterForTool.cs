/*
 * Writes the full text of an exception to a timestamped file in the system log folder, then shows
 * a copy that may be shortened in an error message box naming that file. Saving never throws: any
 * failure leaves the path null and the box without its "Saved:" line.
 */
using System;
using System.IO;
using System.Windows;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// ツールで起きた例外を画面に表示し、ログフォルダにファイルで残す
    /// </summary>
    public class ErrorReporterForTool
    {
        /// <summary>
        /// 画面に表示するメッセージの最大文字数(ファイルには全文を書く)
        /// </summary>
        public int MaxMessageLength { get; set; } = int.MaxValue;

        /// <summary>
        /// 例外を表示して保存する
        /// </summary>
        /// <param name="ex">例外(null なら「不明」)</param>
        /// <param name="title">発生箇所</param>
        /// <param name="programName">ツール名</param>
        /// <returns>保存したファイルのパス(保存できなかった時は null)</returns>
        public string ShowAndSaveMessageExeption(Exception ex, string title, string programName)
        {
            string text = ex != null ? ex.ToString() : "Unknown error";
            // The file is saved first so that its path can be added to the message shown.
            string path = this.SaveMessage(text, title, programName);

            // With MaxMessageLength 100 and a 250-character text, the box shows the first 100
            // characters and "..."; the file holds all 250.
            string shown = text.Length > this.MaxMessageLength ? text.Substring(0, this.MaxMessageLength) + "..." : text;
            if (path != null)
            {
                shown += Environment.NewLine + Environment.NewLine + "Saved: " + path;
            }
            MessageBox.Show(shown, programName + " - " + title, MessageBoxButton.OK, MessageBoxImage.Error);
            return path;
        }

        private string SaveMessage(string text, string title, string programName)
        {
            try
            {
                // The millisecond timestamp keeps reports made within the same second in separate
                // files.
                string path = Path.Combine(FolderUtil.GetSystemLog(),
                    programName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_Error.txt");
                File.WriteAllText(path, title + Environment.NewLine + text);
                return path;
            }
            catch (Exception)
            {
                // Every failure is caught here, including one from finding the log folder or from
                // a program name that cannot be used in a file name.
                return null;
            }
        }
    }
}
