namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// 整数座標の点
    /// </summary>
    public struct PointInt
    {
        /// <summary> X 座標 </summary>
        public int X;

        /// <summary> Y 座標 </summary>
        public int Y;
    }
}
