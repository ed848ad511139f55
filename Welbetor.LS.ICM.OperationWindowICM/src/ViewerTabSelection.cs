/*
 * Lists the nine tabs the viewer can select, from ImageView to Measurement.
 */
namespace Welbetor.LS.ICM.OperationWindowICM
{
    public enum ViewerTabSelection
    {
        ImageView,
        ZStack,
        Channel,
        Area,
        WellPlate,
        ThreeD,
        Thumbnail,
        PastMap,
        Measurement,
    }
}
