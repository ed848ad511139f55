namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 波形上のピーク検出レベル。
    /// </summary>
    public enum EPeakLevel
    {
        Undefined,
    }
}
