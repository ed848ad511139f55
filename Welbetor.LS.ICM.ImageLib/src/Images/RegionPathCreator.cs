/*
 * Builds region file paths under one folder fixed at construction. The files are split into the
 * same subfolders as image slices and named by well, field, time point and object name.
 */
using System.IO;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 解析で検出した領域(Region)のファイルのパスを作る
    /// </summary>
    public class RegionPathCreator
    {
        /// <summary>
        /// Combined once in the constructor; every path this class returns starts here.
        /// </summary>
        private readonly string folder;

        /// <summary>
        /// analysisFolder\regionFolderName に領域ファイルを置く
        /// </summary>
        public RegionPathCreator(EFolderDividingMethod folderDividingMethod, string analysisFolder, string regionFolderName)
        {
            this.FolderDividingMethod = folderDividingMethod;
            this.folder = Path.Combine(analysisFolder, regionFolderName);
        }

        /// <summary>フォルダの分割方法</summary>
        public EFolderDividingMethod FolderDividingMethod { get; }

        /// <summary>
        /// ウェル、フィールド、タイムポイント、検出対象の名前ごとの領域ファイルのパス
        /// (例: W0001F0002T0003_Nucleus.rgn)。画像の分割と同じフォルダに分ける。
        /// </summary>
        public string CreateFilePath(int wellNumber, int fieldIndex, int timePointIndex, string objectName)
        {
            // Example: WellSeparate, well 1, field 2, time 3, object Nucleus gives
            // folder\Well0001\W0001F0002T0003_Nucleus.rgn. With no dividing, the empty subfolder
            // name drops out of the combined path.
            return Path.Combine(this.folder, ImageUtility.CreateDividingFolderName(wellNumber, fieldIndex, timePointIndex, this.FolderDividingMethod), "W" + wellNumber.ToString("0000") + "F" + fieldIndex.ToString("0000") + "T" + timePointIndex.ToString("0000") + "_" + objectName + ".rgn");
        }
    }
}
