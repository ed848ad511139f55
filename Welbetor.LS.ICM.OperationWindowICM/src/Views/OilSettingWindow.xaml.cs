/*
 * Code-behind for a window that shows two localized oil-supply messages, closes from its button,
 * and places itself relative to the mouse pointer whenever it becomes visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// OilSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class OilSettingWindow : Window
    {
        public OilSettingWindow()
        {
            InitializeComponent();

            // The text blocks exist only after InitializeComponent, and the strings come from the
            // current culture's resources.
            tBlock1.Text = LocalizeResource.Properties.Resources.Global_LENS_OIL_SUPPLY_MSG1;
            tBlock2.Text = LocalizeResource.Properties.Resources.Global_LENS_OIL_SUPPLY_MSG2;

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
                // Runs on every change to visible, so the window is repositioned each time it is
                // shown.
                PopupDialogLocater.LocateFromMousePointer(this, 8,0);
            }
        }
    }
}
