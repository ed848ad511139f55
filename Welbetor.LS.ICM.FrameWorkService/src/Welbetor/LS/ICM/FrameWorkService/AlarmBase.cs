using System;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// 発生したアラームを表すクラス。
    /// </summary>
    public class AlarmBase : EventArgs
    {
        /// <summary>
        /// アラーム定義の情報
        /// </summary>
        public AlarmInfo Info { get; set; }

        /// <summary>
        /// 発生日時
        /// </summary>
        public DateTime Occurred { get; set; }

        /// <summary>
        /// モーダルダイアログで表示するかどうか
        /// </summary>
        public bool? ShowsOnModalDialog { get; set; }

        /// <summary>
        /// タイトル
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// メッセージの書式に埋め込む引数
        /// </summary>
        public string[] MsgArgs { get; set; }

        /// <summary>
        /// 対処の書式に埋め込む引数
        /// </summary>
        public string[] ActArgs { get; set; }

        /// <summary>
        /// ダイアログに表示するボタン
        /// </summary>
        public EDialogButton[] DialogButtons { get; set; }

        /// <summary>
        /// ダイアログの結果を受け取るコールバック
        /// </summary>
        public Action<EDialogButton> DialogResultCallback { get; set; }

        /// <summary>
        /// アラームの原因となったコマンド
        /// </summary>
        public string CausedCommand { get; set; }

        /// <summary>
        /// アラームの種別
        /// </summary>
        public virtual EAlarmKind GetAlarmKind => EAlarmKind.Alarm;

        /// <summary>
        /// 引数を埋め込んだメッセージ
        /// </summary>
        public string ArengedMessage => Arrange(Info?.Message, MsgArgs);

        /// <summary>
        /// 引数を埋め込んだ対処
        /// </summary>
        public string ArengedAction => Arrange(Info?.Action, ActArgs);

        private static string Arrange(string format, string[] args)
        {
            if (format == null || args == null || args.Length == 0)
            {
                return format;
            }
            return string.Format(format, args);
        }
    }
}
