/*
 * Opens a folder in Windows Explorer, quoting the path so that one with spaces stays a single
 * argument.
 */
using System.Diagnostics;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// フォルダをエクスプローラーで開く
    /// </summary>
    public static class ExplorerLauncher
    {
        public static void Launch(string folderPath)
        {
            Process.Start("explorer.exe", "\"" + folderPath + "\"");
        }
    }
}
