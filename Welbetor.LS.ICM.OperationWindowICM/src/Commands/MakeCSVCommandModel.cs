/*
 * Writes the feature database to CSV files for the measurement held by
 * AnalysisDataExportViewModel, which must be set before any call. Execute picks the output folder:
 * the view model's ReportFolder when it is not null, otherwise a folder the user picks that also
 * passes FolderUtil.CheckAccessFolder. Run then opens a modal progress window and, once that
 * window has loaded, hands Export to ICEXUtil.RunWorker. Any failure reaches the code that closes
 * the window through an exception passed by reference. Export has no UI of its own and can also be
 * called directly with a cancellation token.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using ICEXUtil = Welbetor.LS.ICM.Model.Models.Report.ICEFormat.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// 特徴量データベースを CSV(オブジェクトごとの値と統計値)に書き出すコマンド。
    /// レポートフォルダがあればそこへ、なければ選んだフォルダへ、進捗の画面を出しながら書き出す。
    /// </summary>
    public class MakeCSVCommandModel
    {
        public AnalysisDataExportViewModel AnalysisDataExportViewModel { get; set; }

        /// <summary>解析済みの測定があり、特徴量データベースを開けるときに実行できる。</summary>
        public bool CanExecute(object parameter)
        {
            var vm = AnalysisDataExportViewModel;
            // Needs recording items and analysis enabled; a null view model or measurement gives
            // false instead of throwing.
            return vm?.Measurement?.RecordingItems != null && vm.IsAnalysisEnabled;
        }

        public void Execute(object parameter)
        {
            // Execute can be called directly without a prior CanExecute, so the check is repeated
            // here.
            if (!CanExecute(parameter))
            {
                return;
            }
            string outputPath = AnalysisDataExportViewModel.ReportFolder;
            if (outputPath == null)
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "Please Select Output Folder.";
                    // The dialog starts at the desktop. A chosen folder that fails the access
                    // check shows the returned message and writes nothing.
                    dlg.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    dlg.ShowNewFolderButton = true;
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    if (!FolderUtil.CheckAccessFolder(dlg.SelectedPath, out string msg))
                    {
                        MessageBox.Show(Application.Current.MainWindow, msg, "Output Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    outputPath = dlg.SelectedPath;
                }
            }
            Run(outputPath);
        }

        /// <summary>
        /// 書き出しの本体(画面なし): オブジェクトの CSV と統計値の CSV を書く。
        /// どちらかを書けなかったときは false。
        /// </summary>
        public bool Export(string outputFolderPath, CancellationToken ct)
        {
            // CreateDirectory does nothing when the folder already exists, so an existing report
            // folder is reused as is.
            Directory.CreateDirectory(outputFolderPath);
            bool objects = AnalysisDataExportViewModel.SaveObjectCSVFile(outputFolderPath, ct);
            // The statistics file is still attempted when the object file returned false, so one
            // failure does not skip the other.
            bool statistics = AnalysisDataExportViewModel.SaveSTACSVFile(outputFolderPath, ct);
            // The log reads "completed." only when both writes returned true.
            Provider.Current.WriteLog(new OperationLog { Information = "CSV export to " + outputFolderPath + (objects && statistics ? " completed." : " failed.") });
            return objects && statistics;
        }

        private void Run(string outputFolderPath)
        {
            ProgressWindow window = new ProgressWindow { Owner = Application.Current.MainWindow };
            // The token belongs to the progress window, so cancelling from that window is what
            // reaches the two save methods.
            CancellationToken ct = window.cancellationTokenSource.Token;
            // Checked before the window is shown; when this fails, the window is never opened.
            if (!AnalysisDataExportViewModel.CheckExistenceOfTargetTimepoint(window.Title))
            {
                return;
            }
            window.Loaded += delegate
            {
                ICEXUtil.RunWorker<Exception>(null,
                    (ref Exception cookie) => { },
                    (ref Exception cookie) =>
                    {
                        try
                        {
                            if (!Export(outputFolderPath, ct))
                            {
                                // A false return becomes an exception, so the delegate that
                                // reports only has to look at one value.
                                cookie = new InvalidOperationException("The feature database could not be written.");
                            }
                        }
                        catch (Exception ex)
                        {
                            cookie = ex;
                        }
                    },
                    (ref Exception cookie) =>
                    {
                        window.Exit();
                        // A user cancel gets its own message instead of being reported as an
                        // export failure.
                        if (cookie is OperationCanceledException)
                        {
                            ICEXUtil.ErrorMessage(window, "Operation canceled by user.");
                        }
                        else if (cookie != null)
                        {
                            ICEXUtil.ErrorMessage(window, "Exporting to CSV failed.\n\nDetail: " + cookie.Message);
                        }
                        else
                        {
                            ICEXUtil.InfoMessage(window, "Exporting to CSV has been completed.");
                        }
                    });
            };
            // ShowDialog blocks until the window is closed. The export is started from the Loaded
            // handler, so it only begins once the window is up.
            window.ShowDialog();
        }
    }
}
