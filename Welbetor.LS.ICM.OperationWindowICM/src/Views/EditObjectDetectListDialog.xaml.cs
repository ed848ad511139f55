/*
 * Code-behind for the dialog that edits an object detect list. Once the DataContext is set, the
 * dialog becomes the view model's owner. OK validates the protocol first and lets the user decide
 * whether to accept it despite a failed check.
 */
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows;
using Welbetor.LS.ICM.LocalizeResource.Properties;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// EditObjectDetectListDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class EditObjectDetectListDialog : Window
    {
        public EditObjectDetectListDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the view model of this window.
        /// </summary>
        public EditObjectDetectListViewModel ViewModel
        {
            get { return this.DataContext as EditObjectDetectListViewModel; }
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.ViewModel is not null)
                this.ViewModel.Owner = this;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            var result = true;
            // When validation fails, the returned message is shown with OK and Cancel: OK closes
            // with DialogResult true anyway, while Cancel keeps the dialog open for further
            // editing.
            if (!this.ViewModel.ValidateProtocol(out var message))
            {
                // The caption is the enum value's name turned into text, not a localized resource
                // string.
                result = MessageBox.Show(this, message, MessageBoxImage.Exclamation.ToString(),
                                         MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK;
            }

            if (result)
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
