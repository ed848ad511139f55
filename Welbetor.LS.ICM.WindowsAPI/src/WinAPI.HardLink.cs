/*
 * Creates a hard link after making the new file's folder. It calls CreateHardLink on Windows and
 * libc link elsewhere, and reports a failed link as false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.WindowsAPI
{
    public static partial class WinAPI
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [DllImport("libc", EntryPoint = "link", SetLastError = true)]
        private static extern int link(string oldpath, string newpath);

        /// <summary>
        /// existingFile を指すハードリンク newFile を作る(同じボリューム上に限る。newFile のフォルダは無ければ作る)。作れたら true。
        /// </summary>
        public static bool HardLink(string existingFile, string newFile)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(newFile));
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // The two calls take their arguments in opposite orders: CreateHardLink wants the
                // new name first, while link wants the existing path first.
                return CreateHardLink(newFile, existingFile, IntPtr.Zero);
            }
            return link(existingFile, newFile) == 0;
        }
    }
}
