using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// Level of the log.
    /// </summary>
    public enum LogKind
    {
        /// <summary>
        /// Log of informations.
        /// </summary>
        Infomation,

        /// <summary>
        /// Log of warnings.
        /// </summary>
        Warning,

        /// <summary>
        /// Log of errors.
        /// </summary>
        Error,

        /// <summary>
        /// Log of handled exceptions.
        /// </summary>
        SoftwareException,

        /// <summary>
        /// Log of unhandled exceptions.
        /// </summary>
        NonHandledException,

        /// <summary>
        /// Log for debug.
        /// </summary>
        DebugInfo,

        /// <summary>
        /// アラーム
        /// </summary>
        Alarm,

        /// <summary>
        /// 注意報
        /// </summary>
        Caution,

        /// <summary>
        /// Log of errors that may leave the measurement data incomplete.
        /// </summary>
        ErrorCriticalToData
    }
}
