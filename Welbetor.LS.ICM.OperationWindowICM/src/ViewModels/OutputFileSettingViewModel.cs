/*
 * Edits which outputs (slice stack, MIP, SUM) are saved, reading and writing them directly on a
 * SaveImageFileInfo reached through an alias object. After each change, ValidateOutputSetting
 * disables the checkbox of the last checked output so at least one stays selected. UpdateZSlice
 * switches between the user's cached choices and a one-slice default whenever the Z count crosses
 * between 1 and more than 1. The isSuspendParameterChanged flag keeps these programmatic updates
 * from raising ParameterChanged, which otherwise fires after every user edit.
 */
using System;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class OutputFileSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// Snapshot of the user's Save* choices, restored when the controls become enabled again.
        /// </summary>
        private Welbetor.LS.ICM.Models.ModelData.Schema.SaveImageFileInfo userSettingChache;
        private bool isSuspendParameterChanged;
        private Welbetor.LS.ICM.Model.Primitive.AliasObject<Welbetor.LS.ICM.Models.ModelData.Schema.SaveImageFileInfo> source;
        /// <summary>
        /// Fixed settings applied while only a single Z slice exists.
        /// </summary>
        private SaveImageFileInfo oneSliceSetting = SaveImageFileInfo.GenDefault();
        private bool isEnableControl;
        private bool isEnableSlice;
        private bool isEnableMIP;
        private bool isEnableSUM;

        /// <summary>
        /// Starts with an empty handler, so the event can be invoked without a null check.
        /// </summary>
        public event Action<OutputFileSettingViewModel> ParameterChanged = (item) => { };

        public OutputFileSettingViewModel(AliasObject<SaveImageFileInfo> saveFileInfoAlias)
        {
            this.source = saveFileInfoAlias;
            // Taken before validation so the first switch to enabled can restore the settings the
            // view model was created with.
            userSettingChache = Source.Clone() as SaveImageFileInfo;
            ValidateOutputSetting();
        }

        /// <summary>
        /// Resolved through the alias on every access, so reads and writes always reach the alias's
        /// current target.
        /// </summary>
        public SaveImageFileInfo Source { get { return source.Target; } }

        public MainCommands MainCommands { get { return MainViewModel.Current.MainCommands; } }

        public bool IsEnableControl
        {
            get { return isEnableControl; }
            set
            {
                isEnableControl = value;
                RaisePropertyChanged("IsEnableControl");
            }
        }

        public bool SaveSlice
        {
            get { return Source.ExistsSlice; }
            set
            {
                Source.ExistsSlice = value;
                // Re-evaluate which boxes may be toggled before notifying, so bound controls read
                // the new enable states.
                ValidateOutputSetting();
                RaisePropertyChanged("SaveSlice");
                OnParameterChanged();
            }
        }

        public bool SaveMIP
        {
            get { return Source.ExistsMIP; }
            set
            {
                Source.ExistsMIP = value;
                ValidateOutputSetting();
                RaisePropertyChanged("SaveMIP");
                OnParameterChanged();
            }
        }

        public bool SaveSUM
        {
            get { return Source.ExistsSUM; }
            set
            {
                Source.ExistsSUM = value;
                ValidateOutputSetting();
                RaisePropertyChanged("SaveSUM");
                OnParameterChanged();
            }
        }

        public bool IsEnableSlice
        {
            get { return isEnableSlice; }
            set
            {
                isEnableSlice = value;
                RaisePropertyChanged("IsEnableSlice");
            }
        }
        public bool IsEnableMIP
        {
            get { return isEnableMIP; }
            set
            {
                isEnableMIP = value;
                RaisePropertyChanged("IsEnableMIP");
            }
        }
        public bool IsEnableSUM
        {
            get { return isEnableSUM; }
            set
            {
                isEnableSUM = value;
                RaisePropertyChanged("IsEnableSUM");
            }
        }

        public void UpdateFormLoadProtocol(int zNumber)
        {
            this.isSuspendParameterChanged = true;
            
            // The cache is refreshed from the newly loaded settings before the Z count is applied,
            // so a switch to enabled restores the loaded values.
            this.userSettingChache = Source.Clone() as SaveImageFileInfo;
            UpdateZSlice(zNumber);
            ValidateOutputSetting();
            RaisePropertyChanged("SaveSlice");
            RaisePropertyChanged("SaveMIP");
            RaisePropertyChanged("SaveSUM");

            this.isSuspendParameterChanged = false;
        }

        public void UpdateZSlice(int zNumber)
        {
            this.isSuspendParameterChanged = true;

            // The previous state is kept so the Save* values change only when enablement actually
            // flips, not on every call.
            bool before = isEnableControl;

            // For example, zNumber 1 disables the controls and zNumber 5 enables them.
            IsEnableControl = (zNumber > 1);

            if (before != IsEnableControl)
            {
                if (IsEnableControl)
                {
                    SaveSlice = userSettingChache.ExistsSlice;
                    SaveMIP = userSettingChache.ExistsMIP;
                    SaveSUM = userSettingChache.ExistsSUM;
                }
                else
                {
                    // Before the one-slice defaults overwrite Source, the current choices are
                    // saved so they can be restored later. The Save* setters below do not raise
                    // ParameterChanged because the suspend flag is set.
                    this.userSettingChache = Source.Clone() as SaveImageFileInfo;
                    SaveSlice = oneSliceSetting.ExistsSlice;
                    SaveMIP = oneSliceSetting.ExistsMIP;
                    SaveSUM = oneSliceSetting.ExistsSUM;
                }
            }

            this.isSuspendParameterChanged = false;
        }

        private void ValidateOutputSetting()
        {
            // Counts the checked outputs. With only MIP checked the count is 1, so MIP's box is
            // disabled while the unchecked Slice and SUM boxes stay enabled. With two or more
            // checked, or none, every box is enabled.
            int checkCount = 0;

            if (SaveSlice)
                checkCount++;
            if (SaveMIP)
                checkCount++;
            if (SaveSUM)
                checkCount++;

            IsEnableSlice = ((checkCount > 1) || (!SaveSlice));
            IsEnableMIP = ((checkCount > 1) || (!SaveMIP));
            IsEnableSUM = ((checkCount > 1) || (!SaveSUM));
        }

        private void OnParameterChanged()
        {
            // Suppressed while UpdateZSlice or UpdateFormLoadProtocol apply values, so only user
            // edits notify listeners.
            if (this.isSuspendParameterChanged == false)
            {
                this.ParameterChanged(this);
            }
        }
    }
}
