/*
 * Declares ViewerIndex, with five members, and ViewerMode: preview, measurement result, or offline
 * measurement result.
 */
namespace Welbetor.LS.ICM.OperationWindowICM
{
    public enum ViewerIndex
    {
        T,
        W,
        A,
        F,
        Z,
    }

    public enum ViewerMode
    {
        Preview,
        MeasurementResult,
        MeasurementResultOffline,
    }
}
