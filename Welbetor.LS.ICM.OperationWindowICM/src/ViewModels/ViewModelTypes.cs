/*
 * Declares the enums shared by the view models, together with ISampleContainerVM. Every enum here
 * numbers its members explicitly from 0, so a default-initialized field always holds the first
 * member listed.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public enum ECoordinateSystem
    {
        /// <summary>
        /// Uninitialized is 0, so an unset ECoordinateSystem field reads as Uninitialized rather
        /// than as either real origin.
        /// </summary>
        Uninitialized = 0,
        FromObservOrgin = 1,
        FromAFGlassSurface = 2,
    }

    public enum EFeatureTableRange
    {
        All = 0,
        Wells = 1,
        Well = 2,
        Field = 3,
    }

    public enum EFeatureTableTarget
    {
        Objective = 0,
        Statistics = 1,
    }

    public enum EFeatureTimepointSelection
    {
        Individual = 0,
        Each = 1,
        Total = 2,
    }

    public enum ELensMainteMode
    {
        OilDrop = 0,
        OilWipe = 1,
        Maintenance = 2,
    }

    public enum EPreviewPage
    {
        Single = 0,
        Double = 1,
        Quad = 2,
        BeforeAfter = 3,
    }

    public enum ERestrictedShape
    {
        RoundRound = 0,
        RoundRectanle = 1,
        RectangleRectangle = 2,
    }

    public enum EThumbnailFileOption
    {
        CurrentImage = 0,
        ProjectionImage = 1,
    }

    public enum EThumbnailMergeFormat
    {
        EachColor = 0,
        EachGray = 1,
        ColorMerge = 2,
    }

    public enum EWorkType
    {
        ChannelSource = 0,
        Result = 1,
        Work = 2,
        LostReference = 3,
        NotSpecified = 4,
    }

    public enum EZRelationMode
    {
        TopMod_CenterFre_BottomAnc = 0,
        TopFre_CenterMod_BottomFre = 1,
        TopAnc_CenterFre_BottomMod = 2,
    }

    /// <summary>
    /// Edits run as a session: BeginEditMode, then either CommitEditMode or CancelEditMode. SaveAs
    /// and Delete each return a SampleContainer. SourceSampleContainer is read-only through this
    /// interface.
    /// </summary>
    public interface ISampleContainerVM
    {
        void BeginEditMode();
        void CommitEditMode();
        void CancelEditMode();
        SampleContainer SaveAs();
        SampleContainer Delete();
        decimal CoverGlassThickness_mm { get; set; }
        SampleContainer SourceSampleContainer { get; }
    }

    /// <summary>
    /// SUMAndMIP is 3, which equals SUM | MIP numerically (1 | 2). The enum has no Flags attribute,
    /// however, so it is compared as a plain value.
    /// </summary>
    public enum ImageTileSettingOption
    {
        All = 0,
        SUM = 1,
        MIP = 2,
        SUMAndMIP = 3,
    }

    /// <summary>
    /// An enum with the same name, members and values is declared in the Views namespace. The two
    /// are distinct types and need an explicit cast to convert.
    /// </summary>
    public enum MessageDialogLevel
    {
        Information = 0,
        Question = 1,
        Worning = 2,
        Error = 3,
        FileCopy = 4,
        FolderDeleting = 5,
    }

    public enum ProtocolUpdateTrigger
    {
        MeasurementResultLoadInHDDMode = 0,
        ObjectDetectSettingChangedOnAppTab = 1,
        AnalysisProtocolLoaded = 2,
        ProtocolLoaded = 3,
    }

    /// <summary>
    /// Here SUM is 0 and MIP is 1, while in ImageTileSettingOption they are 1 and 2. Casting the
    /// integer from one enum to the other therefore gives the wrong member.
    /// </summary>
    public enum TargetImageOfXYTille
    {
        SUM = 0,
        MIP = 1,
    }
}
