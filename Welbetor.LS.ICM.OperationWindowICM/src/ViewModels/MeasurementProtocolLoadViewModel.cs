/*
 * Gathers saved measurement protocols into the shared list, sorts them, and supports saving the
 * current protocol under a new name. A refresh clears the list and scans the system template
 * folder and then the user protocol folder. From both it keeps only protocols whose attachment
 * matches the attachment now loaded. The actual load, delete and save work is handed to the main
 * window's menu commands, which the constructor binds through the base class's command getters.
 * After each scan, the update event is raised so listeners can react to the new list.
 */
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Welbetor.LS.ICM.OperationWindowICM.Tasks;

using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using LocalizeResource = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;
    public class MeasurementProtocolLoadViewModel : ProtocolLoadViewModel
    {
        #region comparison

        /// <summary>
        /// Items that are not MeasurementProtocolFileInfo compare as an empty attachment.
        /// string.Compare puts a null attachment before any text, so protocols without a
        /// measurement target sort first.
        /// </summary>
        private Comparison<ProtocolFileInfo> ComparisonAttachment = delegate(ProtocolFileInfo x, ProtocolFileInfo y)
        {
            string xa = x is MeasurementProtocolFileInfo ? (x as MeasurementProtocolFileInfo).Attachment : "";
            string ya = y is MeasurementProtocolFileInfo ? (y as MeasurementProtocolFileInfo).Attachment : "";

            return string.Compare(xa, ya);
        };

        /// <summary>
        /// Same rule as the attachment comparison, applied to the sample container name read from
        /// ContainerPath.
        /// </summary>
        private Comparison<ProtocolFileInfo> ComparisonSample = delegate(ProtocolFileInfo x, ProtocolFileInfo y)
        {
            string xs = x is MeasurementProtocolFileInfo ? (x as MeasurementProtocolFileInfo).Sample : "";
            string ys = y is MeasurementProtocolFileInfo ? (y as MeasurementProtocolFileInfo).Sample : "";

            return string.Compare(xs, ys);
        };
        #endregion

        #region basic - Delete/LoadProtocolFileCommand

        /// <summary>
        /// The lambdas read MainViewModel.Current on every call rather than once, so the base Load
        /// and Delete commands always reach the menu commands of the current main view model. These
        /// getters must be set before either command is executed or queried.
        /// </summary>
        public MeasurementProtocolLoadViewModel() //constructor
        {
            this.getDeleteProtocolFileCommandMain = () => MainViewModel.Current.MenuCommands.DeleteMeasurementProtocol;
            this.getLoadProtocolFileCommandMain = () => MainViewModel.Current.MenuCommands.LoadMeasurementProtocol;
        }
        #endregion

        #region protocol-sort
        public override void SortByAttachment()
        {
            CollectedProtocols.Sort(ComparisonAttachment);
        }

        public override void SortBySample()
        {
            CollectedProtocols.Sort(ComparisonSample);
        }
        #endregion



        #region as abstract protected method define's body 

        /// <summary>
        /// An interlock change can change whether loading is allowed, so the Load command is told
        /// to re-query CanExecute.
        /// </summary>
        protected override void InterlockStatus_SatusChanged(object sender, SatusChangedEventArg<EInterlockStatus> e)
        {
            LoadProtocolFileCommand.RaiseCanExecuteChanged();    
        }

        /// <summary>
        /// Filters on the attachment name without suffix, which is what the protocol files store.
        /// The LoadedAttachment display text uses the suffixed name instead. Templates are added
        /// before user protocols, so an unsorted list shows templates first. A file that fails to
        /// parse becomes null and is dropped. Two files with the same attachment both stay, since
        /// there is no de-duplication.
        /// </summary>
        protected override void LookupProtocolFiles_()   //abstract protocol method body
        {
            CollectedProtocols.Clear();
            string loadedAttachmentName = GetLoadedAttachmentname();
            var measurementSystemTemplateProtocol = FolderUtil.GetSystemTemplateProtocol();
            // The file search is recursive and lazy, so each file is parsed only as the loop
            // reaches it. A missing folder makes EnumerateFiles throw DirectoryNotFoundException.
            foreach (var protocolFileInfo in LookupProtocolFiles(measurementSystemTemplateProtocol, "*.xml")
               .Select(fn => LoadProtocolFileInfo(fn, true)) 
               .Where(pr => pr != null && pr.Attachment == loadedAttachmentName))
            {
                CollectedProtocols.Add(protocolFileInfo);
            }

            // xslt put in Program folder -> System template folder 
            string executing = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);
            // The first command-line argument is the running program's path, so its directory is
            // the source handed to CopyXsltCss for the template folder.
            Serializer<MeasurementProtocol>.CopyXsltCss(executing, measurementSystemTemplateProtocol);


            var measurementUserProtocol = FolderUtil.GetUserProtocol();
            foreach (var protocolFileInfo in LookupProtocolFiles(measurementUserProtocol, "*.xml")
               .Select(fn => LoadProtocolFileInfo(fn, false))
               .Where(pr => pr != null && pr.Attachment == loadedAttachmentName))
            {
                CollectedProtocols.Add(protocolFileInfo);
            }

            Serializer<MeasurementProtocol>.CopyXsltCss(executing, measurementUserProtocol);
            OnUpdateCollectedProtocols();
        }
        #endregion

        #region protocol loading
        /// <summary>
        /// Catches every load error and writes it to the trace log, then returns null. The callers'
        /// Where clauses drop that null, so one broken XML file cannot stop the rest of the scan.
        /// </summary>
        private MeasurementProtocolFileInfo LoadProtocolFileInfo(string filename, bool isTemplate)
        {
            MeasurementProtocolFileInfo result = null;
            try
            {
                result = MeasurementProtocolFileInfo.FromFileName(filename, isTemplate);
                result.GetSampleContainerFunc = EquipmentProvider.ContainersInformation.GetSampleContainer;
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new TraceLog { Information = ex.ToString() });
            }

            return result;
        }
        #endregion

        #region protocol saving

        #region save as command
        public override ICommand SaveAsProtocolFileCommand
        {
            get
            {
                return saveAsProtocolFileCommand ?? (saveAsProtocolFileCommand = new RelayCommand<Object>(obj =>
                {
                    // While no protocol is running (status Idle), the protocol being edited is
                    // saved. Otherwise, the protocol attached to the past measurement selected in
                    // the experiment view is saved.
                    var protocol = MainViewModel.Current.MeasurementViewModel.ProtocolStatus == EProtocolStatus.Idle ? MainViewModel.Current.ProtocolProvider.MeasurementProtocol : MainViewModel.Current.ExperimentViewModel.Source.SelectedPastMeasurement.Protocol.MeasurementProtocol;
                    String initialName = protocol.GetFileNameFromProtocolInformation(false, truncateForUserTemplate: true);
                    String saveFileName;
                    String saveDescription;

                    // The dialog opens with a shortened file name built from the protocol
                    // information and the current description. Cancelling leaves the protocol
                    // unchanged.
                    if (ShowNameAndDescriptionViewModel(LocalizeResource.DIALOG_ND_Title, initialName, protocol.ProtocolInformation.Description, out saveFileName, out saveDescription))
                    {
                        String saveFilePath = CreateSaveFilePath(saveFileName); // Create MeasurementProtocol File
                        // Save protocol
                        protocol.ProtocolInformation.Description = saveDescription;
                        // The new description is set on the protocol before the save command runs,
                        // so the saved file contains it. The list is then scanned again so the new
                        // file appears.
                        MainViewModel.Current.MenuCommands.SaveMeasurementProtocol.Execute(saveFilePath);
                        LookupProtocolFiles();
                    }
                },
                MainViewModel.Current.MenuCommands.SaveMeasurementProtocol.CanExecute));
            }

        }

        #endregion

        #region create save Filepath
        protected override string CreateSaveFilePath(string fileName)
        {
            // Path.GetExtension on the fixed name yields ".xml". For example, "MyScan" becomes
            // "MyScan.xml" inside the user protocol folder.
            return Path.Combine(FolderUtil.GetUserProtocol(), fileName + Path.GetExtension("MeasurementProtocol.xml"));
        }
        #endregion

        #endregion
    }

}
