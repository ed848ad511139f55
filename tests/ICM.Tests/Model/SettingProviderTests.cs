/*
 * Checks that assigning a SystemSetting read from its file to SettingProvider.System pushes its
 * values into static state. That state is the free-space margins of EstimateIndexCalculater, the
 * garbage-collection count of ImageStackMerge and the thread pool's minimum threads.
 * SetThreadPoolMinThreads then switches to the fast-time minimums, and asking for the same mode a
 * second time leaves the pool alone. The pool is process-wide, so the constructor records its
 * minimums and Dispose restores them. The Provider collection keeps these tests from running
 * alongside others that touch the same state.
 */
using System;
using System.IO;
using System.Threading;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The settings read at start-up, handed to SettingProvider as AppModel.LoadSettingFromFile
    /// does: the system setting pushes its limits into the helpers and the thread pool.
    /// </summary>
    [Collection("Provider")]
    public class SettingProviderTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));
        private readonly int worker;
        private readonly int completionPort;

        public SettingProviderTests()
        {
            Directory.CreateDirectory(this.folder);
            ThreadPool.GetMinThreads(out this.worker, out this.completionPort);
        }

        public void Dispose()
        {
            ThreadPool.SetMinThreads(this.worker, this.completionPort);
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void SystemSetting_FromItsFile_SetsTheDiskMarginsAndTheThreadPool()
        {
            string path = Path.Combine(this.folder, SystemSetting.File_Name);
            SystemSetting saved = ICMSchemaUtil.ReadAndCreateDefaultFile<SystemSetting>(path, true);
            saved.OtherSystemParameters.SystemDriveMarginGB = 3;
            saved.OtherSystemParameters.DataDriveMarginGB = 20;
            saved.OtherSystemParameters.NumberOfSuppressGCWithImageStackMerge = 7;
            saved.MinThreadParameter = new MinThreadParameter { MinWorkerThreads = 40, MinCompletionPortThreads = 41, MinWorkerThreadsForFastTime = 90, MinCompletionPortThreadsForFastTime = 91 };
            saved.Save(path);

            // Assigning System is the only step taken before the asserts, so the assignment itself
            // must apply the settings.
            var provider = new SettingProvider { System = ICMSchemaUtil.ReadAndCreateDefaultFile<SystemSetting>(path, true) };

            // Margins are given in GB and kept in bytes: 3 GB becomes 3e9.
            Assert.Equal(3e9, EstimateIndexCalculater.FreeMarginSystemDrive);
            Assert.Equal(20e9, EstimateIndexCalculater.FreeMarginDataDrive);
            Assert.Equal(7, ImageStackMerge.runningGCCorrectCount);
            ThreadPool.GetMinThreads(out int w, out int c);
            // The expected minimum is the larger of the configured value and the system's own
            // minimum, so a low setting cannot lower the pool.
            Assert.Equal(Math.Max(40, MinThreadParameter.system_work_min_thread), w);
            Assert.Equal(Math.Max(41, MinThreadParameter.system_io_min_thread), c);

            provider.SetThreadPoolMinThreads(true);
            ThreadPool.GetMinThreads(out w, out c);
            Assert.Equal(Math.Max(90, MinThreadParameter.system_work_min_thread), w);

            // The same mode again leaves the pool as it is.
            ThreadPool.SetMinThreads(this.worker, this.completionPort);
            // Fast-time mode is already applied, so this call is expected to change nothing, and
            // the restored minimum is still read back.
            provider.SetThreadPoolMinThreads(true);
            ThreadPool.GetMinThreads(out w, out c);
            Assert.Equal(this.worker, w);
        }
    }
}
