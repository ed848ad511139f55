/*
 * Keeps a MapDirectory of map records (folder, well, magnification) and manages the map image
 * folders on disk that those records point to. Initialize must run before Add, Clear or Save,
 * because each uses MapDirectory. Add records an image's folder and passes the image on through
 * SendMapIndex. Clear removes one well's records and deletes that well's files.
 * IsBusyCopyMapDirectory and CopyMapDirecotry both go through the records under
 * "<folder>\Map\<FolderPath>", copying by hard link on the same volume and by file copy across
 * volumes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Map画像管理を行う
    /// </summary>
    public class MapDirectoryDataBase
    {
        /// <summary>
        /// イメージを受け渡すデリゲート
        /// </summary>
        public Action<Welbetor.LS.ICM.ImageLib.Images.YCVImage> SendMapIndex { get; set; }

        /// <summary>
        /// 読み込み元フォルダの記憶と、マップ画像の保存先のフォルダの記憶を行う
        /// </summary>
        public string CurrentSaveImageFolder { get; set; }

        public MapDirectory MapDirectory { get; set; }

        public void Save(string mapFolder)
        {
            // The record list is always written as MapDirectory.xml directly inside the given
            // folder.
            string mapDirFilePath = Path.Combine(mapFolder, "MapDirectory.xml");
            this.MapDirectory.Save(mapDirFilePath);
        }

        /// <summary>
        /// MapDirecroryのインスタンスを初期化する。
        /// </summary>
        public void Initialize()
        {
            this.MapDirectory = null;
            this.MapDirectory = new MapDirectory();
        }

        /// <summary>
        /// MapRecordを追加する。
        /// </summary>
        public void Add(YCVImage ycvImage)
        {
            int wellNumber = ycvImage.Description.WellNumber;
            string filePath = ycvImage.Description.FileNameRelativePath;
            // Takes the text before the first folder separator (the one ImageDeliverer's Path.Combine
            // puts), so on Windows "W0001\img.tif" gives "W0001"; a path with none yields the whole name.
            string folder = filePath.Split(Path.DirectorySeparatorChar)[0]; //１つ目の要素にWell情報が入っている

            // Magnification is stored as the image's magnification multiplied by its
            // CalibTableRow, converted to decimal.
            MapRecord record = new MapRecord()
            {
                FolderPath = folder,
                Well = wellNumber,
                Magnification = (decimal)ycvImage.Description.Magnification*ycvImage.Description.CalibTableRow,
            };

            // A record that MapDirectory.Contains already reports as present is not added a second
            // time.
            if (!this.MapDirectory.Contains(record))
            {
                this.MapDirectory.Add(record);
            }

            // The image is forwarded even when its record was a duplicate, so SendMapIndex must be
            // set before Add is called.
            SendMapIndex(ycvImage);
        }

        /// <summary>
        /// MapRecordを追加する。
        /// </summary>
        private void Add(MapRecord record)
        {
            this.MapDirectory.Add(record);
        }

        /// <summary>
        /// MapRecordを削除する。
        /// </summary>
        public void Clear(int wellNumber, string folder)
        {
            // Matching records are gathered into newDir and taken out of MapDirectory only after
            // the loop, so the collection being enumerated is not changed during the loop.
            MapDirectory newDir = new MapDirectory();

            foreach (var mapRecord in this.MapDirectory)
            {
                if (mapRecord.Well == wellNumber)
                {
                    //処理対象認定
                    newDir.Add(mapRecord);

                    //ファイル削除。---------------------------------------
                    string folderPath = Path.Combine(folder, mapRecord.FolderPath);

                    if (Directory.Exists(folderPath) == true)
                    {
                        // Only files whose full path contains "W" plus the well number padded to
                        // four digits are deleted, e.g. well 3 matches "W0003".
                        var oldFiles = Directory.GetFiles(folderPath)
                            .Where(item => { return item.Contains("W" + wellNumber.ToString("0000")); })
                            .ToArray();

                        foreach (var iFile in oldFiles)
                        {
                            try
                            {
                                // A file that cannot be deleted is logged and skipped, so the
                                // remaining files are still tried.
                                File.Delete(iFile);
                            }
                            catch (Exception e)
                            {
                                FrameWorkService.Provider.Current.WriteLog(new FrameWorkService.TraceLog() { Information = e.ToString() });
                            }
                        }

                        // The folder is removed only when nothing is left in it, so files
                        // belonging to other wells keep it alive.
                        if (Directory.GetFiles(folderPath).Count() == 0)
                        {
                            try
                            {
                                Directory.Delete(folderPath);
                            }
                            catch (Exception e)
                            {
                                FrameWorkService.Provider.Current.WriteLog(new FrameWorkService.TraceLog() { Information = e.ToString() });
                            }
                        }
                    }
                    //-----------------------------------------------------
                }
            }
            //辞書から削除。
            foreach (var removeItem in newDir)
            {
                // Records of the well are removed even when their folder did not exist on disk.
                this.MapDirectory.Remove(removeItem);
            }
        }

        /// <summary>
        /// マップファイルコピーを行うかどうかのフラグ
        /// 目安は100件以上だが、任意でいじることができるようにする
        /// </summary>
        public bool IsBusyCopyMapDirectory(string srcFolder, string dstFolder, int fileCountThreshold = 100)
        {
            if (string.IsNullOrEmpty(srcFolder) == true ||
                string.IsNullOrEmpty(dstFolder) == true ||
                this.MapDirectory == null)
            {
                // Missing folders or an uninitialized MapDirectory count as not busy.
                return false;
            }
            //異なるボリューム間でコピーするならtrue
            string srcRoot = Path.GetPathRoot(srcFolder);
            string dstRoot = Path.GetPathRoot(dstFolder);
            // Roots are compared as strings. On the same volume the copy uses hard links, so it is
            // never reported busy; "C:\a" against "D:\b" gives roots "C:\" and "D:\" and goes on
            // to count files.
            if (srcRoot == dstRoot)
            {
                return false;
            }

            //ファイル数をカウント
            int fileCount = 0;
            foreach (MapRecord mapRecord in this.MapDirectory)
            {
                string folder = Path.Combine(srcFolder, "Map", mapRecord.FolderPath);
                if (Directory.Exists(folder) == true)
                {
                    DirectoryInfo dir = new DirectoryInfo(folder);
                    var fileInfos = dir.GetFiles("*", SearchOption.AllDirectories);
                    // The count includes files in subfolders of each record's folder; records
                    // whose folder is missing add nothing.
                    fileCount += fileInfos.Length;
                }
            }

            // The threshold is strict: with the default of 100, 100 files gives false and 101
            // gives true.
            bool isBusy = fileCount > fileCountThreshold;
            return isBusy;
        }

        /// <summary>
        /// Called once after CopyMapDirecotry has processed every record, with the two top-level
        /// folders it was given; the default does nothing.
        /// </summary>
        public Action<string, string> UpdatedMapFolderAction = (oldFolder, newFolder) => { };

        /// <summary>
        /// マップファイルのコピー。
        /// </summary>
        public void CopyMapDirecotry(string srcFolder, string dstFolder)
        {
            if (string.IsNullOrEmpty(srcFolder) == true || 
                string.IsNullOrEmpty(dstFolder) == true || 
                this.MapDirectory == null)
            {
                return;
            }

            // Each record's folder under "Map" is copied on its own, and records whose source
            // folder does not exist are skipped.
            foreach(MapRecord mapRecord in this.MapDirectory)
            {
                string srcFolderPath = Path.Combine(srcFolder, "Map", mapRecord.FolderPath);
                string dstFolderPath = Path.Combine(dstFolder, "Map", mapRecord.FolderPath);
                //存在しないのならコピー不要
                if (Directory.Exists(srcFolderPath) == false)
                {
                    continue;
                }

                // The destination folder is prepared before any file is written into it.
                FolderUtil.CheakDirectory(dstFolderPath);

                //ハードリンクを利用する。
                //異なるボリューム間だとハードリンクができないので、コピーにする
                string srcRoot = Path.GetPathRoot(srcFolderPath);
                string dstRoot = Path.GetPathRoot(dstFolderPath);
                Action<string, string> action;
                // Hard links work only within one volume, so a different root falls back to a full
                // file copy.
                if (srcRoot == dstRoot)
                {
                    action = FileUtil.HardLinkCopy;
                }
                else
                {
                    action = FileUtil.FileCopy;
                }

                DirectoryInfo dirInfo = new DirectoryInfo(srcFolderPath);
                var fileInfos = dirInfo.GetFiles("*", SearchOption.AllDirectories);

                foreach (var iFileInfo in fileInfos)
                {
                    // Files from subfolders are placed directly in the destination folder under
                    // their bare names, so the subfolder structure is not kept.
                    var dstImageFilePath = Path.Combine(dstFolderPath, iFileInfo.Name);
                    action(iFileInfo.FullName, dstImageFilePath);
                }
            }
            //マップコピー後のアクション
            UpdatedMapFolderAction(srcFolder, dstFolder);
        }
    }
}
