/*
 * Keeps a bounded, observable list of timestamped message rows for display, and maps each row's
 * level to an icon image. Rows enter through AddMessage, either directly or through AddCaution,
 * and once the list passes MaxRowCount the oldest row is dropped on each add. The clear command
 * empties the list and then runs the MessageCleared callback. That callback defaults to an empty
 * action, so it can be invoked before any handler is assigned. The converter turns a
 * MessageDialogLevel into a BitmapImage from a relative resource path and works in one direction
 * only.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// メッセージリストViewModel
    /// </summary>
    public class MessageListViewModel : ViewModelBase
    {
        private RelayCommand clearMessagesCommand;
        /// <summary>
        /// Default row limit, changeable through MaxRowCount with no range check on the new value.
        /// </summary>
        private int maxRowCount = 300;
        private ObservableCollection<MessageListRow> messageList = new ObservableCollection<MessageListRow>();
        /// <summary>
        /// Starts as a no-op lambda so the clear command can call it without a null check.
        /// </summary>
        private Action messageCleared = () => { };

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MessageListViewModel()
        {
        }

        /// <summary>
        /// メッセージリストに保存される行の最大数を取得、設定します
        /// </summary>
        public int MaxRowCount
        {
            get
            {
                return this.maxRowCount;
            }
            set
            {
                this.maxRowCount = value;
            }
        }

        /// <summary>
        /// メッセージリストを取得、設定します
        /// </summary>
        public ObservableCollection<MessageListRow> MessageList
        {
            get { return this.messageList; }
            set
            {
                this.messageList = value;
                // Replacing the collection notifies the view, and later AddMessage calls append to
                // the new collection.
                this.RaisePropertyChanged("MessageList");
            }
        }

        /// <summary>
        /// メッセージダイアログを表示するリクエストを投げる
        /// </summary>
        /// <param name="title">ダイアログウインドウタイトル</param>
        /// <param name="msg">通知メッセージ</param>
        /// <param name="detail">解析詳細</param>
        public void AddCaution(string title, string msg, string detail)
        {
            // The row is recorded at Information level with the local current time, and only msg
            // and detail are stored in it.
            MessageListRow row = new MessageListRow()
            {
                Level = MessageDialogLevel.Information,
                TimeStamp = DateTime.Now,
                Message = msg,
                Detail = detail
            };
            this.AddMessage(row);
        }

        /// <summary>
        /// メッセージリストに行を追加
        /// </summary>
        /// <param name="row"></param>
        public void AddMessage(MessageListRow row)
        {
            // The check runs before adding and removes at most one row, so the count settles at
            // MaxRowCount + 1. With 300, the 301st row is added normally and the 302nd add first
            // removes the oldest. Lowering MaxRowCount below the current count trims only one row
            // per add.
            if (this.MessageList.Count > this.MaxRowCount)
            {
                // Index 0 holds the oldest row, because rows are only ever appended at the end.
                this.MessageList.RemoveAt(0);
            }

            this.MessageList.Add(row);
        }

        /// <summary>
        /// メッセージリストをクリアするコマンドを取得します
        /// </summary>
        public ICommand ClearMessagesCommand
        {
            get
            {
                if (this.clearMessagesCommand == null)
                {
                    // Created on first access and reused afterwards. The list is cleared before
                    // the callback runs, so the callback sees an empty list.
                    this.clearMessagesCommand = new RelayCommand(() =>
                        {
                            MessageList.Clear();
                            MessageCleared();
                        });
                }

                return this.clearMessagesCommand;
            }
        }

        /// <summary>
        /// クリア完了時に呼び出されるAction
        /// </summary>
        public Action MessageCleared
        {
            get { return this.messageCleared; }
            set { this.messageCleared = value; }
        }
    }

    /// <summary>
    /// MessageListのメッセージレベルを画像に変換するコンバータ
    /// </summary>
    [ValueConversion(typeof(MessageDialogLevel), typeof(BitmapImage))]
    public class MessageDialogLevelToIconConverter : IValueConverter
    {
        /// <summary>
        /// 各メッセージレベルに対応した画像ファイルのパスを返します
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This is an unboxing cast, so the bound value must be a MessageDialogLevel; any other
            // type throws InvalidCastException.
            MessageDialogLevel dialoglv = (MessageDialogLevel)value;

            return new BitmapImage(this.GetUriFromLevel(dialoglv));
        }

        private Uri GetUriFromLevel(MessageDialogLevel lv)
        {
            // Each level listed here maps to one fixed relative resource path.
            switch (lv)
            {
                case MessageDialogLevel.Error:
                    return new Uri("../../Resources/NotifyIconsClipedError.png", UriKind.Relative);
                case MessageDialogLevel.Information:
                    return new Uri("../../Resources/NotifyIconsClipedInformation7.png", UriKind.Relative);
                case MessageDialogLevel.Question:
                    return new Uri("../../Resources/NotifyIconsClipedQuestion7.png", UriKind.Relative);
                case MessageDialogLevel.Worning:
                    return new Uri("../../Resources/NotifyIconsClipedWorning.png", UriKind.Relative);
                case MessageDialogLevel.FileCopy:
                    return new Uri("../../Resources/IconFileExporting.png", UriKind.Relative);
                case MessageDialogLevel.FolderDeleting:
                    return new Uri("../../Resources/IconFolderDeleting.png", UriKind.Relative);
                default:
                    return null;
            }
        }

        /// <summary>
        /// ここではConvertBackはサポートされていません
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <exception cref="System.InvalidOperationException">MessageDialogLevelToIconConverterは双方のコンバートに対応していません。</exception>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any call throws, so bindings using this converter must not push values back from the
            // view.
            throw new InvalidOperationException("MessageDialogLevelToIconConverterは双方のコンバートに対応していません。");
        }
    }
}
