namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 操作モード
    /// </summary>
    public enum EOperationMode
    {
        Manual,
    }
}
