/*
 * Declares the enums for image tile targets and options, pixel data types, RGB or BGRA output
 * channel order, and the image view mode.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public enum TargetImageOfXYTille
    {
        SUM,
        MIP,
        Slice,
    }

    public enum ImageTileSettingOption
    {
        All,
        SUM,
        MIP,
        SUMAndMIP
    }

    public enum ImageType
    {
        U8,
        U16,
        I32,
        F32
    }

    public enum OutputFormat
    {
        RGB,
        BGRA
    }

    public enum ImageViewModeType
    {
        Normal,
        Pseudo,
        Luster
    }
}
