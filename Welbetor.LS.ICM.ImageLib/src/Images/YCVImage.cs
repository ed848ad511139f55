/*
 * Holds a grayscale image as a row-major ushort array plus width, height and an ImageDescription,
 * with deep cloning and in-place rotation or flip. The public data field and the Data property
 * return the same array, so writing through either changes the image. RotateFlip replaces the
 * array, so references taken before it keep the old pixels.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 16bit グレー画像
    /// </summary>
    public class YCVImage
    {
        /// <summary>
        /// 画像を表示するときの解像度[dpi]
        /// </summary>
        public const double Dpi = 96;

        /// <summary>
        /// 画素データの無い画像を作る(派生クラスが値を設定する)
        /// </summary>
        public YCVImage()
        {
        }

        /// <summary>
        /// 黒(0)で埋めた画像を作る
        /// </summary>
        public YCVImage(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            // Pixel (x, y) is at index y * Width + x throughout this library; new arrays start at
            // 0.
            this.data = new ushort[width * height];
            this.Description = new ImageDescription();
        }

        /// <summary>
        /// 16bit 画素が行優先で並んだバッファ(グラバのフレームバッファ等)から画像を複製して作る
        /// </summary>
        public YCVImage(IntPtr source, int width, int height)
            : this(width, height)
        {
            // Marshal.Copy has no ushort overload, so pixels pass through a short array and
            // BlockCopy keeps the bits: a raw -1 becomes 65535 again. The source must hold at
            // least width * height 16-bit values.
            var copy = new short[this.data.Length];
            Marshal.Copy(source, copy, 0, copy.Length);
            Buffer.BlockCopy(copy, 0, this.data, 0, copy.Length * sizeof(short));
        }

        /// <summary>
        /// 画素データ(行優先)
        /// </summary>
        public ushort[] data;

        /// <summary>
        /// 画素データ(data と同じ配列)
        /// </summary>
        public ushort[] Data
        {
            get { return this.data; }
        }

        /// <summary>
        /// 画素値の平均
        /// </summary>
        public double Mean
        {
            // An empty image gives 0 here, since Average throws on an empty sequence.
            get { return this.data.Length == 0 ? 0 : this.data.Average(v => (double)v); }
        }

        /// <summary>
        /// 画像幅
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 画像高さ
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 画像の付帯情報
        /// </summary>
        public ImageDescription Description { get; set; }

        /// <summary>
        /// マップ画像のデータベースに一緒に記録する画像(無ければ null)
        /// </summary>
        public YCVImage AttachedImageForMapDatabase { get; set; }

        /// <summary>
        /// 画素と付帯情報を複製する(派生クラスは自分の画素の持ち方で複製する)
        /// </summary>
        public virtual object Clone()
        {
            // MemberwiseClone copies Width, Height and the AttachedImageForMapDatabase reference.
            // Only data and Description are then replaced by copies, so the attached image stays
            // shared.
            var clone = (YCVImage)this.MemberwiseClone();
            // The ?. lets an image with no pixel array be cloned.
            clone.data = (ushort[])this.data?.Clone();
            clone.Description = (ImageDescription)this.Description?.Clone();
            return clone;
        }

        /// <summary>
        /// 画像を回転・反転する(90/270 度では幅と高さが入れ替わる)
        /// </summary>
        public void RotateFlip(RotateFlipType type)
        {
            int quarterTurns = 0;
            bool flipX = false;
            switch (type)
            {
                // The identity case returns with no new array. Enum values not listed fall through
                // with no turn and no flip, and only copy the pixels.
                case RotateFlipType.RotateNoneFlipNone: return;
                case RotateFlipType.Rotate90FlipNone: quarterTurns = 1; break;
                case RotateFlipType.Rotate180FlipNone: quarterTurns = 2; break;
                case RotateFlipType.Rotate270FlipNone: quarterTurns = 3; break;
                case RotateFlipType.RotateNoneFlipX: flipX = true; break;
                case RotateFlipType.Rotate90FlipX: quarterTurns = 1; flipX = true; break;
                case RotateFlipType.Rotate180FlipX: quarterTurns = 2; flipX = true; break;
                case RotateFlipType.Rotate270FlipX: quarterTurns = 3; flipX = true; break;
            }
            int w = this.Width;
            int h = this.Height;
            var source = this.data;
            // Odd quarter turns swap the width and the height.
            int newW = quarterTurns % 2 == 1 ? h : w;
            int newH = quarterTurns % 2 == 1 ? w : h;
            // The mapping cannot work in place, so a new buffer is used; its length is unchanged
            // because w * h = newW * newH.
            var result = new ushort[source.Length];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Clockwise turns, as System.Drawing rotates, then the mirror about the vertical axis.
                    int nx, ny;
                    switch (quarterTurns)
                    {
                        // For 90 degrees, source (x, y) goes to (h-1-y, x). Example with w 3 and h
                        // 2: the top-left (0,0) lands at (1,0), the top-right of the new 2-wide
                        // image.
                        case 1: nx = h - 1 - y; ny = x; break;
                        case 2: nx = w - 1 - x; ny = h - 1 - y; break;
                        case 3: nx = y; ny = w - 1 - x; break;
                        default: nx = x; ny = y; break;
                    }
                    if (flipX)
                    {
                        // The mirror is applied after the rotation, in the new width.
                        nx = newW - 1 - nx;
                    }
                    result[ny * newW + nx] = source[y * w + x];
                }
            }
            // Width and Height change only after the loop, so the index math above uses the old
            // sizes.
            this.data = result;
            this.Width = newW;
            this.Height = newH;
        }
    }
}
