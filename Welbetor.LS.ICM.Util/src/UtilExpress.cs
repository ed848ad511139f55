/*
 * Tells whether a thread has a WPF Dispatcher.
 */
using System.Threading;
using System.Windows.Threading;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// スレッドに関する小さなユーティリティ
    /// </summary>
    public static class UtilExpress
    {
        /// <summary>
        /// thread が画面(Dispatcher)のスレッドなら true。画面の要素はそのスレッドでしか触れない。
        /// </summary>
        public static bool IsDispatcherThread(Thread thread)
        {
            // FromThread does not create a dispatcher, but reading Dispatcher.CurrentDispatcher on
            // a thread does, so any thread that has done so counts as true.
            return Dispatcher.FromThread(thread) != null;
        }
    }
}
