namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// インターロックの状態
    /// </summary>
    public enum EInterlockStatus
    {
        On,
        Locked,
        Cleared,
    }
}
