using System;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// 操作ログ
    /// </summary>
    public class OperationLog
    {
        /// <summary>
        /// 記録日時
        /// </summary>
        public DateTime TimeStamp { get; set; } = DateTime.Now;

        /// <summary>
        /// ログの種別
        /// </summary>
        public LogKind Kind { get; set; } = LogKind.Infomation;

        /// <summary>
        /// 内容
        /// </summary>
        public string Information { get; set; }
    }
}
