/*
 * Maps a path to the drive it lies on and reports that drive's free space, or whether it is a
 * usable fixed drive. Both methods go through GetDrive, which turns unusable paths into null.
 */
using System;
using System.IO;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// ドライブのユーティリティ
    /// </summary>
    public static class DriveUtil
    {
        /// <summary>
        /// path のあるドライブの空き容量[byte](ドライブが無い・読めない時は null)
        /// </summary>
        public static long? GetDriveFreeBytes(string path)
        {
            var drive = GetDrive(path);
            // A drive that is not ready, such as an empty card reader, gives null rather than an
            // exception.
            return drive != null && drive.IsReady ? drive.AvailableFreeSpace : (long?)null;
        }

        /// <summary>
        /// path が、使える固定ドライブ(取り外し可能ドライブ・光学ドライブ以外)の上にあるか
        /// </summary>
        public static bool IsOnTheValidDrive(string path)
        {
            var drive = GetDrive(path);
            // Only the removable, optical and no-root types are rejected, so network and RAM
            // drives pass.
            return drive != null && drive.IsReady
                && drive.DriveType != DriveType.Removable && drive.DriveType != DriveType.CDRom && drive.DriveType != DriveType.NoRootDirectory;
        }

        private static DriveInfo GetDrive(string path)
        {
            try
            {
                // Relative paths are resolved against the current directory. A UNC root makes
                // DriveInfo throw ArgumentException, which gives null here; other exception types
                // from GetFullPath reach the caller.
                string root = string.IsNullOrEmpty(path) ? null : Path.GetPathRoot(Path.GetFullPath(path));
                return string.IsNullOrEmpty(root) ? null : new DriveInfo(root);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
