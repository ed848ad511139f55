/*
 * Code-behind for the dialog that edits object link settings. It makes itself the view model's
 * owner once the DataContext is set and copies the tree view's selected node into the view model,
 * since TreeView.SelectedItem is read-only and cannot be bound two-way. OK and Cancel close with
 * DialogResult true or false.
 */
using System.Windows;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// EditObjectLinkSettingDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class EditObjectLinkSettingDialog : Window
    {
        public EditObjectLinkSettingDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the view model of this window.
        /// </summary>
        public EditObjectLinkSettingViewModel ViewModel
        {
            get { return this.DataContext as EditObjectLinkSettingViewModel; }
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.ViewModel is not null)
                this.ViewModel.Owner = this;
        }

        private void treeViewLink_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A selection that is not an ObjectLinkSettingNodeViewModel becomes null through the
            // as cast.
            this.ViewModel.SelectedItem = (sender as System.Windows.Controls.TreeView).SelectedItem as ObjectLinkSettingNodeViewModel;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
