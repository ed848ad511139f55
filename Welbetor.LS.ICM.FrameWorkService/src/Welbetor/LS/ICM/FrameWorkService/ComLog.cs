using System;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// 通信ログ
    /// </summary>
    public class ComLog
    {
        /// <summary>
        /// 通信の向き
        /// </summary>
        public enum EDirection
        {
            /// <summary>
            /// 送信
            /// </summary>
            Send,

            /// <summary>
            /// 受信
            /// </summary>
            Receive,
        }

        /// <summary>
        /// 記録日時
        /// </summary>
        public DateTime TimeStamp { get; set; } = DateTime.Now;

        /// <summary>
        /// 通信相手
        /// </summary>
        public object Peer { get; set; }

        /// <summary>
        /// 通信の向き
        /// </summary>
        public EDirection Direction { get; set; }

        /// <summary>
        /// 電文
        /// </summary>
        public string Message { get; set; }
    }
}
