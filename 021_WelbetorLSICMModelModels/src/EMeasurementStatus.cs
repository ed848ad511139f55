namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 測定の状態
    /// </summary>
    public enum EMeasurementStatus
    {
        Initial,
        Idle,
        Paused,
        AnalyzingOnly,
    }
}
