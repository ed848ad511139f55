using System;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Trace log entries of elapsed times.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Writes "information elapsed" (in whole milliseconds, followed by "ms" when appendsUnit)
        /// to the trace log of className.
        /// </summary>
        public static void WriteTotalMillisecondsToTraceLog(string className, string information, TimeSpan elapsed, bool appendsUnit)
        {
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = className,
                Information = information + " " + ((long)elapsed.TotalMilliseconds).ToString() + (appendsUnit ? "ms" : ""),
            });
        }
    }
}
