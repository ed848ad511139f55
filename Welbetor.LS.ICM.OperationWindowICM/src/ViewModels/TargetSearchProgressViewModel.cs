/*
 * Copies a target search provider's progress events into this progress view model and passes a
 * reduced form to a base progress view model. Initialize sets the provider, the start callback and
 * the base view model. Setting the provider moves the event subscriptions from the old provider to
 * the new one. A begin event resets the counters and calls the start callback. Each progress event
 * updates the local counters and text, but reaches the base view model only when forced or while
 * recording.
 */
using System;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;

using Welbetor.LS.ICM.Models.ModelData.Data;


namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class TargetSearchProgressViewModel : ProgressControlViewModelBase
    {
        private TargetSearchProvider targetSearchMeasurementProvider;
        private ProgressControlViewModel baseProgressViewModel;
        private Action<String,Boolean,Boolean, String, Boolean> startProgressAction;

        /// <summary>
        /// Null-safe on both sides: a null old provider is not unsubscribed, and a null new
        /// provider gets no handlers.
        /// </summary>
        private TargetSearchProvider TargetSearchMeasurementProvider
        {
            get { return targetSearchMeasurementProvider; }
            set
            {
                ResetProgressEvent(targetSearchMeasurementProvider);
                targetSearchMeasurementProvider = value;
                SetProgressEvent(targetSearchMeasurementProvider);
                RaisePropertyChanged(nameof(TargetSearchMeasurementProvider));
            }
        }

        public ProgressControlViewModel BaseProgressViewModel
        {
            get { return baseProgressViewModel; }
            set
            {
                baseProgressViewModel = value;
                RaisePropertyChanged(nameof(ProgressControlViewModel));
            }
        }

        private Action<String,Boolean,Boolean,String, Boolean> StartProgressAction
        {
            get { return startProgressAction; }
            set { startProgressAction = value; }
        }

        public EMeasurementStatus MeasurementStatus
        {
            get
            {
                return MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status;
            }
        }

        /// <summary>
        /// Assigns the provider first, so its events are hooked before the callback and base view
        /// model are stored. An event raised in between would find StartProgressAction null.
        /// </summary>
        public void Initialize(
            TargetSearchProvider targetSearchMeasurementProvider,
            Action<String, Boolean, Boolean, String, Boolean> startProgressAction,
            ProgressControlViewModel baseProgressViewModel)
        {
            this.TargetSearchMeasurementProvider = targetSearchMeasurementProvider;
            this.StartProgressAction = startProgressAction;
            this.BaseProgressViewModel = baseProgressViewModel;
        }

        private void SetProgressEvent(TargetSearchProvider provider)
        {
            if (provider == null)
                return;
            provider.BeginSequentialMeasurementEvent += Provider_BeginSequentialMeasurementEvent;
            provider.ProgressChangeEvent += Provider_ProgressChangeEvent;
        }

        private void ResetProgressEvent(TargetSearchProvider provider)
        {
            if (provider == null)
                return;
            provider.BeginSequentialMeasurementEvent -= Provider_BeginSequentialMeasurementEvent;
            provider.ProgressChangeEvent -= Provider_ProgressChangeEvent;
        }

        /// <summary>
        /// Counters go back to 0 of 0 and SubStatus becomes null, so the callback's first argument
        /// is always null here.
        /// </summary>
        private void Provider_BeginSequentialMeasurementEvent(string statusText)
        {
            CompletedJobCount = 0;
            MaxJobCount  = 0;
            Status = statusText;
            SubStatus = null;
            StartProgressAction.Invoke(SubStatus, true, false, null, false);
        }

        /// <summary>
        /// Local fields always follow the event. The base view model gets a snapshot only when
        /// forced or while the measurement is recording.
        /// </summary>
        private void Provider_ProgressChangeEvent(bool forceUpdate, int completedJob, int maxJobCount, string status, string subStatus, bool? jobMessageVisibility)
        { 
            MaxJobCount = maxJobCount;
            CompletedJobCount = completedJob;
            Status = status;
            SubStatus = subStatus;
            if (forceUpdate || MeasurementStatus == EMeasurementStatus.Recording)
            {
                // A forced update sends an empty job message, and an unforced one sends null.
                // SubStatus is also reduced to a marker: "" when the event had sub-status text,
                // null when it had none. For example, subStatus "3/10" sends "".
                var jobMessage = forceUpdate ? "" : null;
                this.BaseProgressViewModel.ChangeProgress(new ProgressValue()
                {
                    CompletedJobCount = 0,
                    Status = SubStatus,
                    SubStatus = SubStatus != null ? "" : null,
                    JobMessage = jobMessage,
                    JobMessageVisibility = jobMessageVisibility,
                });
            }
        }

        /// <summary>
        /// Visible only in target-search operation mode while the provider is not idle. It reads
        /// the provider, so Initialize must have set one first.
        /// </summary>
        internal void UpdateVisibility()
        {
            Visibility = MainViewModel.Current.MeasurementViewModel.ProtocolOperationModeStatus == EProtocolOperationMode.TargetSearch && ! this.TargetSearchMeasurementProvider.IsIdle;
        }
    }
}
