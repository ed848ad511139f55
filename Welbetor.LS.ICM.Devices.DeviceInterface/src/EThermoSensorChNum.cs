/*
 * Names thirteen temperature sensor channels with explicit values 1 to 13. Each value is sent as
 * the channel number, so renumbering a member changes which sensor is read, and the default 0
 * matches no member.
 */
namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// 温度センサーのチャンネル番号。値がコマンドのチャンネル番号になる。
    /// </summary>
    public enum EThermoSensorChNum
    {
        DeviceTempCh1 = 1,
        DeviceTempCh2 = 2,
        DeviceTempCh3 = 3,
        DeviceTempCh4 = 4,
        DeviceTempCh5 = 5,
        DeviceTempCh6 = 6,
        InterlockCh7 = 7,
        /// <summary>外気</summary>
        RoomAir = 8,
        CmrTempCh9 = 9,
        CmrInterlockTempCh10 = 10,
        StageInterlockTempCh11 = 11,
        /// <summary>環境空気</summary>
        AirEnvTemp = 12,
        AirEnvInterlockTemp = 13,
    }
}
