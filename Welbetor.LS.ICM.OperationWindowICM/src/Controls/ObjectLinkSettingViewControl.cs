/*
 * Hosts the object link settings tree and creates its own view model as its DataContext. Whenever
 * the tree's selection changes, the selected node is copied into that view model's SelectedItem.
 */
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls {
    /// <summary>
    /// ObjectLinkSettingViewControl.xaml 的交互逻辑
    /// </summary>
    public partial class ObjectLinkSettingViewControl : UserControl {
        public ObjectLinkSettingViewControl() {
            InitializeComponent();
            this.DataContext = new ObjectLinkSettingViewModel();
        }

        /// <summary>
        /// This returns null if a host replaces DataContext with another type, which the selection
        /// handler checks for.
        /// </summary>
        public ObjectLinkSettingViewModel ViewModel { get { return this.DataContext as ObjectLinkSettingViewModel; } }

        private void treeViewLink_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e) {
            if (this.ViewModel != null && sender is TreeView) {
                // Selecting an item that is not an ObjectLinkSettingNodeViewModel sets
                // SelectedItem to null.
                this.ViewModel.SelectedItem = (sender as TreeView).SelectedItem as ObjectLinkSettingNodeViewModel;
            }
        }
    }
}
