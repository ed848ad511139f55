namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Co2ボーストの動作状態
    /// </summary>
    public enum EStatusOfCo2Booster
    {
        /// <summary>
        ///  初期状態
        /// </summary>
        Init,

        /// <summary>
        /// 実行中
        /// </summary>
        Running,

        /// <summary>
        /// 待機中
        /// </summary>
        Idle, 

        /// <summary>
        /// CO2インキュベータに異常発生
        /// </summary>
        Error,

        /// <summary>
        /// CO2濃度検出棒が「満」の場所に配置
        /// </summary>
        Completed,

        /// <summary>
        /// CO2濃度32％で制御継続可能時間6分を超過
        /// </summary>
        Timeout,

        /// <summary>
        /// エラー中の条件のうち、改善しないエラー要因がある
        /// </summary>
        Non_compliant,

    }

    /// <summary>
    /// 水位状態
    /// </summary>
    public enum EWaterLevelStatus
    {
        /// <summary>
        /// Values are two-bit codes; the comment on each member gives its bit pattern, so Full is
        /// both bits set and Unknown is zero.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Short is 1, binary 01. Renumbering these members would break the mapping from the error
        /// code bits.
        /// </summary>
        Short   = 1, // ErrorCodeBit = 01
        Normal  = 2, // ErrorCodeBit = 10
        Full    = 3, // ErrorCodeBit = 11
    }
}
