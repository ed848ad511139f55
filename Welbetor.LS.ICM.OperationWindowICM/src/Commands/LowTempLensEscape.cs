namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// The lens escape at low sample temperature that the recording command holds (its waiting
    /// time and escape position are the CV1000-compatible settings
    /// LensEscapeWaitingTimeWhenLowTemp_min / LensEscapePositionWhenLowTemp_mm). No line of the
    /// program asks it to move the lens, so it holds nothing more.
    /// </summary>
    public class LowTempLensEscape
    {
    }
}
