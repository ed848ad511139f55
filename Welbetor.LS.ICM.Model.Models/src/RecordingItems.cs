/*
 * Carries the per-run state used by imaging and analysis: the image folder and its database, the
 * file-name rule, the map folder, and the region and feature stores for the current analysis
 * folder. SetImagingItems runs at imaging start. One of the SetAnalysisItems overloads then fills
 * the analysis members under measurementPath\analysisRelativePath. ResetAnalysisItem clears them
 * so they do not carry over into the next imaging run. The object owns the FeatureDB and disposes
 * it whenever it is replaced or reset.
 */
using System.IO;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Analysis.ImageAnalyzing;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 撮影、解析で使用する変数たち.
    /// </summary>
    public class RecordingItems
    {
        /// <summary>
        /// 特徴量．ＤＢ（calcResult.Save()時）
        /// </summary>
        public const string Feature_DB_Name = "Feature.fdb";

        /// <summary>
        /// map Folderの定義
        /// </summary>
        public const string Map_Folder_Name = "Map";

        public string FolderName { get; set; }

        public ImageDatabase ImageDatabase { get; set; }

        public ImageFileNameCreator ImageFileNameCreator { get; set; }

        /// <summary>
        /// 解析フォルダから解析結果フォルダのパス
        /// </summary>
        public string AnalysisRelativePath { get; set; }

        public FeatureDB FeatureDataBase { get; set; }

        public RegionPathCreator RegionPathCreator { get; set; }

        public RegionDataBase RegionDataBase { get; set; }

        public string ReportFolder { get; set; }

        /// <summary>
        /// マップを使用しない場合はnullにしておくこと
        /// </summary>
        public string MapFolder { get; set; }

        /// <summary>
        /// 撮影開始時にアイテムをセットする
        /// </summary>
        public void SetImagingItems(string experimentFolder, string folderName, EFolderDividingMethod saveFolderMode)
        {
            // The folder is created when missing so that the image database can be rooted in it.
            string folder = Path.Combine(experimentFolder, folderName);
            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }

            this.FolderName = folderName;
            this.ImageFileNameCreator = new ImageFileNameCreator(saveFolderMode);
            this.ImageDatabase = new ImageDatabase(folder);
            // Only the path is set here; the Map folder itself is not created.
            this.MapFolder = Path.Combine(folder, Map_Folder_Name);
        }

        #region 解析用アイテム
        /// <summary>
        /// 撮影された画像、もしくはフォーカスマップを元に画像解析を行う際に使用するアイテムをセットする。
        /// analysisRelativePathがnullなら解析は行われない。
        /// </summary>
        public void SetAnalysisItems(string measurementPath, string analysisRelativePath, bool usingReportFolder)
        {
            // The creator exists only after SetImagingItems; without it the folder-division rule
            // comes from the loaded ImageDatabase, which must then be set.
            var division = this.ImageFileNameCreator != null ?
                this.ImageFileNameCreator.FolderDividingMethod :
                this.ImageDatabase.ImageIndex.FolderDividingMethod;

            // The analysis folder is created if needed and the previous FeatureDB is disposed
            // inside the base step, before a new one is assigned below.
            var analysisFolder = SetAnalysisItemsBase(measurementPath, analysisRelativePath, division, usingReportFolder);
            // This overload always creates Feature.fdb in the analysis folder.
            this.FeatureDataBase = FeatureDB.Create(Path.Combine(analysisFolder, Feature_DB_Name));
        }

        public void SetAnalysisItems(string measurementPath, string analysisRelativePath, string dbName, EFolderDividingMethod saveFolderMode, bool usingReportFolder)
        {
            var analysisFolder = SetAnalysisItemsBase(measurementPath, analysisRelativePath, saveFolderMode, usingReportFolder);
            // This overload opens an existing database by the given name instead of creating one.
            this.FeatureDataBase = FeatureDB.Open(Path.Combine(analysisFolder, dbName));
        }

        /// <summary>
        /// 各アイテム作成に必要な解析フォルダまでのパスを作る
        /// </summary>
        private string SetAnalysisItemsBase(string measurementPath, string analysisRelativePath, EFolderDividingMethod saveFolderMode, bool usingReportFolder)
        {
            string folder = Path.Combine(measurementPath, analysisRelativePath);
            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }
            this.AnalysisRelativePath = analysisRelativePath;
            // Region files go under a "Region" subfolder of the analysis folder, laid out by the
            // same folder-division rule as the images.
            this.RegionPathCreator = new RegionPathCreator(saveFolderMode, folder, "Region");
            this.RegionDataBase = new RegionDataBase(this.RegionPathCreator);
            this.DisposeFeatureDB();

            // Without report use the folder stays null, so callers can test for null to tell
            // whether reports are written.
            this.ReportFolder = usingReportFolder ? Path.Combine(folder, ReportMaker.REPORT_DIRECTORY_NAME) : null;

            return folder;
        }

        /// <summary>
        /// 解析に関わるアイテム開放
        /// 撮影でアイテムが引き継がれてしまうため
        /// </summary>
        public void ResetAnalysisItem()
        {
            DisposeFeatureDB();
            AnalysisRelativePath = null;
            this.RegionDataBase = null;
            RegionPathCreator = null;
            this.RegionDataBase = null;
            this.ReportFolder = null;
        }

        /// <summary>
        /// Safe to call repeatedly: the null check skips a database that has already been disposed
        /// or was never set.
        /// </summary>
        public void DisposeFeatureDB()
        {
            if (FeatureDataBase != null)
            {
                this.FeatureDataBase.Dispose();
                this.FeatureDataBase = null;
            }
        }
        #endregion
    }
}
