using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.LocalizeResource;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The system setting window: the root folder of the measurements, the CV8000 metadata output and the language. The
    /// window edits working copies; they are applied (and the user setting saved) only when the
    /// window closes after OK.
    /// </summary>
    public class SystemSettingViewModel : ViewModelBase
    {
        private readonly SettingProvider setting;
        private string cvRootfolderPathWork;
        private string selectedLanguage;
        private bool outputCVFormatWork;

        public SystemSettingViewModel(SettingProvider setting)
        {
            this.setting = setting;
            this.WindowLoaded();
        }

        /// <summary>Raised after OK when the language was changed.</summary>
        public event Action ChangeLanguage = () => { };

        public UserSetting UserSetting => this.setting.User;

        /// <summary>The root folder chosen in the window (applied on OK).</summary>
        public string CVRootfolderPathWork
        {
            get => this.cvRootfolderPathWork;
            set
            {
                this.cvRootfolderPathWork = value;
                this.RaisePropertyChanged(nameof(CVRootfolderPathWork));
            }
        }

        /// <summary>Whether a recording writes the CV8000 metadata (applied on OK).</summary>
        public bool OutputCVFormatWork
        {
            get => this.outputCVFormatWork;
            set
            {
                this.outputCVFormatWork = value;
                this.RaisePropertyChanged(nameof(OutputCVFormatWork));
            }
        }

        /// <summary>The languages that can be chosen ("EN", "JP").</summary>
        public List<string> Languages => this.setting.UsingLanguage.SelectableValues.Select(v => v.Value).ToList();

        /// <summary>The language chosen in the window (applied on OK).</summary>
        public string SelectedLanguage
        {
            get => this.selectedLanguage;
            set
            {
                this.selectedLanguage = value;
                this.RaisePropertyChanged(nameof(SelectedLanguage));
            }
        }

        /// <summary>Whether the language chosen differs from the one in use.</summary>
        public bool IsLanguageChanged { get; private set; }

        /// <summary>Set by the OK button before the window closes.</summary>
        public bool IsOklClick { get; set; }

        /// <summary>The language combo box changed its selection.</summary>
        public void SelectionChanged()
        {
            this.IsLanguageChanged = this.selectedLanguage != this.setting.UsingLanguage.Value;
        }

        /// <summary>Takes the working copies from the settings in use.</summary>
        public void WindowLoaded()
        {
            this.CVRootfolderPathWork = this.setting.User.UserFolderInfo.RootPath;
            this.OutputCVFormatWork = this.setting.User.CV8kMetadataParameter.IsOutput;
            this.SelectedLanguage = this.setting.UsingLanguage.Value;
            this.IsLanguageChanged = false;
        }

        /// <summary>
        /// After OK, applies the working copies: the root folder and the metadata output are saved with the user setting,
        /// and a new language switches the program's texts and raises ChangeLanguage.
        /// </summary>
        public void WindowClosing()
        {
            if (!this.IsOklClick)
            {
                return;
            }
            bool userChanged = false;
            if (!string.IsNullOrEmpty(this.CVRootfolderPathWork) && this.CVRootfolderPathWork != this.setting.User.UserFolderInfo.RootPath)
            {
                this.setting.User.UserFolderInfo.AddRootPathHistory(this.CVRootfolderPathWork);
                this.setting.User.UserFolderInfo.RootPath = this.CVRootfolderPathWork;
                userChanged = true;
            }
            if (this.OutputCVFormatWork != this.setting.User.CV8kMetadataParameter.IsOutput)
            {
                this.setting.User.CV8kMetadataParameter.IsOutput = this.OutputCVFormatWork;
                userChanged = true;
            }
            if (userChanged)
            {
                this.setting.User.Save(AppModel.CurrentInstance.UserSettingPath);
            }
            if (this.SelectedLanguage != null && this.SelectedLanguage != this.setting.UsingLanguage.Value)
            {
                this.setting.UsingLanguage.Value = this.SelectedLanguage;
                LanguageSwitch.Current.ChangeCulture(this.setting.UsingLanguage.CultureInfo);
                this.ChangeLanguage();
            }
        }
    }
}
