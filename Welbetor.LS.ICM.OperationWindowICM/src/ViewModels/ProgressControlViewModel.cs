using Welbetor.LS.ICM.Models.ModelData.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The progress panel of the main window: job counts and status from the base class, the
    /// elapsed and remaining time, a job message and the image retained from the last job. The
    /// target search (sequential measurement) reports its own progress through
    /// TargetSearchProgressViewModel, which writes here with ChangeProgress.
    /// </summary>
    public class ProgressControlViewModel : ProgressControlViewModelBase
    {
        private decimal elapsedTime;
        private string elapsedUnit;
        private decimal remainingTime;
        private string remainingUnit;
        private bool jobMessageVisibility;
        private string jobMessage;
        private bool retainImageVisibility;
        private string retainImage;

        public ProgressControlViewModel()
        {
            TargetSearchProgressViewModel = new TargetSearchProgressViewModel();
        }

        /// <summary>
        /// The progress of the target search, shown in this panel while a search runs.
        /// </summary>
        public TargetSearchProgressViewModel TargetSearchProgressViewModel { get; private set; }

        public decimal ElapsedTime
        {
            get { return elapsedTime; }
            set { elapsedTime = value; RaisePropertyChanged(nameof(ElapsedTime)); }
        }

        public string ElapsedUnit
        {
            get { return elapsedUnit; }
            set { elapsedUnit = value; RaisePropertyChanged(nameof(ElapsedUnit)); }
        }

        public decimal RemainingTime
        {
            get { return remainingTime; }
            set { remainingTime = value; RaisePropertyChanged(nameof(RemainingTime)); }
        }

        public string RemainingUnit
        {
            get { return remainingUnit; }
            set { remainingUnit = value; RaisePropertyChanged(nameof(RemainingUnit)); }
        }

        public bool JobMessageVisibility
        {
            get { return jobMessageVisibility; }
            set { jobMessageVisibility = value; RaisePropertyChanged(nameof(JobMessageVisibility)); }
        }

        public string JobMessage
        {
            get { return jobMessage; }
            set { jobMessage = value; RaisePropertyChanged(nameof(JobMessage)); }
        }

        public bool RetainImageVisibility
        {
            get { return retainImageVisibility; }
            set { retainImageVisibility = value; RaisePropertyChanged(nameof(RetainImageVisibility)); }
        }

        /// <summary>
        /// The path of the image kept on the panel after the job that made it.
        /// </summary>
        public string RetainImage
        {
            get { return retainImage; }
            set { retainImage = value; RaisePropertyChanged(nameof(RetainImage)); }
        }

        /// <summary>
        /// Takes every value the report carries; a null item leaves the current value.
        /// </summary>
        public void ChangeProgress(ProgressValue value)
        {
            if (value.Status != null) Status = value.Status;
            if (value.SubStatus != null) SubStatus = value.SubStatus;
            if (value.MaxJobCount.HasValue) MaxJobCount = value.MaxJobCount.Value;
            if (value.CompletedJobCount.HasValue) CompletedJobCount = value.CompletedJobCount.Value;
            if (value.ElapsedTime.HasValue) ElapsedTime = value.ElapsedTime.Value;
            if (value.ElapsedUnit != null) ElapsedUnit = value.ElapsedUnit;
            if (value.RemainingTime.HasValue) RemainingTime = value.RemainingTime.Value;
            if (value.RemainingUnit != null) RemainingUnit = value.RemainingUnit;
            if (value.JobMessageVisibility.HasValue) JobMessageVisibility = value.JobMessageVisibility.Value;
            if (value.JobMessage != null) JobMessage = value.JobMessage;
            if (value.RetainImageVisibility.HasValue) RetainImageVisibility = value.RetainImageVisibility.Value;
            if (value.RetainImage != null) RetainImage = value.RetainImage;
        }
    }
}
