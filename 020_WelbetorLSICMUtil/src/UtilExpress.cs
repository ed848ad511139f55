using System.Threading;
using System.Windows.Threading;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// スレッドの判定
    /// </summary>
    public static class UtilExpress
    {
        /// <summary>
        /// thread が Dispatcher を持つ(画面の)スレッドか
        /// </summary>
        public static bool IsDispatcherThread(Thread thread)
        {
            return Dispatcher.FromThread(thread) != null;
        }
    }
}
