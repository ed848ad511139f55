/*
 * Finds the process that started this one and gives a task that completes when it, or any other
 * given process, exits. GetParentProcessId reads /proc where that exists and otherwise asks WMI.
 * GetParentProcess turns a vanished parent into null, and WaitForProcess turns null into an
 * already completed task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace Welbetor.LS.ICM.Util.IPC
{
    /// <summary>
    /// 親プロセス(このプロセスを起動したプロセス)などの終了を待つ
    /// </summary>
    public class ParentProcessWaiter
    {
        /// <summary>
        /// 親プロセスが終了すると完了する(親が既に無ければすぐ完了する)
        /// </summary>
        public Task WaitForParentExitAsync()
        {
            // If the parent is already gone, the task is complete at once.
            return this.WaitForProcess(GetParentProcess());
        }

        /// <summary>
        /// 親プロセスを得る(既に終了していれば null)
        /// </summary>
        public static Process GetParentProcess()
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id.
                return Process.GetProcessById(GetParentProcessId(Process.GetCurrentProcess().Id));
            }
            catch (ArgumentException)
            {
                // 親プロセスは既に終了している
                return null;
            }
        }

        /// <summary>
        /// 指定したプロセスが終了すると完了する(null や終了済みならすぐ完了する)
        /// </summary>
        public Task WaitForProcess(Process process)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (process == null)
            {
                tcs.SetResult(true);
                return tcs.Task;
            }
            // Exited is raised only when EnableRaisingEvents is true, so this is set before
            // subscribing.
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) => tcs.TrySetResult(true);
            // This is checked after subscribing, so an exit that happens before the handler is
            // attached still completes the task; TrySetResult lets both paths run without error.
            if (process.HasExited)
            {
                tcs.TrySetResult(true);
            }
            return tcs.Task;
        }

        private static int GetParentProcessId(int processId)
        {
            // Linux(Mono) では /proc/<pid>/stat の 4 番目の値、Windows では WMI で得る
            string stat = "/proc/" + processId + "/stat";
            if (File.Exists(stat))
            {
                string text = File.ReadAllText(stat);
                // A stat line reads "pid (name) state ppid ...". Cutting after the last ")" plus
                // one space leaves "S 45 ...", and item [1] is 45. Using the last ")" handles
                // names that contain spaces or brackets.
                return int.Parse(text.Substring(text.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            using (var searcher = new ManagementObjectSearcher("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + processId))
            {
                // WMI returns ParentProcessId as a boxed uint32, so it is unboxed as uint before
                // the cast. First() throws if no row matches.
                return (int)(uint)searcher.Get().Cast<ManagementObject>().First()["ParentProcessId"];
            }
        }
    }
}
