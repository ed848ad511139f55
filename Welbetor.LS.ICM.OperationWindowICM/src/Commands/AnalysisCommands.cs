/*
 * Starts and stops analysis of acquired images through the single analysis worker held by
 * MainCommands. Each start command supplies only its mode, and past analysis also supplies the
 * measurement open in the viewer. The base class checks for an idle state, a free worker and an
 * analysis protocol, then clears earlier results and sets the mode. It builds the action sequence
 * and hands it to the worker along with completion and failure handlers that detach themselves
 * when the run ends. Stop commands ask the same worker to stop, optionally only while the matching
 * mode is active.
 */
using System;
using System.Windows;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// 取込済みの画像を解析するコマンドの共通部分。解析モードを切り替え、解析リストを作って
    /// 解析ワーカーで実行する(ワーカーの通知で測定状態は Analysing になり、終われば Idle に戻る)。
    /// </summary>
    public abstract class StartAnalysisCommandBase : CommandBase
    {
        /// <summary>
        /// This value is written into the context's analysis mode and passed to the list maker to
        /// build the sequence.
        /// </summary>
        protected abstract EAnalysisMode AnalysisMode { get; }

        /// <summary>解析する測定</summary>
        protected virtual Measurement TargetMeasurement => AppModel.CurrentInstance.Experiment.CurrentMeasurement;

        public override bool CanExecute(object parameter)
        {
            var main = MainViewModel.Current;
            // Returns false instead of throwing while the main view model or its parts are not yet
            // available.
            if (main?.MeasurementViewModel == null || main.AnalysisListMaker == null)
            {
                return false;
            }
            var measurement = TargetMeasurement;
            // The conditional-access chain makes a missing measurement, protocol or analysis
            // protocol yield false rather than throw.
            return main.MeasurementViewModel.IsIdle
                && !main.MainCommands.AnalysisWorker.IsBusy
                && measurement?.Protocol?.MeasurementProtocol?.AnalysisProtocol != null;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            // Execute can be reached without CanExecute having been checked, so the guard is
            // repeated and the call is ignored when analysis cannot start.
            if (!CanExecute(parameter))
            {
                return;
            }
            var main = MainViewModel.Current;
            var context = main.MeasurementContextViewModel;
            var worker = main.MainCommands.AnalysisWorker;
            var measurement = TargetMeasurement;
            // The mode is saved so it can be restored if building or starting the run throws.
            var previousMode = context.AnalysisMode.Status;
            try
            {
                // Passing false clears the results displays but keeps the mode, because the new
                // mode is set on the next line.
                main.MainCommands.ResetAnalysisStatusCommand.Execute(false);
                context.AnalysisMode.Status = AnalysisMode;
                // The stop flag and the progress report are passed as delegates, so the sequence
                // reads the worker's state while it runs.
                ActionComponent sequence = main.AnalysisListMaker.MakeAnalysisSequence(AnalysisMode, measurement, () => worker.IsStopRequested, worker.ReportProgress);
                // A field that fails ends the analysis; the worker has logged it, the user is told here.
                EventHandler<JobFailEventArgs> failed = (sender, e) => main.ShowMessageBox(Application.Current?.MainWindow, e.InternalException.Message, GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error, false);
                // Work, CompletedWork and the failure handler are set for each run. CompletedWork
                // clears all three, so the next run starts with a bare worker and does not show
                // the message box twice.
                worker.Work = () => sequence.Exec();
                worker.CompletedWork = isStopped =>
                {
                    worker.JobFailed -= failed;
                    worker.Work = null;
                    worker.CompletedWork = null;
                    // Reloads the viewer data and re-evaluates command states once the run ends,
                    // whether or not it was stopped.
                    main.ViewerViewModel.DataBaseAccess();
                    main.MainCommands.UpdateCommnads();
                };
                // The handler is subscribed before the start, so a failure raised early in the run
                // is still reported.
                worker.JobFailed += failed;
                worker.StartAnalysis();
            }
            catch (Exception ex)
            {
                // Only failures while setting up or starting the run reach this point. The mode
                // returns to its earlier value so the UI does not show an analysis that never ran.
                context.AnalysisMode.Status = previousMode;
                Provider.Current.WriteLog(new HandledException { Information = "Error " + GetType().Name, InnerException = ex });
                main.ShowMessageBox(Application.Current?.MainWindow, ex.Message, GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error, false);
            }
        }
    }

    /// <summary>事前取込の画像の解析</summary>
    public class StartPreAnalysisCommand : StartAnalysisCommandBase
    {
        protected override EAnalysisMode AnalysisMode => EAnalysisMode.PreRecAnalyze;
    }

    /// <summary>過去の測定(ビューアーで開いている測定)の解析</summary>
    public class StartPastAnalysisCommand : StartAnalysisCommandBase
    {
        protected override EAnalysisMode AnalysisMode => EAnalysisMode.PastAnalyze;

        /// <summary>
        /// When no viewer is present this gives null, which makes CanExecute false.
        /// </summary>
        protected override Measurement TargetMeasurement => MainViewModel.Current.ViewerViewModel?.Measurement;
    }

    /// <summary>選んだ 1 視野の解析</summary>
    public class StartOneFieldAnalysisCommand : StartAnalysisCommandBase
    {
        protected override EAnalysisMode AnalysisMode => EAnalysisMode.OneFieldAnalyze;
    }

    /// <summary>選んだオブジェクト 1 つの解析</summary>
    public class StartSingleObjectAnalysisCommand : StartAnalysisCommandBase
    {
        protected override EAnalysisMode AnalysisMode => EAnalysisMode.SingleObject;
    }

    /// <summary>
    /// 解析の停止。解析モードを指定したときは、そのモードの解析中だけ実行できる。
    /// </summary>
    public class StopAnalysisCommand : CommandBase
    {
        private readonly EAnalysisMode? analysisMode;

        public StopAnalysisCommand(EAnalysisMode? analysisMode = null)
        {
            // Null means the command stops whatever analysis is running.
            this.analysisMode = analysisMode;
        }

        public override bool CanExecute(object parameter)
        {
            var main = MainViewModel.Current;
            if (main?.MainCommands == null || !main.MainCommands.AnalysisWorker.IsBusy)
            {
                return false;
            }
            // With a mode set, the command is enabled only while the context shows that mode. For
            // example, StopPastAnalysisCommand stays disabled during a pre-acquisition analysis.
            return analysisMode == null || main.MeasurementContextViewModel.AnalysisMode.Status == analysisMode.Value;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            // The running sequence was given worker.IsStopRequested to poll between its steps.
            MainViewModel.Current.MainCommands.AnalysisWorker.StopAnalysis();
        }
    }

    public class StopPreAnalysisCommand : StopAnalysisCommand
    {
        /// <summary>
        /// Stops only a pre-acquisition analysis.
        /// </summary>
        public StopPreAnalysisCommand() : base(EAnalysisMode.PreRecAnalyze) { }
    }

    public class StopPastAnalysisCommand : StopAnalysisCommand
    {
        /// <summary>
        /// Stops only an analysis of a past measurement.
        /// </summary>
        public StopPastAnalysisCommand() : base(EAnalysisMode.PastAnalyze) { }
    }

    /// <summary>
    /// 解析結果の表示(特徴量の表、サムネイルのグラフ、ビューアーの解析画像)を消す。
    /// 引数 true のときは解析モードを未定に戻す。
    /// </summary>
    public class ResetAnalysisStatusCommand
    {
        public bool CanExecute(bool resetsAnalysisMode)
        {
            // The argument is ignored; the command is available as soon as the main view model
            // exists.
            return MainViewModel.Current != null;
        }

        public void Execute(bool resetsAnalysisMode)
        {
            var main = MainViewModel.Current;
            if (resetsAnalysisMode)
            {
                // The mode is reset only when asked. The start path passes false because it sets
                // its own mode immediately afterward.
                main.MeasurementContextViewModel.AnalysisMode.Status = EAnalysisMode.Undetermined;
            }
            // Clears the feature table, refreshes the column lists of all three thumbnail charts,
            // and resets the well table.
            main.FeatureTableViewModel.ResetData();
            main.ThumbnailChartViewModel1.UpdateColumnList();
            main.ThumbnailChartViewModel2.UpdateColumnList();
            main.ThumbnailChartViewModel3.UpdateColumnList();
            main.WellTableViewModel.Reset();
        }
    }
}
