namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>
    /// 領域データ(<see cref="YRegions"/>)の次元
    /// </summary>
    public enum RegionType
    {
        /// <summary>Z 面ごとに独立した 2 次元のラベル</summary>
        Region2D = 0,
        /// <summary>Z 方向につないだ 3 次元のラベル</summary>
        Region3D = 1,
    }
}
