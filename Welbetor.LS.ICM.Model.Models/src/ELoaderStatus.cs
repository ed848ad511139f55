namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// ローダーの状態
    /// </summary>
    public enum ELoaderStatus
    {
        LoaderIdle,
    }
}
