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
        /// <summary>分割(Interval 毎に Iteration 回撮影)</summary>
        Split  = 2,
        /// <summary>ライブ(FPS で TotalPeriod の間撮影)</summary>
        Live   = 3,
    }
}
