namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// プロトコルの運用モード(通常の測定、ターゲットサーチ、保守、手動測定など)
    /// </summary>
    public enum EProtocolOperationMode
    {
        Normal,
        TargetSearch,
        Maintenance,
        HandMeasurement,
        SequentialMode,
        AutoExchange,
        CellQuarryMode,
        ExperimentRecording,
        Edit,

        // 同じモードを別の名前で読むファイルのための別名(値のない名前はこの前に足す:
        // 後ろに足すと、別名の値の続きの値になる)
        NormalMode = Normal,
        New = Normal,
        Ready = Normal,
        Search = TargetSearch,
        SearchTarget = TargetSearch,
    }
}
