using System;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// One step of an action list: a single action (ActionItem) or a list of steps run one after
    /// another (ActionComposite). Exec(index) runs the step for the index of the composite that
    /// holds it (the channel, Z slice, ... of that loop).
    /// </summary>
    public abstract class ActionComponent
    {
        public virtual ExecResult Exec()
        {
            return ExecResult.OK;
        }

        public virtual ExecResult Exec(int index)
        {
            return Exec();
        }

        /// <summary>
        /// Called by the composite when Exec answered ErrRetry with this code; the answer says
        /// whether to run the step again (ExecRetry), go on (OK) or abort.
        /// </summary>
        public virtual ExecResult ErrExec(int code)
        {
            return new ExecResult { Result = EResult.AbortSequence, ErrCode = code };
        }

        public virtual void Add(ActionComponent component)
        {
            throw new NotSupportedException(GetType().Name + " holds no actions.");
        }
    }
}
