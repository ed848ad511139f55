using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 16bit グレー画像
    /// </summary>
    public class YCVImage
    {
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
            this.data = new ushort[width * height];
            this.Description = new ImageDescription();
        }

        /// <summary>
        /// 16bit 画素が行優先で並んだバッファ(グラバのフレームバッファ等)から画像を複製して作る
        /// </summary>
        public YCVImage(IntPtr source, int width, int height)
            : this(width, height)
        {
            var copy = new short[this.data.Length];
            Marshal.Copy(source, copy, 0, copy.Length);
            Buffer.BlockCopy(copy, 0, this.data, 0, copy.Length * sizeof(short));
        }

        /// <summary>
        /// 画素データ(行優先)
        /// </summary>
        public ushort[] data;

        /// <summary>
        /// マップ画像のデータベースに一緒に記録する画像(無ければ null)
        /// </summary>
        public YCVImage AttachedImageForMapDatabase { get; set; }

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
        /// 画素データを複製した画像を作る(付帯情報は同じものを参照する)
        /// </summary>
        public virtual object Clone()
        {
            var clone = (YCVImage)this.MemberwiseClone();
            clone.data = this.data == null ? null : (ushort[])this.data.Clone();
            return clone;
        }

        /// <summary>
        /// 時計回りに回転してから左右反転する(System.Drawing の回転・反転の種類と同じ)。データを置き換える。
        /// </summary>
        public void RotateFlip(System.Drawing.RotateFlipType type)
        {
            int quarter = (int)type & 3;
            bool flipX = ((int)type & 4) != 0;
            int width = this.Width;
            int height = this.Height;
            int newWidth = quarter % 2 == 0 ? width : height;
            int newHeight = quarter % 2 == 0 ? height : width;
            var result = new ushort[this.data.Length];
            for (int y = 0; y < newHeight; y++)
            {
                for (int x = 0; x < newWidth; x++)
                {
                    int rx = flipX ? newWidth - 1 - x : x;
                    int sx, sy;
                    switch (quarter)
                    {
                        case 1: sx = y; sy = height - 1 - rx; break;
                        case 2: sx = width - 1 - rx; sy = height - 1 - y; break;
                        case 3: sx = width - 1 - y; sy = rx; break;
                        default: sx = rx; sy = y; break;
                    }
                    result[y * newWidth + x] = this.data[sy * width + sx];
                }
            }
            this.data = result;
            this.Width = newWidth;
            this.Height = newHeight;
        }
    }
}
