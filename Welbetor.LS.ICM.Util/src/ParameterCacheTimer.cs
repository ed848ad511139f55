/*
 * Debounces calls. Each SetCache replaces the stored argument array and restarts a
 * DispatcherTimer. Only when WaitTime ms pass with no further call does OnTick stop the timer and
 * hand the latest array to the action, once. A DispatcherTimer ticks on the dispatcher of the
 * thread that created it, so the constructing thread decides where the action runs.
 */
using System;
using System.Windows.Threading;

namespace Welbetor.LS.ICM.Utility
{
    /// <summary>
    /// 値を変更してから WaitTime [ms] の間、次の値が来なかったときに、最後の値で処理を呼び出す.
    /// 処理は作成したスレッド(画面のスレッド)で呼ばれる.
    /// </summary>
    public class ParameterCacheTimer
    {
        private readonly Action<object[]> action;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// This holds the last array passed in; it is not cleared after the action runs.
        /// </summary>
        private object[] cache;

        public ParameterCacheTimer(Action<object[]> action)
        {
            this.action = action;
            this.timer = new DispatcherTimer();
            this.timer.Tick += this.OnTick;
        }

        /// <summary>
        /// 待ち時間 [ms].
        /// </summary>
        public int WaitTime { get; set; } = 100;

        /// <summary>
        /// 値を預け、待ち時間を数え直す.
        /// </summary>
        public void SetCache(object[] param)
        {
            this.cache = param;
            // Stopping before starting restarts the countdown. With a 100 ms wait, calls at 0, 60
            // and 120 ms fire once, at about 220 ms, with the third array.
            this.timer.Stop();
            // WaitTime is read on every call, so a change takes effect from the next SetCache.
            this.timer.Interval = TimeSpan.FromMilliseconds(this.WaitTime);
            this.timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            // The timer is stopped first, so each burst of calls fires the action only once.
            this.timer.Stop();
            this.action(this.cache);
        }
    }
}
