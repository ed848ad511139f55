using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// view model for progress control
    /// </summary>
    public abstract class ProgressControlViewModelBase : ViewModelBase
    {
        #region parameter
        /// <summary>
        /// status string to show with progress bar.
        /// </summary>
        private string status;
        /// <summary>
        /// subordinate status string to show with progress bar.
        /// </summary>
        private string subStatus;
        /// <summary>
        /// current job count for progress referens.
        /// </summary>
        private int maxJobCount;
        /// <summary>
        /// completed job count for progress referens.
        /// </summary>
        private int completedJobCount;
        /// <summary>
        /// yes if this view should show.
        /// </summary>
        private bool visibility;
        #endregion

        #region implemented properties
        /// <summary>
        /// get or set status string to show with progress bar.
        /// </summary>
        public virtual string Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
                this.RaisePropertyChanged("Status");
            }
        }
        /// <summary>
        /// get or set subordinate status string to show with progress bar.
        /// </summary>
        public virtual string SubStatus
        {
            get
            {
                return subStatus;
            }
            set
            {
                subStatus = value;
                this.RaisePropertyChanged("SubStatus");
            }
        }
        /// <summary>
        /// for progress reference.
        /// </summary>
        public virtual int MaxJobCount
        {
            get
            {
                return maxJobCount;
            }
            set
            {
                maxJobCount = value;
                this.RaisePropertyChanged("MaxJobCount");
                // Progress and ProgressVisibility are both derived from MaxJobCount.
                this.RaisePropertyChanged("Progress");
                this.RaisePropertyChanged("ProgressVisibility");
            }
        }
        /// <summary>
        /// get or set finished job count for progress reference.
        /// </summary>
        public virtual int CompletedJobCount
        {
            get
            {
                return completedJobCount;
            }
            set
            {
                completedJobCount = value;
                this.RaisePropertyChanged("CompletedJobCount");
                // Only Progress depends on the completed count. Visibility follows MaxJobCount
                // alone.
                this.RaisePropertyChanged("Progress");
            }
        }
        /// <summary>
        /// get progress against bar.
        /// </summary>
        public virtual decimal Progress
        {
            get
            {
                // Percentage of completed jobs, e.g. 3 of 8 gives 37.5. A zero or negative max
                // gives 0 instead of dividing by zero.
                decimal p = maxJobCount > 0 ? (decimal)completedJobCount / (decimal)maxJobCount * 100 : 0;
                // Capped at 100 when the completed count exceeds the max. A negative completed
                // count is not raised to 0.
                return p <= 100 ? p : 100;
            }
        }
        /// <summary>
        /// get progress against property
        /// </summary>
        public virtual bool ProgressVisibility
        {
            get
            {
                // The bar shows only while a positive job count is set.
                return MaxJobCount > 0;
            }
        }

        /// <summary>
        /// get or set yes if this view should show.
        /// </summary>
        public virtual bool Visibility
        {
            get
            {
                return visibility;
            }
            set
            {
                visibility = value;
                this.RaisePropertyChanged("Visibility");
            }
        }
        #endregion
    }
}
