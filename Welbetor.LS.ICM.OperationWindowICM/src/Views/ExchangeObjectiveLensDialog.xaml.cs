/*
 * Walks the user through a fixed sequence of six instruction images and closes only after the last
 * one is confirmed. A one-based step counter selects the image path. Assigning that path to Path
 * raises PropertyChanged so a binding can show the new image. Back and Next move the counter, and
 * ChangeExchangeImage redraws the image and button visibility after each move. Window_Closing
 * cancels every close until the final Next sets isClosed, so the dialog ends only with
 * DialogResult true.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
	/// <summary>
	/// ExchangeObjectiveLensDialog.xaml 
	/// </summary>
	public partial class ExchangeObjectiveLensDialog : Window, INotifyPropertyChanged
	{
		// Is closing?
		bool isClosed;
		// Image path string
		string path;
		/// <summary>
		/// Binding source for the current image; the setter raises PropertyChanged on every
		/// assignment, even when the value is unchanged.
		/// </summary>
		public string Path
		{
			get { return path; }
			set
			{
				this.path = value;
				this.PropertyChanged(this, new PropertyChangedEventArgs("Path"));
			}
		}

		/// <summary>
		/// Current step, kept in 1..6; step n shows pathList[n - 1], so step 3 shows index 2,
		/// ExchangeLens.png.
		/// </summary>
		int intImageCnt = 1;
		List<string> pathList = new List<string>
		{
			@"pack://application:,,,/OperationWindowICM;component/" + $@"Resources/ExchangeObjectiveLens/UBPowerOff.png",
			@"pack://application:,,,/OperationWindowICM;component/" + $@"Resources/ExchangeObjectiveLens/OpenDoor.png",
			@"pack://application:,,,/OperationWindowICM;component/" + $@"Resources/ExchangeObjectiveLens/ExchangeLens.png",
			@"pack://application:,,,/OperationWindowICM;component/" + $@"Resources/ExchangeObjectiveLens/CloseDoor.png",
			@"pack://application:,,,/OperationWindowICM;component/" + $@"Resources/ExchangeObjectiveLens/UBPowerOn.png",
			@"pack://application:,,,/OperationWindowICM;component/" + $@"Resources/ExchangeObjectiveLens/PFPowerOn.png",
		};

		public ExchangeObjectiveLensDialog()
		{
			this.InitializeComponent();
			// Runs after InitializeComponent because it sets the visibility of btnBack, btnNext
			// and btnFinish, which must exist by then; it shows step 1.
			ChangeExchangeImage();
			// Fallback icon name; if several resources are named Icon, the last one in the set
			// wins.
			string imageSourcePath = "CQAppIcon.ico";
            foreach (Resource indRes in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (indRes.Name == EResourceFeature.Icon.ToString())
                {
					imageSourcePath = indRes.FileName;
				}
            }

			ImageSourceConverter conv = new ImageSourceConverter();

			var img = (ImageSource)conv.ConvertFromString(@"pack://application:,,,/OperationWindowICM;component/" + $@"Resources/{@imageSourcePath}");

			this.Icon = img;
		}

		/// <summary>
		/// Starting with an empty handler lets the Path setter raise the event with no null check.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

		private void Window_Closing(object sender, CancelEventArgs e)
		{

			// Blocks the title-bar close and any other close until the final step sets isClosed.
			e.Cancel = !isClosed;
		}

		private void Button_Click_Back(object sender, RoutedEventArgs e)
		{
			// Has no lower bound of its own; the count stays at 1 or above because btnBack is
			// hidden at step 1.
			intImageCnt--;
			ChangeExchangeImage();
		}
		private void Button_Click_Next(object sender, RoutedEventArgs e)
		{
			if(intImageCnt < 6)
			{
				intImageCnt++;
				ChangeExchangeImage();
			}
			else
			{
				// isClosed must be set before Close, or Window_Closing would cancel it.
				isClosed = true;
				this.DialogResult = true;
				this.Close();
			}
		}

		private void ChangeExchangeImage()
		{
			Path = pathList[intImageCnt - 1];
			// At step 1 Back is Hidden and still takes up layout space; at step 6 Next is
			// Collapsed and only Finish is shown.
			this.btnBack.Visibility = intImageCnt > 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
			this.btnNext.Visibility = intImageCnt < 6 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			this.btnFinish.Visibility = intImageCnt == 6 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		}
	}

}
