namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 取り込みモード
    /// </summary>
    public enum ECameraAcquireMode
    {
        /// <summary>1 枚ずつ取り込む</summary>
        Normal,
        /// <summary>ライブ(連続)取り込み</summary>
        Live,
        /// <summary>1 回の取り込み</summary>
        SingleAcquisition,
        /// <summary>ソフトウェアトリガ</summary>
        Software,
        /// <summary>内部トリガ(フリーラン)</summary>
        Internal,
    }
}
