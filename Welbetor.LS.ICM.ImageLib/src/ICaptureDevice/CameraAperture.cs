namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 全カメラ共通の開口率(センサーの有効画素のうち画像として使う割合、1.0 で全画素)。
    /// スティッチ設定から設定される。
    /// </summary>
    public static class CameraAperture
    {
        /// <summary> 水平方向の開口率 </summary>
        public static decimal HolizontalNA { get; set; } = 1.0m;

        /// <summary> 垂直方向の開口率 </summary>
        public static decimal VerticalNA { get; set; } = 1.0m;
    }
}
