/*
 * Modes in which analysis runs. No member sets a value.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 解析モード
    /// </summary>
    public enum EAnalysisMode
    {
        /// <summary>
        /// As the first member this is 0, so an unset mode reads as Undetermined.
        /// </summary>
        Undetermined,
        OneFieldAnalyze,
        PreRecAnalyze,
        PastAnalyze,
        /// <summary>選んだオブジェクト 1 つの解析</summary>
        SingleObject,
        /// <summary>記録と同時の解析</summary>
        SimultaneousMinimumActionRule,
        /// <summary>過去測定を解析フォルダ付きで開いている</summary>
        AnalysisPath,
        /// <summary>過去測定を測定フォルダだけで開いている</summary>
        MasurementPath,
    }
}
