/*
 * Names the ICM's eight temperature sensor channels with values 1 to 8, in objective lens, stage,
 * inner air and sample groups. The default value 0 matches no member.
 */
namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// ICM の温度センサーのチャンネル番号。値がコマンドのチャンネル番号になる。
    /// </summary>
    public enum EICMThermoSensorChNum
    {
        /// <summary>対物レンズ</summary>
        CHOBJLENS = 1,
        CHOBJLENS_CU = 2,
        CHOBJLENS_CD = 3,
        /// <summary>ステージ</summary>
        CHSTAGE = 4,
        CHSTAGE_FR = 5,
        CHSTAGE_RR = 6,
        /// <summary>庫内空気</summary>
        CHINNERAIR = 7,
        /// <summary>試料(サンプル近傍)</summary>
        EICM_THERMOCONT_MATERIAL = 8,
    }
}
