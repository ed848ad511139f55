/*
 * Dialog code-behind that closes with a true DialogResult on OK or a list double-click, but only
 * when the bound view model reports IsValid; Cancel always closes with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welbetor.LS.ICM.AdministrationTool
{
	public partial class ObjectiveLensListWindow : Window
	{
        public ObjectiveLensListWindow()
		{
			this.InitializeComponent();
		}

        public ObjectiveLensListEditorViewModel ViewModel
        {
            // Returns null when the DataContext is not an ObjectiveLensListEditorViewModel.
            get { return DataContext as ObjectiveLensListEditorViewModel; }
        }

        private void OnClose(bool result)
        {
            // DialogResult becomes the value that ShowDialog returns to the caller.
            DialogResult = result;
            Close();
        }

        private void ListMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel.IsValid)
            {
                OnClose(true);
            }
        }
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.IsValid)
            {
                OnClose(true);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            OnClose(false);
        }
	}
}
