/*
 * Code-behind for a tool tab that reads its DataContext as a ViewerViewModel. Checking the channel
 * viewer option calls DataBaseAccess, but only while the view model's TabSelection is Channel.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ToolTab.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolTab : UserControl
    {
        public ToolTab()
        {
            InitializeComponent();
        }
        public ViewerViewModel ViewerViewModel
        {
            get
            {
                // Returns null when the context is not a ViewerViewModel.
                return this.DataContext as ViewerViewModel;
            }
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var mainVm = MainViewModel.Current;
        }

        private void ChannelViewerOption_Checked(object sender, RoutedEventArgs e)
        {
            // The tab selection is read at the moment the option is checked, so checking it under
            // any other selection does nothing.
            if (ViewerViewModel.TabSelection == ViewerTabSelection.Channel)
            {
                ViewerViewModel.DataBaseAccess();
            }
        }
    }
}
