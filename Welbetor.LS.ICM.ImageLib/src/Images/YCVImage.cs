namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 16bit グレー画像
    /// </summary>
    public class YCVImage
    {
        /// <summary>
        /// 画素データ(行優先)
        /// </summary>
        public ushort[] data;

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
    }
}
