using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Windows.Threading;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Xunit;

namespace ICM.Tests.CoreEngine
{
    /// <summary>
    /// TimeLapseWorker runs the time-lapse jobs, each job's steps on a worker thread.
    /// </summary>
    [Collection("Provider")]
    public class TimeLapseWorkerTests
    {
        private readonly List<string> log = new List<string>();

        private Job MakeJob(string name, Action firstStep = null)
        {
            var job = new Job { JobName = name };
            job.Acts.Add(firstStep ?? (() => Log(name + ".1")));
            job.Acts.Add(() => Log(name + ".2"));
            job.AfterActs.Add(j => Log(j.JobName + " after"));
            return job;
        }

        private void Log(string entry)
        {
            lock (this.log)
            {
                this.log.Add(entry);
            }
        }

        /// <summary>
        /// Starts the worker as the recording command does and waits until it reports the end of
        /// the run. The interval is long, so no job waits for the timer (which needs a running
        /// dispatcher).
        /// </summary>
        private void Run(Action<TimeLapseWorker> setUp)
        {
            var ended = new ManualResetEventSlim();
            var worker = new TimeLapseWorker { Interval = TimeSpan.FromHours(1) };
            worker.BlockingWork = () => Log("blocking");
            worker.Completed += (s, e) => { Log("completed"); ended.Set(); };
            setUp(worker);
            worker.StartMeasurement();
            Assert.True(ended.Wait(TimeSpan.FromSeconds(20)), "the time-lapse did not end");
            Assert.Equal(EProcessingStatus.Idle, SharedPropertyForRecording.ProcessingStatus);
        }

        [Fact]
        public void AJob_RunsItsStepsInOrder_ThenItsAfterActsAndTheBlockingWork()
        {
            var progress = new List<ProgressArg>();
            Run(worker =>
            {
                worker.TimelapsJobs = new List<Job> { MakeJob("J1") };
                worker.ProgressChanged += (s, e) => progress.Add((ProgressArg)e.UserState);
            });

            Assert.Equal(new[] { "J1.1", "J1.2", "J1 after", "blocking", "completed" }, this.log);
            Assert.Equal(1, progress.Single().JobCount);
        }

        [Fact]
        public void AFailingJob_IsReported_AndItsBlockingWorkStillRuns()
        {
            var failure = new InvalidOperationException("stage error");
            Exception reported = null;
            Run(worker =>
            {
                worker.TimelapsJobs = new List<Job> { MakeJob("J1", () => throw failure) };
                worker.JobFailed += (s, e) => reported = e.InternalException;
            });

            Assert.Same(failure, reported);
            Assert.Equal(new[] { "blocking", "completed" }, this.log);
        }

        /// <summary>
        /// The recording's TimePointCountUp handler gives the worker the interval of an
        /// interval-change event of the time point starting (here 0.1 s, from time point 2 on
        /// 0.3 s): the time points follow as the time-lapse's estimate puts them, at 0, 0.1 and
        /// 0.4 s. The worker's timer runs on a thread with a dispatcher, as the window's.
        /// </summary>
        [Fact]
        public void AnIntervalChangedAtATimePoint_CountsFromThatTimePointOn()
        {
            var jobs = new List<Job> { MakeJob("J1"), MakeJob("J2"), MakeJob("J3") };
            var ended = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var worker = new TimeLapseWorker { Interval = TimeSpan.FromMilliseconds(100), TimelapsJobs = jobs };
                int timePoint = 0;
                worker.TimePointCountUp += (s, e) => { if (++timePoint == 2) worker.Interval = TimeSpan.FromMilliseconds(300); };
                var dispatcher = Dispatcher.CurrentDispatcher;
                worker.Completed += (s, e) => { ended.Set(); dispatcher.InvokeShutdown(); };
                worker.StartMeasurement();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.Start();

            Assert.True(ended.Wait(TimeSpan.FromSeconds(20)), "the time-lapse did not end");
            var start = jobs[0].NextBeginTime.AddMilliseconds(-100);
            Assert.Equal(new double[] { 100, 400, 700 }, jobs.Select(job => (job.NextBeginTime - start).TotalMilliseconds));
        }

        [Fact]
        public void StopDuringAJob_EndsTheRunAfterIt()
        {
            Run(worker =>
            {
                worker.TimelapsJobs = new List<Job> { MakeJob("J1", () => { Log("J1.1"); worker.StopMeasurement(); }), MakeJob("J2") };
            });

            Assert.Equal(new[] { "J1.1", "J1.2", "J1 after", "blocking", "completed" }, this.log);
        }

        /// <summary>
        /// An immediate stop cancels the running job after its step and ends the run; while no
        /// job runs (here paused) it ends the run at once with StopCompleted.
        /// </summary>
        [Fact]
        public void StopImmediately_EndsTheRun_DuringAJobOrWhilePaused()
        {
            Run(worker =>
            {
                worker.TimelapsJobs = new List<Job> { MakeJob("J1", () => { Log("J1.1"); worker.StopMeasurementImmediately(); }), MakeJob("J2") };
            });
            Assert.Equal(new[] { "J1.1", "J1 after", "blocking", "completed" }, this.log);

            var paused = new ManualResetEventSlim();
            var stopped = new ManualResetEventSlim();
            var pausedWorker = new TimeLapseWorker { Interval = TimeSpan.FromHours(1) };
            pausedWorker.TimelapsJobs = new List<Job> { MakeJob("J1", () => pausedWorker.PauseMeasurement()), MakeJob("J2") };
            pausedWorker.Paused += (s, e) => paused.Set();
            pausedWorker.StopCompleted += (s, e) => stopped.Set();
            pausedWorker.StartMeasurement();
            Assert.True(paused.Wait(TimeSpan.FromSeconds(20)), "the time-lapse did not pause");
            pausedWorker.StopMeasurementImmediately();
            Assert.True(stopped.IsSet, "the stop was not reported");
            Assert.Equal(EProcessingStatus.Idle, SharedPropertyForRecording.ProcessingStatus);
        }
    }
}
