using System.Diagnostics;
using System.IO;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// Administration Tool を起動するクラス
    /// </summary>
    public static class CQ1AdminToolLauncher
    {
        /// <summary>
        /// 8.3形式ファイル名の設定(値は fsutil 8dot3name set に渡す値)
        /// </summary>
        public enum Setting8dot3Option
        {
            /// <summary>すべてのボリュームで有効</summary>
            EnabledAlways = 0,
            /// <summary>すべてのボリュームで無効</summary>
            DisabledAlways = 1,
            /// <summary>ボリュームごとの設定(OSの既定)</summary>
            EnableDisableByOSDefault = 2,
        }

        /// <summary>
        /// Administration Tool の実行ファイル名(メインプログラムと同じフォルダに置く)
        /// </summary>
        public const string AdminToolFileName = "Welbetor.LS.ICM.AdministrationTool.exe";

        /// <summary>
        /// Administration Tool をサイレントモード(/S)で管理者として起動し、終了を待つ。
        /// 設定を作成・更新したツールは 2 で、起動に失敗すると 1 で、二重起動では 0 で終わる。
        /// </summary>
        /// <param name="timeout_ms">待つ時間[ms]</param>
        /// <param name="isTimeout">時間内に終わらなかった時 true</param>
        /// <param name="option">8.3形式ファイル名の設定(/S83)。null なら変えない</param>
        /// <returns>ツールの終了コード(タイムアウトの時は -1)</returns>
        public static int LaunchSilentMode(int timeout_ms, ref bool isTimeout, Setting8dot3Option? option = null)
        {
            string folder = FolderUtil.GetAppStartupFolder();
            string args = "/S";
            if (option.HasValue)
            {
                args += " /S83 " + option.Value.ToString();
            }

            // runas: 設定の書き込みには管理者権限が要る(利用者が取り消すと Win32Exception 1223)
            var info = new ProcessStartInfo(Path.Combine(folder, AdminToolFileName), args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = folder,
            };

            using (var process = Process.Start(info))
            {
                isTimeout = !process.WaitForExit(timeout_ms);
                return isTimeout ? -1 : process.ExitCode;
            }
        }
    }
}
