/*
 * Code-behind for the tool panel, which reads its DataContext as a ViewerViewModel and calls its
 * DataBaseAccess when the channel viewer option is checked.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ToolPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolPanel : UserControl
    {
        public ViewerViewModel ViewerViewModel
        {
            get { return this.DataContext as ViewerViewModel; }
        }

        public ToolPanel()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var mvm = MainViewModel.Current;
            var vvm = this.DataContext;
        }

        private void ChannelViewerOption_Checked(object sender, RoutedEventArgs e)
        {
            // DataBaseAccess runs only while the viewer's selected tab is Channel; checking the
            // option on any other tab does nothing.
            if (this.ViewerViewModel.TabSelection == ViewerTabSelection.Channel)
            {
                this.ViewerViewModel.DataBaseAccess();
            }
        }            
    }
}
