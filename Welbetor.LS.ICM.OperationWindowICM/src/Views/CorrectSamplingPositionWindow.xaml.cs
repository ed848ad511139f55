/*
 * Ties the window lifecycle to CorrectLocationViewModel: initialization once loaded, refusal to
 * close while the view model is not idle, and ExitAction after the window has closed.
 */
using System.Windows;
using System.ComponentModel;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// Interaction logic for CorrectSamplingPositionWindow.xaml
    /// </summary>
    public partial class CorrectSamplingPositionWindow : Window
    {
        public CorrectSamplingPositionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the view model of this window.
        /// </summary>
        public CorrectLocationViewModel ViewModel => this.DataContext as CorrectLocationViewModel;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not null)
                ViewModel.InitializeAtLoaded();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Closed only follows a Closing that was not cancelled, so ExitAction runs only after
            // the idle check below has passed.
            if (ViewModel is not null)
                ViewModel.ExitAction();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the window open, so a close request during work is ignored rather
            // than queued.
            if (ViewModel is not null && !ViewModel.IsIdle)
                e.Cancel = true;
        }
    }
}
