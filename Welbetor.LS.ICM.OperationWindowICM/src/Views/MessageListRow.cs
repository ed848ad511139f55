/*
 * Plain data holder for one message list row: level, time stamp, title, message text and detail.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class MessageListRow
    {
        public MessageDialogLevel Level { get; set; }
        public System.DateTime TimeStamp { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
    }
}
