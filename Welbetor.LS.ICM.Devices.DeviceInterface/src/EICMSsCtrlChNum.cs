namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ICM の SSR 温調のチャンネル番号。値がコマンドのチャンネル番号になる。
    /// </summary>
    public enum EICMSsCtrlChNum
    {
        /// <summary>対物レンズ</summary>
        CHOBJSSR = 1,
        CHOBJSSR_CU = 2,
        CHOBJSSR_CD = 3,
        /// <summary>ステージ</summary>
        CHSTAGESSR = 4,
        CHSTAGESSR_FR = 5,
        CHSTAGESSR_RR = 6,
    }
}
