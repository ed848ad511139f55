/*
 * Keeps a bounded, observable list of message rows for binding, trimming the oldest entry as new
 * ones arrive. A bindable command empties the list and then calls the MessageCleared callback, so
 * the owner can react after the rows are gone. The callback starts as a no-op, so the command
 * works even if nobody assigns one.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class CVMessageListViewModel : ViewModelBase
    {
        private ObservableCollection<MessageListRow> messageList = new ObservableCollection<MessageListRow>();
        private Action messageCleared = () => { };

        public ObservableCollection<MessageListRow> MessageList
        {
            get { return this.messageList; }
            set
            {
                this.messageList = value;
                // Replacing the whole collection raises the change notification so bound views
                // switch to the new instance; adds and removes inside the collection are reported
                // by the collection itself.
                this.RaisePropertyChanged("MessageList");
            }
        }

        public void AddCaution(string title, string msg, string detail)
        {
            var row = new MessageListRow()
            {
                Level = MessageDialogLevel.Information,
                TimeStamp = System.DateTime.Now,
                Message = msg,
                Detail = detail
            };

            this.AddMessage(row);
        }

        public void AddMessage(MessageListRow row)
        {
            // Trimming happens before adding, so the list settles at 301 rows: at 301 rows one is
            // removed and one added, while at 300 nothing is removed and the count becomes 301.
            if (this.MessageList.Count > 300)
            {
                this.MessageList.RemoveAt(0);
            }
            this.MessageList.Add(row);
        }

        private RelayCommand clearMessagesCommand;
        public ICommand ClearMessagesCommand
        {
            get
            {
                if (this.clearMessagesCommand == null)
                {
                    this.clearMessagesCommand = new RelayCommand(() =>
                    {
                        this.MessageList.Clear();
                        this.MessageCleared();
                    });
                }
                return this.clearMessagesCommand;
            }
        }

        public Action MessageCleared
        {
            get { return this.messageCleared; }
            set { this.messageCleared = value; }
        }
    }
}
