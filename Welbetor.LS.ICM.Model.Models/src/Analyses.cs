/*
 * Builds and refreshes a list of analysis result folders found under one analysis directory, one
 * AnalysisData per subfolder. GetAnalyses sets Directory and then calls CheckAnalysisFolder, which
 * clears the collection and fills it again from disk. UpdateReportFolder later finds the entry
 * whose report path matches and tells it to reload its report images on next access. Because the
 * class is an ObservableCollection, every Clear and Add raises change notifications to bound
 * views.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Analysisフォルダで管理するもの
    /// </summary>
    public class Analyses : ObservableCollection<AnalysisData>
    {
        //フィールド変数------------------------------------------------
        private string directory;
        //--------------------------------------------------------------
        //プロパティ----------------------------------------------------
        public string Directory
        {
            get
            {
                return this.directory;
            }
            set
            {
                this.directory = value;
            }
        }
        //--------------------------------------------------------------
        public static Analyses GetAnalyses(DirectoryInfo dir)
        {
            // A missing directory gives an empty collection whose Directory stays null, so a later
            // CheckAnalysisFolder call only clears it.
            var analyses = new Analyses();

            if(dir.Exists == false)
            {
                return analyses;
            }

            analyses.Directory = dir.FullName;
            analyses.CheckAnalysisFolder();
            return analyses;
        }
        /// <summary>
        /// 解析フォルダを指定し、解析結果フォルダの一覧を作成する
        /// </summary>
        public void CheckAnalysisFolder()
        {
            // Clearing first means a missing or null directory leaves the collection empty rather
            // than keeping stale entries.
            this.Clear();
            if (this.directory == null)
            {
                return;
            }

            DirectoryInfo analysisDir = new DirectoryInfo(this.directory);

            if (analysisDir.Exists == false)
            {
                return;
            }
            //並列フォルダー列挙
            var dirs = analysisDir.EnumerateDirectories()
                .AsParallel()
                .Where(item =>
                {
                    // A subfolder counts as a result only if its name does not start with
                    // "PreviewAnalysis" and it holds AnalysisResult.xml; folders without that file
                    // are skipped silently.
                    return !item.Name.StartsWith("PreviewAnalysis") &&
                    File.Exists(Path.Combine(item.FullName, "AnalysisResult.xml"));
                })
                .OrderByDescending(d => d.Name);

            // The parallel filter runs off the calling thread, but OrderByDescending fixes the
            // order again, so items are added here in descending name order, e.g. "B" before "A".
            foreach (var di in dirs)
            {
                // A failure for one folder is shown in a message box owned by the main window, and
                // the loop moves on to the next folder.
                try
                {
                    AnalysisData analysisData = new AnalysisData
                    {
                        Directory = di
                    };
                    this.Add(analysisData);
                }
                catch (UnauthorizedAccessException ae)
                {
                    MessageBox.Show(Application.Current.MainWindow, ae.Message, "Access Error", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception e)
                {
                    MessageBox.Show(Application.Current.MainWindow, e.Message, "Read Error", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// reportFolderを指定して、再ロードにかかわるアイテムを更新する。
        /// 各解析結果が所有している、ReportFolderをチェックして、フラグを立てる。
        /// </summary>
        /// <param name="reportPath"></param>
        public void UpdateReportFolder(string reportPath)
        {
            // Matching is an exact string comparison against each item's ReportFolder, which is
            // its directory's full path combined with the report directory name. SingleOrDefault
            // throws InvalidOperationException if two items match.
            var item = this.Where(data => data.ReportFolder == reportPath).SingleOrDefault();
            if (item != null)
            {
                // Only the matching item is flagged; if nothing matches, the call does nothing.
                item.OnUpdateReportFolder();
            }
        }
    }
}
