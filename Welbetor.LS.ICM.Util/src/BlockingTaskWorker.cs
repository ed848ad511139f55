/*
 * Runs actions on a fixed number of background threads, which start on the first EnqueueTask and
 * take tasks from one first-in-first-out queue. The queue, the running and completed counters, the
 * stored exceptions and the disposed flag are all guarded by one lock. Each change is followed by
 * PulseAll, so every kind of waiter rechecks its own condition: producers waiting for room,
 * workers waiting for work, and WaitTaskCompletion waiting for progress. An exception from a task
 * is queued without ending its thread and comes back through PopException, one per call. Dispose
 * lets the workers empty the queue before they exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 待ち合わせ中の進捗通知(開始、タスク完了ごと、終了).
    /// </summary>
    public class BlockingTaskWorkerCompletionEventArg : EventArgs
    {
        /// <summary>待ち合わせの開始通知.</summary>
        public bool OnBlockingBegin { get; set; }

        /// <summary>待ち合わせの終了通知.</summary>
        public bool OnBlockingEnd { get; set; }

        /// <summary>表示用メッセージ.</summary>
        public string Message { get; set; }

        /// <summary>残り時間の見込み. 1件も完了していないうちは null.</summary>
        public TimeSpan? RemainingTime { get; set; }

        /// <summary>待ち合わせ開始から完了したタスク数.</summary>
        public int CompleteJobCount { get; set; }

        /// <summary>待ち合わせ対象のタスク数.</summary>
        public int MaxJobCount { get; set; }
    }

    /// <summary>
    /// 決まった数のスレッドでタスクを到着順に実行するワーカー.
    /// 待ち行列が MaxReadyQueueCount に達すると EnqueueTask は空きを待つ.
    /// タスクの例外は保持され、PopException で呼び出し側のスレッドに投げ直される.
    /// </summary>
    public class BlockingTaskWorker : IDisposable
    {
        private readonly object sync = new object();
        private readonly Queue<Action> readyQueue = new Queue<Action>();
        private readonly Queue<Exception> exceptions = new Queue<Exception>();
        private readonly int threadCount;
        /// <summary>
        /// Stays null until the first EnqueueTask, so a Dispose before that has no threads to join.
        /// </summary>
        private List<Thread> threads;
        /// <summary>
        /// Counts tasks taken from the queue but not yet finished; with readyQueue.Count it tells
        /// WaitTaskCompletion whether work remains.
        /// </summary>
        private int runningCount;
        /// <summary>
        /// The two totals only grow; WaitTaskCompletion works with their differences from a
        /// snapshot.
        /// </summary>
        private long enqueuedCount;
        private long completedCount;
        private bool disposed;
        private int maxReadyQueueCount = int.MaxValue;

        public BlockingTaskWorker(int threadCount)
        {
            // A count of zero or less still gives one thread.
            this.threadCount = Math.Max(1, threadCount);
        }

        public string Name { get; set; }

        /// <summary>WaitTaskCompletion が待った時間.</summary>
        public Action<TimeSpan> WaitCompleted { get; set; } = span => { };

        /// <summary>EnqueueTask が空きを待った時間.</summary>
        public Action<TimeSpan> EnqueueCompleted { get; set; } = span => { };

        public int MaxReadyQueueCount
        {
            get { return this.maxReadyQueueCount; }
            set
            {
                lock (this.sync)
                {
                    // The limit is at least 1, and the pulse wakes producers blocked in
                    // EnqueueTask so a raised limit takes effect at once.
                    this.maxReadyQueueCount = Math.Max(1, value);
                    Monitor.PulseAll(this.sync);
                }
            }
        }

        public int ReadyQueueCount
        {
            get { lock (this.sync) { return this.readyQueue.Count; } }
        }

        public void EnqueueTask(Action task)
        {
            var sw = Stopwatch.StartNew();
            lock (this.sync)
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(this.Name);
                }
                // The threads are made under the lock, so only the first caller creates them, and
                // they take the Name set at that moment.
                if (this.threads == null)
                {
                    this.threads = new List<Thread>();
                    for (int i = 0; i < this.threadCount; i++)
                    {
                        // Background threads let the process exit even if Dispose is never called.
                        var thread = new Thread(this.Run) { IsBackground = true, Name = this.Name };
                        this.threads.Add(thread);
                        thread.Start();
                    }
                }
                // Producers block while the queue is full; each Dequeue in Run pulses, which frees
                // one slot.
                while (this.readyQueue.Count >= this.maxReadyQueueCount)
                {
                    Monitor.Wait(this.sync);
                }
                this.readyQueue.Enqueue(task);
                this.enqueuedCount++;
                Monitor.PulseAll(this.sync);
            }
            // The time reported includes waiting for the lock as well as waiting for room.
            this.EnqueueCompleted(sw.Elapsed);
        }

        /// <summary>
        /// 登録済みのタスクがすべて終わるまで待つ. postProcess には開始、タスク完了ごとの進捗、終了を通知する.
        /// </summary>
        public void WaitTaskCompletion(Action<BlockingTaskWorkerCompletionEventArg> postProcess = null)
        {
            var sw = Stopwatch.StartNew();
            postProcess?.Invoke(new BlockingTaskWorkerCompletionEventArg { OnBlockingBegin = true });
            long start;
            lock (this.sync)
            {
                // The snapshot limits the counts reported to tasks finished after this call began:
                // with completedCount 10 at the start, 14 now and enqueuedCount 20, the message
                // reads "Name 4/10".
                start = this.completedCount;
            }
            long seen = start;
            while (true)
            {
                long done, max;
                bool finished;
                lock (this.sync)
                {
                    // Waits until no work remains or at least one more task has finished since the
                    // last report, so one report can cover several completions.
                    while (this.readyQueue.Count + this.runningCount > 0 && this.completedCount == seen)
                    {
                        Monitor.Wait(this.sync);
                    }
                    seen = this.completedCount;
                    done = seen - start;
                    max = this.enqueuedCount - start;
                    finished = this.readyQueue.Count + this.runningCount == 0;
                }
                // The done > 0 test keeps the estimate from dividing by zero; if nothing was
                // queued, only the begin and end notices are sent.
                if (postProcess != null && done > 0)
                {
                    // The remaining time is the average time per finished task times the tasks
                    // left: 3 of 10 done after 6 s gives 2 s × 7 = 14 s.
                    postProcess(new BlockingTaskWorkerCompletionEventArg
                    {
                        Message = string.Format("{0} {1}/{2}", this.Name, done, max),
                        CompleteJobCount = (int)done,
                        MaxJobCount = (int)max,
                        RemainingTime = TimeSpan.FromTicks(sw.Elapsed.Ticks / done * (max - done)),
                    });
                }
                if (finished)
                {
                    break;
                }
            }
            postProcess?.Invoke(new BlockingTaskWorkerCompletionEventArg { OnBlockingEnd = true });
            this.WaitCompleted(sw.Elapsed);
        }

        /// <summary>
        /// タスクで発生した例外があれば、最も古いものを投げ直す.
        /// </summary>
        public void PopException()
        {
            Exception ex = null;
            lock (this.sync)
            {
                // With no stored exception this returns quietly; call it repeatedly to drain all
                // of them.
                if (this.exceptions.Count > 0)
                {
                    ex = this.exceptions.Dequeue();
                }
            }
            if (ex != null)
            {
                // ExceptionDispatchInfo keeps the stack trace recorded on the worker thread.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        /// <summary>
        /// 新しいタスクの受付を止め、登録済みのタスクを終えてからスレッドを終了する.
        /// </summary>
        public void Dispose()
        {
            List<Thread> running;
            lock (this.sync)
            {
                // After this flag is set EnqueueTask throws, but Run keeps taking tasks until the
                // queue is empty.
                this.disposed = true;
                running = this.threads;
                Monitor.PulseAll(this.sync);
            }
            // The joins happen outside the lock because each worker needs the lock to finish;
            // holding it here would deadlock.
            running?.ForEach(t => t.Join());
        }

        private void Run()
        {
            while (true)
            {
                Action task;
                lock (this.sync)
                {
                    while (this.readyQueue.Count == 0 && !this.disposed)
                    {
                        Monitor.Wait(this.sync);
                    }
                    // An empty queue at this point means the worker was disposed, so the thread
                    // ends; any tasks left are still run first.
                    if (this.readyQueue.Count == 0)
                    {
                        return;
                    }
                    task = this.readyQueue.Dequeue();
                    this.runningCount++;
                    // The pulse after Dequeue wakes producers blocked on the queue limit.
                    Monitor.PulseAll(this.sync);
                }
                try
                {
                    task();
                }
                catch (Exception ex)
                {
                    lock (this.sync)
                    {
                        // The failed task is still counted as completed below, so waiters do not
                        // hang on it.
                        this.exceptions.Enqueue(ex);
                    }
                }
                lock (this.sync)
                {
                    // Both counters change under one lock, so WaitTaskCompletion never sees a task
                    // that is neither running nor completed.
                    this.runningCount--;
                    this.completedCount++;
                    Monitor.PulseAll(this.sync);
                }
            }
        }
    }
}
