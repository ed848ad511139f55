using System.Threading;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Waits the given time [ms] (none for 0 or less).
    /// </summary>
    public class ActionItemDelay : ActionItem
    {
        public ActionItemDelay(int time_ms)
        {
            this.Time_ms = time_ms;
        }

        public int Time_ms { get; set; }

        public override ExecResult Exec(int index)
        {
            if (this.Time_ms > 0)
            {
                Thread.Sleep(this.Time_ms);
            }
            return base.Exec();
        }
    }
}
