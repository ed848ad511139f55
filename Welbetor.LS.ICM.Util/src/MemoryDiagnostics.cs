/*
 * Formats one log line with the current process's memory sizes in megabytes.
 */
using System;
using System.Diagnostics;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// プロセスのメモリの使用状況(ログ用)
    /// </summary>
    public static class MemoryDiagnostics
    {
        /// <summary>
        /// ワーキングセット、プライベート、仮想メモリ、GC のヒープの大きさ(MB)を 1 行にする
        /// </summary>
        public static string CollectMemoryInfo()
        {
            // Process holds an OS handle, so it is disposed after reading.
            using (var process = Process.GetCurrentProcess())
            {
                // For example, 157286400 bytes / 1048576 = 150.0 MB.
                const double MB = 1024.0 * 1024.0;
                // GetTotalMemory(false) does not force a collection, so the GC figure can include
                // garbage not yet collected.
                return string.Format("Memory [MB] WorkingSet: {0:F1}, Private: {1:F1}, Virtual: {2:F1}, GC Heap: {3:F1}",
                    process.WorkingSet64 / MB, process.PrivateMemorySize64 / MB, process.VirtualMemorySize64 / MB, GC.GetTotalMemory(false) / MB);
            }
        }
    }
}
