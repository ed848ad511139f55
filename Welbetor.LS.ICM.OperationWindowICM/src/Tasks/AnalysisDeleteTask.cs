/*
 * Deletes a user's chosen analysis folders on a BackgroundWorker after a Yes/No confirmation sent
 * through the messenger, while a dialog offering only Cancel is shown. DeleteAnalysis replaces the
 * Completed and ReportProgress delegates with closures over that dialog and the selection, starts
 * the worker and then calls ShowDialog. Progress events update the dialog's action text.
 * Completion closes the dialog, logs, rebuilds the measurement's analysis list from disk and shows
 * a summary box. Cancel sets the worker's cancellation flag, which DoWork checks only between
 * folders; the Wait cursor set here is put back to Arrow when the worker completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
    /// <summary>
    /// Deletes the selected analysis folders of a measurement in the background (the measurement
    /// list's delete of analyses).
    /// </summary>
    public class AnalysisDeleteTask
    {
        /// <summary>
        /// A worker that is busy rejects a second run, so callers check this first.
        /// </summary>
        public bool IsProcessing { get { return Bw.IsBusy; } }

        /// <summary>
        /// Created lazily by the Bw property, so one worker instance serves every run of this task.
        /// </summary>
        private BackgroundWorker bw;
        private BackgroundWorker Bw
        {
            get
            {
                if (bw == null)
                {
                    bw = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
                    bw.DoWork += Bw_DoWork;
                    bw.RunWorkerCompleted += Bw_RunWorkerCompleted;
                    // Reads the ReportProgress property when each event fires, so the closure
                    // assigned later in DeleteAnalysis is the one that runs.
                    bw.ProgressChanged += (sender, arg) => ReportProgress(arg);
                }
                return bw;
            }
        }

        /// <summary>("Completed" or "Cancelled", the folders that failed with their errors)</summary>
        public Action<string, List<Tuple<string, Exception>>> Completed { get; set; } = (s, ex) => { };

        /// <summary>Progress in % of folders; UserState is the count done, or the Exception of a folder that failed.</summary>
        public Action<ProgressChangedEventArgs> ReportProgress { get; set; } = p => { };

        /// <summary>
        /// Asks the user, then deletes the selected analyses' folders while a dialog with Cancel is
        /// shown; the measurement's analysis list is read again from the folders left.
        /// </summary>
        public void DeleteAnalysis(Measurement measurement, List<MeasurementListAnalysisViewModel> analysisList, IMessenger messenger)
        {
            #region Confirmは最初に

            // A copy of the selected analyses; its Count drives the confirmation text, the dialog
            // text and the "done / total" progress text.
            var selectedAnalysis = new List<AnalysisData>(
                    analysisList.Where(item => item.IsSelected)
                                    .Select(item => item.Source)
            );
            List<String> deleteFolders
                = selectedAnalysis
                    .Select(analysis => analysis.Directory.FullName).ToList();

            // The folder of the analysis open in the viewer is rebuilt from the experiment folder,
            // the recording folder name and the analysis relative path. It is matched against the
            // selected folders' full names by exact string equality.
            var mes_viewing = MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement;
            var analysisFolderPath_viewing = (mes_viewing != null
                                              && mes_viewing.RecordingItems != null
                                              && mes_viewing.RecordingItems.AnalysisRelativePath != null)
                                            ? Path.Combine(
                                                    mes_viewing.ExperimentFolderPath,
                                                    mes_viewing.RecordingItems.FolderName,
                                                    mes_viewing.RecordingItems.AnalysisRelativePath
                                            )
                                            : "";
            // An empty string stands for "nothing open", which no real folder path equals.
            Boolean viewingWillDelete = deleteFolders.Contains(analysisFolderPath_viewing);

            StringBuilder confirmMes = new StringBuilder();

            if (viewingWillDelete)
            {
                confirmMes.AppendLine("Opening analysis data is included.");
            }

            confirmMes.Append("Do you want to delete ");
            // With 3 selected this reads "Do you want to delete these 3 analyses ?"; with 1, "Do
            // you want to delete this analysis ?".
            confirmMes.Append((selectedAnalysis.Count > 1) ? "these " + selectedAnalysis.Count + " analyses ?" : "this analysis ?");

            MessageBoxResult mr = MessageBoxResult.No;
            // mr is read right after Send, so an answer counts only if the receiver calls back
            // before Send returns.
            messenger.Send<DialogMessage>(new DialogMessage(this, confirmMes.ToString(), r => { mr = r; }) { Caption = "Delete Confirmation", Button = MessageBoxButton.YesNo, Icon = MessageBoxImage.Question, DefaultResult = MessageBoxResult.No });
            // Anything other than Yes, including a dialog that nobody answers, leaves the analyses
            // untouched.
            if (mr != MessageBoxResult.Yes)
            {
                return;
            }

            #endregion

            // 削除したいフォルダサイズ合計がスゲーサイズならこのメッセージ表示してI/O完了までカーソルWaitにしとく。
            var projectionTotalSize = SIValue.GetFormedText((double)selectedAnalysis.Sum(analysis => DirectoryInfoEnhanceer.GetDirectorySize(analysis.Directory)));

            // With 2 folders and a formed size whose parts are "1.5" and "G", this gives "2
            // Analysis folders deleting." and then "Total 1.5[GB]".
            String msgdlgMessage = selectedAnalysis.Count + " Analysis folder" + ((selectedAnalysis.Count > 1) ? "s" : "")
                                    + " deleting." + Environment.NewLine
                                    + "Total " + projectionTotalSize.Item1 + "[" + projectionTotalSize.Item2 + "B]";
            var msgdlg = new CVMessageDialog();
            msgdlg.Title = "Analysis Deleting";
            msgdlg.Message = msgdlgMessage;
            msgdlg.WorningLevel = CVMessageDialog.Level.FolderDeleting;
            msgdlg.Buttons = new EDialogButton[] { EDialogButton.Cancel };
            msgdlg.Owner = Application.Current.MainWindow;
            msgdlg.Topmost = true;
            // Choosing Cancel only requests cancellation; the worker finishes or fails the folder
            // it is on before it stops.
            msgdlg.ClosedCallbackDelegate = ((CVMessageDialog sender, EDialogButton selectedBtn) => {
                if (selectedBtn == EDialogButton.Cancel)
                {
                    this.Cancel();
                }
            });

            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;

            // Here the cursor is set to Wait before the viewer is reset, while in the measurement
            // path the viewer is reset first.
            if (viewingWillDelete)
            {
                // Closes the open past measurement before its folder is removed.
                MainViewModel.Current.ResetPastMeasurement();
            }

            // Replaces the delegate on every call. It runs after both finished and cancelled runs.
            this.Completed = (String str, List<Tuple<String, Exception>> exl) =>
            {
                msgdlg.Close();

                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Delete Analysis " + str
                });

                // After the deletion, the measurement's analysis list is rebuilt from the folders
                // that are still on disk.
                measurement.Analyses.CheckAnalysisFolder();

                var error_str = new StringBuilder();
                foreach (var error_i in exl)
                {
                    error_str.Append("\"" + error_i.Item1 + "\"  " + error_i.Item2.Message + Environment.NewLine);
                }

                // A clean run gives "Delete Completed" followed by a blank line. With errors, a
                // header line is followed by one line per failed folder, with its quoted path and
                // error message.
                String msg = ((exl.Count() == 0)
                                ? "Delete " + str
                                : "Some error has occurred on the delete process:" + Environment.NewLine)
                                + Environment.NewLine + error_str.ToString();
                String caption = "Delete Analysis";

                // Falls back to an unowned message box when there is no main window to own it.
                if (Application.Current.MainWindow != null)
                {
                    MessageBox.Show(Application.Current.MainWindow
                        , msg, caption
                        , MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show(msg, caption
                        , MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            };

            // For a failed folder the dialog shows the error message and percentage; otherwise
            // UserState is the count string, e.g. "2 / 5  (40%)".
            this.ReportProgress = (ProgressChangedEventArgs progressChangedEventArgs) => {
                if (progressChangedEventArgs.UserState is Exception)
                {
                    msgdlg.Action = (progressChangedEventArgs.UserState as Exception).Message
                                    + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)";
                }
                else
                {
                    msgdlg.Action = progressChangedEventArgs.UserState + " / " + selectedAnalysis.Count + "  (" + (progressChangedEventArgs.ProgressPercentage).ToString() + "%)"  ;
                }
            };

            // The worker is started before ShowDialog because that call does not return until the
            // dialog closes. RunWorkerAsync throws if the worker is already busy.
            this.DeleteAsync(deleteFolders);
            msgdlg.ShowDialog();
        }

        public void DeleteAsync(List<string> analysisFolders)
        {
            Bw.RunWorkerAsync(analysisFolders);
        }

        /// <summary>The folder being deleted is finished; the rest are left.</summary>
        public void Cancel()
        {
            Bw.CancelAsync();
        }

        /// <summary>
        /// A cancelled run reports an empty error list, so folders that failed before Cancel appear
        /// only in the log.
        /// </summary>
        private void Bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Arrow;
            Completed(e.Cancelled ? "Cancelled" : "Completed", e.Cancelled ? new List<Tuple<string, Exception>>() : (List<Tuple<string, Exception>>)e.Result);
        }

        private void Bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // The same list that DeleteAsync passed to RunWorkerAsync.
            var folders = (List<string>)e.Argument;
            var exceptions = new List<Tuple<string, Exception>>();
            int count = 0;
            foreach (var folder in folders)
            {
                Provider.Current.WriteLog(new OperationLog() { Information = "Deleting [" + folder + "]" });
                // Incremented before the attempt, so the percentage includes the current folder.
                // With 5 folders the second reports 2*100/5 = 40; integer division makes 1 of 3
                // report 33.
                count++;
                try
                {
                    // A folder that is already gone counts as done, with no error.
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                    Bw.ReportProgress(count * 100 / folders.Count, count.ToString());
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only IO and access errors are collected and the loop goes on. Any other
                    // exception type leaves DoWork and ends the run.
                    Provider.Current.WriteLog(new HandledException() { Information = "Delete Analysis [" + folder + "]", InnerException = ex });
                    exceptions.Add(new Tuple<string, Exception>(folder, ex));
                    Bw.ReportProgress(count * 100 / folders.Count, ex);
                }
                // Checked after each folder, so a folder in progress is always finished or
                // recorded as failed before the loop stops.
                if (Bw.CancellationPending)
                {
                    break;
                }
            }
            // Setting Cancel makes the completed handler see Cancelled and report "Cancelled".
            e.Cancel = Bw.CancellationPending;
            e.Result = exceptions;
        }
    }
}
