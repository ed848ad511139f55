/*
 * Declares the enums shared by the view models for dialogs, feature tables, lens maintenance,
 * previews, thumbnails, work types, protocol update triggers, Z relations and coordinate systems.
 * It also declares the interface for a sample container view model, whose edit methods pair with
 * saving, deleting or reading the container being edited.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.LocalizeResource.Resources;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public enum ERestrictedShape
    {
        RoundRound,
        RoundRectanle,
        RectangleRectangle,
    }

    /// <summary>
    /// A MessageDialogLevel with the same six members is also declared in the Views namespace; code
    /// that imports both namespaces must name one of them in full.
    /// </summary>
    public enum MessageDialogLevel
    {
        Information,
        Question,
        Worning,
        Error,
        FileCopy,
        FolderDeleting,
    }

    public enum MoveDirection
    {
        Up,
        Down,
    }

    public enum EFeatureTableRange
    {
        All,
        Wells,
        Well,
        Field,
    }

    public enum EFeatureTableTarget
    {
        Objective,
        Statistics,
    }

    public enum EFeatureTimepointSelection
    {
        Current,
        Each,
        Total,
    }

    public enum ELensMainteMode
    {
        OilDrop,
        OilWipe,
        Maintenance
    }

    public enum EPreviewPage
    {
        Single,
        Double,
        Quad,
        BeforeAfter,
    }

    public enum EThumbnailFileOption
    {
        CurrentImage,
        ProjectionImage
    }

    /// <summary>
    /// NotSpecified is last, so default(EWorkType) is ChannelSource, not NotSpecified.
    /// </summary>
    public enum EWorkType
    {
        ChannelSource,
        Result,
        Work,
        LostReference,
        NotSpecified,
    }

    public enum EThumbnailMergeFormat
    {
        EachColor,
        EachGray,
        ColorMerge,
    }

    public enum ProtocolUpdateTrigger
    {
        MeasurementResultLoadInHDDMode,               //!< プロトコルロードがトリガー
        ObjectDetectSettingChangedOnAppTab,           //!< アプリケーションタブからの検出設定変更
        AnalysisProtocolLoaded,                       //!< アナリシスプロトコルのロード
        ProtocolLoaded,                               //!< プロトコルのロード
        SettingChangedOnMeasurementResult,            //!< 測定結果を見ている時の設定変更
        ResetAppTabToIdleState,                       //!< アプリケーションタブを待機の状態に戻す
    }

    public enum EZRelationMode
    {
        TopMod_CenterFre_BottomAnc,
        TopFre_CenterMod_BottomFre,
        TopAnc_CenterFre_BottomMod,
    }

    /// <summary>
    /// Uninitialized is first, so an unset field of this type reads as Uninitialized.
    /// </summary>
    public enum ECoordinateSystem
    {
        Uninitialized,
        FromObservOrgin,
        FromAFGlassSurface,
    }


    public interface ISampleContainerVM
    {
        void BeginEditMode();
        void CommitEditMode();
        void CancelEditMode();

        // オンメモリの編集・新規モデルを保存し、リソースを開放
        SampleContainer SaveAs();

        // オンメモリの編集・新規モデルを削除し、リソースを開放
        SampleContainer Delete();

        // 編集・新規モデルをオンメモリで返す
        SampleContainer GetEditingSampleContainer();

        /// <summary>
        /// The thickness is a decimal in millimetres.
        /// </summary>
        decimal CoverGlassThickness_mm { get; set; }
        SampleContainer SourceSampleContainer { get; }
    }
}
