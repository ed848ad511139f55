/*
 * Holds a duration in seconds and turns it into a TimeSpan for display, rounded to whole seconds
 * or to milliseconds depending on IsMsecVisible. Setting Duration or calling UpdateTimeStamp
 * recomputes TimeStamp. The TimeStamp setter raises change notification and sets IsDaysVisible, so
 * bound views refresh together.
 */
using GalaSoft.MvvmLight;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class TimeStampControlViewModel : ViewModelBase
    {
        /// <summary>
        /// Raw seconds, kept unrounded so that toggling millisecond display can re-round the same
        /// value later.
        /// </summary>
        private double duration = 0;
        public TimeSpan timeStamp;
        private bool isDaysShowed;
        private bool isMsecShowed;

        public TimeStampControlViewModel()
        {
            UpdateTimeStamp(0d);
        }

        public double Duration
        {
            get { return duration; }
            set
            {
                duration = value;
                UpdateTimeStamp();
            }
        }

        public TimeSpan TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value;
                RaisePropertyChanged("TimeStamp");
                // The days flag follows each new value: 90000 seconds is 1 day 1 hour, so
                // IsDaysVisible becomes true.
                IsDaysVisible = TimeStamp.Days > 0;
            }
        }

        public void UpdateTimeStamp()
        {
            UpdateTimeStamp(duration);
        }

        public void UpdateTimeStamp(double tsDiff)
        {
            TimeSpan ts = new TimeSpan();
            // Rounds half away from zero before converting: 3661.2346 gives 01:01:01.235 with
            // milliseconds shown and 01:01:01 without.
            if (IsMsecVisible == true)
                ts = TimeSpan.FromSeconds(Math.Round(tsDiff, 3, MidpointRounding.AwayFromZero));
            else
                ts = TimeSpan.FromSeconds(Math.Round(tsDiff, 0, MidpointRounding.AwayFromZero));

            this.TimeStamp = ts;
        }

        public Boolean IsDaysVisible
        {
            get { return isDaysShowed; }
            set { isDaysShowed = value;
                RaisePropertyChanged("IsDaysVisible");
            }
        }

        public Boolean IsMsecVisible
        {
            get { return isMsecShowed; }
            set
            {
                isMsecShowed = value;
                RaisePropertyChanged("IsMsecVisible");
            }
        }

        /// <summary>
        /// Callback set by the owner; the view wraps it as its Delete menu command.
        /// </summary>
        public Action<TimeStampControlViewModel> Delete { get; set; }
    }
}
