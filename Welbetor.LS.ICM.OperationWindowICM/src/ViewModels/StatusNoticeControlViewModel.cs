using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The status bar of the main window: what runs now, the time-lapse job it is on, its
    /// progress in percent, and the last message and error. StatusNoticeViewModel writes it.
    /// </summary>
    public class StatusNoticeControlViewModel : ViewModelBase
    {
        private string statusText;
        private string timelapseProcessingStatusText;
        private string message;
        private string errorMessage;
        private string jobProgressText;
        private double progressValue;

        public string StatusText
        {
            get { return statusText; }
            set { statusText = value; RaisePropertyChanged(nameof(StatusText)); }
        }

        public string TimelapseProcessingStatusText
        {
            get { return timelapseProcessingStatusText; }
            set { timelapseProcessingStatusText = value; RaisePropertyChanged(nameof(TimelapseProcessingStatusText)); }
        }

        public string Message
        {
            get { return message; }
            set { message = value; RaisePropertyChanged(nameof(Message)); }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; RaisePropertyChanged(nameof(ErrorMessage)); }
        }

        /// <summary>
        /// The time point (job) reached, e.g. "3 / 10".
        /// </summary>
        public string JobProgressText
        {
            get { return jobProgressText; }
            set { jobProgressText = value; RaisePropertyChanged(nameof(JobProgressText)); }
        }

        /// <summary>
        /// The progress of the running job in percent (0 to 100).
        /// </summary>
        public double ProgressValue
        {
            get { return progressValue; }
            set { progressValue = value; RaisePropertyChanged(nameof(ProgressValue)); }
        }
    }
}
