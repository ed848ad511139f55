using System.Windows.Media.Imaging;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像を TIFF ファイルに書く
    /// </summary>
    public static class YCVImageWriter
    {
        /// <summary>
        /// image を path に書く(description があれば ImageDescription タグに入れる)
        /// </summary>
        public static void SaveTiffImage(YCVImage image, string path, string description, TiffCompressOption compress)
        {
            TiffFile.Write(path, image, compress, description);
        }
    }
}
