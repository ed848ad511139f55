/*
 * Crops an image to the ROI stored in its description, or copies it whole when there is no enabled
 * ROI, and returns a new image with its own pixel array.
 */
using System;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.ImageLib.ImageProcessing
{
    /// <summary>
    /// 画像の付帯情報の有効領域(ROI)で画像を切り出し、タイル貼り合わせ用の画像を作る。
    /// </summary>
    public class Stitcher
    {
        /// <summary>
        /// 付帯情報の ROI が有効で、切り出してタイルに貼り合わせられる画像か
        /// </summary>
        public static bool IsStitchEnabledImage(ImageDescription description)
        {
            return description != null && description.IsRoiEnabled;
        }

        /// <summary>
        /// ROI が有効なら、その範囲を切り出した新しい画像を返す(付帯情報は引き継ぐ)。
        /// 無効なら元の画像の複製を返す。
        /// </summary>
        public YCVImage Stitch(YCVImage source)
        {
            ImageDescription d = source.Description;
            bool crop = d != null && d.IsRoiEnabled;
            int x = crop ? d.RoiRectX : 0;
            int y = crop ? d.RoiRectY : 0;
            // The ROI is clipped at the right and bottom edges: a source 100 pixels wide with
            // RoiRectX 90 and RoiRectWidth 20 gives a width of 10.
            int width = crop ? Math.Min(d.RoiRectWidth, source.Width - x) : source.Width;
            int height = crop ? Math.Min(d.RoiRectHeight, source.Height - y) : source.Height;
            var result = new YCVImage(width, height);
            for (int row = 0; row < height; row++)
            {
                // Copies one row at a time because source rows are source.Width apart and result
                // rows are width apart.
                Array.Copy(source.data, (y + row) * source.Width + x, result.data, row * width, width);
            }

            if (d != null)
            {
                // Only the timestamp, UUID and ROI values are carried over, and the ROI values
                // keep the source's coordinates.
                result.Description = new ImageDescription
                {
                    TimeStamp = d.TimeStamp,
                    UUID = d.UUID,
                    IsRoiEnabled = d.IsRoiEnabled,
                    RoiRectX = d.RoiRectX,
                    RoiRectY = d.RoiRectY,
                    RoiRectWidth = d.RoiRectWidth,
                    RoiRectHeight = d.RoiRectHeight,
                };
            }

            return result;
        }
    }
}
