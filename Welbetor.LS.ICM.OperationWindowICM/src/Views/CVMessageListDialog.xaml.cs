/*
 * Shows message rows in a list view inside a window that closes through a routed command handler
 * and can scroll to its last row. MessageListRow holds one row's level, time stamp, title, message
 * and detail.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// CVMessageListDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class CVMessageListDialog : Window
    {
        public CVMessageListDialog()
        {
            InitializeComponent();
        }
        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// ListViewの一番下の要素までスクロールするメソッド
        /// </summary>
        public void ScroolToEnd()
        {
            var count = listView1.Items.Count;
            // Items[count - 1] is the last row; the count check skips the call on an empty list,
            // where that index does not exist.
            if (count > 0)
            {
                listView1.ScrollIntoView(listView1.Items[count - 1]);
            }
        }
    }
    public class MessageListRow
    {
        public MessageDialogLevel Level { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
    }
}
