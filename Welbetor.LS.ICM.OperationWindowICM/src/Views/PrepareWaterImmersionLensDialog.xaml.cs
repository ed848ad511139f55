/*
 * Modal wait dialog that stays open until the measurement context reports the water immersion lens
 * as ready, or until the user stops the wait. The constructor sets the window icon from the deploy
 * settings and starts a DispatcherTimer. Every five seconds that timer reads the shared
 * WaterImmersionLensStatus. On PrepareComplete it stops the timer and returns true, and Stop
 * returns false. Window_Closing rejects every other close while isClosed is false.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
	/// <summary>
	/// PrepareWaterImmersionLensDialog.xaml 
	/// </summary>
	public partial class PrepareWaterImmersionLensDialog : Window, INotifyPropertyChanged
	{

		bool isClosed;
		DispatcherTimer timer;

		public PrepareWaterImmersionLensDialog()
		{
			this.InitializeComponent();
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
			InitializeTimer();
        }

        private void InitializeTimer()
        {
			this.timer = new DispatcherTimer();
			this.timer.Tick += new EventHandler(this.Timer_Tick);
			// Polls every five seconds, so the first check comes five seconds after construction
			// and a completed preparation can take up to five seconds to be noticed.
			this.timer.Interval = new TimeSpan(0, 0, 5);
			this.timer.Start();
		}

		private void Timer_Tick(object sender, EventArgs e)
        {
			// Any status other than PrepareComplete keeps the dialog waiting for the next tick.
			if (MainViewModel.Current.MeasurementContextViewModel.WaterImmersionLensStatus.Status == WILCondition.PrepareComplete)
            {
				// The timer is stopped before its reference is dropped, so it no longer ticks
				// after the dialog ends.
				this.timer.Stop();
				this.timer = null;
				isClosed = true;
				// isClosed is set first because, for a dialog opened with ShowDialog, setting
				// DialogResult closes the window, which passes through Window_Closing.
				this.DialogResult = true;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

		private void Window_Closing(object sender, CancelEventArgs e)
		{

			// The title-bar close is refused; only completion or Stop can end the wait.
			e.Cancel = !isClosed;
		}

		private void Button_Click_Stop(object sender, RoutedEventArgs e)
		{
			this.timer.Stop();
			this.timer = null;
			isClosed = true;
			// The user stopped before completion, so ShowDialog returns false.
			this.DialogResult = false;
			this.Close();
		}
	}

}
