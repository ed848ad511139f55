using System;
using System.Collections.Generic;
using System.Threading;
using ICM.Tests.FrameWorkService;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// Post-acquisition processing through PostprocessProvider with the CV post-processor absent
    /// (the stand-in in stubs/CVPP answers as a post-processor that is not installed).
    /// </summary>
    [Collection("Provider")]
    public class PostprocessProviderTests
    {
        private readonly ProviderFixture fixture;

        public PostprocessProviderTests(ProviderFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A job the post-processor refuses is logged with its reason, and the next entry still
        /// runs. (A job that moves the images first closes the measurement through the WPF
        /// dispatcher, which Mono cannot load.)
        /// </summary>
        [Fact]
        public void ExecPostprocess_AFailingJob_IsLoggedAndTheNextStillRuns()
        {
            var provider = new PostprocessProvider();
            provider.Initialize(PostProcessorSetting.GenDefault());
            var done = new ManualResetEventSlim();
            string marker = Guid.NewGuid().ToString();
            this.fixture.Provider.WriteLog(new TraceLog { Information = marker });

            var analysisOnly = new CVPPPostProcess { IsValid = true, FileMoveAction = CVPPFileMoveAction.Nothing, ToAnalysis = true };
            var invalid = new CVPPPostProcess { IsValid = false, FileMoveAction = CVPPFileMoveAction.Nothing, ToAnalysis = true };
            var next = new CVPPPostProcess { IsValid = true, FileMoveAction = CVPPFileMoveAction.Nothing, ToAnalysis = true };
            provider.ExecPostprocess(@"D:\Exp\Run1", new List<PostProcess> { analysisOnly, invalid, next }, () => done.Set());

            Assert.True(done.Wait(10000));
            Assert.False(provider.IsRunning);
            string log = this.fixture.ReadSystemLog();
            log = log.Substring(log.IndexOf(marker));
            Assert.Contains("End Post-Acquisition[0]:False, message:Failed to access CV PostProcessor", log);
            Assert.DoesNotContain("Post-Acquisition[1]", log);
            Assert.Contains("End Post-Acquisition[2]:False, message:Failed to access CV PostProcessor", log);
        }
    }
}
