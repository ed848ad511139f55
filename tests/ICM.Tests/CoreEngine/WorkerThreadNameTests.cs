/*
 * Checks that the analysis and preview workers still run their work and complete when a run lands
 * on a pooled thread that an earlier run already used. RunUntilAThreadComesBack starts each new
 * run from the previous run's Completed handler. It records the thread id the work runs on and
 * stops at the first repeated id or after 200 runs. All runs share one KeepingContext as the
 * current synchronization context, and the test then requires an empty error list and a reused
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Xunit;

namespace ICM.Tests.CoreEngine
{
    /// <summary>
    /// The analysis and preview workers run on pooled threads, which keep the name an earlier run
    /// gave them.
    /// </summary>
    [Collection("Provider")]
    public class WorkerThreadNameTests
    {
        /// <summary>
        /// Runs the worker again and again, each run started as the last one completes, until a
        /// run lands on a thread that an earlier run had; the completion runs in a context that
        /// keeps what it throws.
        /// </summary>
        private static void RunUntilAThreadComesBack(Action<Action, Action> setUp, Action start)
        {
            var threads = new HashSet<int>();
            var errors = new List<Exception>();
            var done = new AutoResetEvent(false);
            bool isReused = false;
            int runs = 0;
            // HashSet.Add returns false for an id already present, so isReused latches true once
            // any run's work executes on a thread seen before. The second delegate is the
            // completion step, which either ends the loop or starts the next run.
            setUp(() => isReused |= !threads.Add(Thread.CurrentThread.ManagedThreadId), () =>
            {
                // The cap of 200 runs ends the loop even if no thread comes back; the final
                // Assert.True(isReused) then fails the test.
                if (isReused || ++runs == 200) done.Set();
                else start();
            });
            SynchronizationContext previous = SynchronizationContext.Current;
            // The earlier context is put back in the finally block, so later tests on this thread
            // keep theirs.
            SynchronizationContext.SetSynchronizationContext(new KeepingContext(errors, done));
            try
            {
                start();
                Assert.True(done.WaitOne(20000));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            Assert.Empty(errors);
            Assert.True(isReused);
        }

        private class KeepingContext : SynchronizationContext
        {
            private readonly List<Exception> errors;
            private readonly AutoResetEvent done;

            public KeepingContext(List<Exception> errors, AutoResetEvent done)
            {
                this.errors = errors;
                this.done = done;
            }

            /// <summary>
            /// Runs the callback synchronously with this context current, so a callback that starts
            /// the next run finds KeepingContext again. An exception is recorded and done is set,
            /// so the wait ends at once instead of running out its 20 seconds.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                SynchronizationContext previous = Current;
                SetSynchronizationContext(this);
                try
                {
                    d(state);
                }
                catch (Exception ex)
                {
                    this.errors.Add(ex);
                    this.done.Set();
                }
                finally
                {
                    SetSynchronizationContext(previous);
                }
            }
        }

        [Fact]
        public void ASecondRunOnTheSamePooledThread_RunsItsWorkAndCompletes()
        {
            var analysis = new AnalysisWorker();
            RunUntilAThreadComesBack((work, completed) =>
            {
                analysis.Work = work;
                // Rethrowing the job's exception from the handler lets a failing run end up in the
                // errors list when the handler runs through KeepingContext.
                analysis.JobFailed += (s, e) => throw e.InternalException;
                analysis.Completed += (s, e) => completed();
            }, analysis.StartAnalysis);

            var preview = new PreviewWorker();
            RunUntilAThreadComesBack((work, completed) =>
            {
                preview.Work = work;
                preview.JobFailed += (s, e) => throw e.InternalException;
                preview.Completed += (s, e) => completed();
            }, preview.StartMeasurement);
        }
    }
}
