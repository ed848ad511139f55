/*
 * Dialog that shows a message and, on OK, runs the given action before closing with DialogResult
 * true.
 */
using System;
using System.Windows;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// 注意を出し、OK なら処理をしてから閉じる(キャンセルなら何もしないで閉じる)
    /// </summary>
    public partial class WarningWindow : Window
    {
        private readonly Action action;

        public WarningWindow(string message, Action action)
        {
            InitializeComponent();
            this.messageText.Text = message;
            this.action = action;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The action runs first on the UI thread; if it throws, DialogResult is not set and
            // the window stays open.
            this.action?.Invoke();
            this.DialogResult = true;
        }
    }
}
