using System;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// トレースログ
    /// </summary>
    public class TraceLog
    {
        /// <summary>
        /// 記録日時
        /// </summary>
        public DateTime TimeStamp { get; set; } = DateTime.Now;

        /// <summary>
        /// サブシステム名
        /// </summary>
        public string Subsystem { get; set; }

        /// <summary>
        /// ソースファイル名
        /// </summary>
        public string SourceFileName { get; set; }

        /// <summary>
        /// クラス名
        /// </summary>
        public string ClassName { get; set; }

        /// <summary>
        /// メソッド名
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// 内容
        /// </summary>
        public string Information { get; set; }
    }
}
