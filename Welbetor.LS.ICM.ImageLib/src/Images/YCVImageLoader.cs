using System.IO;
using System.Windows.Media.Imaging;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// TIFF ファイルから画像を読む
    /// </summary>
    public class YCVImageLoader
    {
        /// <summary>
        /// TIFF ファイルを読む
        /// </summary>
        public static YCVImage LoadFromStandardTiffFile(FileInfo file)
        {
            return LoadFromStandardTiffFile(file, out _);
        }

        /// <summary>
        /// TIFF ファイルを読み、その圧縮形式を返す
        /// </summary>
        public static YCVImage LoadFromStandardTiffFile(FileInfo file, out TiffCompressOption compress)
        {
            return TiffFile.Read(file.FullName, out compress);
        }

        /// <summary>
        /// TIFF ファイルを元の大きさのまま読む(付帯情報を含む)
        /// </summary>
        public static YCVImage LoadFromTiffFileOrg(string path)
        {
            return TiffFile.Read(path, out _);
        }

        /// <summary>
        /// TIFF ファイルを読み、縦横を scale 倍にする。縮小は 1/scale 画素四方の平均
        /// (例: scale 0.5 で 2x2 画素の平均)、拡大は近い画素の値。
        /// </summary>
        public YCVImage LoadFromTiffFileScaled(string path, double scale)
        {
            YCVImage source = TiffFile.Read(path, out _);
            if (scale == 1.0)
            {
                return source;
            }

            int width = (int)(source.Width * scale);
            int height = (int)(source.Height * scale);
            var scaled = new YCVImage(width, height);
            int block = scale < 1.0 ? (int)System.Math.Round(1.0 / scale) : 1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int sx = (int)(x / scale);
                    int sy = (int)(y / scale);
                    long sum = 0;
                    int count = 0;
                    for (int by = sy; by < sy + block && by < source.Height; by++)
                    {
                        for (int bx = sx; bx < sx + block && bx < source.Width; bx++)
                        {
                            sum += source.data[by * source.Width + bx];
                            count++;
                        }
                    }
                    scaled.data[y * width + x] = (ushort)(sum / count);
                }
            }
            scaled.Description.FileNameFullPath = path;
            return scaled;
        }
    }
}
