namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>表示言語</summary>
    public enum Lang
    {
        /// <summary>日本語</summary>
        JP = 1,
        /// <summary>英語</summary>
        EN = 2,
        /// <summary>なし</summary>
        OFF = 3,
    }
}
