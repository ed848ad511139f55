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

        /// <summary> グリセリン </summary>
        public const decimal Glycerin = 1.473m;

        /// <summary>
        /// 液浸の屈折率(油浸の液はカバーガラスに合わせてある)
        /// </summary>
        public static decimal GetImmersionRefractiveIndex(Schema.ImmersionType immersion)
        {
            switch (immersion)
            {
                case Schema.ImmersionType.Dry: return Air;
                case Schema.ImmersionType.Water: return Water;
                case Schema.ImmersionType.Glycerin: return Glycerin;
                case Schema.ImmersionType.Silicone: return SiliconeOil;
                default: return Glass;
            }
        }
    }
}
