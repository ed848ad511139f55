/*
 * Holds a working copy of an experiment's folder path, user folder name, plate ID and description
 * for a start-measurement dialog. The constructor copies the four values from the given
 * ExperimentViewModel, and the dialog edits them here. Only UpdateViewModel writes them back, to
 * that same ExperimentViewModel. The browse command asks ExperimentViewModel to pick a folder and
 * keeps the result locally, and the OK button state is derived from the plate ID.
 */
using System;
using GalaSoft.MvvmLight;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class FolderAndPlateSettingViewModel : ViewModelBase
    {
        public FolderAndPlateSettingViewModel(ExperimentViewModel experimentVM)
        {
            this.ExperimentViewModel = experimentVM;
            // The values go through the property setters, so the user folder name and plate ID
            // copied in are cleaned by the same FileUtil call as typed input.
            this.ExperimentFolderPath = experimentVM.ExperimentFolderPath;
            this.RecordingMeasurementUserFolderName = experimentVM.RecordingMeasurementUserFolderName;
            this.PlateID = experimentVM.PlateID;
            this.Description = experimentVM.RecordingMeasurementsDescription;
        }
        /// <summary>
        /// タイトル
        /// </summary>
        private string title = "Start Measurement";
        public string Title
        {
            get { return this.title; }
            set
            {
                this.title = value;
                RaisePropertyChanged("Title");
            }
        }

        /// <summary>
        ///ExperimentViewModel
        /// </summary>
        private ExperimentViewModel experimentViewModel;
        public ExperimentViewModel ExperimentViewModel
        {
            get { return this.experimentViewModel; }
            set
            {
                this.experimentViewModel = value;
                RaisePropertyChanged("ExperimentViewModel");
            }
        }

        /// <summary>
        ///実験フォルダのパス
        /// </summary>
        private string experimentFolderPath;
        public string ExperimentFolderPath
        {
            get { return this.experimentFolderPath; }
            set
            {
                this.experimentFolderPath = value;
                RaisePropertyChanged("ExperimentFolderPath");
            }
        }

        /// <summary>
        /// ユーザ定義フォルダ名
        /// </summary>
        private string recordingMeasurementUserFolderName;
        public string RecordingMeasurementUserFolderName
        {
            get { return this.recordingMeasurementUserFolderName; }
            set
            {
                // What gets stored is the result of FileUtil.RemoveInvalidCharAndCheckLength for
                // the input with a limit argument of 39, not the raw input.
                this.recordingMeasurementUserFolderName = FileUtil.RemoveInvalidCharAndCheckLength(value, 39, null);
                RaisePropertyChanged("RecordingMeasurementUserFolderName");
            }
        }

        /// <summary>
        /// plateID
        /// </summary>
        private string plateID;
        public string PlateID
        {
            get { return this.plateID; }
            set
            {
                // Unlike the folder name, the plate ID is also trimmed, so an input of only spaces
                // becomes empty and disables OK.
                this.plateID = FileUtil.RemoveInvalidCharAndCheckLength(value, 39, null).Trim();
                RaisePropertyChanged("PlateID");
                // IsOKButtonEnabled has no setter and is computed from PlateID, so its change is
                // announced here for the binding to refresh.
                RaisePropertyChanged("IsOKButtonEnabled");
            }
        }

        /// <summary>
        /// Description
        /// </summary>
        private string description;
        public string Description
        {
            get { return this.description; }
            set
            {
                this.description = value;
                RaisePropertyChanged("Description");
            }
        }

        /// <summary>
        /// OKボタンの有効・無効
        /// </summary>
        public bool IsOKButtonEnabled
        {
            get
            {
                // The trimmed value is tested, so " A1 " enables OK while "   " does not.
                return !string.IsNullOrEmpty(this.PlateID);
            }
        }


        /// <summary>
        /// 実験フォルダ参照コマンド
        /// </summary>
        private RelayCommand selectExperimentFolderCommand;
        public ICommand SelectExperimentFolderCommand
        {
            get
            {
                if (this.selectExperimentFolderCommand == null)
                {
                    this.selectExperimentFolderCommand = new RelayCommand(this.SelectExperimentFolder);
                }
                return this.selectExperimentFolderCommand;
            }
        }

        private void SelectExperimentFolder()
        {
            // A null result is treated as no selection and leaves the current path in place.
            string newPath = ExperimentViewModel.SelectExperimentFolder(this, ExperimentFolderPath, MessengerInstance);
            if(newPath != null)
            {
                this.ExperimentFolderPath = newPath;
            }
        }

        // Post-Dialogs'Job
        public void UpdateViewModel()
        {
            // The folder path is handed over through UpdateExperimentFolderPath, while the other
            // three values are assigned to properties; until this runs, dialog edits stay local.
            this.ExperimentViewModel.UpdateExperimentFolderPath(this.ExperimentFolderPath);
            this.ExperimentViewModel.RecordingMeasurementUserFolderName = this.RecordingMeasurementUserFolderName;
            this.ExperimentViewModel.PlateID = this.PlateID;
            this.ExperimentViewModel.RecordingMeasurementsDescription = this.Description;
        }
    }
}
