/*
 * Builds where an acquired image is saved: the measurement folder under the experiment folder,
 * plus a relative file name whose folder part follows FolderDividingMethod, or a Preview subfolder
 * with the bare file name for preview images.
 */
using System.IO;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 撮像した画像のファイル名を作る
    /// </summary>
    public class ImageFileNameCreator
    {
        public ImageFileNameCreator(EFolderDividingMethod folderDividingMethod)
        {
            this.FolderDividingMethod = folderDividingMethod;
        }

        /// <summary>画像保存フォルダの分割方法</summary>
        public EFolderDividingMethod FolderDividingMethod { get; }

        /// <summary>
        /// 記録する画像の測定フォルダ(experimentFolder\folderName)と、そこから見たファイルのパス
        /// (ImageUtility の置き場所とファイル名: 例 Image\Well0001\W0001F0001T0001Z001C1.tif)
        /// </summary>
        public string CreateFilePathRec(string experimentFolder, string folderName, ImageDescription description, int fieldCount, out string fileName)
        {
            // Mip or Sum marks the image as a projection, so ImageUtility.CreateCVFolderName can
            // choose the projection folder; the folder part and the file name both come from
            // ImageUtility.
            fileName = Path.Combine(ImageUtility.CreateCVFolderName(description.WellNumber, description.F, description.T,
                description.Z, description.ChannelNumber, description.Mip || description.Sum, this.FolderDividingMethod), ImageUtility.GetFileName(description));
            return Path.Combine(experimentFolder, folderName);
        }

        /// <summary>
        /// プレビューで保存する画像の置き場所(experimentFolder\folderName\Preview)と、ファイル名
        /// </summary>
        public string CreateFilePathPreview(string experimentFolder, string folderName, ImageDescription description, out string fileName)
        {
            fileName = ImageUtility.GetFileName(description);
            // ImageIndex.FindImages searches this same Preview_Folder_Name folder in preview mode,
            // so the two must stay matched.
            return Path.Combine(experimentFolder, folderName, Preview_Folder_Name);
        }

        /// <summary>プレビューで保存する画像のフォルダ名</summary>
        public const string Preview_Folder_Name = "Preview";
    }
}
