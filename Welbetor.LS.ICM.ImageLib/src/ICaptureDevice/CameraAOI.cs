/*
 * Describes the capture area. The default constructor leaves UseAOI false and all bounds at 0,
 * meaning the full frame, while the other constructor takes an image's ROI switch and rectangle.
 */
namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 取り込み範囲(AOI)
    /// </summary>
    public class CameraAOI
    {
        /// <summary>全画面</summary>
        public CameraAOI()
        {
        }

        /// <summary>画像の有効領域(ROI)の範囲</summary>
        public CameraAOI(Images.ImageDescription description)
        {
            // Left and top come from the ROI's X and Y, and width and height are taken unchanged.
            this.UseAOI = description.IsRoiEnabled;
            this.AoiLeft = description.RoiRectX;
            this.AoiTop = description.RoiRectY;
            this.AoiWidth = description.RoiRectWidth;
            this.AoiHeight = description.RoiRectHeight;
        }

        /// <summary>AOI を使うか(false なら全画面)</summary>
        public bool UseAOI { get; set; }
        /// <summary>左端</summary>
        public int AoiLeft { get; set; }
        /// <summary>上端</summary>
        public int AoiTop { get; set; }
        /// <summary>幅</summary>
        public int AoiWidth { get; set; }
        /// <summary>高さ</summary>
        public int AoiHeight { get; set; }
    }
}
