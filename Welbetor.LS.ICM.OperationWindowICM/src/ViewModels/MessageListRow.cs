/*
 * A plain record for one message-list entry: its level, when it was added, and its title, message
 * and detail text.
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
