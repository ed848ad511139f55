/*
 * Holds the shared state and commands behind a protocol load list: the collected file records, the
 * selection, focus, sorting, and the commands for loading, deleting and saving. A subclass
 * supplies the folder scan (LookupProtocolFiles_), the save path and the SaveAs command. It must
 * also assign the two Func getters that give the main window's real load and delete commands.
 * Attachment events from the measurement context raise change notices for the displayed attachment
 * and sample. An additional-attachment change also triggers a new scan. Scans requested from
 * background threads are marshalled onto the WPF dispatcher before they touch the observable list.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Threading;
using System.ComponentModel;

using Microsoft.Win32;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using LocalizeResource = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;
    public abstract class ProtocolLoadViewModel : ViewModelBase
    {
        #region MeasurementContextViewModel control
        /// <summary>
        /// Set through the property below, which keeps the event subscriptions in step with the
        /// current context.
        /// </summary>
        private MeasurementContextViewModel measurementContextViewModel; //80120

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set
            {
                // Unsubscribing from the old context before subscribing to the new one means
                // events from a replaced context no longer reach this view model. It also stops
                // handlers from running twice when the same context is assigned again.
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.AttachmentAttached -= measurementContextViewModel_AttachmentAttached; //80120
                    measurementContextViewModel.AdditionalAttachmentAttached -= measurementContextViewModel_AdditionalAttachmentAttached; //80120
                    measurementContextViewModel.InterlockStatus.SatusChanged -= this.InterlockStatus_SatusChanged;
                }
                measurementContextViewModel = value;
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.AttachmentAttached += measurementContextViewModel_AttachmentAttached; //80120
                    measurementContextViewModel.AdditionalAttachmentAttached += measurementContextViewModel_AdditionalAttachmentAttached; //80120
                    measurementContextViewModel.InterlockStatus.SatusChanged += this.InterlockStatus_SatusChanged;
                }
            }
        }
        #endregion

        #region equipmentProvider??
        private EquipmentProvider equipmentProvider; //80120

        /// <summary>
        /// In the measurement subclass, each file loaded by a scan reads its ContainersInformation.
        /// </summary>
        public EquipmentProvider EquipmentProvider
        {
            get
            {
                return equipmentProvider;
            }
            set
            {
                equipmentProvider = value;
            }
        }
        #endregion

        #region abstract methods for 
        protected abstract void InterlockStatus_SatusChanged(object sender, SatusChangedEventArg<EInterlockStatus> e); //80120

        #endregion

        #region protocol ??
        /// <summary>
        /// All sorting, clearing and adding happen on this one instance. The setter swaps the
        /// reference without raising a change notice, so bindings keep showing the old collection.
        /// </summary>
        private ObservableCollection<ProtocolFileInfo> collectedProtocols = new ObservableCollection<ProtocolFileInfo>();
        public ObservableCollection<ProtocolFileInfo> CollectedProtocols
        {
            get { return collectedProtocols; }
            set { collectedProtocols = value; }
        }

        /// <summary>
        /// Sorts oldest first by creation time.
        /// </summary>
        private Comparison<ProtocolFileInfo> ComparisonTime = delegate(ProtocolFileInfo x, ProtocolFileInfo y)
        { return x.CreateTime.CompareTo(y.CreateTime); };

        /// <summary>
        /// string.Compare is culture-sensitive and places null before any text. The version
        /// comparison below follows the same rule, so versions are ordered as text: "10" sorts
        /// before "9".
        /// </summary>
        private Comparison<ProtocolFileInfo> ComparisonName = delegate(ProtocolFileInfo x, ProtocolFileInfo y)
        { return string.Compare(x.Name, y.Name); };

        private Comparison<ProtocolFileInfo> ComparisonVersion = delegate(ProtocolFileInfo x, ProtocolFileInfo y)
        { return string.Compare(x.Version, y.Version); };

        private ProtocolFileInfo selectedProtocol;
        public ProtocolFileInfo SelectedProtocol
        {
            get { return selectedProtocol; }
            set
            {
                selectedProtocol = value;
                RaisePropertyChanged(nameof(SelectedProtocol));
                // Load and Delete can run only with a selection; MVVM Light's commands are not re-queried by WPF.
                LoadProtocolFileCommand.RaiseCanExecuteChanged();
                ((RelayCommand<ProtocolFileInfo>)DeleteProtocolFileCommand).RaiseCanExecuteChanged();
            }
        }
        #endregion

        #region protocol-sort
        /// <summary>
        /// The sort methods are public so the view can call them, and virtual so a subclass can use
        /// its own comparison.
        /// </summary>
        public virtual void SortByTime()
        {
            CollectedProtocols.Sort(ComparisonTime);

        }

        public virtual void SortByName()
        {
            CollectedProtocols.Sort(ComparisonName);
        }

        public virtual void SortByVersion()
        {
            CollectedProtocols.Sort(ComparisonVersion);
        }

        /// <summary>
        /// These two base sorts read the properties of the base class directly. The measurement
        /// subclass overrides both.
        /// </summary>
        public virtual void SortByAttachment()
        {
            CollectedProtocols.Sort((x, y) => string.Compare(x.Attachment, y.Attachment));
        }

        public virtual void SortBySample()
        {
            CollectedProtocols.Sort((x, y) => string.Compare(x.Sample, y.Sample));
        }
        #endregion protocol-sort

        #region IsFocused, SelectedProtocol
        private bool isFocused;
        public bool IsFocused
        {
            get { return isFocused; }
            set
            {
                isFocused = value;
                RaisePropertyChanged(nameof(IsFocused));
            }
        }

        /// <summary>
        /// With an empty list the request is ignored and IsFocused keeps its previous value.
        /// </summary>
        internal void SetFocused(bool focused)
        {
            if (CollectedProtocols.Count > 0)
            {
                IsFocused = focused;
            }
        }
        #endregion

        #region Attachment??
        #region MeasurementContextからのイベント

        /// <summary>
        /// Display text for the loaded attachment, with the suffix. Attachment and additional
        /// attachment are read from the main view model's measurement context, not from the
        /// MeasurementContextViewModel property.
        /// </summary>
        public string LoadedAttachment  //80051
        {
            get
            {
                var attachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment;
                var additionalAttachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;

                string name = AttachmentProvider.GetHolderName(attachment, additionalAttachment, useSuffix: true);

                return name;
            }
        }

        /// <summary>
        /// Same names as LoadedAttachment but without the suffix. This is the value the protocol
        /// files store in their attachment, so scans filter on it.
        /// </summary>
        protected static string GetLoadedAttachmentname()
        {
            var attachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment;
            var additionalAttachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;

            string name = AttachmentProvider.GetHolderName(attachment, additionalAttachment, useSuffix: false);

            return name;
        }

        /// <summary>
        /// Raises both notices synchronously on the UI dispatcher when called from a background
        /// thread while a WPF Application exists. Otherwise it raises them inline, for example when
        /// no Application is running.
        /// </summary>
        public void UpdateLoadedAttachment()
        {
            Action action = () => { RaisePropertyChanged("LoadedSample"); RaisePropertyChanged("LoadedAttachment"); };
            if (Application.Current != null && Thread.CurrentThread.IsBackground)
                Application.Current.Dispatcher.Invoke(action);
            else
                action.Invoke();
        }

        /// <summary>
        /// Only the attachment text depends on the additional attachment, so LoadedSample is not
        /// raised here.
        /// </summary>
        public void UpdateLoadedAdditionalAttachment()
        {
            Action action = () => { RaisePropertyChanged("LoadedAttachment"); }; //80120

            if (Application.Current != null && Thread.CurrentThread.IsBackground)
                Application.Current.Dispatcher.Invoke(action);
            else
                action.Invoke();
        }

        protected virtual void measurementContextViewModel_AttachmentAttached(object sender, EventArgs e)
        {
            UpdateLoadedAttachment();
        }

        /// <summary>
        /// The scan filters protocols by attachment name, so an additional-attachment change also
        /// rebuilds the list.
        /// </summary>
        protected virtual void measurementContextViewModel_AdditionalAttachmentAttached(object sender, EventArgs e)
        {
            //80120
            UpdateLoadedAdditionalAttachment();
            LookupProtocolFiles();
        }


        /// <summary>
        /// Returns an empty string, not null, when no sample container is selected.
        /// </summary>
        public string LoadedSample
        {
            get
            {
                var sample = MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer;

                if (sample == null)
                    return "";

                return sample.ToString();
            }
        }
        #endregion
        #endregion

        #region ルーチンを追加してリファクター

        /// <summary>
        /// Dispatcher.Invoke waits until the scan finishes, and the return stops the body from
        /// running a second time on the background thread.
        /// </summary>
        public void LookupProtocolFiles()
        {
            if (Application.Current != null && Thread.CurrentThread.IsBackground)
            {
                Application.Current.Dispatcher.Invoke(LookupProtocolFiles_);
                return;
            }
            LookupProtocolFiles_();
        }

        protected abstract void LookupProtocolFiles_();

        /// <summary>
        /// プロトコルファイルを、指定したパス及びフィルターをもとに検索します
        /// </summary>
        /// <param name="usrF">プロトコルファイルが格納されたパス。</param>
        /// <param name="filter">プロトコルファイルのファイルフィルター。</param>
        /// <returns>プロトコルファイルのコレクション。</returns>
        public IEnumerable<string> LookupProtocolFiles(string usrF, string filter)
        {
            // Searches subfolders too and returns a lazy sequence. A missing folder throws
            // DirectoryNotFoundException when enumeration starts.
            return Directory.EnumerateFiles(usrF, filter, SearchOption.AllDirectories);
        }
        #endregion

        #region save as protocol

        #region save as protocol command,  //* move to main anyway 80120
        /// <summary>
        /// Backing field the subclass fills the first time it reads SaveAsProtocolFileCommand, so
        /// the same command instance is returned afterwards.
        /// </summary>
        protected RelayCommand<Object> saveAsProtocolFileCommand;

        public abstract ICommand SaveAsProtocolFileCommand
        {
            get;
        }
        protected abstract string CreateSaveFilePath(string fileName);
        #endregion

        #region delete protocol command  ##MeasurementContext
        private RelayCommand<ProtocolFileInfo> deleteProtocolFileCommand;
        /// <summary>
        /// プロトコルファイルを削除するコマンドです
        /// </summary>
        public ICommand DeleteProtocolFileCommand
        {
            get
            {
                // The file record is the command parameter and its full path goes to the main
                // delete command. The list is then scanned again so the deleted file disappears.
                // The command is enabled only when something is selected, a record was passed, and
                // the main command accepts the path.
                return deleteProtocolFileCommand ?? (deleteProtocolFileCommand = new RelayCommand<ProtocolFileInfo>(
                    fi =>
                    {
                        getDeleteProtocolFileCommandMain().Execute(fi.FileNameFullPath);
                        LookupProtocolFiles();
                    },
                    fi => { return SelectedProtocol != null && fi != null && getDeleteProtocolFileCommandMain().CanExecute(fi.FileNameFullPath); }));
            }
        }
        protected Func<ICommand> getDeleteProtocolFileCommandMain;
        #endregion

        #region Load protocol command
        private RelayCommand<ProtocolFileInfo> loadProtocolFileCommand;
        public RelayCommand<ProtocolFileInfo> LoadProtocolFileCommand
        {
            get
            {
                // Same checks as delete, with the main load command. After loading, the attachment
                // and sample notices are raised instead of a new scan.
                return loadProtocolFileCommand ?? (loadProtocolFileCommand = new RelayCommand<ProtocolFileInfo>(
                    fp =>
                    {
                        getLoadProtocolFileCommandMain().Execute(fp.FileNameFullPath);
                        UpdateLoadedAttachment();
                    },
                    fp => { return SelectedProtocol != null && fp != null && getLoadProtocolFileCommandMain().CanExecute(fp.FileNameFullPath); }
                    ));
            }
        }

        protected Func<ICommand> getLoadProtocolFileCommandMain;
        #endregion

        #region save Action  ?? anyway save and naming dialogue
        /// <summary>
        /// Opens a modal dialog centred over the main window, with PreviewOKFunc as the overwrite
        /// check. A dialog result of null or false counts as cancel: both outputs become null and
        /// the method returns false.
        /// </summary>
        protected bool ShowNameAndDescriptionViewModel(string header, string name, string description, out string saveFileName, out string saveDescription)
       {
            // showdialog  -> viewmodel -> Dialogue
            NameAndDescriptionViewModel viewModel = new NameAndDescriptionViewModel()
            {
                Header = header,
                Name = name,
                Description = description,
                PreviewOKFunc = NameAndDescriptionViewModelPreviewOK
            };

            // create dialog
            bool? result = new NameAndDescriptionDialog()
            {
                Owner = Application.Current.MainWindow,
                DataContext = viewModel,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();
            bool saved = result.HasValue && result.Value;
            if (saved)
            {
               saveFileName = viewModel.Name;  
                saveDescription = viewModel.Description;
            }
            else
            {
                saveFileName = null;
                saveDescription = null;
            }
            return saved;
        }

        /// <summary>
        /// Confirming a name whose file already exists in the save location asks OK/Cancel. The
        /// method returns false only when the user cancels that prompt.
        /// </summary>
        protected bool NameAndDescriptionViewModelPreviewOK(NameAndDescriptionViewModel vm)
        {
            bool result = true;
            if (File.Exists(CreateSaveFilePath(vm.Name)))
                result = MessageBox.Show(vm.Owner, vm.Name + LocalizeResource.MSG_ProtocolLoad_AlreadyExists, MessageBoxImage.Exclamation.ToString(),
                    MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK;

            return result;
        }
        #endregion

        #region event,  call to setting selection WindowsModel
        /// <summary>
        /// The empty starting delegate lets the event be raised safely when nothing has subscribed.
        /// </summary>
        public event Action<ProtocolLoadViewModel> UpdateCollectedProtocols = delegate { };
        protected void OnUpdateCollectedProtocols() { UpdateCollectedProtocols(this); }


        #endregion

        /// <summary>
        /// Directory.CreateDirectory does nothing when a folder already exists, so repeated calls
        /// are harmless.
        /// </summary>
        private void Prepare()  // **protocol事前準備 （Main/User Folder)
        {
            String systemFolder = FolderUtil.GetSystemTemplateProtocol();
            String userFolder = FolderUtil.GetUserProtocol();

            Directory.CreateDirectory(systemFolder);
            Directory.CreateDirectory(userFolder);
        }
    }
    #endregion Base of MaasurementProtocol, ExperimentProtocol
}
