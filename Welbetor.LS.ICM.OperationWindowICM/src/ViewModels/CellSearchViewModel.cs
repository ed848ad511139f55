/*
 * Binds the link, gate and field-limit settings of a cell-search post-process to the view, reading
 * and writing them through Source and giving fixed defaults when Source is null. Initialize sets
 * Source from the provider and then rebuilds the protocol list. If no protocol ends up selected,
 * it writes a default protocol path and default link and gate values. UpdateProtocolList wraps
 * each protocol from the postprocess provider and asks the selector helper which one to select,
 * using isSuspendUpdateSourceValue to block writes to Source while the list is swapped. Choosing a
 * protocol writes its path into Source and derives link and gate names through a feature-target
 * view model, which the edit dialog also uses.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class CellSearchViewModel : ViewModelBase
    {
        public PostprocessProvider PostprocessProvider
        {
            get
            {
                return AppModel.CurrentInstance.PostprocessProvider;
            }
        }

        public StartCellSearchCommand StartCellSearch
        {
            get
            {
                return MainViewModel.Current.MainCommands.StartCellSearch;
            }
        }

        /// <summary>
        /// When true, every setter that writes to Source drops the incoming value and raises no
        /// notification, and SelectedProtocol's setter skips updating the path and names. It is set
        /// only around the ProtocolList assignment in UpdateProtocolList.
        /// </summary>
        private bool isSuspendUpdateSourceValue;

        private CellSearchPostProcess source;
        /// <summary>
        /// Replacing the source raises notifications for the link, gate, field and edit-state
        /// properties, so bindings re-read them from the new object.
        /// </summary>
        public CellSearchPostProcess Source
        {
            get
            {
                return this.source;
            }
            set
            {
                this.source = value;
                this.RaisePropertyChanged(nameof(Source));
                this.RaisePropertyChanged(nameof(LinkName));
                this.RaisePropertyChanged(nameof(LinkCaption));
                this.RaisePropertyChanged(nameof(GateName));
                this.RaisePropertyChanged(nameof(GateCaption));
                this.RaisePropertyChanged(nameof(GateCaptionView));
                this.RaisePropertyChanged(nameof(IsAutoField));
                this.RaisePropertyChanged(nameof(IsManualField));
                this.RaisePropertyChanged(nameof(UsingLimitOfField));
                this.RaisePropertyChanged(nameof(ColumnLimit));
                this.RaisePropertyChanged(nameof(RowLimit));
                this.RaisePropertyChanged(nameof(IsEnabledEdit));
            }
        }

        /// <summary>
        /// Casts Source to CellPathfinderPostProcess in both getter and setter, so a Source of
        /// another type throws InvalidCastException. With no Source the getter returns null.
        /// Writing also notifies IsEnabledEdit, which is computed from this path.
        /// </summary>
        public PathData ProtocolPath
        {
            get
            {
                return ((CellPathfinderPostProcess)this.source)?.ProtocolPath;
            }
            set
            {
                // Same guard as every setter below: with no Source, or while suspended, the value
                // is discarded and no change is raised.
                if ((this.source != null) && (!this.isSuspendUpdateSourceValue))
                {
                    ((CellPathfinderPostProcess)this.source).ProtocolPath = value;
                    this.RaisePropertyChanged(nameof(ProtocolPath));
                    this.RaisePropertyChanged(nameof(IsEnabledEdit));
                }
            }
        }

        public string LinkName
        {
            get
            {
                return this.source?.LinkName;
            }
            set
            {
                if ((this.source != null) && (!this.isSuspendUpdateSourceValue))
                {
                    this.source.LinkName = value;
                    this.RaisePropertyChanged(nameof(LinkName));
                }
            }
        }

        public string LinkCaption
        {
            get
            {
                return this.source?.LinkCaption;
            }
            set
            {
                if ((this.source != null) && (!this.isSuspendUpdateSourceValue))
                {
                    this.source.LinkCaption = value;
                    this.RaisePropertyChanged(nameof(LinkCaption));
                }
            }
        }

        public string GateName
        {
            get
            {
                return this.source?.GateName;
            }
            set
            {
                if ((this.source != null) && (!this.isSuspendUpdateSourceValue))
                {
                    this.source.GateName = value;
                    this.RaisePropertyChanged(nameof(GateName));
                }
            }
        }

        public string GateCaption
        {
            get
            {
                return this.source?.GateCaption;
            }
            set
            {
                if ((this.source != null) && (!this.isSuspendUpdateSourceValue))
                {
                    this.source.GateCaption = value;
                    this.RaisePropertyChanged(nameof(GateCaption));
                    // GateCaptionView is derived from GateCaption, so both are notified together.
                    this.RaisePropertyChanged(nameof(GateCaptionView));
                }
            }
        }

        /// <summary>
        /// Display form of the gate caption: null or "" shows "All", while "G1" stays "G1". It is
        /// read-only and is refreshed only by the GateCaption setter and by Source changes.
        /// </summary>
        public string GateCaptionView
        {
            get
            {
                return ((GateCaption == null) || (GateCaption == "")) ? "All" : GateCaption;
            }
        }

        public bool IsAutoField
        {
            get
            {
                // With no Source these getters fall back to auto field on, field limit off, and 10
                // for both ColumnLimit and RowLimit.
                return this.source?.MeasureParameter.IsAutoField ?? true;
            }
            set
            {
                if ((this.source != null) && (!this.isSuspendUpdateSourceValue))
                {
                    this.source.MeasureParameter.IsAutoField = value;
                    this.RaisePropertyChanged(nameof(IsAutoField));
                    this.RaisePropertyChanged(nameof(IsManualField));
                    // Re-queries the start command so its enabled state is checked again after the
                    // auto/manual mode changes.
                    this.StartCellSearch.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Inverse of IsAutoField with the same default, so with no Source it is false.
        /// </summary>
        public bool IsManualField
        {
            get
            {
                return !(this.source?.MeasureParameter.IsAutoField ?? true);
            }
        }

        public bool UsingLimitOfField
        {
            get
            {
                return this.source?.MeasureParameter.UsingLimitOfField ?? false;
            }
            set
            {
                if ((this.source != null) && (!this.isSuspendUpdateSourceValue))
                {
                    this.source.MeasureParameter.UsingLimitOfField = value;
                    this.RaisePropertyChanged(nameof(UsingLimitOfField));
                }
            }
        }

        public int ColumnLimit
        {
            get
            {
                return this.source?.MeasureParameter.ColumnLimit ?? 10;
            }
            set
            {
                if ((this.source != null) && (!this.isSuspendUpdateSourceValue))
                {
                    this.source.MeasureParameter.ColumnLimit = value;
                    this.RaisePropertyChanged(nameof(ColumnLimit));
                }
            }
        }

        public int RowLimit
        {
            get
            {
                return this.source?.MeasureParameter.RowLimit ?? 10;
            }
            set
            {
                if ((this.source != null) && (!this.isSuspendUpdateSourceValue))
                {
                    this.source.MeasureParameter.RowLimit = value;
                    this.RaisePropertyChanged(nameof(RowLimit));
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
                this.RaisePropertyChanged(nameof(ProtocolList));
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
                // Compares by reference before storing. The notification is raised even when the
                // same object is assigned again.
                var changed = (this.selectedProtocol != value);

                this.selectedProtocol = value;
                this.RaisePropertyChanged(nameof(SelectedProtocol));

                // Path and names are rewritten only for a real change outside suspension. A null
                // selection writes the default path data, and UpdateLinkNameAndGateName then takes
                // its reset branch because selectedProtocol is null.
                if ((!this.isSuspendUpdateSourceValue) && changed)
                {
                    if (this.selectedProtocol != null)
                    {
                        this.ProtocolPath = this.selectedProtocol.PathData;

                        this.UpdateLinkNameAndGateName();
                    }
                    else
                    {
                        this.ProtocolPath = CellPathfinderPostProcess.GenDefaultPathData();

                        this.UpdateLinkNameAndGateName();
                    }
                }
            }
        }

        public bool IsEnabledEdit
        {
            get
            {
                // Editing needs a path whose Value is neither null nor "". For example, a default
                // path with an empty Value disables editing.
                return (this.ProtocolPath != null) && (this.ProtocolPath.Value != null) && (this.ProtocolPath.Value != "");
            }
        }

        /// <summary>
        /// Source must be assigned first, because UpdateProtocolList matches protocols against the
        /// new Source's ProtocolPath. The default path is taken from a freshly generated default
        /// post-process cast to CellPathfinderPostProcess.
        /// </summary>
        public void Initialize(PostProcessSettingProvider provider)
        {
            this.Source = provider.CellSearchPostProcess;

            this.UpdateProtocolList();

            if (this.selectedProtocol == null)
            {
                this.ProtocolPath = ((CellPathfinderPostProcess)CellSearchPostProcess.GenDefault()).ProtocolPath;

                this.ResetLinkNameAndGateName();
            }
        }

        public void UpdateProtocolList()
        {
            var newProtocolList = new ObservableCollection<CellPathfinderProtocolViewModel>();
            foreach (var item in this.PostprocessProvider.GetCPfProtocol())
            {
                var vm = new CellPathfinderProtocolViewModel()
                {
                    Source = item
                };

                newProtocolList.Add(vm);
            }

            CellPathfinderProtocolViewModel newSelectedProtocol;
            // The helper returns the protocol to select through the out parameter and a flag that
            // becomes the suspend state during the swap.
            var newIsSuspendUpdateSourceValue = CellPathfinderProtocolSelectorViewModel.GetSelectedProtocol(newProtocolList, this.ProtocolPath, out newSelectedProtocol);

            // The flag is held only while ProtocolList is replaced, so setters reached during the
            // swap leave Source untouched. It is cleared before SelectedProtocol is assigned, so a
            // changed selection still updates the path and names.
            this.isSuspendUpdateSourceValue = newIsSuspendUpdateSourceValue;
            this.ProtocolList = newProtocolList;
            this.isSuspendUpdateSourceValue = false;
            this.SelectedProtocol = newSelectedProtocol;

            this.StartCellSearch.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// selectedProtocol must not be null because its Source is dereferenced. The dialog starts
        /// from the current link and gate names. Only a true dialog result copies its tree and gate
        /// choices back through the guarded setters. A false or null result keeps the old values.
        /// The dialog view model is disposed either way.
        /// </summary>
        public void OpenEditWindow()
        {
            var viewmodel = new CellPathfinderFeatureTargetViewModel();
            viewmodel.Initialize(this.selectedProtocol.Source, this.LinkName, this.GateName);

            var view = new CellPathfinderFeatureTargetWindow()
            {
                DataContext = viewmodel
            };

            var ret = view.ShowDialog();
            if (ret.HasValue && ret.Value)
            {
                this.LinkName = viewmodel.SelectedTreeName;
                this.LinkCaption = viewmodel.SelectedTreeCaption;
                this.GateName = viewmodel.SelectedGate?.SelectedGateNameForSetting;
                this.GateCaption = viewmodel.SelectedGate?.SelectedGateCaptionForSetting;
            }

            viewmodel.Dispose();
        }

        /// <summary>
        /// Runs the same feature-target initialization as the edit dialog without showing it, and
        /// adopts whatever tree and gate it selects for the current names. A null SelectedGate
        /// clears GateName and GateCaption.
        /// </summary>
        private void UpdateLinkNameAndGateName()
        {
            if (this.selectedProtocol != null)
            {
                var viewmodel = new CellPathfinderFeatureTargetViewModel();
                viewmodel.Initialize(this.selectedProtocol.Source, this.LinkName, this.GateName);

                this.LinkName = viewmodel.SelectedTreeName;
                this.LinkCaption = viewmodel.SelectedTreeCaption;
                this.GateName = viewmodel.SelectedGate?.SelectedGateNameForSetting;
                this.GateCaption = viewmodel.SelectedGate?.SelectedGateCaptionForSetting;
            }
            else
            {
                this.ResetLinkNameAndGateName();
            }
        }

        /// <summary>
        /// Copies link and gate values from a fresh default post-process. Each assignment passes
        /// through the guarded setters, so nothing is written when there is no Source.
        /// </summary>
        private void ResetLinkNameAndGateName()
        {
            var post = CellSearchPostProcess.GenDefault();

            this.LinkName = post.LinkName;
            this.LinkCaption = post.LinkCaption;
            this.GateName = post.GateName;
            this.GateCaption = post.GateCaption;
        }
    }
}
