namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 冷却の状態
    /// </summary>
    public enum ECameraTemperatureStatus
    {
        /// <summary>取得できない</summary>
        NA,
        /// <summary>冷却を制御していない</summary>
        NotControlling,
    }
}
