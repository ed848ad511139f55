namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 撮影枚数・所要時間・記憶容量の見積もり。
    /// </summary>
    public static class EstimateIndexCalculater
    {
        /// <summary> システムドライブに残す空き容量[byte] </summary>
        public static double FreeMarginSystemDrive { get; set; }

        /// <summary> データドライブに残す空き容量[byte] </summary>
        public static double FreeMarginDataDrive { get; set; }
    }
}
