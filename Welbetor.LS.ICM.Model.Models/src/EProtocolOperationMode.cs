/*
 * Protocol operation modes, with Normal as the value of an unset field.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// プロトコルの運用モード(通常の測定、ターゲットサーチ、保守、手動測定など)
    /// </summary>
    public enum EProtocolOperationMode
    {
        Normal,
        /// <summary>
        /// AutoExchange is declared equal to this value, so any TargetSearch test also matches it.
        /// </summary>
        TargetSearch,
        Maintenance,
        HandMeasurement,
        CellQuarryMode,
        ExperimentRecording,
        Edit,
        /// <summary>ターゲットサーチのプロトコルを読み込んだ連続測定(ターゲットサーチと同じ)</summary>
        AutoExchange = TargetSearch,
    }
}
