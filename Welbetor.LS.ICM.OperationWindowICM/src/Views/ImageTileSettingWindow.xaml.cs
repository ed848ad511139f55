/*
 * Code-behind for a modal tile settings dialog with no logic beyond InitializeComponent and two
 * buttons: OK closes with DialogResult true and Cancel with false, which the caller receives from
 * ShowDialog. Unlike its sibling dialogs, it sets no icon from the deploy settings.
 */
using System;
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ImageTileSettingWindow.xaml 的互動邏輯
    /// </summary>
    public partial class ImageTileSettingWindow : Window
    {
        #region ----- Constructor -----
        public ImageTileSettingWindow()
        {
            InitializeComponent();
        }
        #endregion

        #region System Method
        /// <summary>
        /// This event would happen when window has been close
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {

        }

        private void Window_StateChanged(object sender, EventArgs e)
        {

        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns true, telling the caller to apply the settings.
            this.DialogResult = true;
            this.Close();
        }

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns false.
            this.DialogResult = false;
            this.Close();
        }
        #endregion
    }
}
