namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// オペレータ依頼（ドアオープン等）用
    /// </summary>
    public enum SysDoorLock
    {
        /// <summary>解除</summary>
        Free,
        /// <summary>ロック</summary>
        Lock
    }
}
