/*
 * Checks that ParentProcessWaiter.WaitForProcess returns a task that completes once a short child
 * shell process exits.
 */
using System.Diagnostics;
using Welbetor.LS.ICM.Util.IPC;
using Xunit;

namespace ICM.Tests.Util
{
    public class ParentProcessWaiterTests
    {
        [Fact]
        public void WaitForProcess_CompletesWhenTheProcessExits()
        {
            // Uses /bin/sh, so this runs on Unix-like systems.
            var process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"sleep 0.3\"") { UseShellExecute = false });
            var task = new ParentProcessWaiter().WaitForProcess(process);
            // Ten seconds leaves a wide margin over the 0.3 s sleep.
            Assert.True(task.Wait(10000));
            Assert.True(process.HasExited);
        }
    }
}
