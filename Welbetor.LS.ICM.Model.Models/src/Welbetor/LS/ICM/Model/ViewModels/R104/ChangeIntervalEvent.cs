/*
 * Wraps one interval-change event of a time-lapse for binding. NumberTrigger and Interval read and
 * write straight through to Source, so an edit lands on the event at once. PastTime and IsEditable
 * live only in this object and are set by its owner. Every setter raises PropertyChanged, even
 * when the value is unchanged.
 */
using System;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;

namespace Welbetor.LS.ICM.Model.ViewModels.R104
{
    /// <summary>
    /// タイムラプスの撮影間隔を変えるイベント一つの表示用。値は元のイベント(Source)に書く。
    /// </summary>
    public class ChangeIntervalEvent : ViewModelBase
    {
        /// <summary>NumberTrigger の変更通知の名前</summary>
        public const string NumberTriggerPropertyName = nameof(NumberTrigger);

        /// <summary>PastTime の変更通知の名前</summary>
        public const string PastTimePropertyName = nameof(PastTime);

        private TimeSpan pastTime;
        /// <summary>
        /// Starts true, so a new row can be edited until its owner turns this off.
        /// </summary>
        private bool isEditable = true;

        public ChangeIntervalEvent(TimelapsEvent source)
        {
            this.Source = source;
        }

        /// <summary>元のイベント</summary>
        public TimelapsEvent Source { get; }

        /// <summary>間隔を変える撮影の回数</summary>
        public int NumberTrigger
        {
            get { return this.Source.NumberTrigger; }
            set
            {
                // Written to Source before the notification, so handlers that read NumberTrigger
                // see the new value.
                this.Source.NumberTrigger = value;
                RaisePropertyChanged(NumberTriggerPropertyName);
            }
        }

        /// <summary>変えた後の撮影間隔</summary>
        public TimeSpan Interval
        {
            get { return this.Source.ChangingInterval; }
            set
            {
                this.Source.ChangingInterval = value;
                RaisePropertyChanged(nameof(Interval));
            }
        }

        /// <summary>撮影開始からこのイベントまでの時間</summary>
        public TimeSpan PastTime
        {
            get { return this.pastTime; }
            set
            {
                this.pastTime = value;
                RaisePropertyChanged(PastTimePropertyName);
            }
        }

        /// <summary>編集できるか(一時停止中、過ぎたイベントは編集できない)</summary>
        public bool IsEditable
        {
            get { return this.isEditable; }
            set
            {
                this.isEditable = value;
                RaisePropertyChanged(nameof(IsEditable));
            }
        }
    }
}
