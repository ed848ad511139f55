/*
 * Wraps one self-diagnosis item as delegates, and measures the offset between two cameras from
 * their images. CameraShiftDiagnosisProcessor crops both images to their common top-left area and
 * shrinks it by block averaging so the longer side is at most 256 pixels. It then tries every
 * shift within ±16 shrunk pixels and keeps the one with the highest normalized cross-correlation.
 * The shift is reported in full-size pixels. Two overlay JPEGs are written: one unshifted, and one
 * with the found shift applied to the second image.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// 自己診断の 1 項目(表示名、結果の一覧、診断の処理、取消しの確認)
    /// </summary>
    public class SelfDiagnosisElement
    {
        private readonly Action<CancellationTokenSource, string> setDiagnosisResult;
        /// <summary>
        /// Both delegates come from the constructor; the public methods below only forward to them.
        /// </summary>
        private readonly Action cancelCheck;

        public SelfDiagnosisElement(string description, ISelfDiagnosisItem resultList, Action<CancellationTokenSource, string> setDiagnosisResult, Action cancelCheck)
        {
            Description = description;
            ResultList = resultList;
            this.setDiagnosisResult = setDiagnosisResult;
            this.cancelCheck = cancelCheck;
        }

        /// <summary>実行中に表示する項目名</summary>
        public string Description { get; }

        /// <summary>診断に失敗したとき、その説明を入れる一覧</summary>
        public ISelfDiagnosisItem ResultList { get; }

        /// <summary>診断して結果を入れる(画像は saveFolder に保存する)</summary>
        public void SetDiagnosisResult(CancellationTokenSource ct, string saveFolder)
        {
            setDiagnosisResult(ct, saveFolder);
        }

        /// <summary>取消されていれば OperationCanceledException を投げる</summary>
        public void CancelCheck()
        {
            cancelCheck();
        }
    }

    /// <summary>
    /// 2 台のカメラで同じ視野を撮った画像から、カメラ間のずれを求める。
    /// 重ねた画像(1 台目を緑、2 台目を赤紫)を、ずれを直す前と後の 2 枚の JPEG で保存する。
    /// </summary>
    public class CameraShiftDiagnosisProcessor
    {
        /// <summary>ずれを探す範囲(縮小した画像の画素、上下左右)</summary>
        private const int SearchRange = 16;

        /// <summary>ずれを探すときに縮める先の大きさ(長い辺の画素)</summary>
        private const int SearchSize = 256;

        private readonly string saveFolder;
        private readonly YCVImage firstImage;
        private readonly YCVImage secondImage;

        public CameraShiftDiagnosisProcessor(string saveFolder, CameraSetting firstCameraSetting, CameraSetting secondCameraSetting, YCVImage firstImage, YCVImage secondImage)
        {
            this.saveFolder = saveFolder;
            this.firstImage = firstImage;
            this.secondImage = secondImage;
        }

        /// <summary>
        /// Throws when either image is missing; both file names are combined with the folder given
        /// to the constructor.
        /// </summary>
        public CameraShiftResult GetCameraShiftResult(string mergedOriginalImageName, string mergedRecordingImageName)
        {
            if (firstImage == null || secondImage == null)
            {
                throw new InvalidOperationException("Camera shift diagnosis needs a reticle image from each camera.");
            }
            int width = Math.Min(firstImage.Width, secondImage.Width);
            int height = Math.Min(firstImage.Height, secondImage.Height);
            // Ceiling division. Example: 2048 gives (2048+255)/256 = 8, so a 256 grid; 300 gives
            // 2; anything up to 256 gives 1.
            int bin = Math.Max(1, (Math.Max(width, height) + SearchSize - 1) / SearchSize);

            double[,] first = Bin(firstImage, width, height, bin);
            double[,] second = Bin(secondImage, width, height, bin);

            // Starting at double.MinValue lets the first shift with any overlap win. Ties keep the
            // earlier shift, since the scan goes dy then dx from -16 and replaces only on a
            // strictly higher value.
            var result = new CameraShiftResult { Correlation = double.MinValue };
            for (int dy = -SearchRange; dy <= SearchRange; dy++)
            {
                for (int dx = -SearchRange; dx <= SearchRange; dx++)
                {
                    double correlation = Correlation(first, second, dx, dy);
                    if (correlation > result.Correlation)
                    {
                        result.Correlation = correlation;
                        // Scaled back to full size. Example: best dx 3 at bin 8 reports ShiftX 24,
                        // so the result is only as fine as one bin.
                        result.ShiftX = dx * bin;
                        result.ShiftY = dy * bin;
                    }
                }
            }

            SaveMerged(Path.Combine(saveFolder, mergedOriginalImageName), width, height, 0, 0);
            SaveMerged(Path.Combine(saveFolder, mergedRecordingImageName), width, height, result.ShiftX, result.ShiftY);
            return result;
        }

        /// <summary>左上の width x height を bin 画素四方の平均で縮める</summary>
        private static double[,] Bin(YCVImage image, int width, int height, int bin)
        {
            // Integer division drops the remainder. Example: width 301 with bin 2 gives 150
            // columns, and the last source column is not used.
            var binned = new double[height / bin, width / bin];
            for (int y = 0; y < binned.GetLength(0) * bin; y++)
            {
                for (int x = 0; x < binned.GetLength(1) * bin; x++)
                {
                    // Indexes with this image's own width, so the crop is right even when this
                    // image is wider than the other.
                    binned[y / bin, x / bin] += image.data[y * image.Width + x] / (double)(bin * bin);
                }
            }
            return binned;
        }

        /// <summary>second を (dx, dy) ずらして重ねた部分の正規化相互相関</summary>
        private static double Correlation(double[,] first, double[,] second, int dx, int dy)
        {
            int rows = first.GetLength(0);
            int cols = first.GetLength(1);
            double sumA = 0, sumB = 0, sumAA = 0, sumBB = 0, sumAB = 0;
            int count = 0;
            // Only the overlap is summed. Example: for dx 3, x runs from 3 to cols-1 and second is
            // read at x-3; for dx -3, x runs from 0 to cols-4.
            for (int y = Math.Max(0, dy); y < Math.Min(rows, rows + dy); y++)
            {
                for (int x = Math.Max(0, dx); x < Math.Min(cols, cols + dx); x++)
                {
                    double a = first[y, x];
                    double b = second[y - dy, x - dx];
                    sumA += a; sumB += b; sumAA += a * a; sumBB += b * b; sumAB += a * b;
                    count++;
                }
            }
            if (count == 0)
            {
                // A shift with no overlap returns MinValue, so it can never be picked.
                return double.MinValue;
            }
            double covariance = sumAB - sumA * sumB / count;
            double variance = Math.Sqrt((sumAA - sumA * sumA / count) * (sumBB - sumB * sumB / count));
            // A flat overlap in either image gives 0 instead of a division by zero.
            return variance == 0 ? 0 : covariance / variance;
        }

        /// <summary>1 台目を緑、(dx, dy) ずらした 2 台目を赤と青にして JPEG で保存する</summary>
        private void SaveMerged(string path, int width, int height, int dx, int dy)
        {
            byte[] first = ToGray8(firstImage);
            byte[] second = ToGray8(secondImage);
            var pixels = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 3;
                    int sx = x - dx;
                    int sy = y - dy;
                    // Where the shifted second image does not cover a pixel, red and blue are 0,
                    // so only green shows there.
                    byte b = (sx >= 0 && sy >= 0 && sx < secondImage.Width && sy < secondImage.Height) ? second[sy * secondImage.Width + sx] : (byte)0;
                    pixels[i] = b;
                    pixels[i + 1] = first[y * firstImage.Width + x];
                    pixels[i + 2] = b;
                }
            }
            // 96 dpi, three bytes per pixel, stride width*3, matching how pixels was filled.
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, pixels, width * 3);
            // FileMode.Create overwrites an existing file with the same name.
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(stream);
            }
        }

        /// <summary>画素値の最小から最大を 0 から 255 にする</summary>
        private static byte[] ToGray8(YCVImage image)
        {
            ushort min = ushort.MaxValue;
            ushort max = 0;
            ImageHistogramMaker.CalcMinMaxAsParallel(image.data, ref min, ref max);
            // At least 1, so a flat image maps to 0 instead of dividing by zero.
            double range = Math.Max(1, max - min);
            var gray = new byte[image.data.Length];
            for (int i = 0; i < gray.Length; i++)
            {
                // Example: min 100, max 1100 and value 600 give 500*255/1000 = 127.5, stored as
                // 127.
                gray[i] = (byte)((image.data[i] - min) * 255 / range);
            }
            return gray;
        }
    }
}
