namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>動作状態</summary>
    public enum Status
    {
        /// <summary>準備完了</summary>
        Idle = 0,
        /// <summary>動作中</summary>
        Run = 1,
    }

    /// <summary>
    /// 温度測定温度センサ1-8のリスト
    /// </summary>
    public enum CQ1TempSenser_Ch
    {
        /// <summary>InCQ1のWorkTempを取得</summary>
        InCQ1_Sample = 1,
        /// <summary>InCQ1内ファン温度を取得し、ファンの回転速度決定に使う</summary>
        InCQ1_Fan = 2,
        /// <summary>LensChanger温度</summary>
        LensChanger = 3,
        /// <summary>TopStageMHの温度</summary>
        TopStageH1 = 4,
        /// <summary>TopStageMHの温度</summary>
        TopStageH2 = 5,
        /// <summary>TopStageMHの温度</summary>
        TopStageH3 = 6,
        /// <summary>MiddleStageMHの温度</summary>
        MiddleStageH1 = 7,
        /// <summary>MiddleStageMHの温度</summary>
        MiddleStageH2 = 8,
    }
}
