/*
 * Code-behind for a small window that closes from its button and, whenever it becomes visible,
 * positions itself relative to the mouse pointer; its closed and state-changed handlers do
 * nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// LensMaintenanceWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LensMaintenanceWindow : Window
    {
        public LensMaintenanceWindow()
        {
            InitializeComponent();
        }
        private void Window_Closed(object sender, EventArgs e)
        {
        }


        private void Window_StateChanged(object sender, EventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Runs on every change to visible, so the window moves to the pointer each time it
                // reappears.
                PopupDialogLocater.LocateFromMousePointer(this, 8, 0);
            }
        }
    }
}
