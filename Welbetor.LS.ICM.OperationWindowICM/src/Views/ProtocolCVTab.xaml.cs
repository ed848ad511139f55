/*
 * Forwards events from a protocol tab's list view and group box to a ProtocolLoadViewModel, which
 * each handler reads from the sender's DataContext. Focus changes on the list set the view model's
 * focused flag, and a click on a column header picks a sort. When the group box receives a
 * ProtocolLoadViewModel, it subscribes its visibility handler, looks up protocol files and
 * refreshes the loaded attachment. After that, each time the box becomes visible the attachment is
 * refreshed again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ProtocolCVTab.xaml の相互作用ロジック
    /// </summary>
    public partial class ProtocolCVTab : UserControl
    {
        public ProtocolCVTab()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// GotFocus is a bubbling routed event, so this also runs when an element inside the list
        /// takes focus.
        /// </summary>
        private void protocolListView_GotFocus(object sender, RoutedEventArgs e)
        {
            ((sender as Control).DataContext as ProtocolLoadViewModel).SetFocused(true);
        }

        private void protocolListView_LostFocus(object sender, RoutedEventArgs e)
        {
            ((sender as Control).DataContext as ProtocolLoadViewModel).SetFocused(false);
        }

        private void ListView_HeaderClick(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the element actually clicked, which is not always a column header.
            var header = e.OriginalSource as GridViewColumnHeader;
            if (header == null)
            {
                //if clicked header isn't column
                return;
            }
            var viewModel = (sender as Control).DataContext as ProtocolLoadViewModel;
            // The header text chooses the sort: CreateTime sorts by time, Version by version, Name
            // by name, Holder by attachment and Sample by sample. Any other text leaves the order
            // unchanged.
            if(header.Content as string == "CreateTime")
            {
                viewModel.SortByTime();
            }
            if (header.Content as string == "Version")
            {
                viewModel.SortByVersion();
            }
            if (header.Content as string == "Name")
            {
                viewModel.SortByName();
            }
            if (header.Content as string == "Holder")
            {
                viewModel.SortByAttachment();
            }
            if (header.Content as string == "Sample")
            {
                viewModel.SortBySample();
            }

        }


        private void ProtocolGp_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
             
            // Only a change to visible triggers the refresh; becoming hidden does nothing.
            if ((bool)e.NewValue == true)
            {
                ((sender as FrameworkElement).DataContext as ProtocolLoadViewModel).UpdateLoadedAttachment();
            }
        }

        private void ProtocolGp_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The subscription is made only once a ProtocolLoadViewModel is present, so the
            // visibility handler has a view model to cast to when the box is first shown. File
            // lookup runs before the attachment refresh.
            if( e.NewValue is ProtocolLoadViewModel)
            {
                (sender as GroupBox).IsVisibleChanged += ProtocolGp_IsVisibleChanged;
                (e.NewValue as ProtocolLoadViewModel).LookupProtocolFiles();
                (e.NewValue as ProtocolLoadViewModel).UpdateLoadedAttachment();
            }
        }
    }
}
