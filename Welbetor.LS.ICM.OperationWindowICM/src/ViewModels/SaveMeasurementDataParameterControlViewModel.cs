/*
 * Presents a SaveMeasurementDataParameter model as bindable properties. Getters read through to
 * the model with defaults when none is loaded, and setters write through only when one is. The
 * folder suffix and the plate name are cleaned by FileUtil.RemoveInvalidCharAndCheckLength with a
 * limit of 39 before they are stored. A plate-name change also invokes the PlateIDUpdated
 * callback. Initialize loads the model and then replaces an empty plate name with "NoPlateID". The
 * folder command asks ExperimentViewModel for a path and stores it only when one is returned.
 */
using System;
using GalaSoft.MvvmLight;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class SaveMeasurementDataParameterControlViewModel : ViewModelBase
    {
        private SaveMeasurementDataParameter source;

        public SaveMeasurementDataParameter Source
        {
            get { return source; }
            set
            {
                source = value;

                // Every derived name is raised because a new model changes all of them. A property
                // added later must be listed here too.
                RaisePropertyChanged("Source");
                RaisePropertyChanged("ExperimentFolderPath");
                RaisePropertyChanged("SaveFolderSuffix");
                RaisePropertyChanged("PlateID");
                RaisePropertyChanged("IsEnabledPreIncubationTime");
                RaisePropertyChanged("PreIncubationTime");
                RaisePropertyChanged("HasSource");
            }
        }

        public string ExperimentFolderPath
        {
            // Maps to the model's SaveFolder.
            get { return source == null ? null : source.SaveFolder; }
            set
            {
                if (source != null)
                {
                    source.SaveFolder = value;
                    RaisePropertyChanged("ExperimentFolderPath");
                }
            }
        }

        public string SaveFolderSuffix
        {
            get
            {
                return source == null
                    ? null
                    : source.SaveFolderSuffix;
            }
            set
            {
                if (source != null)
                {
                    // The value is stored only after cleaning, so the stored suffix may differ
                    // from what the user typed.
                    string folderName = FileUtil.RemoveInvalidCharAndCheckLength(value, 39);

                    source.SaveFolderSuffix = folderName;
                    RaisePropertyChanged("SaveFolderSuffix");
                }
            }
        }

        public string PlateID
        {
            // "NoPlateID" is shown when no model is loaded. It is the same placeholder that
            // Initialize writes for an empty name.
            get { return source == null ? "NoPlateID" : source.PlateName; }
            set
            {

                if (source != null)
                {
                    // Trim runs after cleaning, so leading and trailing whitespace never reaches
                    // PlateName.
                    var normalizedPlateName = FileUtil.RemoveInvalidCharAndCheckLength(value, 39).Trim();
                    source.PlateName = normalizedPlateName;
                    RaisePropertyChanged("PlateID");

                    // Runs after the change notification, and only when a model exists.
                    PlateIDUpdated();
                }

            }
        }

        public bool IsEnabledPreIncubationTime
        {
            get { return source == null ? false : source.IsEnabledPreIncubationTime; }
            set
            {
                if (source != null)
                {
                    source.IsEnabledPreIncubationTime = value;
                    RaisePropertyChanged("IsEnabledPreIncubationTime");
                }
            }
        }

        public decimal PreIncubationTime
        {
            // Default of 10 when no model is loaded.
            get { return source == null ? 10M : source.PreIncubationTime; }
            set
            {
                if (source != null)
                {
                    source.PreIncubationTime = value;
                    RaisePropertyChanged("PreIncubationTime");
                }
            }
        }

        public bool HasSource
        {
            get { return Source != null; }
        }

        /// <summary>
        /// Starts as an empty delegate, so the PlateID setter can invoke it before anyone assigns a
        /// handler.
        /// </summary>
        private Action plateIDUpdated = () => { };
        public Action PlateIDUpdated
        {
            get { return plateIDUpdated; }
            set { plateIDUpdated = value; }
        }

        public void Initialize(SaveMeasurementDataParameter source)
        {
            Source = source;

            // With no model, the getter returns the placeholder and this branch is skipped. With a
            // model whose PlateName is null or empty, the setter stores "NoPlateID" and
            // PlateIDUpdated fires.
            if (string.IsNullOrEmpty(PlateID))
            {
                PlateID = "NoPlateID";
            }

        }

        #region SelectExperimentFolderCommand

        private RelayCommand selectExperimentFolderCommand;
        public ICommand SelectExperimentFolderCommand
        {
            get
            {
                // Created on first access, and the same instance is returned afterwards.
                if (selectExperimentFolderCommand == null)
                {
                    selectExperimentFolderCommand = new RelayCommand(SelectExperimentFolder);
                }

                return selectExperimentFolderCommand;
            }
        }

        private void SelectExperimentFolder()
        {
            // A null result is treated as a cancel, so the current path is kept. If no model is
            // loaded, the assignment below is ignored by the setter.
            string folderPath = ExperimentViewModel.SelectExperimentFolder(this, ExperimentFolderPath, MessengerInstance);

            if (folderPath != null)
            {
                ExperimentFolderPath = folderPath;
            }
        }

        #endregion
    }
}
