/*
 * Wraps an Experiment model so that WPF can bind to it, and lets the user pick the folder that
 * measurements are recorded to. Most setters write straight through to Source or
 * Source.CurrentMeasurement, then raise a change notification under the property's own name.
 * Folder, user-folder, suffix and plate-ID text first goes through
 * FileUtil.RemoveInvalidCharAndCheckLength. Folder selection runs in order: the command's
 * CanExecute gate, then the dialog and its checks in SelectExperimentFolder, then
 * UpdateExperimentFolderPath, which stores and saves the choice. IsIdle follows the assigned
 * MeasurementViewModel through its MeasurementStatusChanged event.
 */
using System;
using System.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Forms;

    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;

    using Welbetor.LS.ICM.Model.Commands;
    using Welbetor.LS.ICM.Model.Models;

    public class ExperimentViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region model access

        private Experiment source;
        /// <summary>
        /// The setter raises no change notification, so views bound to the wrapper properties are
        /// not refreshed by assigning a new Source alone.
        /// </summary>
        public Experiment Source
        {
            get
            {
                return this.source;
            }
            set
            {
                this.source = value;
            }
        }

        public string ExperimentFolderPath
        {
            get
            {
                return this.Source.ExperimentFolderPath;
            }
            set
            {
                Source.ExperimentFolderPath = value;
                RaisePropertyChanged("ExperimentFolderPath");
            }
        }

        public string RecordingMeasurementUserFolderName
        {
            get
            {
                return this.Source.UserFolderName;
            }
            set
            {
                // The same limit argument of 39 is used here, for PlateID and for
                // AnalysisFolderSuffix.
                Source.UserFolderName = FileUtil.RemoveInvalidCharAndCheckLength(value, 39);
                RaisePropertyChanged("RecordingMeasurementUserFolderName");
            }
        }

        

        public string PlateID
        {
            get
            {
                return this.Source.CurrentMeasurement.PlateID;
            }
            set
            {
                // Trim runs after the character and length filtering, so surrounding spaces are
                // removed from the stored ID as well.
                this.Source.CurrentMeasurement.PlateID = FileUtil.RemoveInvalidCharAndCheckLength(value, 39).Trim();
                RaisePropertyChanged("PlateID");
                // After a plate ID change, the main commands are refreshed through UpdateCommnads
                // so their availability is evaluated again against the new value.
                MainViewModel.Current.MainCommands.UpdateCommnads();
            }
        }

        public string RecordingMeasurementsDescription
        {
            get
            {
                return this.Source.CurrentMeasurement.CurerntDescription;
            }
            set
            {
                this.Source.CurrentMeasurement.CurerntDescription = value;
                RaisePropertyChanged("RecordingMeasurementsDescription");
            }
        }

        public bool IsIdle
        {
            get
            {
                // This reads the field directly, so MeasurementViewModel must be assigned before
                // IsIdle is read.
                return measurementViewModel.IsIdle;
            }
        }

        private MeasurementViewModel measurementViewModel = null;
        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return measurementViewModel;
            }
            set
            {
                measurementViewModel = value;
                // Each assignment adds this handler to the new instance, so a status change there
                // re-raises IsIdle for the bound view.
                measurementViewModel.MeasurementStatusChanged += measurementViewModel_MeasurementStatusChanged;
            }
        }

        void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged("IsIdle");
        }

        public string AnalysisFolderSuffix
        {
            get
            {
                return source.AnalysisFolderSuffix;
            }
            set
            {
                this.Source.AnalysisFolderSuffix = FileUtil.RemoveInvalidCharAndCheckLength(value, 39);
                RaisePropertyChanged("AnalysisFolderSuffix");
            }
        }
        #endregion model access

        #region SelectExperimentFolderCommand

        private ICommand selectExperimentFolderCommand = null;
        public ICommand SelectExperimentFolderCommand
        {
            get
            {
                if (selectExperimentFolderCommand == null)
                {
                    selectExperimentFolderCommand = new DelegateCommand<string>(SelectExperimentFolderCommandExecute, SelectExperimentFolderCommandCanExecute);
                }
                return selectExperimentFolderCommand;
            }
        }

        public bool SelectExperimentFolderCommandCanExecute(string parameter)
        {
            // The folder can be changed only while the measurement context reports Idle or
            // ICRReadyIdle; every other status disables the command.
            if (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle || MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.ICRReadyIdle)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void SelectExperimentFolderCommandExecute(string parameter)
        {
            // The dialog starts at the folder of the application-wide experiment from
            // AppModel.CurrentInstance, not at this wrapper's Source; null means cancelled or
            // rejected.
            string s = ExperimentViewModel.SelectExperimentFolder(this, AppModel.CurrentInstance.Experiment.ExperimentFolderPath, MessengerInstance);
            if (s != null)
            {
                UpdateExperimentFolderPath(s);
            }
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled or a check fails; each
        /// failure is reported as an OK-only exclamation DialogMessage sent through the given
        /// messenger.
        /// </summary>
        public static string SelectExperimentFolder(object sender, string defaultFolder, IMessenger messengerInstance)
        {
            string result = null;

            var diag = new FolderBrowserDialog();
            diag.Description = "Please Select Measurement Folder.";
            diag.RootFolder = Environment.SpecialFolder.Desktop;
            diag.SelectedPath = defaultFolder;
            diag.ShowNewFolderButton = true;

            if (diag.ShowDialog() == DialogResult.OK)
            {
                var isDriveNameResolved = true;
                var di = new System.IO.DirectoryInfo(diag.SelectedPath);
                var driveRootName = System.IO.Path.GetPathRoot(diag.SelectedPath);
                // The root of the chosen path must equal the root directory name of a drive that
                // the system lists. For example, "D:\Data" has root "D:\", which matches drive D,
                // while a UNC path such as "\\server\share\x" matches no drive and is refused.
                var drive = System.IO.DriveInfo.GetDrives().SingleOrDefault(d => d.RootDirectory.Name == driveRootName);
                isDriveNameResolved = (drive != null);
                string message;
                if (!isDriveNameResolved)
                {
                    message = "Is not possible to record to ["
                        + diag.SelectedPath
                        + "]. "
                        + Environment.NewLine
                        + "Please specify a fixed drive or a network drive to the root.";
                    messengerInstance.Send(new DialogMessage(sender, message, r => { }) { Caption = "Experiment Folder", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Exclamation });
                    return result;
                }

                // The model's own rule is checked next; when it refuses, it supplies the message
                // that is shown.
                bool canselect = Experiment.CanSelectExperimentFolder(diag.SelectedPath, out message);
                if (canselect)
                {
                    result = diag.SelectedPath;
                }
                else
                {
                    messengerInstance.Send(new DialogMessage(sender, message, r => { }) { Caption = "Experiment Folder", Button = MessageBoxButton.OK, Icon = MessageBoxImage.Exclamation });
                }
            }
            return result;
        }

        public void UpdateExperimentFolderPath(string targetFolder)
        {
            // Order matters here: the path goes into the root-path history, then into the bound
            // property (which notifies the view), then becomes the user's RootPath, and only then
            // are the user settings saved to UserSettingPath.
            AppModel.CurrentInstance.SettingProvider.User.UserFolderInfo.AddRootPathHistory(targetFolder);

            ExperimentFolderPath = targetFolder;
            AppModel.CurrentInstance.SettingProvider.User.UserFolderInfo.RootPath = targetFolder;
            AppModel.CurrentInstance.SettingProvider.User.Save(AppModel.CurrentInstance.UserSettingPath);
        }

        public void ResetDescription()
        {
            // This does nothing when there is no Source or no current measurement.
            if (this.Source != null && this.Source.CurrentMeasurement != null)
            {
                this.Source.CurrentMeasurement.ResetDescription();
                RaisePropertyChanged("RecordingMeasurementsDescription");
            }
        }

        public void ResetPlateID()
        {
            // Going through the PlateID setter means the filtering, change notification and
            // command refresh also apply to the default text.
            this.PlateID = "NoPlateID";
        }

        #endregion SelectExperimentFolderCommand
    }
}
