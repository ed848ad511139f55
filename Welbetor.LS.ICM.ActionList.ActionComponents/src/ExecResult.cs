using System;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// What the composite that runs an action does next.
    /// </summary>
    public enum EResult
    {
        /// <summary>Go on with the next action.</summary>
        OK,
        /// <summary>Hand the error code to the action's ErrExec and follow its answer.</summary>
        ErrRetry,
        /// <summary>Run the same action again.</summary>
        ExecRetry,
        /// <summary>Stop the whole sequence; the result travels up to the caller of Exec.</summary>
        AbortSequence,
    }

    /// <summary>
    /// The result of one action (or of a whole composite).
    /// </summary>
    public class ExecResult
    {
        /// <summary>A new result that lets the sequence go on.</summary>
        public static ExecResult OK
        {
            get { return new ExecResult(); }
        }

        public EResult Result { get; set; } = EResult.OK;

        /// <summary>The device's error code, handed to ErrExec.</summary>
        public int ErrCode { get; set; }

        /// <summary>The exception that made the action fail, if any.</summary>
        public Exception OccurredException { get; set; }
    }
}
