/*
 * Code-behind for a modal settings window whose OK and Cancel buttons close it with DialogResult
 * true or false, so the code that called ShowDialog can tell which button was pressed.
 */
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
	/// <summary>
	/// FolderAndPlateSettingWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class FolderAndPlateSettingWindow : Window
	{
		public FolderAndPlateSettingWindow()
		{
			InitializeComponent();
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
