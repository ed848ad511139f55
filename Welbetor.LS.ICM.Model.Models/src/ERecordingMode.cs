/*
 * Enumerates how an image acquisition is being recorded, from the capture modes at the top to the
 * later modes that screens use only to tell situations apart. Values are implicit and follow
 * declaration order, so inserting a member shifts every later value and changes what any stored
 * number means.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 画像の記録モード(Rec は測定フォルダ、それ以外は Preview フォルダに記録する)
    /// </summary>
    public enum ERecordingMode
    {
        /// <summary>
        /// Undetermined is 0, the value a field of this type holds before any mode is chosen.
        /// </summary>
        Undetermined,
        Rec,
        PreRec,
        Snap,
        Map,
        CurrentArea,
        OneField,
        Pattern,
        PreviewImage,
        DensityMapPreview,
        DensityMapRecording,
        AfDataReading,
        Unknown,
        /// <summary>試料の Z 位置の探索中</summary>
        ZSearching,
        /// <summary>ステッチの設定を変えて表示を作り直した</summary>
        Stitch,

        // 画面(ステータス表示、ビューア、Z 範囲、サンプリング範囲)が見分けるその他のモード
        PreviewOnRunning,
        RecordingLive,
        BrightImageAcquisition,
        StandardCoatedPlateAcquisition,
        Software,
        onlyMobileMap,
        ZScan,
        FullSampleScan,
        AreaScan,
        WellScan,
        MosaicScan,
        FlexibleMosaicScan,
        Single,
        AutoFocus,
        SAFCalc,
        AutoSampleDrop,
        LowMag,
        Both,
        PreViewOnly,
        LiveImageOnly,
        TimeSeriesImageOnly,
        TimeSeriesImageOnlyLast,
        SinglZSeriesImage,
        ZSeriesImageOnlyLast,
        ExecutingMeasurement,
        StackRecording,
        TSLZStackRecording,
        Xyz,
        XyzCt,
        XyzJump,
        TimeLapse,
        Endpoint,
        Z_Stack,
        ManualSearch,
        Auto1SearchManual2,
        Auto1SearchAuto2,
        CellSamplingMode,
        /// <summary>解析(撮った画像を解析しながらの記録)</summary>
        Analysis,
        /// <summary>保存した画像を見ている</summary>
        Browse,
        /// <summary>ビューアで画像を見ている</summary>
        Viewer,
        /// <summary>並列の撮影と解析(CellPathfinder の後処理つき)</summary>
        HYPER_PARALLEL,
        /// <summary>並列の撮影と解析を続けて行う</summary>
        HYPER_PARALLEL_CNTD,
    }
}
