namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 取り込み範囲(AOI)
    /// </summary>
    public class CameraAOI
    {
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
