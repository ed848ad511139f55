/*
 * Backs the protocol load list: it scans the system template and user protocol folders for XML
 * files and keeps only those whose Attachment equals the attachment name currently loaded.
 * Commands load, delete and save protocols through MainViewModel.Current.MenuCommands, then
 * refresh the list or the loaded-attachment display. Events from the assigned
 * MeasurementContextViewModel trigger those refreshes and re-evaluate the load command. Property
 * notifications and list rebuilds are sent to the application dispatcher when they are called on a
 * background thread. Most displayed state is read live from MainViewModel.Current rather than
 * stored here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ProtocolLoadViewModel : ViewModelBase
    {
        private MeasurementContextViewModel measurementContextViewModel;
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            // Detaches from the previous context before attaching to the new one, so assigning the
            // same instance twice does not double the handlers, and assigning null simply
            // detaches.
            set
            {
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.AttachmentAttached -= measurementContextViewModel_AttachmentAttached;
                    measurementContextViewModel.AdditionalAttachmentAttached -= measurementContextViewModel_AdditionalAttachmentAttached;
                    measurementContextViewModel.InterlockStatus.SatusChanged -= InterlockStatus_SatusChanged;
                }
                measurementContextViewModel = value;
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.AttachmentAttached += measurementContextViewModel_AttachmentAttached;
                    measurementContextViewModel.AdditionalAttachmentAttached += measurementContextViewModel_AdditionalAttachmentAttached;
                    measurementContextViewModel.InterlockStatus.SatusChanged += InterlockStatus_SatusChanged;
                }
            }
        }

        private ObservableCollection<ProtocolFileInfo> collectedProtocols = new ObservableCollection<ProtocolFileInfo>();
        /// <summary>
        /// The setter swaps the collection without raising PropertyChanged, so existing bindings
        /// keep showing the old instance.
        /// </summary>
        public ObservableCollection<ProtocolFileInfo> CollectedProtocols { get { return collectedProtocols; } set { collectedProtocols = value; } }
        private ProtocolFileInfo selectedProtocol;
        public ProtocolFileInfo SelectedProtocol { get { return selectedProtocol; } set { selectedProtocol = value; RaisePropertyChanged("SelectedProtocol"); } }

        /// <summary>
        /// All comparisons sort ascending; string.Compare is culture-sensitive and orders a null
        /// Attachment or Sample before any non-null value.
        /// </summary>
        Comparison<ProtocolFileInfo> ComparisonTime = (ProtocolFileInfo x, ProtocolFileInfo y) => x.CreateTime.CompareTo(y.CreateTime);
        Comparison<ProtocolFileInfo> ComparisonName = (ProtocolFileInfo x, ProtocolFileInfo y) => string.Compare(x.Name, y.Name);
        Comparison<ProtocolFileInfo> ComparisonVersion = (ProtocolFileInfo x, ProtocolFileInfo y) => string.Compare(x.Version, y.Version);
        Comparison<ProtocolFileInfo> ComparisonAttachment = (ProtocolFileInfo x, ProtocolFileInfo y) => string.Compare(x.Attachment, y.Attachment);
        Comparison<ProtocolFileInfo> ComparisonSample = (ProtocolFileInfo x, ProtocolFileInfo y) => string.Compare(x.Sample, y.Sample);

        public void SortByTime()
        {
            CollectedProtocols.Sort(ComparisonTime);
        }
        public void SortByName()
        {
            CollectedProtocols.Sort(ComparisonName);
        }
        public void SortByVersion()
        {
            CollectedProtocols.Sort(ComparisonVersion);
        }
        public void SortByAttachment()
        {
            CollectedProtocols.Sort(ComparisonAttachment);
        }
        public void SortBySample()
        {
            CollectedProtocols.Sort(ComparisonSample);
        }

        bool isFocused = false;
        public bool IsFocused
        {
            get { return isFocused; }
            set
            {
                isFocused = value;
                RaisePropertyChanged("IsFocused");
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

        public void UpdateLoadedAttachment()
        {
            Action a = () =>
                {
                    RaisePropertyChanged("LoadedSample");
                    RaisePropertyChanged("LoadedAttachment");
                };

            // Only background threads are marshalled, and Invoke blocks until the UI thread has
            // run the notifications; a foreground thread calls the action directly.
            if (Application.Current != null && Thread.CurrentThread.IsBackground)
            {
                Application.Current.Dispatcher.Invoke(a);
                return;
            }

            a();
        }
        /// <summary>
        /// Raises only LoadedAttachment, leaving LoadedSample untouched.
        /// </summary>
        public void UpdateLoadedAdditionalAttachment()
        {
            Action a = () =>
                {
                    RaisePropertyChanged("LoadedAttachment");
                };

            if (Application.Current != null && Thread.CurrentThread.IsBackground)
            {
                Application.Current.Dispatcher.Invoke(a);
                return;
            }

            a();
        }

        private void measurementContextViewModel_AttachmentAttached(object sender, EventArgs e)
        {
            UpdateLoadedAttachment();
        }
        private void measurementContextViewModel_AdditionalAttachmentAttached(object sender, EventArgs e)
        {
            UpdateLoadedAdditionalAttachment();
            // A new additional attachment changes the name used to filter protocols, so the list
            // is rebuilt.
            LookupProtocolFiles();
        }
        private void InterlockStatus_SatusChanged(object sender, SatusChangedEventArg<EInterlockStatus> e)
        {
            // The command exists only after LoadProtocolFileCommand has been read once; before
            // that, interlock changes have nothing to re-evaluate.
            if (loadProtocolFileCommand != null)
            {
                loadProtocolFileCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Passes true as the last argument to GetHolderName, while GetLoadedAttachmentname passes
        /// false; the false form is the one compared with ProtocolFileInfo.Attachment when
        /// filtering.
        /// </summary>
        public string LoadedAttachment
        {
            get
            {
                var attachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment;
                var additionalattachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;
                var loadedAttachment = AttachmentProvider.GetHolderName(attachment, additionalattachment, true);
                return loadedAttachment;
            }
        }

        static string GetLoadedAttachmentname()
        {
            var attachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment;
            var additionalattachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;
            var loadedAttachmentName = AttachmentProvider.GetHolderName(attachment, additionalattachment, false);
            return loadedAttachmentName;
        }

        public string LoadedSample
        {
            get
            {
                var sample = MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer;
                // An empty string, not null, when no sample container is selected.
                return sample == null ? "" : sample.ToString();
            }
        }

        public void LookupProtocolFiles()
        {
            if (Application.Current != null && Thread.CurrentThread.IsBackground)
            {
                Application.Current.Dispatcher.Invoke(new Action(LookupProtocolFiles_));
                return;
            }

            LookupProtocolFiles_();
        }

        /// <summary>
        /// Rebuilds from scratch: templates are added first and user protocols after them, so that
        /// is the order until a sort runs. The filter uses ordinal ==, so case must match exactly,
        /// and a file without attachment elements passes only when the loaded name is also null. An
        /// exception from FromFileName on any file stops the rebuild, leaving the entries added so
        /// far.
        /// </summary>
        void LookupProtocolFiles_()
        {
            CollectedProtocols.Clear();
            var attachmentProvider = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider;
            var attachment = attachmentProvider.Attachment;
            var loadedAttachmentName = GetLoadedAttachmentname();
            var systemTemplateProtocol = FolderUtil.GetSystemTemplateProtocol();
            foreach (var pr in
                LookupProtocolFiles(systemTemplateProtocol)
                .Select(fn => ProtocolFileInfo.FromFileName(fn, true))
                .Where(pr => pr.Attachment == loadedAttachmentName))
            {
                CollectedProtocols.Add(pr);
            }
            // The directory of the running executable, taken from the first command-line argument,
            // is passed to CopyXsltCss together with each protocol folder once that folder has
            // been scanned.
            var s = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);
            Serializer<Models.ModelData.Schema.MeasurementProtocol>.CopyXsltCss(s, systemTemplateProtocol);
            var userProtocol = FolderUtil.GetUserProtocol();

            foreach (var pr in
                LookupProtocolFiles(userProtocol)
                .Select(fn => ProtocolFileInfo.FromFileName(fn, false))
                .Where(pr => pr.Attachment == loadedAttachmentName))
            {
                CollectedProtocols.Add(pr);
            }
            Serializer<Models.ModelData.Schema.MeasurementProtocol>.CopyXsltCss(s, userProtocol);
        }
        public IEnumerable<string> LookupProtocolFiles(string usrF)
        {
            // Searches subfolders too; a folder that does not exist makes EnumerateFiles throw
            // DirectoryNotFoundException.
            return Directory.EnumerateFiles(usrF, "*.xml", SearchOption.AllDirectories);
        }

        private RelayCommand<ProtocolFileInfo> deleteProtocolFileCommand;
        public ICommand DeleteProtocolFileCommand
        {
            get
            {
                // Created once and cached; after deleting through the menu command it rebuilds the
                // list. CanExecute also requires a non-null SelectedProtocol, not just a non-null
                // parameter.
                return deleteProtocolFileCommand ??
                    (deleteProtocolFileCommand = new RelayCommand<ProtocolFileInfo>(
                    fi =>
                    {
                        MainViewModel.Current.MenuCommands.DeleteMeasurementProtocol.Execute(fi.FileNameFullPath);
                        LookupProtocolFiles();
                    },
                    fi => SelectedProtocol != null && fi != null && MainViewModel.Current.MenuCommands.DeleteMeasurementProtocol.CanExecute(fi.FileNameFullPath)
                    ));
            }
        }

        private RelayCommand<ProtocolFileInfo> loadProtocolFileCommand;
        public ICommand LoadProtocolFileCommand
        {
            get
            {
                // After the menu command loads the file, the attachment and sample notifications
                // are raised; the list itself is not rebuilt here.
                return loadProtocolFileCommand ??
                    (loadProtocolFileCommand = new RelayCommand<ProtocolFileInfo>(
                    obj =>
                    {
                        ProtocolFileInfo target = obj;
                        MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.Execute(target.FileNameFullPath);
                        UpdateLoadedAttachment();
                    },
                    obj => SelectedProtocol != null && obj != null && MainViewModel.Current.MenuCommands.LoadMeasurementProtocol.CanExecute(obj.FileNameFullPath)
                    ));
            }
        }

        private RelayCommand<object> saveAsProtocolFileCommand;
        public ICommand SaveAsProtocolFileCommand
        {
            get
            {
                return saveAsProtocolFileCommand ??
                    (saveAsProtocolFileCommand = new RelayCommand<object>(
                    obj =>
                    {
                        // With ProtocolStatus Normal the current provider's protocol is saved; in
                        // any other status the protocol of the selected past measurement is saved.
                        MeasurementProtocol  protocol = MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Normal ?
                            MainViewModel.Current.ProtocolProvider.MeasurementProtocol :
                            MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.Protocol.MeasurementProtocol;

                        // The default name is a timestamp in yyyyMMdd_HHmmss form, an underscore
                        // and "MeasurementProtocol", after stripping ".xml" from the constant.
                        string initialName = "MeasurementProtocol.xml";
                        initialName = initialName.Replace(".xml", "");
                        var vm = new NameAndDescriptionViewModel()
                        {
                            Header = "Save Protocol",
                            Name = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + initialName,
                            Description = protocol.ProtocolInformation.Description,
                            PreviewOKFunc = NameAndDescriptionViewModelPreviewOK
                        };
                        var dlg = new NameAndDescriptionDialog()
                        {
                            Owner = Application.Current.MainWindow,
                            DataContext = vm,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };
                        var r = dlg.ShowDialog();
                        if (r.HasValue && r.Value)
                        {
                            // Path.GetExtension yields ".xml", so the target is the user protocol
                            // folder plus the entered name plus ".xml". The edited description is
                            // copied into the protocol only after OK, and before the save command
                            // runs.
                            var fullpath = Path.Combine(FolderUtil.GetUserProtocol(), dlg.ViewModel.Name + Path.GetExtension("MeasurementProtocol.xml"));
                            protocol.ProtocolInformation.Description = vm.Description;
                            MainViewModel.Current.MenuCommands.SaveMeasurementProtocol.Execute(fullpath);
                            LookupProtocolFiles();
                        }
                    },
                    MainViewModel.Current.MenuCommands.SaveMeasurementProtocol.CanExecute
                    ));
            }
        }

        /// <summary>
        /// Returns false only when a file with that name already exists in the user protocol folder
        /// and the user does not choose OK; the box caption is the enum text "Exclamation".
        /// </summary>
        bool NameAndDescriptionViewModelPreviewOK(NameAndDescriptionViewModel vm)
        {
            bool isOK = true;
            if (File.Exists(Path.Combine(FolderUtil.GetUserProtocol(), vm.Name + Path.GetExtension("MeasurementProtocol.xml"))))
            {
                isOK = MessageBox.Show(vm.Owner, vm.Name + " already exists. Could you overwrite it?", System.Windows.MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK;
            }
            return isOK;
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for folders that already exist, so calling this
        /// repeatedly is harmless; the folder lookups in LookupProtocolFiles_ need both folders to
        /// exist.
        /// </summary>
        void Prepare()
        {
            var systemTemplateProtocol = FolderUtil.GetSystemTemplateProtocol();
            var userProtocol = FolderUtil.GetUserProtocol();

            Directory.CreateDirectory(systemTemplateProtocol);
            Directory.CreateDirectory(userProtocol);
        }

    }
}
