/*
 * Lists the result folders under a cell samples folder and reads each folder's images and videos
 * only when they are first asked for. ProcessingData holds the folder. CellSampleData reads the
 * folder through ReportLoader on the first get of ReportImages, then returns the same collection
 * on later gets. OnUpdateReportFolder(true) makes the next get read the folder again, and
 * OnUpdateReportFolder raises UpdateReportFolder whether or not it reloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 測定の後の処理で作られた結果のフォルダ(レポート画像を持つ)
    /// </summary>
    public class ProcessingData
    {
        /// <summary>結果のフォルダ</summary>
        public virtual DirectoryInfo Directory { get; set; }

        /// <summary>フォルダ名</summary>
        public string FolderName
        {
            // Null while no folder is set, because of the null-conditional access.
            get { return this.Directory?.Name; }
        }
    }

    /// <summary>
    /// 細胞サンプリングの一回分の結果(CellSamples フォルダの下の一つのフォルダ)
    /// </summary>
    public class CellSampleData : ProcessingData
    {
        /// <summary>
        /// True until the folder has been read. OnUpdateReportFolder(true) sets it back to true.
        /// </summary>
        private bool doLoadingReportFolder = true;
        private ObservableCollection<ReportImgInfo> reportImages = new ObservableCollection<ReportImgInfo>();

        /// <summary>
        /// フォルダの画像と動画。最初に読んだとき、または OnUpdateReportFolder(true) の後に、フォルダから読む。
        /// 各項目の Parent はこのデータ。
        /// </summary>
        public ObservableCollection<ReportImgInfo> ReportImages
        {
            get
            {
                // With no Directory the flag stays true, so the read waits for the first get after
                // a folder is set.
                if (this.doLoadingReportFolder && this.Directory != null)
                {
                    // Cleared before loading, so later gets return the collection without reading
                    // the folder again.
                    this.doLoadingReportFolder = false;
                    // The field is passed by ref, so the loader may put a different collection
                    // into it. Parent is set on whatever the field holds afterwards.
                    ReportLoader.LoadReportImages(this.Directory.FullName, ref this.reportImages);
                    foreach (ReportImgInfo item in this.reportImages)
                    {
                        item.Parent = this;
                    }
                }
                return this.reportImages;
            }
        }

        /// <summary>レポート画像(名前に report を含むもの)</summary>
        public ObservableCollection<ReportImgInfo> FilterdReportImage
        {
            // Reads through ReportImages, so getting this also starts the first load of the
            // folder.
            get { return ReportLoader.FilterReportImages(this.ReportImages); }
        }

        /// <summary>
        /// CellSamples フォルダの下のフォルダごとの結果(名前順。フォルダが無ければ空)
        /// </summary>
        public static List<CellSampleData> GetCellSamples(string cellSamplesFolder)
        {
            var folder = new DirectoryInfo(cellSamplesFolder);
            // A missing folder gives an empty list instead of an exception. Subfolders "B" and "A"
            // give A first, then B.
            return folder.Exists
                ? folder.GetDirectories().OrderBy(d => d.Name).Select(d => new CellSampleData { Directory = d }).ToList()
                : new List<CellSampleData>();
        }

        /// <summary>レポートフォルダが変わったとき</summary>
        public event Action<CellSampleData> UpdateReportFolder = (data) => { };

        /// <summary>サンプリングの条件を書いた XML ファイル(フォルダの最初の .xml、無ければ null)</summary>
        public FileInfo XmlFile
        {
            // Null when no folder is set or it no longer exists. Otherwise this is the first .xml
            // file in name order.
            get { return this.Directory == null || !this.Directory.Exists ? null : this.Directory.GetFiles("*.xml").OrderBy(f => f.Name).FirstOrDefault(); }
        }

        /// <summary>
        /// レポートフォルダが変わったことを知らせる。reload が true ならフォルダから読み直す。
        /// </summary>
        public void OnUpdateReportFolder(bool reload)
        {
            // Without reload, only the event is raised and the collection already read stays as it
            // is.
            if (reload)
            {
                this.doLoadingReportFolder = true;
            }
            // The event starts with an empty handler, so it can be raised without a null check.
            this.UpdateReportFolder(this);
        }
    }
}
