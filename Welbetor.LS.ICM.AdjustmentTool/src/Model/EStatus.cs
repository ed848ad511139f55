namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>処理状態</summary>
    public enum EStatus
    {
        /// <summary>待機中</summary>
        Idle = 0,
        /// <summary>処理中</summary>
        Busy = 1,
    }
}
