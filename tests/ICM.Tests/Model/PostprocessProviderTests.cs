using System.Collections.Generic;
using System.Threading;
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
        private static CVPPPostProcess Move(string dest)
        {
            return new CVPPPostProcess { IsValid = true, FileMoveAction = CVPPFileMoveAction.Move, DestFolder = dest };
        }

        [Fact]
        public void Validate_WithoutThePostProcessor_FailsOnTheFirstValidEntry()
        {
            var provider = new PostprocessProvider();
            provider.Initialize(PostProcessorSetting.GenDefault());
            Assert.True(provider.IsInitialized);
            Assert.False(provider.IsInstalledePostprocess);

            var skipped = Move(@"D:\Out");
            skipped.IsValid = false;
            Assert.True(provider.Validate(@"D:\Exp", new List<PostProcess> { skipped }, out string message));
            Assert.Null(message);

            Assert.False(provider.Validate(@"D:\Exp", new List<PostProcess> { skipped, Move(@"D:\Out") }, out message));
            Assert.Equal("Failed to access CV PostProcessor", message);
        }

        [Fact]
        public void ExecPostprocess_AFailingJob_EndsTheWorkerAndCallsBack()
        {
            var provider = new PostprocessProvider();
            provider.Initialize(PostProcessorSetting.GenDefault());
            var done = new ManualResetEventSlim();

            var analysisOnly = new CVPPPostProcess { IsValid = true, FileMoveAction = CVPPFileMoveAction.Nothing, ToAnalysis = true };
            provider.ExecPostprocess(@"D:\Exp\Run1", new List<PostProcess> { analysisOnly }, () => done.Set());

            Assert.True(done.Wait(10000));
            Assert.False(provider.IsRunning);
            Assert.False(provider.IsStop);
        }
    }
}
