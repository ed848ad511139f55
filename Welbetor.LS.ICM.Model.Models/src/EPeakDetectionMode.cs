namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// ピーク検出モード。Single は1ピーク、Double は2ピーク目まで探索、MaxPeak は最大強度のピーク。
    /// </summary>
    public enum EPeakDetectionMode
    {
        Single,
        Double,
        MaxPeak,
    }
}
