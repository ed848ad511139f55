/*
 * Defines the XML shape of the continuation task sent to the scheduler when an error occurs. It
 * holds an ErrorMessage, the offered PossibleTask entries under a Tasks element and, on return,
 * the SelectedTask naming the chosen TaskType. TaskTypes and TaskTexts pair each task type with
 * its display text, for example RETRY with "Retry", for filling a PossibleTask.
 */
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.IRobotService
{
    /// <summary>
    /// エラー発生時にスケジューラーへ送る継続タスク。選択されたタスクが SelectedTask に入って戻る。
    /// </summary>
    [XmlRoot("ContinuationTask")]
    public class ContinuationTask
    {
        public ErrorMessage ErrorMessage { get; set; }

        /// <summary>
        /// Serializes as a Tasks element with one PossibleTask child per array item.
        /// </summary>
        [XmlArray("Tasks")]
        [XmlArrayItem("PossibleTask")]
        public PossibleTask[] Tasks { get; set; }

        /// <summary>
        /// The reply fills this with the chosen task.
        /// </summary>
        public SelectedTask SelectedTask { get; set; }
    }

    /// <summary>
    /// 継続タスクに添えるエラーの内容
    /// </summary>
    public class ErrorMessage
    {
        /// <summary>
        /// Level is a free string, not EAlarmKind; Code, Title, Message and Action line up with the
        /// fields of AlarmInfo.
        /// </summary>
        public string Level { get; set; }
        public int Code { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Action { get; set; }
    }

    /// <summary>
    /// 選択できるタスク
    /// </summary>
    public class PossibleTask
    {
        public string TaskType { get; set; }
        public string TaskText { get; set; }
    }

    /// <summary>
    /// 選択されたタスク
    /// </summary>
    public class SelectedTask
    {
        public string TaskType { get; set; }
    }

    /// <summary>
    /// PossibleTask.TaskType の値
    /// </summary>
    public static class TaskTypes
    {
        public const string CLOSE = "CLOSE";
        public const string OK = "OK";
        public const string CANCEL = "CANCEL";
        public const string ABORT = "ABORT";
        public const string RETRY = "RETRY";
        public const string IGNORE = "IGNORE";
        public const string ACCEPT = "ACCEPT";
        public const string STOP = "STOP";
    }

    /// <summary>
    /// PossibleTask.TaskText の値 (スケジューラーに表示される文字列)
    /// </summary>
    public static class TaskTexts
    {
        public const string CLOSE = "Close";
        public const string OK = "OK";
        public const string CANCEL = "Cancel";
        public const string ABORT = "Abort";
        public const string RETRY = "Retry";
        public const string IGNORE = "Ignore";
        public const string ACCEPT = "Accept";
        public const string STOP = "Stop";
    }
}
