using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// A list of actions run one after another, the whole list once for each index of its loop
    /// (IndexCount times, or as many times as GetIndexCountDelegate answers when the loop starts).
    /// Each action gets the loop's index; a composite inside runs its own loop. A result other than
    /// OK ends the loop and travels up: ErrRetry is first handed to the action's ErrExec, whose
    /// ExecRetry runs the action again. When IsCancelledPending answers true before an action, the
    /// list stops and reports AbortSequence.
    /// </summary>
    public class ActionComposite : ActionComponent
    {
        private readonly List<ActionComponent> actions = new List<ActionComponent>();

        public int IndexCount { get; set; } = 1;

        public Func<int> GetIndexCountDelegate { get; set; }

        public Func<bool> IsCancelledPending { get; set; }

        protected IList<ActionComponent> Actions
        {
            get { return this.actions; }
        }

        public override void Add(ActionComponent component)
        {
            this.actions.Add(component);
        }

        public override ExecResult Exec()
        {
            int count = GetIndexCount();
            for (int index = 0; index < count; index++)
            {
                ExecResult result = ExecOneIndex(index);
                if (result.Result != EResult.OK)
                {
                    return result;
                }
            }
            return ExecResult.OK;
        }

        public override ExecResult Exec(int index)
        {
            return Exec();
        }

        protected virtual int GetIndexCount()
        {
            return GetIndexCountDelegate != null ? GetIndexCountDelegate() : IndexCount;
        }

        /// <summary>
        /// Runs the actions for one index of the loop.
        /// </summary>
        protected virtual ExecResult ExecOneIndex(int index)
        {
            foreach (ActionComponent action in this.actions)
            {
                ExecResult result = ExecAction(action, index);
                if (result.Result != EResult.OK)
                {
                    return result;
                }
            }
            return ExecResult.OK;
        }

        protected ExecResult ExecAction(ActionComponent action, int index)
        {
            while (true)
            {
                if (IsCancelledPending != null && IsCancelledPending())
                {
                    return new ExecResult { Result = EResult.AbortSequence };
                }
                ExecResult result = action.Exec(index);
                if (result.Result == EResult.ErrRetry)
                {
                    result = action.ErrExec(result.ErrCode);
                }
                if (result.Result != EResult.ExecRetry)
                {
                    return result;
                }
            }
        }
    }
}
