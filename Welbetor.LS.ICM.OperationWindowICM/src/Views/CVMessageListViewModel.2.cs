/*
 * Keeps a capped, bindable list of message rows and turns each row's level into an icon for
 * display. Rows enter through AddMessage, either directly or through AddCaution, which builds an
 * Information row stamped with the current local time. The clear command empties the list first
 * and then invokes the MessageCleared callback, which does nothing until a caller assigns one. The
 * converter maps a level to a relative image path and works only in the source-to-view direction.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// メッセージのリスト
    /// </summary>
    public class CVMessageListViewModel : ViewModelBase
    {
        /// <summary>
        /// Rows are added to and removed from this collection in place; assigning a new collection
        /// through the setter raises a change notification for MessageList.
        /// </summary>
        ObservableCollection<MessageListRow> messageList = new ObservableCollection<MessageListRow>();

        RelayCommand clearMessagesCommand;
        /// <summary>
        /// Starts as an empty delegate so the clear command can call it without a null check when
        /// no handler has been assigned.
        /// </summary>
        System.Action messageCleared = () => { };

        public ObservableCollection<MessageListRow> MessageList
        {
            get
            {
                return messageList;
            }
            set
            {
                messageList = value;
                RaisePropertyChanged("MessageList");
            }
        }

        /// <summary>
        /// Builds a row at Information level with the current local time, the given message and the
        /// given detail, then passes it through AddMessage so the size cap applies.
        /// </summary>
        public void AddCaution(string title, string msg, string detail)
        {
            var news = new MessageListRow()
            {
                Level = MessageDialogLevel.Information,
                TimeStamp = System.DateTime.Now,
                Message = msg,
                Detail = detail
            };
            AddMessage(news);
        }

        public void AddMessage(MessageListRow row)
        {
            // The oldest row, at index 0, is dropped only when the count already exceeds 300, so
            // the list settles at 301 rows: with 301 rows, one is removed to leave 300 and the new
            // row brings the count back to 301.
            if (MessageList.Count > 300)
            {
                MessageList.RemoveAt(0);
            }
            MessageList.Add(row);
        }

        public System.Windows.Input.ICommand ClearMessagesCommand
        {
            get
            {
                // The command is created on first read, and the same instance is returned on every
                // later read.
                if (this.clearMessagesCommand == null)
                {
                    this.clearMessagesCommand = new RelayCommand(() =>
                    {
                        // 先にクリアしておく
                        this.MessageList.Clear();

                        // ViewModelだけでは通知が出せないので、Actionを経由いたします。
                        this.MessageCleared();
                    });
                }
                return this.clearMessagesCommand;
            }
        }
        public System.Action MessageCleared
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

    [ValueConversion(typeof(MessageDialogLevel), typeof(System.Windows.Media.Imaging.BitmapImage))]
    public class MessageDialogLevelToIconConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a MessageDialogLevel; the image is built from the relative
            // path chosen below.
            var s = (MessageDialogLevel)value;
            return new System.Windows.Media.Imaging.BitmapImage(this.GetUriFromLevel(s));
        }

        private System.Uri GetUriFromLevel(MessageDialogLevel lv)
        {
            switch (lv)
            {
                case MessageDialogLevel.Error:
                    return new System.Uri("../Resources/NotifyIconsClipedError.png", System.UriKind.Relative);
                case MessageDialogLevel.Information:
                    return new System.Uri("../Resources/NotifyIconsClipedInformation7.png", System.UriKind.Relative);
                case MessageDialogLevel.Question:
                    return new System.Uri("../Resources/NotifyIconsClipedQuestion7.png", System.UriKind.Relative);
                case MessageDialogLevel.Worning:
                    return new System.Uri("../Resources/NotifyIconsClipedWorning.png", System.UriKind.Relative);
                case MessageDialogLevel.FileCopy:
                    return new System.Uri("../Resources/IconFileExporting.png", System.UriKind.Relative);
                case MessageDialogLevel.FolderDeleting:
                    return new System.Uri("../Resources/IconFolderDeleting.png", System.UriKind.Relative);
                default:
                    // Levels without a case get no path.
                    return null;
            }
        }

        /// <summary>
        /// 変換の実装は行いません
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion is one-way, so any attempt to turn an icon back into a level throws.
            throw new System.InvalidOperationException("MessageDialogLevelToIconConverterは双方のコンバートに対応していません。");
        }


    }

}
