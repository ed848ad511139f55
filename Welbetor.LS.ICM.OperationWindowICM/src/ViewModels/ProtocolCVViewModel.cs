/*
 * Keeps a target-search settings window in step with the measurement state: it opens the window
 * when target search is chosen and closes it while a protocol or sequential measurement runs. Both
 * property setters move event handlers from the old source object to the new one, and the handlers
 * then drive the window. The reOpenTargetSearchSettingWindow flag links closing and reopening: a
 * close made for a running measurement sets it, and a later Idle, Manual or end-of-sequence event
 * reads it to bring the window back. Opening and closing from these handlers go through
 * UIThreadUtil.ExecInSTAThread.
 */
using GalaSoft.MvvmLight;
using System;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Primitive;

using ICommand = System.Windows.Input.ICommand;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ProtocolCVViewModel : ViewModelBase
    {
        #region Target search setting window

        /// <summary>
        /// Holds the window only while it is shown, because TargetSearchSettingWindow_Closed sets
        /// it back to null, so null means no window is open and the next open builds a new one.
        /// </summary>
        private TargetSearchSettingWindow targetSearchSettingWindow;

        #endregion

        #region Sequential mode

        private MeasurementContextViewModel measurementContextViewModel;
        private TargetSearchProvider targetSearchProvider;

        public MeasurementContextViewModel MeasurementContextViewModel
        { 
            get { return this.measurementContextViewModel; }
            set
            {
                // Handlers come off the previous context before the field is replaced, so an old
                // context no longer calls into this view model; the extra notifications below
                // refresh the properties whose getters read the context.
                if(this.measurementContextViewModel != null)
                {
                    this.measurementContextViewModel.ProtocolStatus.SatusChanged -= ProtocolStatus_SatusChanged;
                    this.measurementContextViewModel.ProtocolOperationMode.SatusChanged -= ProtocolOperationMode_SatusChanged;
                    this.measurementContextViewModel.OperationMode.SatusChanged -= OperationMode_SatusChanged;
                }

                this.measurementContextViewModel = value;

                if (this.measurementContextViewModel != null)
                {
                    this.measurementContextViewModel.ProtocolStatus.SatusChanged += ProtocolStatus_SatusChanged;
                    this.measurementContextViewModel.ProtocolOperationMode.SatusChanged += ProtocolOperationMode_SatusChanged;
                    this.measurementContextViewModel.OperationMode.SatusChanged += OperationMode_SatusChanged;
                }

                RaisePropertyChanged("MeasurementContextViewModel");

                RaisePropertyChanged("ProtocolOperationMode");
                RaisePropertyChanged("IsSequentialMode");
                RaisePropertyChanged("IsUsingImagingRangeSearchEnabled");
            } 
        }


        public TargetSearchProvider TargetSearchProvider
        { 
            get { return this.targetSearchProvider; } 
            set
            {
                // Same swap pattern as MeasurementContextViewModel: detach from the old provider,
                // attach to the new one, and ignore null on either side.
                if (this.targetSearchProvider != null)
                {
                    this.targetSearchProvider.BeginSequentialMeasurementEvent -= TargetSearchProvider_BeginSequentialMeasurementEvent;
                    this.targetSearchProvider.EndSequentialMeasurementEvent -= TargetSearchProvider_EndSequentialMeasurementEvent;
                }

                this.targetSearchProvider = value;

                if (this.targetSearchProvider != null)
                {
                    this.targetSearchProvider.BeginSequentialMeasurementEvent += TargetSearchProvider_BeginSequentialMeasurementEvent;
                    this.targetSearchProvider.EndSequentialMeasurementEvent += TargetSearchProvider_EndSequentialMeasurementEvent;
                }

                RaisePropertyChanged("TargetSearchProvider");
            }  
        
        }
        public TargetSearchSettingControlViewModel TargetSearchSettingControlViewModel { get; set; }

        public ProtocolLoadViewModel TargetSearchProtocolLoadViewModel { get; set; }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        public ProtocolLoadViewModel ProtocolLoadViewModel { get; set; }


        /// <summary>
        /// Both accessors use MeasurementContextViewModel without a null check, so the context must
        /// be assigned before this is read or written.
        /// </summary>
        public EProtocolOperationMode ProtocolOperationMode 
        { 
            get { return MeasurementContextViewModel.ProtocolOperationMode.Status; } 
            set 
            { 
                MeasurementContextViewModel.ProtocolOperationMode.Status = value;

                RaisePropertyChanged("ProtocolOperationMode");
            } 
        }

        /// <summary>
        /// True stands for TargetSearch and false for Normal, so writing false from any other mode
        /// moves it to Normal.
        /// </summary>
        public bool IsSequentialMode
        { 
            get { return this.ProtocolOperationMode == EProtocolOperationMode.TargetSearch; }
            set 
            { 
                var opMode = value ? EProtocolOperationMode.TargetSearch : EProtocolOperationMode.Normal;
                MeasurementContextViewModel.ProtocolOperationMode.Status = opMode;

                RaisePropertyChanged("IsSequentialMode");                
            } 
        }

        public bool IsUsingImagingRangeSearchEnabled
        {
            // Returns false instead of throwing when no context is set yet.
            get { return MeasurementContextViewModel != null && MeasurementContextViewModel.SettingProvider.User.OtherUserParameters.IsUsingImagingRangeSearchEnabled; }
        }

        /// <summary>
        /// Records that the window should come back once measurement stops; the open routine clears
        /// it, and the close and mode handlers set it.
        /// </summary>
        bool reOpenTargetSearchSettingWindow = false;

        internal bool ReOpenTargetSearchSettingWindow
        {
            get { return reOpenTargetSearchSettingWindow; }
            set 
            { 
                reOpenTargetSearchSettingWindow = value;
                RaisePropertyChanged("ReOpenTargetSearchSettingWindow");
            }
        }


        #endregion

        public void OpenSequentalProtocolEditor()
        {
            if (this.targetSearchSettingWindow == null)
            {
                // Clearing the flag here uses up the pending reopen, so a later Idle or Manual
                // event will not open a second time.
                reOpenTargetSearchSettingWindow = false;

                this.targetSearchSettingWindow = new TargetSearchSettingWindow();
                this.targetSearchSettingWindow.DataContext = TargetSearchSettingControlViewModel;
                this.targetSearchSettingWindow.Owner = System.Windows.Application.Current.MainWindow;
                this.targetSearchSettingWindow.Closed += TargetSearchSettingWindow_Closed;
                this.targetSearchSettingWindow.Show();
            }
            else
            {
                // A repeat call on an open window only brings it to the front, so no duplicate is
                // created.
                this.targetSearchSettingWindow.Activate();
            }
        }

        private void TargetSearchSettingWindow_Closed(object sender, EventArgs e)
        {
            // Unsubscribing and clearing the field lets the next open build a fresh window; the
            // flag is left alone so a close made for a measurement can still be undone.
            this.targetSearchSettingWindow.Closed -= TargetSearchSettingWindow_Closed;
            this.targetSearchSettingWindow = null;
        }

        private void ProtocolOperationMode_SatusChanged(object sender, SatusChangedEventArg<EProtocolOperationMode> e)
        {
            if (e.NewValue == EProtocolOperationMode.Normal)
            {
                if (this.targetSearchSettingWindow != null)
                {
                    this.targetSearchSettingWindow.Close();
                }
            }
            else if (e.NewValue == EProtocolOperationMode.TargetSearch)
            {               
                // Loads the current experiment folder, user folder name and plate ID into the save
                // settings before the editor can appear.
                this.TargetSearchSettingControlViewModel.UpdateSaveSetting(this.ExperimentViewModel.ExperimentFolderPath,
                                                                           this.ExperimentViewModel.RecordingMeasurementUserFolderName, 
                                                                           this.ExperimentViewModel.PlateID,
                                                                           false);

                // In Manual mode the editor opens at once; in Measurement mode opening is
                // postponed by setting the flag, and an Idle status or a switch to Manual later
                // reopens it.
                if (this.MeasurementContextViewModel.OperationMode.Status == EOperationMode.Manual)
                {
                    OpenSequentalProtocolEditor();
                }
                else if (this.MeasurementContextViewModel.OperationMode.Status == EOperationMode.Measurement)
                {
                    ReOpenTargetSearchSettingWindow = true;
                }
            }

            RaisePropertyChanged("IsSequentialMode");
        }

        private void OpenTargetSearchSettingWindowFromCache()
        {
            // All three conditions must hold: no open window, a pending reopen, and target search
            // still selected, so a switch back to Normal meanwhile cancels the reopen.
            if (this.targetSearchSettingWindow == null && reOpenTargetSearchSettingWindow && ProtocolOperationMode == EProtocolOperationMode.TargetSearch)
            {
                UIThreadUtil.ExecInSTAThread(new Action(OpenSequentalProtocolEditor), null, true);
            }
        }

        private void CloseTargetSearchSettingWindow()
        {
            // The flag ends true only if a window was open, e.g. status goes to Progress with the
            // window shown: flag false, close queued, flag true, and Idle later reopens it; with
            // no window the flag stays false.
            reOpenTargetSearchSettingWindow = false;
            if (this.targetSearchSettingWindow != null)
            {
                // The null-conditional covers the field having been cleared by the Closed handler
                // before this action runs.
                UIThreadUtil.ExecInSTAThread(new Action(() => this.targetSearchSettingWindow?.Close()), null, true);
                reOpenTargetSearchSettingWindow = true;
            }
        }


        /// <summary>
        /// Other status values leave the window as it is.
        /// </summary>
        private void ProtocolStatus_SatusChanged(object sender, SatusChangedEventArg<EProtocolStatus> e)
        {
            if (e.NewValue == EProtocolStatus.Idle)
            {
                OpenTargetSearchSettingWindowFromCache();
            }
            else if (e.NewValue == EProtocolStatus.Progress)
            {
                CloseTargetSearchSettingWindow();
            }
        }

        private void OperationMode_SatusChanged(object sender, SatusChangedEventArg<EOperationMode> e)
        {
            if (e.NewValue == EOperationMode.Manual)
            {
                // Reopens only when the provider reports idle, so moving to Manual during a
                // sequential run keeps the window closed.
                if (this.TargetSearchProvider.IsIdle)
                {
                    OpenTargetSearchSettingWindowFromCache();
                }
            }
            else if (e.NewValue == EOperationMode.Measurement)
            {
                CloseTargetSearchSettingWindow();
            }
        }


        /// <summary>
        /// The string argument is unused; only in Manual mode does a starting sequential
        /// measurement hide the editor, since Measurement mode already closed it in
        /// OperationMode_SatusChanged.
        /// </summary>
        private void TargetSearchProvider_BeginSequentialMeasurementEvent(string _)
        {
            if (this.MeasurementContextViewModel.OperationMode.Status == EOperationMode.Manual)
            {
                CloseTargetSearchSettingWindow();
            }
        }

        private void TargetSearchProvider_EndSequentialMeasurementEvent()
        {
            // The experiment description is reset only when the last result reports completion.
            if (TargetSearchProvider.ResultAtLast.IsCompleted)
            {
                this.ExperimentViewModel.ResetDescription();
            }

            if (this.MeasurementContextViewModel.OperationMode.Status == EOperationMode.Manual)
            {
                OpenTargetSearchSettingWindowFromCache();
            }

            // When auto-saving the second-pass protocol is switched on, the protocol file list is
            // looked up again after each sequential measurement ends.
            if (this.MeasurementContextViewModel.SettingProvider.User.TargetSearchParameter.AutoSaveSetting.SaveSecondPassMeasurementProtocol)
            {
                this.ProtocolLoadViewModel.LookupProtocolFiles();

            }
        }

    }
}
