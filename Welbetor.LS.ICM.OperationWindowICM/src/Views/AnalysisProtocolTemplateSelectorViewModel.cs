/*
 * View model behind the protocol selector dialog, holding one tab view model per protocol folder.
 * Initialize builds the tabs, subscribes to each tab's SelectedItem event and selects the first
 * tab; LoadFiles then has every tab load its files on a thread pool thread while isBusy is true.
 * Changing the tab or the selection inside a tab recomputes SelectedProtocolPath and raises
 * notifications for the derived properties, all of which read through selectedTab. The delete
 * command removes the files of the unlocked selected protocols after confirmation. Dispose stops
 * the background loop at the next folder, waits for it to finish, then unsubscribes and disposes
 * the tabs.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using lr = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// Provides the view model of analysis protocol selector window.
    /// </summary>
    public class AnalysisProtocolTemplateSelectorViewModel : ViewModelBase, IDisposable
    {
        #region Fields

        /// <summary>
        /// Parent of the confirmation and error message boxes; it stays the main window unless the
        /// dialog assigns itself through Owner.
        /// </summary>
        private Window owner = Application.Current.MainWindow;

        /// <summary>
        /// True from LoadFiles until the background loop ends; Dispose polls it.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Read by the background loop after each folder so loading stops once disposal begins.
        /// </summary>
        private bool isDisposed = false;
        private string selectedProtocolPath = null;
        private ObservableCollection<AnalysisProtocolTemplateTabItemViewModel> folderList = new ObservableCollection<AnalysisProtocolTemplateTabItemViewModel>();
        private AnalysisProtocolTemplateTabItemViewModel selectedTab = null;

        /// <summary>
        /// Both commands are created on first access and then reused.
        /// </summary>
        private RelayCommand loadAnalysisSettingCommand;
        private RelayCommand deleteSettingCommand;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the owner window.
        /// </summary>
        internal Window Owner
        {
            get { return this.owner; }
            set { this.owner = value; }
        }

        /// <summary>
        /// Gets or sets the selected protocol file path.
        /// </summary>
        public string SelectedProtocolPath
        {
            get { return this.selectedProtocolPath; }
            set
            {
                this.selectedProtocolPath = value;
                // Raised on every set, even when the value does not change.
                this.RaisePropertyChanged("SelectedProtocolPath");
            }
        }

        /// <summary>
        /// Gets or sets the list for folder tabs.
        /// </summary>
        public ObservableCollection<AnalysisProtocolTemplateTabItemViewModel> FolderList
        {
            get { return this.folderList; }
            set
            {
                this.folderList = value;
                this.RaisePropertyChanged("FolderList");
            }
        }

        /// <summary>
        /// Gets or sets the selected tab.
        /// </summary>
        public AnalysisProtocolTemplateTabItemViewModel SelectedTab
        {
            get { return this.selectedTab; }
            set
            {
                this.selectedTab = value;
                this.RaisePropertyChanged("SelectedTab");
                // ViewMode, SelectedProtocol and the other derived properties all read through
                // selectedTab, so a tab change must notify each of them.
                this.RaisePropertyChanged("ViewMode");
                this.RaisePropertyChanged("SelectedProtocol");
                this.RaisePropertyChanged("IsSelectedItem");
                this.RaisePropertyChanged("ObjectDetectListViewModel");
                this.RaisePropertyChanged("ObjectLinkSettingViewModel");
                this.RaisePropertyChanged("Description");

                // Switching tabs also resets the path to that tab's selection, for example to null
                // when the new tab has nothing selected.
                this.SelectedProtocolPath = this.SelectedProtocol is not null ? this.SelectedProtocol.ProtocolFilePath : null;
            }
        }

        /// <summary>
        /// Gets the view mode of selected tab.
        /// </summary>
        public AnalysisProtocolTemplateTabItemViewModel.ViewModeType ViewMode
        {
            get
            {
                // With no tab the mode is Image, the same mode the template selector maps to the
                // image template.
                if (this.selectedTab is null)
                    return AnalysisProtocolTemplateTabItemViewModel.ViewModeType.Image;

                return this.selectedTab.ViewMode;
            }
        }

        /// <summary>
        /// Gets the selected protocol of selected tab.
        /// </summary>
        public AnalysisProtocolTemplateItemViewModel SelectedProtocol
        {
            get
            {
                if (this.selectedTab is null)
                    return null;

                return this.selectedTab.SelectedProtocol;
            }
        }

        /// <summary>
        /// Gets a value indicating whether any item is selected.
        /// </summary>
        public bool IsSelectedItem
        {
            // False when there is no tab or the tab has no selection; the three getters below then
            // return null.
            get { return this.SelectedProtocol is not null; }
        }

        /// <summary>
        /// Gets the object detect list of selected protocol.
        /// </summary>
        public ObjectDetectListViewModel ObjectDetectListViewModel
        {
            get
            {
                if (!this.IsSelectedItem)
                    return null;

                return this.SelectedProtocol.ObjectDetectListViewModel;
            }
        }

        /// <summary>
        /// Gets the object link settings of selected protocol.
        /// </summary>
        public ObjectLinkSettingViewModel ObjectLinkSettingViewModel
        {
            get
            {
                if (!this.IsSelectedItem)
                    return null;

                return this.SelectedProtocol.ObjectLinkSettingViewModel;
            }
        }

        /// <summary>
        /// Gets the description of selected protocol.
        /// </summary>
        public string Description
        {
            get
            {
                if (!this.IsSelectedItem)
                    return null;

                return this.SelectedProtocol.Description;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Initializes the view.
        /// </summary>
        /// <param name="checkFolderList">
        /// The list of folder tabs: header, directories and view mode.
        /// </param>
        public void Initialize(List<Tuple<string, List<Tuple<string, bool>>, AnalysisProtocolTemplateTabItemViewModel.ViewModeType>> checkFolderList)
        {
            // Each tuple holds a tab header, a list of directory strings each paired with a bool,
            // and a view mode. Calling this again appends more tabs rather than replacing them.
            foreach (var folder in checkFolderList)
            {
                var vm = new AnalysisProtocolTemplateTabItemViewModel()
                {
                    Header = folder.Item1,
                    DirectoryList = folder.Item2,
                    ViewMode = folder.Item3,
                };

                // Dispose removes this subscription.
                vm.SelectedItem += item_SelectedItem;

                this.FolderList.Add(vm);
            }

            // An empty list leaves SelectedTab null, so every derived property returns its
            // no-selection value.
            if (0 < this.FolderList.Count)
                this.SelectedTab = this.FolderList.First();
        }

        public void LoadFiles()
        {
            // Set before queueing so that a Dispose called immediately afterwards still waits.
            this.isBusy = true;

            // The loop runs off the UI thread, so this method returns before any folder has
            // loaded.
            ThreadPool.QueueUserWorkItem((obj) =>
            {
                foreach (var folder in this.FolderList)
                {
                    folder.LoadFiles();

                    // Checked only between folders: a folder already loading finishes first.
                    if (this.isDisposed)
                        break;
                }

                // Cleared after an early break as well, which releases the wait in Dispose.
                this.isBusy = false;
            });
        }

        /// <summary>
        /// Runs when a tab reports a selection change. The tab itself is unchanged, so only the
        /// selection-derived properties are raised, read from the currently selected tab.
        /// </summary>
        private void item_SelectedItem()
        {
            this.SelectedProtocolPath = this.SelectedProtocol is not null ? this.SelectedProtocol.ProtocolFilePath : null;
            this.RaisePropertyChanged("SelectedProtocol");
            this.RaisePropertyChanged("IsSelectedItem");
            this.RaisePropertyChanged("ObjectDetectListViewModel");
            this.RaisePropertyChanged("ObjectLinkSettingViewModel");
            this.RaisePropertyChanged("Description");
        }

        /// <summary>
        /// Gets the command that loads analysis settings.
        /// </summary>
        public ICommand LoadAnalysisSettingCommand
        {
            get
            {
                if (this.loadAnalysisSettingCommand is null)
                {
                    // Forwards execution and CanExecute to the main window's menu commands, with a
                    // null parameter.
                    this.loadAnalysisSettingCommand = new RelayCommand(
                        () => MainViewModel.Current.MenuCommands.LoadAnalysisSettingCommand_Execute(null),
                        () => MainViewModel.Current.MenuCommands.LoadAnalysisSettingCommand_CanExecute(null));
                }

                return this.loadAnalysisSettingCommand;
            }
        }

        /// <summary>
        /// Gets the command that deletes analysis settings.
        /// </summary>
        public ICommand DeleteSettingCommand
        {
            get
            {
                if (this.deleteSettingCommand is null)
                {
                    this.deleteSettingCommand = new RelayCommand(
                        this.DeleteSettingCommand_Execute,
                        () =>
                            this.selectedTab is not null &&
                            0 < this.selectedTab.SelectedProtocolList.Count &&
                            1 <= this.selectedTab.SelectedProtocolList.Where(item => !item.IsLocked).Count());
                }

                return this.deleteSettingCommand;
            }
        }

        /// <summary>
        /// Performs the delete command.
        /// </summary>
        private void DeleteSettingCommand_Execute()
        {
            // Locked items are skipped without notice. ToList takes a copy because the loop below
            // removes items from SelectedProtocolList.
            var deleteSettings = this.selectedTab.SelectedProtocolList.Where(item => !item.IsLocked).ToList();

            var builder = new StringBuilder();
            var countText_multi = string.Format(lr.MSG_AnalysisProtocolLoader_DeleteProtocols, deleteSettings.Count);
            var countText_single = string.Format(lr.MSG_AnalysisProtocolLoader_DeleteProtocol, deleteSettings.Count);
            // The singular text is used when the count is one; reached through CanExecute, the
            // count is at least one.
            builder.Append(deleteSettings.Count > 1 ? countText_multi : countText_single);

            // Delete settings after a confirmation.
            if (MessageBox.Show(this.owner, builder.ToString(), lr.MSG_DeleteConfirmation, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            // Collects the name of each item that fails, one per line, for a single summary at the
            // end.
            var errors = new StringBuilder();
            foreach (var item in deleteSettings)
            {
                // The log entry is written before the attempt, so failed deletions are logged too.
                Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = this.GetType().Name,
                    MethodName = nameof(DeleteSettingCommand_Execute),
                    Information = $"Delete Protocol: {item.ProtocolFilePath}",
                });

                try
                {
                    // A file already missing is not an error; the item is still removed from the
                    // lists.
                    if (File.Exists(item.ProtocolFilePath))
                        File.Delete(item.ProtocolFilePath);

                    // If File.Delete throws, these removals and the Dispose are skipped, so the
                    // failed item stays listed.
                    this.selectedTab.TemplateList.Remove(item);
                    this.selectedTab.SelectedProtocolList.Remove(item);

                    item.Dispose();
                }
                catch (Exception ex)
                {
                    // A failure does not stop the loop; the remaining items are still tried.
                    errors.AppendLine($"  - {item.ProtocolName}");

                    Provider.Current.WriteLog(new HandledException()
                    {
                        Information = $"Delete Failed: {item.ProtocolFilePath}",
                        InnerException = ex,
                    });
                }
            }

            if (0 < errors.Length)
            {
                // TrimEnd drops the final line break, leaving a header line followed by the
                // indented names.
                var message = $"{lr.MSG_AnalysisProtocolLoader_ErrorMSG}{Environment.NewLine}{errors.ToString().TrimEnd('\r', '\n')}";
                MessageBox.Show(this.owner, message, lr.COMMON_MSG_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void Dispose()
        {
            // Set first so the background loop stops at the next folder boundary.
            this.isDisposed = true;

            if (this.isBusy)
            {
                // Wait for busy completion.
                while (this.isBusy)
                {
                    // Blocks the calling thread, checking every 50 ms, until the loading loop
                    // clears isBusy.
                    System.Threading.Thread.Sleep(50);
                }
            }

            foreach (var item in this.FolderList)
            {
                item.SelectedItem -= item_SelectedItem;
                item.Dispose();
            }

            // The collection is released after every tab has been unsubscribed and disposed.
            this.FolderList = null;
        }
        #endregion
    }
}
