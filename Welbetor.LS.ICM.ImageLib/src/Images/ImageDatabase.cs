/*
 * Ties a measurement folder to an ImageIndex that locates its images, reads those images back from
 * TIFF files and writes new ones. Reading goes through ImageIndex.FindImages; each file is then
 * read and given the description FindImages built, and the scaled and cropped variants
 * post-process that list. Saving takes the path from the image's description and the embedded text
 * from two static delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            this.ImageIndex = new ImageIndex { SourceFolder = sourceFolder };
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
            // The passed index is changed in place to point at this database's folder, since
            // FindImages searches under SourceFolder.
            imageIndex.SourceFolder = this.SourceFolder;
            this.ImageIndex = imageIndex;
        }

        /// <summary>
        /// 画像と一緒に書く説明(TIFF の ImageDescription タグ、OME-XML)を作る。null なら書かない。
        /// </summary>
        public static Func<YCVImage, string> EncodeImageDescriptionDeligate { get; set; }

        /// <summary>
        /// OME-XML を書かないときに、画像と一緒に書く説明を作る。
        /// </summary>
        public static Func<YCVImage, string> EncodeImageDescriptionOriginalDeligate { get; set; }

        /// <summary>
        /// ファイルの作成・更新日時を timeStamp にする。ほかが開いていて書けなければ 100 ms おきに retryCount 回まで
        /// 試し、それでも書けなければ throwsOnFailure なら例外を投げ、そうでなければ日時はそのまま。
        /// </summary>
        public static void UpdateTimeStamp(string path, DateTime timeStamp, int retryCount, bool throwsOnFailure)
        {
            // Loops until both times are set; only IOException is retried, and any other exception
            // propagates at once.
            for (int i = 0; ; i++)
            {
                try
                {
                    File.SetCreationTime(path, timeStamp);
                    File.SetLastWriteTime(path, timeStamp);
                    return;
                }
                catch (IOException)
                {
                    // A retryCount of 3 allows 4 attempts with 3 pauses of 100 ms, and each retry
                    // sets both times again.
                    if (i >= retryCount)
                    {
                        if (throwsOnFailure)
                        {
                            throw;
                        }
                        return;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 画像をその Description.FileNameFullPath に TIFF で書く(フォルダが無ければ作る)
        /// </summary>
        public static void SaveTiffImage(YCVImage image, TiffCompressOption compress)
        {
            string path = image.Description.FileNameFullPath;
            // The path is made full first, so a bare relative file name still yields a directory
            // to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The first delegate wins; the second is used when the first is unset or returns null,
            // and if both are unset or return null the description stays null.
            string description = EncodeImageDescriptionDeligate?.Invoke(image) ?? EncodeImageDescriptionOriginalDeligate?.Invoke(image);
            TiffFile.Write(path, image, compress, description);
        }

        /// <summary>
        /// 位置の画像を読む(どの画像を指すかは ImageIndex.FindImages)。ウェル、フィールド、タイムポイント、Z、
        /// チャネル番号の順に並ぶ。
        /// </summary>
        public List<YCVImage> GetImage(ImageCursor cursor)
        {
            return this.ImageIndex.FindImages(cursor)
                .Select(d =>
                {
                    TiffCompressOption compress;
                    YCVImage image = TiffFile.Read(d.FileNameFullPath, out compress);
                    // Assigns the description FindImages built, so each image carries its position
                    // and FileNameRelativePath.
                    image.Description = d;
                    return image;
                })
                .ToList();
        }

        /// <summary>
        /// 位置の画像を縦横 1/reducedScale に縮小して読む(reducedScale 1 はそのまま)
        /// </summary>
        public List<YCVImage> GetImage(ImageCursor cursor, double reducedScale, YCVImageLoader.BinningMethod method)
        {
            // A reducedScale of 2 passes a factor of 0.5.
            return this.GetImage(cursor).Select(image => YCVImageLoader.CreateYCVImageScaledDown(image, 1.0 / reducedScale, method)).ToList();
        }

        /// <summary>
        /// 位置の画像を読む。doCrop なら、付帯情報の有効領域(ROI)が有効な画像をその範囲に切り出す。
        /// </summary>
        public List<YCVImage> GetDyanmicImage(ImageCursor cursor, bool doCrop)
        {
            // Each image is read in full first, and cropping then works on the loaded image.
            return this.GetImage(cursor).Select(image => doCrop ? YCVImageLoader.CropToRoi(image) : image).ToList();
        }
    }
}
