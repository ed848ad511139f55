/*
 * Lists the preparation states of the water immersion lens unit, numbered from 0 in order, so
 * Unknown is the default value.
 */
namespace Welbetor.LS.ICM.Devices.DeviceInterface.CQV
{
    /// <summary>
    /// 水浸レンズ(給水装置)の状態(CQV の水浸レンズ装置の準備状態)
    /// </summary>
    public enum WILCondition
    {
        Unknown,
        OK,
        NG,
        BUSY,
        InProgress,
        PrepareComplete,
        CanFill,
        NotExist,
        STOP,
        PUMPOUTING,
        ERROR,
    }
}
