namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Z スタックのスライス間隔を求める
    /// </summary>
    public static class StepHeightCalculator
    {
        /// <summary>
        /// 範囲をスライス数で割ったスライス間隔[μm](両端を含むので間隔の数はスライス数 - 1)。
        /// スライスが 1 枚以下なら 0。例: 範囲 30、スライス 4 なら 10。
        /// </summary>
        public static decimal CalcStepHeight_um(decimal range_um, int slices)
        {
            return slices > 1 ? range_um / (slices - 1) : 0M;
        }
    }
}
