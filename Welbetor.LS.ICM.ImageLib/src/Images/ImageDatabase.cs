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
        /// 画像と一緒に書く説明(TIFF の ImageDescription タグ、OME-XML)を作る。null なら書かない。
        /// </summary>
        public static Func<YCVImage, string> EncodeImageDescriptionDeligate { get; set; }

        /// <summary>
        /// OME-XML を書かないときに、画像と一緒に書く説明を作る。
        /// </summary>
        public static Func<YCVImage, string> EncodeImageDescriptionOriginalDeligate { get; set; }

        /// <summary>
        /// 画像をその Description.FileNameFullPath に TIFF で書く(フォルダが無ければ作る)
        /// </summary>
        public static void SaveTiffImage(YCVImage image, TiffCompressOption compress)
        {
            string path = image.Description.FileNameFullPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string description = EncodeImageDescriptionDeligate?.Invoke(image) ?? EncodeImageDescriptionOriginalDeligate?.Invoke(image);
            TiffFile.Write(path, image, compress, description);
        }

        /// <summary>
        /// 位置の画像を読む。指定の無い次元(null)はすべて、ウェルは番号か通し番号で指す。投影画像
        /// (Mip/Sum)は Z を持たない。ウェル、フィールド、タイムポイント、Z、チャネル番号の順に並ぶ。
        /// </summary>
        public List<YCVImage> GetImage(ImageCursor cursor)
        {
            string folder = cursor.IsPreviewMode ? Path.Combine(this.SourceFolder, ImageFileNameCreator.Preview_Folder_Name) : this.SourceFolder;
            if (!Directory.Exists(folder))
            {
                return new List<YCVImage>();
            }
            int? wellNumber = cursor.WellNumber ?? (cursor.WellIndex.HasValue ? this.ImageIndex.GetWellNumber(cursor.WellIndex.Value) : (int?)null);
            bool isMip = cursor.Mip == true;
            bool isSum = cursor.Sum == true;
            bool isProjection = isMip || isSum;
            return Directory.EnumerateFiles(folder, "*" + ImageUtility.Extension, SearchOption.AllDirectories)
                .Select(ImageUtility.ParseFileName)
                .Where(d => d != null
                    && (wellNumber == null || d.WellNumber == wellNumber)
                    && (cursor.FieldIndex == null || d.F == cursor.FieldIndex)
                    && (cursor.TimePointIndex == null || d.T == cursor.TimePointIndex)
                    && d.Mip == isMip && d.Sum == isSum
                    && (isProjection || cursor.Zindex == null || d.Z == cursor.Zindex))
                .OrderBy(d => d.WellNumber).ThenBy(d => d.F).ThenBy(d => d.T).ThenBy(d => d.Z).ThenBy(d => d.ChannelNumber)
                .Select(d =>
                {
                    TiffCompressOption compress;
                    YCVImage image = TiffFile.Read(d.FileNameFullPath, out compress);
                    d.FileNameRelativePath = d.FileNameFullPath.Substring(this.SourceFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    image.Description = d;
                    return image;
                })
                .ToList();
        }
    }
}
