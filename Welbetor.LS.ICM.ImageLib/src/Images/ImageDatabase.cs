using System.IO;
using System.Windows.Media.Imaging;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 測定フォルダに記録した画像のデータベース
    /// </summary>
    public class ImageDatabase
    {
        /// <summary>
        /// sourceFolder(測定フォルダ)の画像データベース
        /// </summary>
        public ImageDatabase(string sourceFolder)
        {
            this.SourceFolder = sourceFolder;
            this.ImageIndex = new ImageIndex();
        }

        /// <summary>測定フォルダ</summary>
        public string SourceFolder { get; }

        /// <summary>画像の索引</summary>
        public ImageIndex ImageIndex { get; private set; }

        /// <summary>
        /// 記録済みの画像を見るために、その索引で開く
        /// </summary>
        public void OpenViewerMode(ImageIndex imageIndex)
        {
            this.ImageIndex = imageIndex;
        }

        /// <summary>
        /// 画像をその Description.FileNameFullPath に TIFF で書く(フォルダが無ければ作る)
        /// </summary>
        public static void SaveTiffImage(YCVImage image, TiffCompressOption compress)
        {
            string path = image.Description.FileNameFullPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            TiffFile.Write(path, image, compress, null);
        }
    }
}
