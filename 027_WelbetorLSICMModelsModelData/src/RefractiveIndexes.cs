namespace Welbetor.LS.ICM.Models.ModelData
{
    /// <summary>
    /// 屈折率(ナトリウムD線での代表値)。
    /// </summary>
    public static class RefractiveIndexes
    {
        /// <summary> 空気 </summary>
        public const decimal Air = 1.000m;

        /// <summary> カバーガラス </summary>
        public const decimal Glass = 1.523m;

        /// <summary> 水(培地) </summary>
        public const decimal Water = 1.333m;

        /// <summary> シリコーンオイル </summary>
        public const decimal SiliconeOil = 1.406m;
    }
}
