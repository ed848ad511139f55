/*
 * Loads an analysis protocol from the path held by a protocol info and builds one pair of
 * link-setting and gate-setting view models for each object link setting in it, then preselects a
 * pair and a gate node by name. Initialize must run first: it sets Source so that FullPath
 * resolves, loads Protocol, fills LinkTreeList and then selects the defaults, and it turns any
 * exception into a trace log and a false result. SelectedLink, SelectedGate and the name and
 * caption properties are all read through SelectedTree, so changing the selected pair re-raises
 * them. Each gate view model's SelectionChanged event is subscribed when the gate is created and
 * removed again in Dispose.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welbetor.LS.ICM.CellPathfinderView;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.PFAnalysis.Model;
using ImagingMethod = Welbetor.LS.ICM.Models.ModelData.Schema.ImagingMethod;
using ObjectDetectSetting = Welbetor.LS.ICM.Models.ModelData.Schema.ObjectDetectSetting;
using ObjectLinkSetting = Welbetor.LS.PFAnalysis.Model.ObjectLinkSetting;
using RelationshipType = Welbetor.LS.PFAnalysis.Model.RelationshipType;
using SubLinkSetting = Welbetor.LS.PFAnalysis.Model.SubLinkSetting;
using AnalysisProtocol = Welbetor.LS.PFAnalysis.Model.AnalysisProtocol;
using GateSetting = Welbetor.LS.PFAnalysis.Model.GateSetting;
using NodeType = Welbetor.LS.PFAnalysis.Model.NodeType;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class CellPathfinderFeatureTargetViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// One row of the tree list, pairing the link view model of an object link setting with the
        /// gate view model that targets that link. Gate is null when the protocol has no gate list.
        /// </summary>
        public class LinkAndGateViewModel : ViewModelBase
        {
            private bool isSelected;
            public bool IsSelected
            {
                get
                {
                    return isSelected;
                }

                set
                {
                    this.isSelected = value;
                    this.RaisePropertyChanged("IsSelected");
                }
            }

            private ObjectLinkSettingViewModel link;

            public ObjectLinkSettingViewModel Link
            {
                get
                {
                    return link;
                }

                set
                {
                    this.link = value;
                    this.RaisePropertyChanged("Link");
                }
            }

            private GateSettingViewModel gate;

            public GateSettingViewModel Gate
            {
                get
                {
                    return gate;
                }

                set
                {
                    gate = value;
                    this.RaisePropertyChanged("Gate");
                }
            }
        }

        #region メンバ変数

        /// <summary>
        /// Protocol info set by Initialize. FullPath is computed from its ProtocolPath and has no
        /// field of its own.
        /// </summary>
        private CellPathfinderProtocolInfo source;
        private AnalysisProtocol protocol;
        private ObservableCollection<LinkAndGateViewModel> linkTreeList;
        private LinkAndGateViewModel selectedTree;

        #endregion

        #region プロパティ

        public CellPathfinderProtocolInfo Source
        {
            get
            {
                return this.source;
            }

            set
            {
                this.source = value;
                this.RaisePropertyChanged("Source");
                // FullPath depends only on source, so it is raised here to make bindings re-read
                // it.
                this.RaisePropertyChanged(nameof(FullPath));
            }
        }

        /// <summary>
        /// Null until Source is set; otherwise resolved from Source.ProtocolPath through
        /// CellPathfinderSetting.GetPath. Initialize loads the protocol from this path.
        /// </summary>
        public string FullPath
        {
            get
            {
                if (source == null)
                    return null;

                return CellPathfinderSetting.GetPath(source.ProtocolPath);
            }
        }

        public AnalysisProtocol Protocol
        {
            get
            {
                return this.protocol;
            }

            set
            {
                this.protocol = value;
                this.RaisePropertyChanged("Protocol");
            }
        }

        /// <summary>
        /// True only when a pair is selected, that pair has a gate view model, and that gate has a
        /// selected node. It is re-raised by the SelectedTree and SelectedGate setters and whenever
        /// any gate fires SelectionChanged.
        /// </summary>
        public bool IsEnableOK => SelectedTree != null && SelectedGate != null && SelectedGate.SelectedItem != null;

        public ObservableCollection<LinkAndGateViewModel> LinkTreeList
        {
            get
            {
                return this.linkTreeList;
            }

            set
            {
                this.linkTreeList = value;
                this.RaisePropertyChanged("LinkTreeList");
            }
        }

        public LinkAndGateViewModel SelectedTree
        {
            get
            {
                return this.selectedTree;
            }

            set
            {
                // SelectedLink, SelectedGate, IsEnableOK and the caption are all computed from
                // this pair, so each is raised after it is stored.
                this.selectedTree = value;
                this.RaisePropertyChanged("SelectedTree");
                this.RaisePropertyChanged(nameof(SelectedLink));
                this.RaisePropertyChanged(nameof(SelectedGate));

                this.RaisePropertyChanged(nameof(IsEnableOK));
                this.RaisePropertyChanged(nameof(SelectedLink));
                this.RaisePropertyChanged(nameof(SelectedTreeCaption));
            }
        }

        public ObjectLinkSettingViewModel SelectedLink
        {
            get
            {
                // Reads and writes go through the selected pair. With no pair selected the getter
                // returns null and the setter stores nothing, although it still raises its
                // notifications.
                if (this.selectedTree == null)
                    return null;

                return this.selectedTree.Link;
            }

            set
            {
                if (this.selectedTree != null)
                    this.selectedTree.Link = value;

                this.RaisePropertyChanged("SelectedLink");
                this.RaisePropertyChanged(nameof(SelectedTreeName));

                this.RaisePropertyChanged(nameof(SelectedLink));
                this.RaisePropertyChanged(nameof(SelectedTreeCaption));
            }
        }

        public GateSettingViewModel SelectedGate
        {
            get
            {
                if (this.selectedTree == null)
                    return null;

                return this.selectedTree.Gate;
            }

            // The value is written into the selected pair. IsEnableOK is raised because the OK
            // condition depends on this gate and its selected node.
            set
            {
                if (this.selectedTree != null)
                    this.selectedTree.Gate = value;

                this.RaisePropertyChanged("SelectedGate");

                this.RaisePropertyChanged(nameof(IsEnableOK));
            }
        }

        public string SelectedTreeName
        {
            get
            {
                // Null when no pair is selected; otherwise the name of that pair's link view
                // model.
                if (SelectedLink == null)
                {
                    return null;
                }

                return SelectedLink.Name;
            }
        }

        public string SelectedTreeCaption
        {
            get
            {
                // Null when no pair is selected; otherwise the caption of that pair's link view
                // model.
                if (SelectedLink == null)
                {
                    return null;
                }

                return SelectedLink.Caption;
            }
        }

        #endregion

        #region 処理メソッド

        public bool Initialize(CellPathfinderProtocolInfo info, string linkTreeName = null, string gateName = null)
        {
            // Source has to be set before loading because Load reads FullPath. The tree list has
            // to exist before SelectDefaultItem searches it.
            this.Source = info;
            bool isSuccessful = true;
            try
            {
                this.Protocol = AnalysisProtocol.Load(FullPath, null, true);
                InitializeObjectLinkAndGateSettingViewModel(this.Protocol);
                SelectDefaultItem(linkTreeName, gateName);
            }
            catch (Exception ex)
            {
                isSuccessful = false;
                Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(),
                    MethodName = "Initialize", Information = ex.ToString() });
            }
            return isSuccessful;
        }

        private void InitializeObjectLinkAndGateSettingViewModel(AnalysisProtocol protocol)
        {
            // Builds a fresh collection and assigns it once at the end, so LinkTreeList raises one
            // change. There is one pair per object link setting, in protocol order, and all link
            // view models share the same detect-setting list.
            var treeList = new ObservableCollection<LinkAndGateViewModel>();
            List<ObjectDetectSetting> detectSettingList = GetDetectSettingList(protocol);
            foreach (var linkSetting in protocol.ImagingAnalysisProtocol.ObjectLinkSettingList)
            {
                ObjectLinkSettingViewModel link = new ObjectLinkSettingViewModel();
                link.InitializeSetting(detectSettingList, GetLinkSetting(linkSetting));

                GateSettingViewModel gate = GetGateSettingViewModel(protocol, linkSetting);

                treeList.Add(new LinkAndGateViewModel { Link = link, Gate = gate });
            }
            this.LinkTreeList = treeList;
        }

        private List<ObjectDetectSetting> GetDetectSettingList(AnalysisProtocol protocol)
        {
            // Only the Name and Caption of each object detect setting are copied into the schema
            // type; no other fields are carried over.
            List<ObjectDetectSetting> list = new List<ObjectDetectSetting>();
            foreach (var item in protocol.ImagingAnalysisProtocol.ObjectDetectSettingList)
            {
                ObjectDetectSetting detect = new ObjectDetectSetting() { Name = item.Name, Caption = item.Caption };
                list.Add(detect);
            }

            return list;
        }

        private Models.ModelData.Schema.ObjectLinkSetting GetLinkSetting(ObjectLinkSetting linkSetting)
        {
            // Converts an analysis-model object link setting into the schema type that
            // InitializeSetting takes. It copies the name and caption, the root link's name,
            // caption and target node, and each sub link in order.
            Models.ModelData.Schema.ObjectLinkSetting link = new Models.ModelData.Schema.ObjectLinkSetting
            {
                Name = linkSetting.Name,
                Caption = linkSetting.Caption,
            };

            link.Root = new Models.ModelData.Schema.RootLinkSetting()
            {
                Name = linkSetting.RootLinkSetting.Name,
                Caption = linkSetting.RootLinkSetting.Caption,
                TrgetNode = linkSetting.RootLinkSetting.TrgetNode
            };

            foreach (SubLinkSetting subLink in linkSetting.SubLinkSettingList)
            {
                Models.ModelData.Schema.SubLinkSetting subLinkSetting = new Models.ModelData.Schema.SubLinkSetting()
                {
                    Name = subLink.Name,
                    Caption = subLink.Caption,
                    TrgetNode = subLink.TrgetNode,
                    LinkNode = subLink.LinkNode,
                    ParentNode = subLink.ParentNode,
                    Relationship = ConvertRelationshipType(subLink.Relationship),
                    ImagingMethod = new ImagingMethod()
                    {
                        MethodName = subLink.ImagingMethod.MethodName.ToString(),
                        OutputObjectName = subLink.ImagingMethod.OutputObjectName
                    }
                };
                link.SubLinkList.Add(subLinkSetting);
            }

            return link;
        }

        private Models.ModelData.Schema.RelationshipType ConvertRelationshipType(RelationshipType target)
        {
            // Matches enum members by name, ignoring case. A name that also exists in the schema
            // enum maps to that member; any name that parses to nothing falls back to Parent.
            if (!Enum.TryParse(target.ToString(), true, out Models.ModelData.Schema.RelationshipType result))
            {
                return Models.ModelData.Schema.RelationshipType.Parent;
            }
            else
            {
                return result;
            }
        }

        private GateSettingViewModel GetGateSettingViewModel(AnalysisProtocol protocol, ObjectLinkSetting link)
        {
            GateSettingViewModel gate = null;
            GateSettingList gateList = protocol.ImagingAnalysisProtocol.GateSettingList;
            // Without a gate list the pair keeps a null gate, which makes IsEnableOK false while
            // that pair is selected.
            if (gateList != null)
            {
                // Finds the gate targeting this link by node type ObjectLink and link name.
                // SingleOrDefault gives null when nothing matches and throws when more than one
                // matches, and Initialize catches that.
                GateSetting setting = gateList.SingleOrDefault(item => item.TargetNodeType == NodeType.ObjectLink && item.TargetNode == link.Name);
                
                // The gate view model is created and initialized even when no matching setting was
                // found, passing null as the setting.
                gate = new GateSettingViewModel();
                gate.Initialize(protocol, setting, true);
                // The subscription keeps IsEnableOK current. Dispose removes it for every gate in
                // the list.
                gate.SelectionChanged += GateViewModel_SelectionChanged;
            }

            return gate;
        }

        private void GateViewModel_SelectionChanged()
        {
            // A gate's selected node is part of the OK condition, so it is re-evaluated on each
            // selection change.
            this.RaisePropertyChanged(nameof(IsEnableOK));
        }

        private void SelectDefaultItem(string linkTreeName, string gateName)
        {
            // Matches the pair whose link name equals linkTreeName. A null or unmatched name falls
            // back to the first pair; for example, "A" with no link named "A" selects the first
            // pair. Duplicate link names make SingleOrDefault throw.
            LinkAndGateViewModel targetTree = linkTreeName != null ? this.LinkTreeList.SingleOrDefault(item => item.Link.Name == linkTreeName) : null;
            SelectedTree = targetTree != null ? targetTree : this.LinkTreeList.FirstOrDefault();
            // Requires a selected pair with a non-null gate. If there is none, the exception ends
            // Initialize with false.
            IGateNodeViewModel defaultGateItem = GetDefaultGateItem(gateName, SelectedTree.Gate);
            // The chosen node is marked selected and also set as the gate's SelectedItem, so the
            // tree and IsEnableOK both reflect the default.
            defaultGateItem.IsSelected = true;
            SelectedTree.Gate.SelectedItem = defaultGateItem;
        }

        private IGateNodeViewModel GetDefaultGateItem(string gateName, GateSettingViewModel vm)
        {
            IGateNodeViewModel selectedItem = null;
            // When gateName is null or matches no node, selectedItem stays null and the tree root
            // is returned instead.
            GetDefaultGateItem(gateName, vm.TreeRoot, ref selectedItem);

            return selectedItem ?? vm.TreeRoot;
        }

        private void GetDefaultGateItem(string gateName, IGateNodeViewModel vm, ref IGateNodeViewModel selectedItem)
        {
            // Depth-first pre-order search that stops once a match has been stored through the
            // ref. For example, with root R, children A and B, and X under A, searching "X" visits
            // R, A, X and never visits B.
            if (gateName == null || selectedItem != null)
                return;

            if (vm.Name == gateName)
                selectedItem = vm;

            if (selectedItem == null && vm.Children != null)
            {
                // The foreach casts each child to GateNodeViewModel, so a child of any other type
                // throws an InvalidCastException.
                foreach (GateNodeViewModel child in vm.Children)
                {
                    GetDefaultGateItem(gateName, child, ref selectedItem);
                    if (selectedItem != null)
                        return;
                }
            }
        }

        #endregion

        public void Dispose()
        {
            if (linkTreeList != null)
            {
                // Unhooks every gate so that none of them still calls back into this view model,
                // then drops the list. The field is cleared directly, so no LinkTreeList change is
                // raised, and a second call skips this block.
                foreach (LinkAndGateViewModel item in this.LinkTreeList)
                {
                    if (item.Gate != null)
                        item.Gate.SelectionChanged -= GateViewModel_SelectionChanged;
                }
                linkTreeList = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
