/*
 * Six channels numbered 1 to 6, so the default value 0 matches none of them.
 */
namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>
    /// CQ1-SSRチャネルリスト
    /// </summary>
    public enum CQ1SSR_Ch
    {
        Top1 = 1,
        Top2 = 2,
        Top3 = 3,
        LC = 4,
        MH1 = 5,
        MH2 = 6,
    }
}
