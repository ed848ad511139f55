/*
 * Presents a measurement protocol's time-lapse setting as display strings. Initialize stores the
 * setting, which re-announces every derived property, and then works out the total duration once
 * and keeps it in Duration. Normal and fast modes expose different values. Interval reads Variable
 * whenever interval-change events exist. Times are formatted by a single-unit TimeSpan converter.
 * Notifications from background threads are posted to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Converters;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class TimelapseInfoViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Fields
        private TimelapsSetting source = null;
        /// <summary>
        /// Stored rather than derived on read, so it changes only when Initialize or the setter
        /// assigns it.
        /// </summary>
        private string duration = null;

        private bool hasError = false;
        /// <summary>
        /// Formats a time in a single unit with one decimal place, followed by the unit wrapped in
        /// " [" and "]". The converter decides which unit is used.
        /// </summary>
        private TimeSpanToTextConverter timeSpanConvertor = new TimeSpanToTextConverter()
        {
            IsSingleUnit = true,
            DayStringFormat = "0.0",
            HourStringFormat = "0.0",
            MinStringFormat = "0.0",
            UnitPrefix = " [",
            UnitSuffix = "]",
        };
        private string message = string.Empty;
        #endregion

        #region Properties
        public TimelapsSetting Source
        {
            get { return source; }
            set
            {
                // Duration is not in this list because it is stored rather than derived;
                // Initialize sets it right after Source.
                source = value;
                RaisePropertyChanged("Source");
                RaisePropertyChanged("HasSource");
                RaisePropertyChanged("IsNormalMode");
                RaisePropertyChanged("IsFastTimeMode");
                RaisePropertyChanged("IsTimelapse");
                RaisePropertyChanged("Iteration");
                RaisePropertyChanged("Interval");
                RaisePropertyChanged("IsValiableTime");
                RaisePropertyChanged("FPS");
                RaisePropertyChanged("FastTimeTotalPeriod");
            }
        }

        public bool HasSource { get { return source != null; } }

        public bool IsNormalMode { get { return (Source != null) && (Source.TimelapseSelectType == ETimelapseSelectType.Normal); } }

        public bool IsFastTimeMode { get { return (Source != null) && (Source.TimelapseSelectType == ETimelapseSelectType.Fast); } }

        /// <summary>
        /// Requires normal mode and more than one iteration. An iteration count of 1 or less gives
        /// false even in normal mode.
        /// </summary>
        public bool IsTimelapse { get { return IsNormalMode && (source != null) && (source.Iteration > 1); } }

        public string Iteration
        {
            get
            {
                if (Source == null) return @"-";

                return Source.Iteration.ToString();
            }
        }

        public string Interval
        {
            get
            {
                // With no setting the text is empty. Any interval-change event makes it show the
                // localized Variable word instead of a formatted time.
                if (!HasSource) return string.Empty;

                if (IsValiableTime)
                    return Resources.COMMON_WORD_Variable;
                else
                    return ConvertTimeSpan(Source.Interval);

            }
        }

        /// <summary>
        /// True only when the event list exists and has at least one entry.
        /// </summary>
        public bool IsValiableTime { get { return (Source != null) && (Source.TimelapsEventList != null) && (Source.TimelapsEventList.Count > 0); } }

        public string Duration
        {
            get { return duration; }
            set
            {
                duration = value;
                RaisePropertyChanged("Duration");
            }
        }

        public string FPS
        {
            get
            {
                if (Source == null) return @"-";

                return Source.FPS.ToString();
            }
        }

        public string FastTimeTotalPeriod
        {
            get
            {
                if (Source == null) return @"-";

                // Shown as raw total seconds, without the converter. For example, a 90-second
                // period displays as 90.
                return Source.TotalPeriod.TotalSeconds.ToString();
            }
        }

        /// <summary>
        /// エラーの有無（true:あり、false:なし）を取得および設定します。
        /// </summary>
        public bool HasError
        {
            get
            { return hasError; }
            set
            {
                hasError = value;
                RaisePropertyChanged("HasError");
            }
        }

        /// <summary>
        /// 表示メッセージを取得および設定します。
        /// </summary>
        public string Message
        {
            get { return message; }
            set
            {
                message = value;
                RaisePropertyChanged("Message");
                RaisePropertyChanged("MessageVisibility");
            }
        }

        /// <summary>
        /// メッセージの表示(表示可:true、非表示:false)を取得します。
        /// <para>表示可 - メッセージが非NULLまたは非空文字(True)</para>
        /// <para>非表示 - 上記以外</para>
        /// </summary>
        public bool MessageVisibility
        {
            get { return !string.IsNullOrEmpty(Message); }
        }
        #endregion

        /// <summary>
        /// 情報の初期化を行います。
        /// </summary>
        /// <param name="protocol">撮像プロトコル情報を取得または設定します</param>
        public void Initialize(MeasurementProtocol protocol)
        {
            // Source must be set first, because the duration calculation reads the mode, interval,
            // iteration count and events from it.
            Source = protocol?.ImagingProtocol.TimelapsSetting;
            Duration = GetDurationStr();
        }

        private string ConvertTimeSpan(TimeSpan time)
        {
            // The converter is called directly with TimeSpan as the target type and no parameter
            // or culture. The result is taken with as, so anything that is not a string becomes
            // null.
            return timeSpanConvertor.Convert(time, typeof(TimeSpan), null, null) as string;
        }

        private string GetDurationStr()
        {
            string durationString = string.Empty;
            // Only normal mode has a duration. Fast mode, or no setting, gives an empty string.
            if (HasSource && IsNormalMode)
            {
                // Each protocol event is wrapped in a new ChangeIntervalEvent, and the helper is
                // given these wrappers rather than the protocol's own event list.
                var es = new List<ChangeIntervalEvent>();
                foreach (var e in Source.TimelapsEventList)
                    es.Add(new ChangeIntervalEvent(e));

                // The total duration is worked out from the base interval, the iteration count and
                // the wrapped interval-change events.
                TimeSpan duration = TimelapseConditionViewModel.GetDucationAndUpdateChangeIntervalEventTime(Source.Interval, Source.Iteration, es);
                durationString = ConvertTimeSpan(duration);
            }
            return durationString;
        }

        public void UpdateLanguage()
        {
            // Interval can show the localized Variable word from Resources, so it is re-announced
            // when the language changes.
            this.RaisePropertyChanged("Interval");
        }

        /// <summary>
        /// A background thread posts the notification to the UI dispatcher with BeginInvoke and
        /// returns. Any other thread raises it directly.
        /// </summary>
        public override void RaisePropertyChanged(string name)
        {
            // Background スレッドの場合はUIスレッドで処理する
            if (Application.Current != null &&
                Thread.CurrentThread.IsBackground)
            {
                Action action = delegate
                {
                    base.RaisePropertyChanged(name);
                };
                Application.Current.Dispatcher.BeginInvoke(action);
                return;
            }

            // これまで通りの処理
            base.RaisePropertyChanged(name);
        }
    }
}
