namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ステージインキュベータの DA 出力チャンネル番号。値がコマンドのチャンネル番号になる。
    /// </summary>
    public enum EStageIncubatorDaCtrlChNum
    {
        /// <summary>CO2 ブースト</summary>
        CO2_BOOST = 1,
        /// <summary>流量(マスフローコントローラー)</summary>
        OutFlow = 2,
    }
}
