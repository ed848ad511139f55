// Stand-in for MvvmLight's DialogMessage: written from the program's callers (sender, text and
// callback; Caption, Button, Icon, DefaultResult, Options; the receiver reads Content and calls
// Callback with the answer).
using System;
using System.Windows;

namespace GalaSoft.MvvmLight.Messaging
{
    public class DialogMessage : GenericMessage<string>
    {
        public DialogMessage(string content, Action<MessageBoxResult> callback)
            : base(content)
        {
            Callback = callback;
        }

        public DialogMessage(object sender, string content, Action<MessageBoxResult> callback)
            : base(sender, content)
        {
            Callback = callback;
        }

        public MessageBoxButton Button { get; set; }

        public Action<MessageBoxResult> Callback { get; private set; }

        public string Caption { get; set; }

        public MessageBoxResult DefaultResult { get; set; }

        public MessageBoxImage Icon { get; set; }

        public MessageBoxOptions Options { get; set; }

        public void ProcessCallback(MessageBoxResult result)
        {
            Callback?.Invoke(result);
        }
    }
}
