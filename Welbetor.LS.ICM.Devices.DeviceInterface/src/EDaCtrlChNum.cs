/*
 * Names DA control channels 1 to 5; the default value 0 matches no member.
 */
namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// DA 温調のチャンネル番号。値がコマンドのチャンネル番号になる。
    /// </summary>
    public enum EDaCtrlChNum
    {
        ChNum1 = 1,
        ChNum2 = 2,
        ChNum3 = 3,
        ChNum4 = 4,
        ChNum5 = 5,
    }
}
