/*
 * Loads TIFF images into YCVImage, optionally cropping and rescaling them. Every read goes through
 * TiffFile.Read. All scaling uses the private Scale: shrinking with Average averages square
 * blocks, and every other case takes one source pixel. Crop clamps a rectangle to the image and
 * shares the source description. CreateYCVImageScaledDown gives its result a copy of the
 * description. The two-argument LoadFromTiffFileScaled sets only the path on the fresh description
 * that Scale creates.
 */
using System.IO;
using System.Windows;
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
        /// 縮小した画素の値の求め方
        /// </summary>
        public enum BinningMethod
        {
            /// <summary>元の画像の近い一画素の値</summary>
            NearestNeighbor,
            /// <summary>縮小した画素に入る元の画素の平均</summary>
            Average,
        }

        /// <summary>
        /// TIFF ファイルを読み、縦横を scale 倍にする。縮小は 1/scale 画素四方の平均
        /// (例: scale 0.5 で 2x2 画素の平均)、拡大は近い画素の値。
        /// </summary>
        public YCVImage LoadFromTiffFileScaled(string path, double scale)
        {
            YCVImage source = TiffFile.Read(path, out _);
            // At scale exactly 1, the image is returned as read, with its full description and
            // path.
            if (scale == 1.0)
            {
                return source;
            }

            // Scale builds a new image with a new, empty description, so only the path is carried
            // over here.
            YCVImage scaled = Scale(source, scale, BinningMethod.Average);
            scaled.Description.FileNameFullPath = path;
            return scaled;
        }

        /// <summary>
        /// TIFF ファイルを読み、roi があればその範囲を切り出してから、縦横を scale 倍にする。
        /// 付帯情報はファイルのものを写す。
        /// </summary>
        public YCVImage LoadFromTiffFileScaled(string path, double scale, Int32Rect? roi, BinningMethod method)
        {
            YCVImage source = TiffFile.Read(path, out _);
            // The path is set before cropping, so the cropped image, which shares this description
            // object, keeps it.
            source.Description.FileNameFullPath = path;
            if (roi.HasValue)
            {
                source = Crop(source, roi.Value);
            }
            // A scale of 1 returns the cropped, or uncropped, image itself.
            return CreateYCVImageScaledDown(source, scale, method);
        }

        /// <summary>
        /// 縦横を scale 倍にした画像(例: scale 0.25 で 1/4)。付帯情報は写しを持つ。scale 1 と null はそのまま返す。
        /// </summary>
        public static YCVImage CreateYCVImageScaledDown(YCVImage source, double scale, BinningMethod method)
        {
            // No copy is made here, so the caller gets the same object and changes to it affect
            // the source.
            if (source == null || scale == 1.0)
            {
                return source;
            }
            YCVImage scaled = Scale(source, scale, method);
            if (source.Description != null)
            {
                // The description is cloned rather than shared, so editing the scaled image's
                // description leaves the source's alone.
                scaled.Description = (ImageDescription)source.Description.Clone();
            }
            return scaled;
        }

        /// <summary>
        /// 画素データを縦横 1/reducedScale に縮小した画像(例: reducedScale 4 で 1/4)
        /// </summary>
        public static YCVImage GetScaledYCVImage(ref ushort[] data, int width, int height, ImageDescription description, BinningMethod method, double reducedScale)
        {
            // Wraps the caller's array without copying it. reducedScale 4 becomes scale 0.25,
            // averaging 4x4 blocks. reducedScale 1 returns this wrapper, whose data is the
            // caller's array.
            var source = new YCVImage { data = data, Width = width, Height = height, Description = description };
            return CreateYCVImageScaledDown(source, 1.0 / reducedScale, method);
        }

        /// <summary>
        /// 縦横を scale 倍にする。縮小の平均は 1/scale 画素四方、拡大と近い画素は元の (x/scale, y/scale) の値。
        /// </summary>
        private static YCVImage Scale(YCVImage source, double scale, BinningMethod method)
        {
            // Sizes are truncated: 1001 wide at 0.5 gives 500, and the last source column is not
            // read.
            int width = (int)(source.Width * scale);
            int height = (int)(source.Height * scale);
            var scaled = new YCVImage(width, height);
            // The block edge is 1/scale rounded, so 0.5 gives 2 and 0.3 gives 3. Enlarging and
            // NearestNeighbor use block 1, which is one source pixel.
            int block = scale < 1.0 && method == BinningMethod.Average ? (int)System.Math.Round(1.0 / scale) : 1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // This is the block's top-left source pixel: x 5 at scale 0.5 reads from
                    // column 10, and enlarging by 2 maps x 5 to column 2.
                    int sx = (int)(x / scale);
                    int sy = (int)(y / scale);
                    long sum = 0;
                    int count = 0;
                    // The bounds stop the block at the image edges, so count shrinks there instead
                    // of reading outside. It stays at least 1, because sx and sy are inside the
                    // source.
                    for (int by = sy; by < sy + block && by < source.Height; by++)
                    {
                        for (int bx = sx; bx < sx + block && bx < source.Width; bx++)
                        {
                            sum += source.data[by * source.Width + bx];
                            count++;
                        }
                    }
                    // Integer division truncates the mean: values 1, 2, 2, 2 give 1.
                    scaled.data[y * width + x] = (ushort)(sum / count);
                }
            }
            return scaled;
        }

        /// <summary>
        /// 付帯情報の有効領域(ROI)が有効なら、その範囲を切り出した画像(付帯情報は同じもの)。無効ならそのまま返す。
        /// </summary>
        public static YCVImage CropToRoi(YCVImage image)
        {
            ImageDescription d = image.Description;
            // With no description, or with the ROI turned off, the same image is returned, not a
            // copy.
            if (d == null || !d.IsRoiEnabled)
            {
                return image;
            }
            return Crop(image, new Int32Rect(d.RoiRectX, d.RoiRectY, d.RoiRectWidth, d.RoiRectHeight));
        }

        /// <summary>
        /// roi の範囲(画像の中に収める)を切り出す
        /// </summary>
        private static YCVImage Crop(YCVImage source, Int32Rect roi)
        {
            // A negative origin is clamped to 0 without shortening the width, so roi (-10, 0, 100,
            // h) copies columns 0 to 99.
            int left = System.Math.Max(0, roi.X);
            int top = System.Math.Max(0, roi.Y);
            // The size is cut to what is left of the image from the clamped origin.
            int width = System.Math.Min(roi.Width, source.Width - left);
            int height = System.Math.Min(roi.Height, source.Height - top);
            // The description object is shared with the source, not copied.
            var cropped = new YCVImage(width, height) { Description = source.Description };
            for (int y = 0; y < height; y++)
            {
                // Each step copies one row of width pixels, from source row top+y starting at
                // column left.
                System.Array.Copy(source.data, (top + y) * source.Width + left, cropped.data, y * width, width);
            }
            return cropped;
        }
    }
}
