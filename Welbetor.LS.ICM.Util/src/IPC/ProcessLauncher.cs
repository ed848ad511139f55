/*
 * Starts an external program with a hidden window and the requested priority, and keeps the
 * started Process in a property for the caller. TryLaunch returns false instead of throwing; on
 * failure it passes the exception to ErrorAct when one is set, then kills and disposes the partly
 * started process and clears Process.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System;

namespace Welbetor.LS.ICM.Util.IPC
{
    public class ProcessLauncher
    {
        public Process Process { get; private set; }

        public Action<Exception> ErrorAct { get; set; }

        public bool TryLaunch(string fileName, string arg, ProcessPriorityClass priority = ProcessPriorityClass.Normal)
        {
            bool isOK = false;

            try
            {
                ProcessStartInfo psInfo = new ProcessStartInfo(fileName, arg);
                psInfo.WindowStyle = ProcessWindowStyle.Hidden;

                this.Process = new Process();
                this.Process.StartInfo = psInfo;
                this.Process.Start();

                // Setting the priority needs a running process, which is why this comes after
                // Start.
                this.Process.PriorityClass = priority;

                // This blocks until the new program's message loop is idle; for a program without
                // a graphical interface it throws, and the catch then kills that process.
                this.Process.WaitForInputIdle();

                isOK = true;
            }
            catch (Exception ex)
            {
                if (this.ErrorAct != null)
                {
                    this.ErrorAct(ex);
                }

                this.DisposeProcess();
            }

            return isOK;
        }

        private void DisposeProcess()
        {
            try
            {
                if (this.Process != null)
                {
                    // The using block disposes the handle even if Kill throws, for instance when
                    // the process has already exited, and that error also goes to ErrorAct.
                    using (this.Process)
                    {
                        this.Process.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.ErrorAct != null)
                {
                    this.ErrorAct(ex);
                }
            }
            finally
            {
                // Process is null after every cleanup, so a failed TryLaunch leaves no stale
                // handle behind.
                this.Process = null;
            }
        }
    }
}
