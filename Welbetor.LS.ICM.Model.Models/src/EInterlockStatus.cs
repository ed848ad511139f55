namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// インターロックの状態
    /// </summary>
    public enum EInterlockStatus
    {
        /// <summary>接続して読む前</summary>
        On,
        /// <summary>インターロックが掛かっている(装置が 1 を返す)</summary>
        Locked,
        /// <summary>インターロックが解除されている(装置が 0 を返す): 取込と記録ができる</summary>
        Cleared,
    }
}
