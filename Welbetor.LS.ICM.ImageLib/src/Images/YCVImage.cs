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
    }
}
