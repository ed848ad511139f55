/*
 * Runs the method preview of the object being edited on one field and hands back one image record
 * per analysis method. Execute puts the analysis mode in SingleObject, builds and runs the preview
 * sequence, collects each callback's info into a OneFieldCompleted, and passes it to updateImage.
 * Execute never resets the mode, so Completed_OneFieldAnalysis must be called after each job to
 * return it to Undetermined and refresh the commands.
 */
using System;
using System.Threading;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using ProgressCallback = System.Action<object, string, string, int>;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// 解析設定で編集中のオブジェクトの解析を 1 視野ずつ実行し、解析メソッドごとの画像を返す
    /// (メソッドプレビュー)。ジョブごとに Execute を呼び、終わるたびに Completed_OneFieldAnalysis を呼ぶ。
    /// </summary>
    public class StartSingleObjectMethodPreviewCommand
    {
        /// <summary>
        /// job の視野を解析する。解析の進み具合は progressChanged、結果は updateImage に渡す。
        /// 取消しは OperationCanceledException、解析の失敗は exceptionAction に渡す。
        /// </summary>
        public void Execute(JobAnalysisOneField job, CancellationToken token, ProgressCallback progressChanged,
            Action<object, OneFieldCompleted> updateImage, Action<object, string, string, Exception> exceptionAction)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = "Job " + job.JobNumber + " " + job.objName });
            var main = MainViewModel.Current;
            // The mode is set before the sequence is built and stays set after a failure until
            // Completed_OneFieldAnalysis runs.
            main.MeasurementContextViewModel.AnalysisMode.Status = EAnalysisMode.SingleObject;
            var completed = new OneFieldCompleted();
            try
            {
                // The callback appends to the shared completed object while Exec runs, so results
                // arrive in the order the sequence reports them.
                var sequence = main.AnalysisListMaker.MakeMethodPreviewSequence(main.ViewerViewModel.Measurement, job, token, progressChanged,
                    (MethodPreviewCallbackInfo info) => completed.MethodPreviewCallbackInfoList.Add(info));
                sequence.Exec();
                // Checking the token after Exec keeps a canceled run from passing partial results
                // to updateImage.
                token.ThrowIfCancellationRequested();
                updateImage(this, completed);
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes up to the caller rather than to exceptionAction.
                throw;
            }
            catch (Exception ex)
            {
                // For any other failure, updateImage is not called, and only the message and the
                // exception are reported.
                exceptionAction(this, "Execute", ex.Message, ex);
            }
        }

        /// <summary>
        /// 1 視野の解析の終わり(取消し、失敗を含む)。解析モードを戻し、コマンドの有効・無効を更新する。
        /// </summary>
        public void Completed_OneFieldAnalysis(bool isCanceled, bool isError)
        {
            // When both flags are set, the log says Canceled.
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Completed_OneFieldAnalysis()", Information = isCanceled ? "Canceled" : isError ? "Error" : "Completed" });
            var main = MainViewModel.Current;
            main.MeasurementContextViewModel.AnalysisMode.Status = EAnalysisMode.Undetermined;
            // Commands are refreshed after the mode is reset, so their checks see Undetermined.
            main.MainCommands.UpdateCommnads();
        }
    }
}
