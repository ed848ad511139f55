/*
 * Keeps the observable list of messages behind a message panel and provides a command that empties
 * it. Rows enter through AddMessage, or through AddCaution, which builds a row at Information
 * level stamped with the local time. AddMessage drops the oldest row once the list has grown past
 * MaxRowCount. The clear command empties the list and then calls the MessageCleared callback,
 * which is a no-op until one is assigned.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class MessageListViewModel : ViewModelBase
    {
        /// <summary>
        /// Setting MaxRowCount raises no change notification; the new limit is only read on the
        /// next AddMessage call.
        /// </summary>
        private int maxRowCount = 300;
        private ObservableCollection<MessageListRow> messageList = new ObservableCollection<MessageListRow>();
        private RelayCommand clearMessagesCommand;

        public int MaxRowCount
        {
            get { return maxRowCount; }
            set { maxRowCount = value; }
        }

        public ObservableCollection<MessageListRow> MessageList
        {
            get
            {
                return messageList;
            }
            set
            {
                // Replacing the collection notifies bindings, and later AddMessage calls work on
                // the new instance.
                messageList = value;
                RaisePropertyChanged("MessageList");
            }
        }

        public void AddCaution(string title, string msg, string detail)
        {
            // Whatever the method name, the row is recorded at Information level with
            // DateTime.Now, the local time.
            MessageListRow row = new MessageListRow()
            {
                Level = MessageDialogLevel.Information,
                TimeStamp = DateTime.Now,
                Title = title,
                Message = msg,
                Detail = detail
            };
            AddMessage(row);
        }

        public void AddMessage(MessageListRow row)
        {
            // With the default of 300, nothing is removed until the list already holds 301 rows,
            // so it stays at 301. Only one row is removed per call, so lowering MaxRowCount does
            // not shrink a longer list.
            if (MessageList.Count > MaxRowCount)
            {
                MessageList.RemoveAt(0);
            }
            MessageList.Add(row);
        }

        public ICommand ClearMessagesCommand
        {
            get
            {
                // The command is built on first access and the same instance is returned
                // afterwards.
                if (clearMessagesCommand == null)
                {
                    clearMessagesCommand = new RelayCommand(() => {
                        MessageList.Clear();
                        // Runs after the list is emptied; Invoke is called with no null check, so
                        // MessageCleared must not be set to null.
                        MessageCleared.Invoke();
                    });
                }
                return clearMessagesCommand;
            }
        }

        /// <summary>
        /// Starts as an empty lambda so the clear command can always invoke it.
        /// </summary>
        private Action messageCleared = () => { };
        public Action MessageCleared
        {
            get
            {
                return messageCleared;
            }

            set
            {
                messageCleared = value;
            }
        }
    }
}
