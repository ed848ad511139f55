/*
 * File-name and file-system helpers with no shared state. They clean or check names against the
 * platform's invalid file-name characters, build file URIs and relative paths, replace a file with
 * a hard link or a copy, and add a modify permission to a file.
 */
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
            // A null replacement deletes the invalid characters.
            return RemoveInvalidCharAndCheckLength(value, maxLength, null);
        }

        /// <summary>
        /// ファイル名に使えない文字を replacement に置き換え(null なら取り除き)、maxLength 文字を超える分を切り捨てた文字列を返す(null は空文字列)。
        /// </summary>
        public static string RemoveInvalidCharAndCheckLength(string value, int maxLength, string replacement)
        {
            if (value == null)
            {
                return "";
            }
            // Characters are replaced before the text is cut, so the limit applies to the result:
            // "a:b" with "_" and maxLength 2 becomes "a_b" and then "a_". Path separators are
            // invalid characters here, so a full path loses its folder structure.
            var valid = string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? replacement ?? "" : c.ToString()));
            return valid.Length > maxLength ? valid.Substring(0, maxLength) : valid;
        }

        /// <summary>
        /// ファイル名に使えない文字があったときのメッセージ
        /// </summary>
        public const string Error_InvalidChar_Message = "The name contains characters that cannot be used in a file name.";

        /// <summary>
        /// ファイル名に使えない文字を含まなければ true(null は false)。
        /// </summary>
        public static bool CheckInvalidCharInFileName(string value)
        {
            // Only file-name characters are checked, so an empty string passes.
            return value != null && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// ファイルのパスから file スキームの絶対 URI を作る('#' や '%' を含むパスもそのファイルを指す)。
        /// </summary>
        public static Uri CreateFileUri(string path)
        {
            // Setting Path through UriBuilder escapes '#' and '%', so they stay part of the path
            // instead of starting a fragment or an escape.
            return new UriBuilder(Uri.UriSchemeFile, string.Empty) { Path = Path.GetFullPath(path) }.Uri;
        }

        /// <summary>
        /// basePath(フォルダ)から見た path の相対パスを返す。
        /// </summary>
        public static string GetRelativePath(string basePath, string path)
        {
            // The trailing separator makes the base a folder for URI purposes: base C:\a\b and
            // path C:\a\b\c.txt give "c.txt", whereas without it the result would be "b\c.txt".
            string folder = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            Uri relative = new Uri(Path.GetFullPath(folder)).MakeRelativeUri(new Uri(Path.GetFullPath(path)));
            // MakeRelativeUri gives escaped text with '/' separators; unescaping restores
            // characters such as spaces.
            return Uri.UnescapeDataString(relative.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// source のハードリンクを dest に作る(同じボリューム上に限る)。dest にあるファイルは置き換える。
        /// </summary>
        public static void HardLinkCopy(string source, string dest)
        {
            // dest is removed before linking, so if linking then fails the old dest is already
            // gone.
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
            // Passing true overwrites an existing dest.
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
                // The rule is added to the existing rules, which stay in place. Any failure,
                // including an unknown user name, returns false and the exception through e rather
                // than throwing.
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
