using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.PFAnalysis.Model;

namespace Welbetor.LS.ICM.CellPathfinderView
{
    /// <summary>
    /// One node of a gate tree: the population a gate keeps (the root: every object).
    /// </summary>
    public interface IGateNodeViewModel
    {
        /// <summary> Gate name ("ALL" at the root) </summary>
        string Name { get; }

        /// <summary> Name shown </summary>
        string Caption { get; }

        /// <summary> The gates that split this population </summary>
        ObservableCollection<GateNodeViewModel> Children { get; }

        bool IsSelected { get; set; }
    }

    /// <summary>
    /// A gate of the tree. Selecting it makes it the tree's selected item.
    /// </summary>
    public class GateNodeViewModel : ViewModelBase, IGateNodeViewModel
    {
        private readonly GateSettingViewModel owner;
        private bool isSelected;

        public GateNodeViewModel(GateSettingViewModel owner, string name, string caption)
        {
            this.owner = owner;
            this.Name = name;
            this.Caption = caption;
        }

        public string Name { get; }

        public string Caption { get; }

        public ObservableCollection<GateNodeViewModel> Children { get; } = new ObservableCollection<GateNodeViewModel>();

        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }

            set
            {
                this.isSelected = value;
                this.RaisePropertyChanged(nameof(IsSelected));
                if (value)
                {
                    this.owner.SelectedItem = this;
                }
            }
        }
    }

    /// <summary>
    /// The gates of one link tree (or object) of a CellPathfinder protocol as a tree under the
    /// population of every object, and the gate chosen in it.
    /// </summary>
    public class GateSettingViewModel : ViewModelBase
    {
        /// <summary> Name of the population of every object (the root) </summary>
        public const string All_Name = "ALL";

        private IGateNodeViewModel selectedItem;

        /// <summary> The selected gate changed </summary>
        public event Action SelectionChanged = () => { };

        public AnalysisProtocol Protocol { get; private set; }

        public GateSetting Source { get; private set; }

        /// <summary> The gates may only be chosen, not edited </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary> The population of every object, with the gates under it </summary>
        public IGateNodeViewModel TreeRoot { get; private set; }

        public IGateNodeViewModel SelectedItem
        {
            get
            {
                return this.selectedItem;
            }

            set
            {
                if (this.selectedItem == value)
                {
                    return;
                }
                this.selectedItem = value;
                this.RaisePropertyChanged(nameof(SelectedItem));
                this.RaisePropertyChanged(nameof(SelectedGateNameForSetting));
                this.RaisePropertyChanged(nameof(SelectedGateCaptionForSetting));
                this.SelectionChanged();
            }
        }

        /// <summary> Name of the selected gate to keep in a setting (null: every object) </summary>
        public string SelectedGateNameForSetting => this.IsGateSelected ? this.selectedItem.Name : null;

        /// <summary> Caption of the selected gate to keep in a setting (null: every object) </summary>
        public string SelectedGateCaptionForSetting => this.IsGateSelected ? this.selectedItem.Caption : null;

        private bool IsGateSelected => this.selectedItem != null && this.selectedItem != this.TreeRoot;

        /// <summary>
        /// Builds the tree of the gates of setting (none: the root alone). A gate whose parent is
        /// no gate of the setting hangs under the root.
        /// </summary>
        public void Initialize(AnalysisProtocol protocol, GateSetting setting, bool isReadOnly)
        {
            this.Protocol = protocol;
            this.Source = setting;
            this.IsReadOnly = isReadOnly;
            var root = new GateNodeViewModel(this, All_Name, "All");
            var gates = setting?.GateList ?? Enumerable.Empty<Gate>().ToList();
            var nodes = gates.ToDictionary(gate => gate.Name, gate => new GateNodeViewModel(this, gate.Name, gate.Caption ?? gate.Name));
            foreach (var gate in gates)
            {
                GateNodeViewModel parent;
                if (!nodes.TryGetValue(gate.ParentName ?? All_Name, out parent))
                {
                    parent = root;
                }
                parent.Children.Add(nodes[gate.Name]);
            }
            this.TreeRoot = root;
            this.selectedItem = null;
            this.RaisePropertyChanged(nameof(TreeRoot));
            this.RaisePropertyChanged(nameof(SelectedItem));
        }
    }
}
