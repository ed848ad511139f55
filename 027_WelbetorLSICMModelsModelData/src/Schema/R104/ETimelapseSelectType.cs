namespace Welbetor.LS.ICM.Models.ModelData.Schema.R104
{
    /// <summary>
    /// Fast Timelapse が選択できる条件
    /// </summary>
    public enum ETimelapseSelectType
    {
        /// <summary>通常</summary>
        Normal = 0,
        /// <summary>自動選択Fast</summary>
        Fast   = 1,
    }
}
