using System;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// 処理済み例外のログ
    /// </summary>
    public class HandledException
    {
        /// <summary>
        /// 記録日時
        /// </summary>
        public DateTime TimeStamp { get; set; } = DateTime.Now;

        /// <summary>
        /// 例外
        /// </summary>
        public Exception InnerException { get; set; }

        /// <summary>
        /// 内容
        /// </summary>
        public string Information { get; set; }
    }
}
