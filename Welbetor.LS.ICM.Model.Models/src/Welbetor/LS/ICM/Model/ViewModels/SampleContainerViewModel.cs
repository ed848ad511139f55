/*
 * View model around a SampleContainer that offers four commands for edit start, commit, cancel and
 * save-as, each built as a RelayCommand on first read and reused afterwards. Every can-execute
 * predicate returns true, so the commands are always enabled. EditStart sets IsEditing, whose
 * setter raises a property change for bindings.
 */
using System;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.ViewModels
{
    public class SampleContainerViewModel : ViewModelBase
    {
        #region BackingField
        private SampleContainer sampleContainer;
        #endregion

        #region Property
        /// <summary>
        /// Chains to the other constructor with null, so SampleContainerData is null until
        /// assigned.
        /// </summary>
        public SampleContainerViewModel() : this(null)
        {
        }

        public SampleContainerViewModel(SampleContainer sampleContainer)
        {
            this.sampleContainer = sampleContainer;
        }

        /// <summary>
        /// Replacing the container raises no notification, so bindings to it do not refresh on
        /// their own.
        /// </summary>
        public SampleContainer SampleContainerData { get => sampleContainer; set => sampleContainer = value; }

        #endregion

        #region CommandProperty
        private RelayCommand startEditCommand;
        private RelayCommand commitChangesCommand;
        private RelayCommand cancelEditingCommand;
        private RelayCommand saveAsCommand;

        public ICommand StartEditCommand
        {
            get
            {
                // The null check is the cache: later reads return the stored command, so its
                // CanExecuteChanged subscribers stay attached.
                if (startEditCommand == null)
                {
                    startEditCommand = new RelayCommand(EditStart, CanEditStart);
                }

                return startEditCommand;
            }
        }

        public ICommand CommitChangesCommand
        {
            get
            {
                if (commitChangesCommand == null)
                {
                    commitChangesCommand = new RelayCommand(CommitChanges, CanCommitChanges);
                }

                return commitChangesCommand;
            }
        }

        public ICommand CancelEditingCommand
        {
            get
            {
                if (cancelEditingCommand == null)
                {
                    cancelEditingCommand = new RelayCommand(CancelEditing, CanCancelEditing);
                }

                return cancelEditingCommand;
            }
        }


        public ICommand SaveAsCommand
        {
            get
            {
                if (saveAsCommand == null)
                {
                    saveAsCommand = new RelayCommand(SaveAs, CanSaveAs);
                }

                return saveAsCommand;
            }
        }
        #endregion

        #region RelayCommandPrivateMethod
        /// <summary>
        /// Notifies through ViewModelBase on every assignment, even when the value is unchanged.
        /// </summary>
        bool isEditing;
        public bool IsEditing
        {
            get => isEditing;
            set
            {
                isEditing = value;
                RaisePropertyChanged(nameof(IsEditing));
            }
        }

        private bool CanEditStart()
        {
            return true;
        }

        public void EditStart()
        {
            // Goes through the IsEditing setter so the change is notified.
            IsEditing = true;
        }

        private bool CanCommitChanges()
        {
            return true;
        }

        public void CommitChanges()
        {
        }

        private bool CanCancelEditing()
        {
            return true;
        }

        public void CancelEditing()
        {
        }

        private bool CanSaveAs()
        {
            return true;
        }

        public void SaveAs()
        {
        }

        private void Verify()
        {
            throw new InvalidOperationException("実装してません");
        }
        #endregion
    }
}
