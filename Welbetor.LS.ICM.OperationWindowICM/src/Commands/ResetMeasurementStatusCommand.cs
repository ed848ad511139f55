/*
 * Returns the current measurement to the undetermined recording mode and clears its preview and
 * cursor state. CanExecute needs a loaded viewer measurement and an experiment. When a path is
 * given, it must also equal the experiment folder joined with the current measurement's recording
 * folder name. Execute checks CanExecute again, then runs the analysis reset when that command
 * allows it. After that, it sets the mode, rebuilds the recording items, clears the image stacks,
 * sets every cursor count to 1 and resets the viewer models.
 */
using System.IO;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    // 撮像状態の復帰
    public class ResetMeasurementStatusCommand
    {

        /// <summary>
        /// One instance is held per command object and reused by every Execute call.
        /// </summary>
        ResetAnalysisStatusCommand resetAnalysisStatusCommand = new ResetAnalysisStatusCommand();

        /// <summary>
        /// 実行可能かどうかを判定する
        /// </summary>
        /// <param name="measurementPath">撮影ディレクトリパス</param>
        /// <returns></returns>
        public bool CanExecute(string measurementPath)
        {
            // A null path skips the folder check and only needs a loaded viewer measurement and an experiment.
            bool isSelectedMeasurement = false;
            // Each null check guards the member access in the next condition, so a missing
            // experiment leaves isSelectedMeasurement false.
            if (measurementPath != null
                && Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MainCommands.Experiment != null
                && Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MainCommands.Experiment.CurrentMeasurement != null
                && Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MainCommands.Experiment.CurrentMeasurement.RecordingItems != null)
            {
                // This is an exact, case-sensitive string comparison. "C:\Exp\M1\" does not match
                // Path.Combine("C:\Exp", "M1"), which yields "C:\Exp\M1".
                isSelectedMeasurement = measurementPath == Path.Combine(MainViewModel.Current.MainCommands.Experiment.ExperimentFolderPath, MainViewModel.Current.MainCommands.Experiment.CurrentMeasurement.RecordingItems.FolderName);
            }

            return MainViewModel.Current.ViewerViewModel.Measurement != null
                && MainViewModel.Current.MainCommands.Experiment != null
                && (measurementPath == null || isSelectedMeasurement);
        }

        /// <summary>
        /// 撮影状態を通常モードへ戻し、プレビューとカーソルをリセットする
        /// </summary>
        /// <param name="measurementPath">撮影ディレクトリパス</param>
        public void Execute(string measurementPath)
        {
            if (!CanExecute(measurementPath))
            {
                return;
            }

            // The analysis reset runs before the recording state changes. If its own CanExecute
            // fails, it is skipped and the rest still runs.
            if (resetAnalysisStatusCommand.CanExecute(true))
            {
                resetAnalysisStatusCommand.Execute(true);
            }

            var mcvm = Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MeasurementContextViewModel;
            mcvm.RecordingMode.Status = Model.Models.ERecordingMode.Undetermined;
            // The view model status and the experiment's recording items are both set to
            // Undetermined, so both hold the same mode.
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MainCommands.Experiment.MakeRecordingItems(Model.Models.ERecordingMode.Undetermined);

            mcvm.MeasurementPrevirewData.ClearChannelImageStacks();

            // Each of the five dimension counts is set to 1 before InitToFirst moves the cursor to
            // its first position.
            mcvm.FootPrintCursor.W_Count = 1;
            mcvm.FootPrintCursor.C_Count = 1;
            mcvm.FootPrintCursor.T_Count = 1;
            mcvm.FootPrintCursor.F_Count = 1;
            mcvm.FootPrintCursor.Z_Count = 1;
            mcvm.FootPrintCursor.InitToFirst();
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.ViewerViewModel.ResetModels();
        }
    }
}
