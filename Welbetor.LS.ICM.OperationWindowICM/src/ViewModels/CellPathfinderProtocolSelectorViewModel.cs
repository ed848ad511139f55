/*
 * Lets the user pick a Cell Pathfinder protocol for a post-process setting and writes the choice
 * back into the post-process's ProtocolPath. Initialize sets Source, then UpdateProtocolList
 * builds one view model per protocol info from the application's postprocess provider and selects
 * the entry whose path matches, or else the first one. Assigning Source, or making a selection
 * that differs from the current one, raises UpdatedProtocol with the post-process object.
 * isSuspendUpdateSelectedProtocol is set only while a matched list is being assigned, and it
 * blocks writes to SelectedProtocol and ProtocolPath during that time.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.PFAnalysis.Model;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class CellPathfinderProtocolSelectorViewModel : ViewModelBase
    {
        // プロトコルのプロパティ変更時に、ProtocolPathのプロパティ変更メッセージを発行しないためのフラグ
        private bool isSuspendUpdateSelectedProtocol = false;

        private CellPathfinderPostProcess source;

        /// <summary>
        /// Read from the current application model on every access.
        /// </summary>
        public PostprocessProvider PostprocessProvider => AppModel.CurrentInstance.PostprocessProvider;

        public CellPathfinderPostProcess Source
        {
            get
            {
                return this.source;
            }

            set
            {
                this.source = value;
                this.RaisePropertyChanged("Source");
                this.RaisePropertyChanged("ProtocolPath");
                // UpdatedProtocol fires on every assignment, even when the same object is set
                // again.
                this.UpdatedProtocol(this.source);
            }
        }

        public PathData ProtocolPath
        {
            get
            {
                if (this.source == null)
                {
                    return null;
                }

                return this.source.ProtocolPath;
            }

            set
            {
                // Writes are dropped without a source or while suspended; otherwise the path is
                // stored into the post-process object itself.
                if (this.source != null && !this.isSuspendUpdateSelectedProtocol)
                {
                    this.source.ProtocolPath = value;
                    this.RaisePropertyChanged("ProtocolPath");
                }
            }
        }

        private ObservableCollection<CellPathfinderProtocolViewModel> protocolList;

        public ObservableCollection<CellPathfinderProtocolViewModel> ProtocolList
        {
            get
            {
                return this.protocolList;
            }

            set
            {
                this.protocolList = value;
                this.RaisePropertyChanged("ProtocolList");
            }
        }

        private CellPathfinderProtocolViewModel selectedProtocol;

        public CellPathfinderProtocolViewModel SelectedProtocol
        {
            get
            {
                return this.selectedProtocol;
            }

            set
            {
                // While suspended, writes are ignored and the previous selection stays in place.
                if (this.isSuspendUpdateSelectedProtocol)
                {
                    return;
                }

                // Computed from the incoming value before it is swapped for the list's own
                // instance, so a different object with the same path and hash still counts as
                // unchanged.
                bool changed = !CellPathfinderProtocolViewModel.CompareSource(this.selectedProtocol, value);

                // An item in the list with the same FullPath replaces the incoming value, so the
                // stored selection is always an instance from ProtocolList when one matches.
                CellPathfinderProtocolViewModel matchProtocol =
                    this.protocolList.FirstOrDefault(proto => proto.FullPath == value?.FullPath);
                if (matchProtocol != null)
                {
                    value = matchProtocol;
                }

                this.selectedProtocol = value;
                this.RaisePropertyChanged("SelectedProtocol");

                if (changed)
                {
                    if (this.selectedProtocol != null)
                    {
                        this.ProtocolPath = this.selectedProtocol.PathData;
                    }
                    else
                    {
                        // Clearing the selection writes a default path instead of leaving the old
                        // one in place.
                        this.ProtocolPath = CellPathfinderPostProcess.GenDefaultPathData();
                    }

                    this.UpdatedProtocol(this.source);
                }
            }
        }

        public bool Initialize(CellPathfinderPostProcess postProcess)
        {
            // A null post-process is rejected before any state is touched.
            if (postProcess == null)
                return false;

            this.Source = postProcess;
            this.UpdateProtocolList();

            // Still null after the refresh only when the provider returned no protocols, because
            // GetSelectedProtocol otherwise falls back to the first entry.
            if (this.selectedProtocol == null)
            {
                this.ProtocolPath = CellPathfinderPostProcess.GenDefault().ProtocolPath;
            }

            return true;
        }

        public void UpdateProtocolList()
        {
            ObservableCollection<CellPathfinderProtocolViewModel> list = new ObservableCollection<CellPathfinderProtocolViewModel>();
            foreach (CellPathfinderProtocolInfo protocol in this.PostprocessProvider.GetCPfProtocol())
            {
                CellPathfinderProtocolViewModel vm = new CellPathfinderProtocolViewModel { Source = protocol };
                list.Add(vm);
            }

            // When the current path matches an entry, the flag is held while the list is assigned
            // so that ProtocolPath is not overwritten. Without a match the first entry is chosen,
            // and setting it below writes that entry's path into Source.
            bool hasMatch = CellPathfinderProtocolSelectorViewModel.GetSelectedProtocol(list, this.ProtocolPath, out CellPathfinderProtocolViewModel selectedProtocol);
            isSuspendUpdateSelectedProtocol = hasMatch ? true : false;
            this.ProtocolList = list;
            isSuspendUpdateSelectedProtocol = false;

            this.SelectedProtocol = selectedProtocol;
        }

        internal static bool GetSelectedProtocol(
            ObservableCollection<CellPathfinderProtocolViewModel> list,
            PathData selectedProtocol,
            out CellPathfinderProtocolViewModel updateSelectedProtocol)
        {
            // A match needs equal Name, Target and Value on PathData, and the first match wins.
            // With a null path, no match or an empty list, the first entry or null is returned
            // together with false.
            bool isMatch = true;
            updateSelectedProtocol = null;
            if (selectedProtocol != null)
            {
                var match = list.Where(item =>
                    item.PathData.Name == selectedProtocol.Name &&
                    item.PathData.Target == selectedProtocol.Target &&
                    item.PathData.Value == selectedProtocol.Value
                );
                updateSelectedProtocol = match.Count() > 0 ? match.First() : null;
            }

            if (updateSelectedProtocol == null)
            {
                updateSelectedProtocol = list.FirstOrDefault();
                isMatch = false;
            }

            return isMatch;
        }

        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event Action<CellPathfinderPostProcess> UpdatedProtocol = (vm) => { };
    }
}
