namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 解析モード
    /// </summary>
    public enum EAnalysisMode
    {
        Undetermined,
        OneFieldAnalyze,
        PreRecAnalyze,
        PastAnalyze,
    }
}
