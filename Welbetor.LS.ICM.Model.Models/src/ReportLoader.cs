/*
 * Gathers the image and movie files of a report folder into ReportImgInfo items. GetReportItems
 * lists the top-level files with a supported extension, and LoadReportImages fills the caller's
 * collection with names containing "report" first, then the rest, optionally capped at a maximum
 * count. ReportImgInfoWithSource adds a source path and a check for whether converted output
 * exists.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.IO;

namespace Welbetor.LS.ICM.Model.Models
{
    public class ReportImgInfo
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        /// <summary>この画像を持つ処理結果(細胞サンプリングの結果など、無ければ null)</summary>
        public ProcessingData Parent { get; set; }
    }

    /// <summary>
    /// 変換元(画像ファイルや画像のフォルダ)から変換して作るレポート項目。Path は変換後のファイル。
    /// </summary>
    public class ReportImgInfoWithSource : ReportImgInfo
    {
        /// <summary>変換元の画像ファイルまたは画像のフォルダ</summary>
        public string SourcePath { get; set; }

        /// <summary>変換後のファイルがあるか</summary>
        public bool HasConvertedData
        {
            // True only when Path is non-empty and the file exists on disk at the time of the
            // call.
            get { return !string.IsNullOrEmpty(Path) && File.Exists(Path); }
        }
    }

    public class ReportLoader
    {
        /// <summary>
        /// Report-named items go in first, then the others, until maxItemCount is reached; e.g. a
        /// maximum of 3 with 2 report files and 4 others gives both report files and 1 other.
        /// </summary>
        public static void LoadReportImages(string reportFolder, int maxItemCount, ref ObservableCollection<ReportImgInfo> reportImages)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(reportFolder);
            // Returning here, before Clear, leaves the collection unchanged when the folder is
            // missing or empty; a folder whose files all have other extensions still clears it.
            if (!directoryInfo.Exists)
                return;

            FileInfo[] fileInfos = directoryInfo.GetFiles();
            if (fileInfos.Length == 0)
                return;

            // Array Contains compares exactly, so ".PNG" or ".JPG" files are not listed.
            string[] supportExts = new string[] { ".png", ".jpg", ".avi", ".wmv",  ".mp4" };
            List<ReportImgInfo> lstItems = (List<ReportImgInfo>)GetReportItems(directoryInfo.FullName, supportExts);
            reportImages.Clear();

            // The match covers only the three casings shown; ToList takes a snapshot, because
            // items are removed from lstItems inside the loop.
            foreach (var item in lstItems.Where(item => item.Name.Contains("report") || item.Name.Contains("Report") || item.Name.Contains("REPORT")).ToList())
            {
                if(reportImages.Count >= maxItemCount)
                {
                    break;
                }

                reportImages.Add(item);
                // Removing each added item keeps the second loop from adding it again.
                lstItems.Remove(item);
            }

            foreach (var item in lstItems)
            {
                if (reportImages.Count >= maxItemCount)
                {
                    return;
                }

                reportImages.Add(item);
            }
        }

        /// <summary>
        /// Does the same as the capped overload, with no limit on the count.
        /// </summary>
        public static void LoadReportImages(string reportFolder, ref ObservableCollection<ReportImgInfo> reportImages)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(reportFolder);
            if (!directoryInfo.Exists)
                return;

            FileInfo[] fileInfos = directoryInfo.GetFiles();
            if (fileInfos.Length == 0)
                return;

            string[] supportExts = new string[] { ".png", ".jpg", ".avi", ".wmv", ".mp4" };
            List<ReportImgInfo> lstItems = (List<ReportImgInfo>)GetReportItems(directoryInfo.FullName, supportExts);
            reportImages.Clear();

            foreach (var item in lstItems.Where(item => item.Name.Contains("report") || item.Name.Contains("Report") || item.Name.Contains("REPORT")).ToList())
            {
                reportImages.Add(item);
                lstItems.Remove(item);
            }

            foreach (var item in lstItems)
            {
                reportImages.Add(item);
            }
        }

        /// <summary>
        /// The items whose names contain "report" (in the three casings LoadReportImages looks for),
        /// in their order: the report images proper, without the other images and movies of the
        /// folder. A null source gives an empty collection.
        /// </summary>
        public static ObservableCollection<ReportImgInfo> FilterReportImages(IEnumerable<ReportImgInfo> reportImages)
        {
            if (reportImages == null)
                return new ObservableCollection<ReportImgInfo>();
            return new ObservableCollection<ReportImgInfo>(reportImages.Where(item => item.Name.Contains("report") || item.Name.Contains("Report") || item.Name.Contains("REPORT")));
        }

        public static IList<ReportImgInfo> GetReportItems(string directory, string[] supportExts)
        {
            if (!Directory.Exists(directory))
                return new List<ReportImgInfo>();

            DirectoryInfo di = new DirectoryInfo(directory);

            // Only the top-level files of the directory are listed, not those in subfolders.
            return di.GetFiles().Where(f => supportExts.Contains(f.Extension)).Select(f => new ReportImgInfo { Path = f.FullName, Name = f.Name, DataType = f.Extension }).ToList();
        }
    }
}
