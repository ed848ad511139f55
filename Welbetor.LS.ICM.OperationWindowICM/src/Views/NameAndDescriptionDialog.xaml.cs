/*
 * Code-behind for a dialog bound to a NameAndDescriptionViewModel; it points the view model's
 * Owner at itself and lets the view model's PreviewOKFunc decide whether OK may close it.
 */
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
	/// <summary>
	/// NameAndDescriptionDialog.xaml の相互作用ロジック
	/// </summary>
	public partial class NameAndDescriptionDialog : Window
	{
		public NameAndDescriptionDialog()
		{
			InitializeComponent();
		}

        public NameAndDescriptionViewModel ViewModel
        {
            get
            {
				return this.DataContext as NameAndDescriptionViewModel;
            }
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
			// Runs whenever a DataContext is assigned, replacing the view model's default Owner,
			// the main window, with this dialog.
			if (ViewModel != null)
			{
				ViewModel.Owner = this;
			}
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			// When PreviewOKFunc returns false the dialog stays open and the user can correct the
			// input.
			if (ViewModel.PreviewOKFunc.Invoke(ViewModel))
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
