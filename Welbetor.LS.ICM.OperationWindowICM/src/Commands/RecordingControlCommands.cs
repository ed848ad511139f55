/*
 * Controls a running recording in Rec mode: pause after the current time point, pause at once,
 * stop, and stop a pre-recording. Each command checks the recording mode and measurement status in
 * CanExecute, then sets a waiting status in the context (Pausing or OnExitWaiting). After that it
 * calls the shared MeasurementSequencer and logs. The last command sets no status and only asks
 * the sequencer to stop.
 */
using System;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.Model.Commands.StartRecording
{
    /// <summary>
    /// 記録の一時停止: 実行中の時点が終わってから止まる(その間は OnPauseWaiting)。
    /// 止まるとワーカーの Paused で RecordingPaused になる。
    /// </summary>
    public class PauseRecordingCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            var context = MainViewModel.Current?.MeasurementContextViewModel;
            // Allowed in Rec mode only while a time point runs or between time points; Paused or
            // Pausing refuse it, so a second pause request is ignored.
            return context != null
                && context.RecordingMode.Status == ERecordingMode.Rec
                && (context.MeasurementStatus.Status == EMeasurementStatus.Recording
                    || context.MeasurementStatus.Status == EMeasurementStatus.RecordingIdle);
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            var main = MainViewModel.Current;
            // The status changes before the sequencer call, so this command's CanExecute turns
            // false at once while PauseNow still accepts Pausing.
            main.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Pausing;
            main.MainCommands.MeasurementSequencer.PauseMeasurement();
            Provider.Current.WriteLog(new OperationLog { Information = "Recording Paused" });
        }
    }

    /// <summary>
    /// 記録の即時一時停止: 実行中の時点を待たずに止める(空き容量不足のときなど)。
    /// </summary>
    public class PauseNowCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            var context = MainViewModel.Current?.MeasurementContextViewModel;
            // Unlike the normal pause, Pausing is accepted as well, so a pending pause can still
            // be turned into an immediate one.
            return context != null
                && context.RecordingMode.Status == ERecordingMode.Rec
                && (context.MeasurementStatus.Status == EMeasurementStatus.Recording
                    || context.MeasurementStatus.Status == EMeasurementStatus.RecordingIdle
                    || context.MeasurementStatus.Status == EMeasurementStatus.Pausing);
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            var main = MainViewModel.Current;
            main.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Pausing;
            // Sets the same Pausing status as the normal pause; only the sequencer call differs.
            main.MainCommands.MeasurementSequencer.PauseImmediatelyMeasurement();
            Provider.Current.WriteLog(new OperationLog { Information = "Recording Paused Immediately" });
        }
    }

    /// <summary>
    /// 記録の停止: 実行中の時点が終わってから記録を終える(その間は OnExitWaiting)。
    /// 一時停止中なら直ちに終わる。終わるとワーカーの完了通知で記録終了処理が動く。
    /// </summary>
    public class StopRecordingCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            var context = MainViewModel.Current?.MeasurementContextViewModel;
            // Nothing outside Rec mode is stopped here; pre-recording has its own stop command.
            if (context == null || context.RecordingMode.Status != ERecordingMode.Rec)
            {
                return false;
            }
            var status = context.MeasurementStatus.Status;
            // Every recording state can be stopped, paused and pausing included.
            return status == EMeasurementStatus.Recording
                || status == EMeasurementStatus.RecordingIdle
                || status == EMeasurementStatus.Paused
                || status == EMeasurementStatus.Pausing;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            var main = MainViewModel.Current;
            var context = main.MeasurementContextViewModel;
            // The flag is set before StopMeasurement, so it is already true when the sequencer
            // reacts.
            context.HasStopedRecording = true;
            // OnExitWaiting is none of the four states above, so a second stop request is refused.
            context.MeasurementStatus.Status = EMeasurementStatus.OnExitWaiting;
            main.MainCommands.MeasurementSequencer.StopMeasurement();
            Provider.Current.WriteLog(new OperationLog { Information = "Recording Stopped" });
        }
    }

    /// <summary>事前取込の停止</summary>
    public class StopPreRecordingCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            var context = MainViewModel.Current?.MeasurementContextViewModel;
            // Recording is the only status accepted for PreRec.
            return context != null
                && context.RecordingMode.Status == ERecordingMode.PreRec
                && context.MeasurementStatus.Status == EMeasurementStatus.Recording;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            // Unlike StopRecordingCommand, no status or flag is set here; everything after the
            // stop is left to the sequencer.
            MainViewModel.Current.MainCommands.MeasurementSequencer.StopMeasurement();
        }
    }
}
