namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// SSR 温調のチャンネル番号。値がコマンドのチャンネル番号になる。
    /// </summary>
    public enum ESsCtrlChNum
    {
        ChNum1 = 1,
    }
}
