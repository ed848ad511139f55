/*
 * Plain data row for a message list, holding a level, a time stamp, and title, message and detail
 * text.
 */
using System;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class MessageListRow
    {
        public MessageDialogLevel Level { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
    }
}
