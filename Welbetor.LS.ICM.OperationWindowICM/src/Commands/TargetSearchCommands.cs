/*
 * Start, pause and stop commands for the sequential target-search measurement.
 * StartTargetSearchCommand uses the provider assigned to its property, while the pause and stop
 * commands read AppModel.CurrentInstance.TargetSearchMeasurementProvider on every access. Start
 * resets ResultAtLast, checks CanExecute and the post-process validation, subscribes once to the
 * provider's end event, and then starts. When the measurement ends, the handler unsubscribes,
 * records an error if the run did not complete, and raises its own end event. ResultAtLast only
 * receives errors from this code.
 */
using System;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.Model.Commands.StartTargetSearch
{
    /// <summary>
    /// ターゲットサーチ(探索プロトコルで探した目標を、続けて測定する連続測定)の開始。
    /// 連続測定が終わると EndSequentialMeasurementEvent を通知する。
    /// </summary>
    public class StartTargetSearchCommand
    {
        /// <summary>
        /// The empty default delegate lets the event be raised with no subscribers.
        /// </summary>
        public event Action EndSequentialMeasurementEvent = delegate { };

        public TargetSearchProvider TargetSearchProvider { get; set; }
        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }
        public PostprocessProvider PostprocessProvider { get; set; }

        /// <summary>
        /// The same result object is reused for every run and is reset at the start of Execute.
        /// </summary>
        public CommandResult ResultAtLast { get; } = new CommandResult();

        public bool CanExecute(object parameter)
        {
            // If MainViewModel.Current is null, CanExecute returns false.
            var measurementViewModel = MainViewModel.Current?.MeasurementViewModel;
            return TargetSearchProvider != null
                && TargetSearchProvider.IsIdle
                && measurementViewModel != null
                && measurementViewModel.IsIdleAndConnectedAndTargetSearchOperation;
        }

        public void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            // Resetting first keeps a previous run's error from being read as this run's result.
            ResultAtLast.Reset();
            if (!CanExecute(parameter))
            {
                // Execute repeats the check, so a direct call while the command is disabled
                // records an error instead of starting.
                ResultAtLast.UpdateResult(CommandResultType.Error, "The target search cannot be executed.");
                return;
            }
            string validateMessage = null;
            var experimentFolder = AppModel.CurrentInstance.Experiment.ExperimentFolderPath;
            // Validation runs only when the protocol has a post-process list and a
            // PostprocessProvider is set; otherwise it is skipped.
            var postProcessList = TargetSearchProvider.ProtocolProvider.MeasurementProtocol?.PostProcessList;
            if (postProcessList != null && PostprocessProvider != null && !PostprocessProvider.Validate(experimentFolder, postProcessList, out validateMessage))
            {
                ResultAtLast.UpdateResult(CommandResultType.Error, validateMessage);
                return;
            }
            // Removing the handler before adding it keeps repeated Execute calls from subscribing
            // more than once.
            TargetSearchProvider.EndSequentialMeasurementEvent -= OnEndSequentialMeasurement;
            TargetSearchProvider.EndSequentialMeasurementEvent += OnEndSequentialMeasurement;
            try
            {
                TargetSearchProvider.StartSequentialMeasurement();
            }
            catch (Exception ex)
            {
                // If starting fails, the handler is removed so that a later end event does not
                // report a run that never began.
                TargetSearchProvider.EndSequentialMeasurementEvent -= OnEndSequentialMeasurement;
                Provider.Current.WriteLog(new HandledException { Information = "Error StartTargetSearchCommand", InnerException = ex });
                ResultAtLast.UpdateResult(CommandResultType.Error, ex.Message);
            }
        }

        private void OnEndSequentialMeasurement()
        {
            // Unsubscribing first means the handler runs once per start.
            TargetSearchProvider.EndSequentialMeasurementEvent -= OnEndSequentialMeasurement;
            // A successful run leaves ResultAtLast as it was after the reset, so only failures are
            // recorded.
            if (!TargetSearchProvider.ResultAtLast.IsCompleted)
            {
                ResultAtLast.UpdateResult(CommandResultType.Error, "The target search has not completed.");
            }
            // The event is raised whether or not the run completed.
            EndSequentialMeasurementEvent();
        }
    }

    /// <summary>ターゲットサーチの一時停止(実行中の測定が終わってから止まる)</summary>
    public class PauseTargetSearchCommand
    {
        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        /// <summary>
        /// This is read again on every access, so CanExecute and Execute each look up the current
        /// provider.
        /// </summary>
        private static TargetSearchProvider TargetSearchProvider => AppModel.CurrentInstance.TargetSearchMeasurementProvider;

        public bool CanExecute(object parameter)
        {
            // Pausing needs a running measurement that is not already paused.
            return TargetSearchProvider != null && !TargetSearchProvider.IsIdle && !TargetSearchProvider.IsPaused;
        }

        public void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            // When the command cannot run, Execute does nothing and reports nothing.
            if (CanExecute(parameter))
            {
                TargetSearchProvider.PauseSequentialMeasurement();
            }
        }
    }

    /// <summary>ターゲットサーチの停止</summary>
    public class StopTargetSearchCommand
    {
        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        private static TargetSearchProvider TargetSearchProvider => AppModel.CurrentInstance.TargetSearchMeasurementProvider;

        public bool CanExecute(object parameter)
        {
            // Stopping is allowed while running or paused, whenever the provider is not idle.
            return TargetSearchProvider != null && !TargetSearchProvider.IsIdle;
        }

        public void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (CanExecute(parameter))
            {
                TargetSearchProvider.StopSequentialMeasurement();
            }
        }
    }
}
