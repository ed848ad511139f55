/*
 * Declares three enums: a four-way stability state, a three-level grade, and a
 * previous-versus-latest choice.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public enum StabilityState
    {
        Uncontrolled = 0,
        Unstable = 1,
        Stable = 2,
        Error = 3
    };

    public enum StabilityNumValue
    {
        /// <summary>
        /// Values run downward: High is 0 and Low is 2.
        /// </summary>
        High = 0,
        Middle = 1,
        Low = 2
    };


    public enum ErrorCh
    {
        PreviousOne = 0, Latest = 1
    };
}
