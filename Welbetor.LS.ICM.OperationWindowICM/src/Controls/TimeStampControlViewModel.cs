/*
 * Holds an elapsed time in seconds and turns it into a rounded TimeSpan for binding, with flags
 * for showing days and milliseconds and a Delete callback that the owner sets.
 */
using System;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class TimeStampControlViewModel : ViewModelBase
    {
        private double duration = 0;
        public TimeSpan timeStamp;
        private bool isDaysShowed = false;
        private bool isMsecShowed = false;

        public TimeStampControlViewModel()
        {
            // Starts the stamp at zero, which also sets IsDaysVisible to false.
            UpdateTimeStamp(0);
        }

        public double Duration
        {
            get { return this.duration; }
            // TimeStamp is recomputed on every set, but no change notice is raised for Duration
            // itself.
            set { this.duration = value;UpdateTimeStamp(); }
        }

        public TimeSpan TimeStamp
        {
            get { return this.timeStamp; }
            // The notice for TimeStamp goes out first, then IsDaysVisible follows the new value.
            // For example, 90000 seconds is one day and one hour, so IsDaysVisible becomes true.
            set { timeStamp = value; RaisePropertyChanged("TimeStamp");IsDaysVisible = TimeStamp.Days > 0; }
        }

        public void UpdateTimeStamp()
        {
            UpdateTimeStamp(duration);
        }

        public void UpdateTimeStamp(double tsDiff)
        {
            TimeSpan time = new TimeSpan();
            // Rounding is half away from zero. With milliseconds hidden, 2.5 seconds becomes 3
            // rather than the 2 that banker's rounding would give; with them shown, 12.3456
            // becomes 12.346.
            if (IsMsecVisible)
            {
                time = TimeSpan.FromSeconds(Math.Round(tsDiff,3,MidpointRounding.AwayFromZero));
            }
            else {
                time = TimeSpan.FromSeconds(Math.Round(tsDiff, 0, MidpointRounding.AwayFromZero));
            }
            TimeStamp = time;
        }

        public bool IsDaysVisible
        {
            get { return this.isDaysShowed; }
            set { this.isDaysShowed = value; RaisePropertyChanged("IsDaysVisible"); }
        }

        public bool IsMsecVisible
        {
            get { return this.isMsecShowed; }
            set { this.isMsecShowed = value; RaisePropertyChanged("IsMsecVisible"); }
        }

        public Action<TimeStampControlViewModel> Delete
        {
            get; set;
        }
    }
}
