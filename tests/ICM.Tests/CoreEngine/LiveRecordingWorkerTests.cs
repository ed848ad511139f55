using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker.R104;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.CoreEngine
{
    /// <summary>
    /// The speed time-lapse: LiveRecordingWorker runs the jobs, and after each pass waits on the
    /// image work (a BlockingTaskWorker), reporting the wait's progress. A failing image is waited
    /// for through ImageAcquisition.WaitTaskCompletion, which the main commands join to the worker
    /// (their own wrapper around it adds the status bar's settling wait, which needs WPF); the
    /// camera that queues each frame's work on the acquisition's processing worker is stood in for
    /// by queuing the work there directly.
    /// </summary>
    [Collection("Provider")]
    public class LiveRecordingWorkerTests
    {
        private readonly List<string> log = new List<string>();
        private readonly List<BlockingTaskWorkerCompletionEventArg> waits = new List<BlockingTaskWorkerCompletionEventArg>();

        private void Log(string entry)
        {
            lock (this.log)
            {
                this.log.Add(entry);
            }
        }

        /// <summary>
        /// Two time points; the first job's acquisition queues each frame's image work on the
        /// processing worker and moves on to the next time point, as the live acquisition does.
        /// Returns the failure reported, if any.
        /// </summary>
        private Exception Run(BlockingTaskWorker processing, Action<Action<BlockingTaskWorkerCompletionEventArg>> wait, Action imageWork)
        {
            Exception failure = null;
            var ended = new ManualResetEventSlim();
            var worker = new LiveRecordingWorker { TimelapseSelectType = ETimelapseSelectType.Fast };
            Action<string> frame = name => processing.EnqueueTask(() => { Thread.Sleep(20); imageWork(); Log(name + " image"); });
            worker.TimelapsJobs = new List<Job>
            {
                new Job { JobName = "T1", Acts = { () => frame("T1"), () => worker.RunNextTimeLap(false, 0), () => frame("T2") } },
                new Job { JobName = "T2" },
            };
            worker.BlockingWorkWithCallbackEvent = wait;
            worker.FastTimeBlockingTaskProgressChanged += (s, e) => this.waits.Add((BlockingTaskWorkerCompletionEventArg)e.UserState);
            worker.JobFailed += (s, e) => failure = e.InternalException;
            worker.Completed += (s, e) => { Log("completed"); ended.Set(); };
            worker.StartMeasurement();
            Assert.True(ended.Wait(TimeSpan.FromSeconds(20)), "the recording did not end");
            Assert.Equal(EProcessingStatus.Idle, SharedPropertyForRecording.ProcessingStatus);
            return failure;
        }

        [Fact]
        public void SpeedTimelapse_RunsBothTimePoints_AndWaitsForTheirImages()
        {
            using (var processing = new BlockingTaskWorker(1))
            {
                Assert.Null(Run(processing, processing.WaitTaskCompletion, () => { }));
            }

            Assert.Equal(new[] { "T1 image", "T2 image", "completed" }, this.log);
            // The one pass waits once: begin, progress as frames finish, end.
            Assert.True(this.waits.First().OnBlockingBegin);
            Assert.True(this.waits.Last().OnBlockingEnd);
            var last = this.waits[this.waits.Count - 2];
            Assert.Equal(last.MaxJobCount, last.CompleteJobCount);
            Assert.Equal(TimeSpan.Zero, last.RemainingTime);
        }

        [Fact]
        public void AFailingImageTask_SurfacesAfterTheWait_AndEndsTheRunAsAFailure()
        {
            var error = new InvalidOperationException("write failed");
            var model = new AppModel { SettingProvider = new SettingProvider { System = SystemSetting.GenDefault(), User = UserSetting.GenDefault() } };
            model.CreateDefaultExperiment(null);
            // The acquisition's deliverer points the TIFF writer's description at this experiment; the writer's own is put back.
            var (encode, encodeOriginal) = (ImageDatabase.EncodeImageDescriptionDeligate, ImageDatabase.EncodeImageDescriptionOriginalDeligate);
            var acquisition = new ImageAcquisition(model.MeasurementContextViewModel, model.Experiment, model.SettingProvider);
            (ImageDatabase.EncodeImageDescriptionDeligate, ImageDatabase.EncodeImageDescriptionOriginalDeligate) = (encode, encodeOriginal);
            var processing = (BlockingTaskWorker)typeof(ImageAcquisition).GetProperty("ProccesingWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(acquisition);

            Exception reported;
            using (acquisition)
            {
                reported = Run(processing, acquisition.WaitTaskCompletion, () => throw error);
            }

            Assert.Same(error, reported);
            Assert.Equal(new[] { "completed" }, this.log);
        }
    }
}
