/*
 * Holds one analysis result folder and loads the report thumbnails inside it lazily. The
 * doLoadingReportFolder flag starts true, so the first read of ReportImages loads from
 * ReportFolder and clears the flag. OnUpdateReportFolder sets the flag again and raises
 * UpdateReportFolder, so the next read reloads. FilterdReportImage reads through ReportImages and
 * therefore triggers the same lazy load.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 解析データを扱うクラス
    /// </summary>
    public class AnalysisData : ProcessingData
    {
        private DirectoryInfo directory;
        public override DirectoryInfo Directory
        {
            get { return this.directory; }
            set { this.directory = value; }
        }
        public string ReportFolder
        {
            // Directory must be set before this is read, since the path is built from its
            // FullName.
            get { return Path.Combine(this.directory.FullName, ReportMaker.REPORT_DIRECTORY_NAME); }
        }

        private bool doLoadingReportFolder = true;
        /// <summary>
        /// まだ解析結果データがディスクから読み込まれていないならtrue
        /// </summary>
        public bool DoLoadingReportFolder
        {
            get { return this.doLoadingReportFolder; }
            set { this.doLoadingReportFolder = value; }
        }
        /// <summary>
        /// レポートフォルダが更新された場合、コールする。
        /// レポートフォルダの再ロードUIの表示に使う予定
        /// </summary>
        public event Action<AnalysisData> UpdateReportFolder = (analysis) => { };
        public void OnUpdateReportFolder()
        {
            this.doLoadingReportFolder = true;
            this.UpdateReportFolder(this);
        }

        private ObservableCollection<ReportImgInfo> reportImages = new ObservableCollection<ReportImgInfo>();
        /// <summary>
        /// 解析結果.レポートにあるサムネール指定したサイズで読み込む。
        /// </summary>
        public ObservableCollection<ReportImgInfo> ReportImages
        {
            get { 
                if(this.doLoadingReportFolder == true)
                {
                    this.doLoadingReportFolder = false;
                    // The flag is cleared before loading, so the load runs once per reset. Passing
                    // the field by ref lets ReportLoader replace the collection instance as well
                    // as fill it.
                    ReportLoader.LoadReportImages(this.ReportFolder, ref this.reportImages);
                }
                return this.reportImages; 
            }
            set { this.reportImages = value; }
        }
        /// <summary>
        /// 解析結果のレポート画像(名前に report を含むもの)
        /// </summary>
        public ObservableCollection<ReportImgInfo> FilterdReportImage
        {
            get { return ReportLoader.FilterReportImages(this.ReportImages); }
        }

        public void LoadReportImages(string reportFolder, int maxItemCount)
        {
            // Loads from any folder with an item limit and leaves doLoadingReportFolder as it is,
            // so a later ReportImages read can still trigger the lazy load.
            ReportLoader.LoadReportImages(reportFolder, maxItemCount, ref this.reportImages);
        }
    }
}
