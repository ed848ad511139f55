/*
 * Code-behind for the tool panel, whose view model is the ViewerViewModel set as its DataContext.
 * Checking the channel viewer option triggers a database access on that view model, but only while
 * the channel tab is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Timers;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using GalaSoft.MvvmLight.Messaging;

using Welbetor.LS.ICM.OperationWindowICM.ViewModels;


namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ToolPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolPanel : UserControl
    {
        #region プロパティ

        public ViewerViewModel ViewerViewModel
        {
            get { return this.DataContext as ViewerViewModel; }
        }
        #endregion

        #region プライベート フィールド


        #endregion
        public ToolPanel()
        {
            InitializeComponent();
        }
        #region

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var mvm = MainViewModel.Current;
            var vvm = this.DataContext as ViewModels.ViewerViewModel;
        }

        /// <summary>
        /// Does nothing unless the tab selection is Channel; ViewerViewModel is read from the
        /// DataContext at the time of the check.
        /// </summary>
        private void ChannelViewerOption_Checked(object sender, RoutedEventArgs e)
        {
            if (ViewerViewModel.TabSelection == ViewerTabSelection.Channel)
            {

                ViewerViewModel.DataBaseAccess();
            }
        }
        #endregion
    }
}
