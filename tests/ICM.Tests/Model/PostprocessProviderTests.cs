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
