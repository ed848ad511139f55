/*
 * Declares the contract for a component that runs a settable list of jobs at a settable interval.
 * It exposes start, stop and pause calls, including separate immediate forms of pause and stop,
 * reports its lifecycle through events, and takes its work as assignable delegates.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.CoreEngine.ThreadWorker
{
    public interface IRecordable
    {
        event EventHandler TimePointCountUp;
        event EventHandler Completed;
        event EventHandler Paused;
        event EventHandler Resumed;
        event EventHandler Processing;
        event EventHandler<NextTimeWaitingEventArgs> NextTimeWaiting;
        event ProgressChangedEventHandler ProgressChanged;     //  Progressが変化する時（メソッド）を発火する。
        event EventHandler<OverTimeProcessingEventArgs> OverTimeProcessing;

        /// <summary>
        /// Job failure has its own event with JobFailEventArgs, apart from Stop and StopCompleted.
        /// </summary>
        event EventHandler<JobFailEventArgs> JobFailed;
        event EventHandler Stop;
        event EventHandler StopCompleted;

        TimeSpan Interval { get; set; }

        List<Job> TimelapsJobs { get; set; }
        void StartMeasurement();
        void StopMeasurement();
        void PauseMeasurement();
        void PauseImmediatelyMeasurement();
        void StopMeasurementImmediately();
        void CancelBackgroundWorker();
        bool IsStopActionCompositeFunc();
        void RunNextField(int currentJob, int totalJob);

        /// <summary>
        /// 新しい測定の前に、前の測定の一時停止や停止要求の状態を消す
        /// (次の StartMeasurement は再開ではなく最初のジョブから始める)
        /// </summary>
        void ResetStatus();

        /// <summary>
        /// Callers supply the behaviour through these settable delegates: CompletedWork receives an
        /// int, and ExecNext returns a bool.
        /// </summary>
        Action Work { get; set; }
        Action<int> CompletedWork { get; set; }
        Func<bool> ExecNext { get; set; }
        int ActCount { get; set; }
        void StartActionCompositeExecIteration();

        Action BlockingWork { get; set; }
    }
}
