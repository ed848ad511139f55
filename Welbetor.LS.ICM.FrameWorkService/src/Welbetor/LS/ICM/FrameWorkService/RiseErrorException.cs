using System;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// 警報(<see cref="AlarmDefines"/> のコード)として通知すべき異常を表す例外。
    /// </summary>
    public class RiseErrorException : Exception
    {
        /// <summary>
        /// 警報コードを指定して初期化する。
        /// </summary>
        /// <param name="alarmCode">警報コード</param>
        /// <param name="message">メッセージ</param>
        /// <param name="inner">原因の例外</param>
        public RiseErrorException(AlarmDefines alarmCode, string message, Exception inner = null)
            : base(message, inner)
        {
            this.AlarmCode = alarmCode;
        }

        /// <summary>
        /// 警報コード
        /// </summary>
        public AlarmDefines AlarmCode { get; }

        /// <summary>
        /// メッセージの書式に埋め込む引数
        /// </summary>
        public string[] MsgArgs { get; set; }

        /// <summary>
        /// 通知するアラームの種類
        /// </summary>
        public EAlarmKind AlarmLevel { get; set; } = EAlarmKind.Alarm;

        /// <summary>
        /// 対処の書式に埋め込む引数
        /// </summary>
        public string[] ActArgs { get; set; }

        /// <summary>
        /// 異常の原因となったコマンド
        /// </summary>
        public string CauseCommand { get; set; }
    }
}
