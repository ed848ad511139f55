/*
 * Uses the Win32 SetThreadExecutionState call to keep both the system and the display from idling
 * into sleep or screen-off.
 */
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// プログラムが動いている間、OS がスリープや画面オフにしないようにする
    /// </summary>
    public static class SleepPreventer
    {
        /// <summary>
        /// ES_CONTINUOUS keeps the requested state until a later call changes it, rather than
        /// resetting the idle timers just once.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// スリープを止める(呼んだスレッドが終わるか、プロセスが終わるまで)
        /// </summary>
        public static void PreventSleep()
        {
            // The return value (the previous state, or 0 on failure) is not used.
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        }
    }
}
