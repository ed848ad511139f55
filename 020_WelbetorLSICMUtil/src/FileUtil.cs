using System;
using System.IO;
using System.Security.AccessControl;
using System.Linq;
using Welbetor.LS.ICM.WindowsAPI;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// ファイル名・ファイル操作のユーティリティ
    /// </summary>
    public static class FileUtil
    {
        /// <summary>
        /// ファイル名に使えない文字を取り除き、maxLength 文字を超える分を切り捨てた文字列を返す(null は空文字列)。
        /// </summary>
        public static string RemoveInvalidCharAndCheckLength(string value, int maxLength)
        {
            if (value == null)
            {
                return "";
            }
            var valid = new string(value.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
            return valid.Length > maxLength ? valid.Substring(0, maxLength) : valid;
        }

        /// <summary>
        /// basePath(フォルダ)から見た path の相対パスを返す。
        /// </summary>
        public static string GetRelativePath(string basePath, string path)
        {
            string folder = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            Uri relative = new Uri(Path.GetFullPath(folder)).MakeRelativeUri(new Uri(Path.GetFullPath(path)));
            return Uri.UnescapeDataString(relative.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// source のハードリンクを dest に作る(同じボリューム上に限る)。dest にあるファイルは置き換える。
        /// </summary>
        public static void HardLinkCopy(string source, string dest)
        {
            if (File.Exists(dest))
            {
                File.Delete(dest);
            }
            if (!WinAPI.HardLink(source, dest))
            {
                throw new IOException("Cannot make a hard link [" + dest + "] to [" + source + "].");
            }
        }

        /// <summary>
        /// source を dest に複写する。dest にあるファイルは上書きする。
        /// </summary>
        public static void FileCopy(string source, string dest)
        {
            File.Copy(source, dest, true);
        }

        /// <summary>
        /// ファイルに利用者(グループ名)の変更権限を加える
        /// </summary>
        /// <param name="path">ファイル</param>
        /// <param name="e">失敗した時の例外(成功した時は null)</param>
        /// <param name="user">利用者またはグループの名前</param>
        /// <returns>加えられた時 true</returns>
        public static bool AddFilePermissionForModify(string path, out Exception e, string user)
        {
            e = null;
            try
            {
                var security = File.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.Modify, AccessControlType.Allow));
                File.SetAccessControl(path, security);
                return true;
            }
            catch (Exception ex)
            {
                e = ex;
                return false;
            }
        }
    }
}
