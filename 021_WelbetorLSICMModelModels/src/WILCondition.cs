namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 水浸レンズ(給水装置)の状態
    /// </summary>
    public enum WILCondition
    {
        Unknown,
        OK,
        NG,
        BUSY,
        InProgress,
        PrepareComplete,
        CanFill,
        NotExist,
        STOP,
        PUMPOUTING,
        ERROR,
    }
}
