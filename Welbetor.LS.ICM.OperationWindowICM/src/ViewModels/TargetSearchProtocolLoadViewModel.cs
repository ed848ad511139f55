/*
 * A view model lists, saves and deletes target-search protocol files (*.tpr) kept in the user's
 * target-search protocol folder, and points its inherited load and delete commands at the main
 * window's menu commands. A lookup reads each file's header through
 * TargetSearchProtocolFileInfo.FromFileName, drops files that fail to load or that belong to a
 * different attachment, then calls OnUpdateCollectedProtocols. Saving asks for a name and
 * description, builds a path in the same folder, runs the menu save command and scans the folder
 * again. When an extra attachment is attached, the current protocol's name is reset if no listed
 * protocol has that name.
 */
using GalaSoft.MvvmLight;
using System;
using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.FrameWorkService;
using System.Linq;
using System.IO;
using GalaSoft.MvvmLight.Command;
using System.Windows.Input;
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class TargetSearchProtocolLoadViewModel : ProtocolLoadViewModel
    {
        public TargetSearchProtocolLoadViewModel () : base()
        {
            // These lambdas read MainViewModel.Current only when they are invoked, not while this
            // constructor runs.
            getDeleteProtocolFileCommandMain = () => MainViewModel.Current.MenuCommands.DeleteTargetSearchProtocol;
            getLoadProtocolFileCommandMain = () => MainViewModel.Current.MenuCommands.LoadTargetSearchProtocol;
        }

        protected override void InterlockStatus_SatusChanged(object sender, Welbetor.LS.ICM.Model.Primitive.SatusChangedEventArg<EInterlockStatus> e)
        {
            // An interlock status change re-evaluates only the load command's CanExecute.
            LoadProtocolFileCommand.RaiseCanExecuteChanged();
        }

        protected override void LookupProtocolFiles_()
        {
            // Clearing first makes every lookup a full rebuild, so files removed from disk also
            // leave the list.
            CollectedProtocols.Clear();

            var loadedAttachmentName = GetLoadedAttachmentname();

            var dir = FolderUtil.GetUserTargetSearchProtocol();
            // A file that fails to parse gives null and is skipped, and so is one whose Attachment
            // is "B" while "A" is loaded.
            foreach (TargetSearchProtocolFileInfo pr in LookupProtocolFiles(dir, "*.tpr")
                                                        .Select(fn => LoadProtocolFileInfo(fn, false))
                                                        .Where(pr => pr != null && pr.Attachment == loadedAttachmentName))
            {
                CollectedProtocols.Add(pr);
            }

            OnUpdateCollectedProtocols();
        }

        private TargetSearchProtocolFileInfo LoadProtocolFileInfo(string filename, bool isTemplate)
        {
            TargetSearchProtocolFileInfo pr = null;
            // Any exception is logged as a trace entry and becomes null, so one unreadable file
            // does not stop the whole lookup.
            try
            {
                pr = TargetSearchProtocolFileInfo.FromFileName(filename, isTemplate);
            }
            catch(Exception e)
            {
                Provider.Current.WriteLog(new TraceLog() { Information = e.ToString() });
            }
            return pr;
        }

        public override ICommand SaveAsProtocolFileCommand
        {
            get
            {
                // The command is created on first access and cached after that. Its CanExecute is
                // the menu save command's CanExecute.
                return saveAsProtocolFileCommand ??
                     (saveAsProtocolFileCommand = new RelayCommand<object>(
                         obj =>
                         {
                             var protocol = MainViewModel.Current.TargetSearchSettingControlViewModel.Source;
                             var defaultFileName = protocol.GetFileNameFromProtocolInformation(false, true);


                             string name, description;
                             // If the dialog returns false, nothing is saved and the list is left
                             // unchanged.
                             if (ShowNameAndDescriptionViewModel("Save Sequential Protocol", defaultFileName, protocol.ProtocolInformation.Description, out name, out description))
                             {
                                 var path = CreateSaveFilePath(name);
                                 protocol.ProtocolInformation.Description = description;
                                 MainViewModel.Current.MenuCommands.SaveTargetSearchProtocol.Execute(path);
                                 // The folder is scanned again so the newly saved file appears in
                                 // the list.
                                 LookupProtocolFiles();
                             }
                         },
                         MainViewModel.Current.MenuCommands.SaveTargetSearchProtocol.CanExecute));
            }
        }

        protected override string CreateSaveFilePath(string fileName)
        {
            // For example, the name "scan1" becomes "scan1.tpr" in the target-search folder.
            // Whether the file already exists is not checked here.
            return Path.Combine(FolderUtil.GetUserTargetSearchProtocol(), fileName + ".tpr");
        }

        protected override void measurementContextViewModel_AdditionalAttachmentAttached(object sender, EventArgs e)
        {
            base.measurementContextViewModel_AdditionalAttachmentAttached(sender, e);

            var provider = AppModel.CurrentInstance.TargetSearchMeasurementProvider.ProtocolProvider;
            if (provider.Source != null && provider.Source.ProtocolInformation != null)
            {
                // The base handler runs first. After that, if no collected protocol has the
                // current protocol's name, the name is reset.
                if (!CollectedProtocols.Any(item => item.Name == provider.Source.ProtocolInformation.Name))
                {
                    provider.Source?.ResetProtocolName();
                }
            }
        }
    }


    public class TargetSearchProtocolFileInfo : ProtocolFileInfo
    {
        #region "FileInfo"
        string identificationName;
        /// <summary>
        /// Set in FromFileName to the file name with its extension but without its directory.
        /// </summary>
        public override string IdentificationName { get { return identificationName; } }

        public static TargetSearchProtocolFileInfo FromFileName(string fileName, bool isTemplate)
        {
            var document = ICMSchemaUtil.Load(fileName);
            var retval = new TargetSearchProtocolFileInfo();

            // The file name and the measurement target info are both taken from the same loaded
            // document.
            SetFileName(retval, fileName, document, isTemplate);
            SetMeasurementTargetInfo(retval, document);

            try
            {
                retval.identificationName = Path.GetFileName(retval.FileNameFullPath);
            }
            catch { retval.identificationName = retval.FileName; }

            return retval;
        }
        #endregion //"FileInfo"
    }
}
