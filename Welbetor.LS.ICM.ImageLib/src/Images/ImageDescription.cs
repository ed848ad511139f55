namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像の付帯情報
    /// </summary>
    public class ImageDescription
    {
        /// <summary>
        /// 画像を取り込んだ日時
        /// </summary>
        public System.DateTime TimeStamp { get; set; }

        /// <summary>
        /// 画像の識別子
        /// </summary>
        public System.Guid UUID { get; set; }

        /// <summary>
        /// 有効領域(ROI)で切り出すかどうか
        /// </summary>
        public bool IsRoiEnabled { get; set; }

        /// <summary>ROI の左端[pixel]</summary>
        public int RoiRectX { get; set; }

        /// <summary>ROI の上端[pixel]</summary>
        public int RoiRectY { get; set; }

        /// <summary>ROI の幅[pixel]</summary>
        public int RoiRectWidth { get; set; }

        /// <summary>ROI の高さ[pixel]</summary>
        public int RoiRectHeight { get; set; }
    }
}
