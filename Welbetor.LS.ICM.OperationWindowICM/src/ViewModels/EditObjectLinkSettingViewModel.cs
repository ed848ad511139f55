/*
 * Edits a cloned copy of an analysis protocol's object link setting as a tree of node view models,
 * checks it, and rebuilds a setting from that tree. InitializeSetting groups the sub-links by
 * ParentNode and builds the tree breadth-first from the root, and GetObjectLinkSetting flattens
 * the tree back in the same breadth-first order. Adding and editing nodes go through two
 * EditLinkSettingControlViewModel instances, whose OK events insert or update nodes. After each
 * add, edit or delete, the relationship check and the caption checks run again against
 * nameCheckingAnalysisProtocol, whose link setting is replaced by the current tree each time.
 * InitializeSetting must complete before the commands or handlers run, because they read the
 * provider and that protocol.
 */
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Command;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Model.Models.Analysis;
using System.Windows.Input;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class EditObjectLinkSettingViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Captured from the main window when the object is created and used as the owner of the
        /// confirmation box in UpdateSubLinkSetting; Dispose sets it to null.
        /// </summary>
        private System.Windows.Window owner = Application.Current.MainWindow;
        internal System.Windows.Window Owner
        {
            get { return owner; }
            set { owner = value; }
        }

        /// <summary>
        /// A reference clone of the provider's protocol whose ObjectLinkSetting is swapped for the
        /// tree being edited, so name lists and caption checks see unsaved nodes; it stays null if
        /// InitializeSetting returns early.
        /// </summary>
        private AnalysisProtocol nameCheckingAnalysisProtocol = null;
        
        private AnalysisProtocolProvider provider = null;
        public AnalysisProtocolProvider Provider
        {
            get { return provider; }
            private set { provider = value; }
        }

        private ObjectLinkSetting source = null;
        public ObjectLinkSetting Source
        {
            get { return source; }
            set 
            { 
                // Name and Caption are read through Source, so both are re-raised with it.
                source = value;
                RaisePropertyChanged("Source");
                RaisePropertyChanged("Name");
                RaisePropertyChanged("Caption");
            }
        }

        public string Name
        {
            get { return Source?.Name; }
        }

        public string Caption
        {
            get { return Source?.Caption; }
            set
            {
                if(Source != null)
                {
                    // The text is trimmed before it is stored, so the tree-name check compares
                    // trimmed text; when Source is null the assignment is ignored and no check
                    // runs.
                    Source.Caption = value.Trim();
                    RaisePropertyChanged("Caption");
                    ValidateCaption();
                }
            }
        }

        private ObservableCollection<ObjectLinkSettingNodeViewModel> treeRootList = new ObservableCollection<ObjectLinkSettingNodeViewModel>();
        public ObservableCollection<ObjectLinkSettingNodeViewModel> TreeRootList
        {
            get { return treeRootList; }
            set 
            { 
                treeRootList = value;
                RaisePropertyChanged("TreeRootList");
            }
        }

        /// <summary>
        /// TreeRootList holds at most one node, because this setter clears it before adding; the
        /// getter returns that node or null.
        /// </summary>
        public ObjectLinkSettingNodeViewModel TreeRoot
        {
            get { return treeRootList.Count > 0 ? treeRootList.First() : null; }
            set
            {
                treeRootList.Clear();
                if (value != null)
                {
                    treeRootList.Add(value);
                }
            }
        }

        private ObjectLinkSettingNodeViewModel selectedItem;
        public ObjectLinkSettingNodeViewModel SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                RaisePropertyChanged("SelectedItem");
                RaisePropertyChanged("IsEnableAddNode");
                RaisePropertyChanged("IsEnableEditNode");
                RaisePropertyChanged("IsEnableDeleteNode");
            }
        }

        private bool doAddLinkSetting = false;
        public bool DoAddLinkSetting
        {
            get { return doAddLinkSetting; }
            set
            {
                doAddLinkSetting = value;
                RaisePropertyChanged("DoAddLinkSetting");
            }
        }

        /// <summary>
        /// Created at field initialisation so the constructor can subscribe to its OK and Cancel
        /// events; the edit instance below is set up the same way.
        /// </summary>
        private EditLinkSettingControlViewModel addLinkSettingViewModel = new EditLinkSettingControlViewModel("Add Link");
        public EditLinkSettingControlViewModel AddLinkSettingViewModel
        {
            get { return addLinkSettingViewModel; }
            set
            {
                addLinkSettingViewModel = value;
                RaisePropertyChanged("AddLinkSettingViewModel");
            }
        }

        private bool doEditLinkSetting = false;
        public bool DoEditLinkSetting
        {
            get { return doEditLinkSetting; }
            set
            {
                doEditLinkSetting = value;
                RaisePropertyChanged("DoEditLinkSetting");
            }
        }

        private EditLinkSettingControlViewModel editLinkSettingViewModel = new EditLinkSettingControlViewModel("Edit Link");
        public EditLinkSettingControlViewModel EditLinkSettingViewModel
        {
            get { return editLinkSettingViewModel; }
            set
            {
                editLinkSettingViewModel = value;
                RaisePropertyChanged("EditLinkSettingViewModel");
            }
        }

        /// <summary>
        /// Each of the three flag setters raises this name too, so bindings to it follow any
        /// change.
        /// </summary>
        public bool IsValidSetting
        {
            get { return IsValidLink && !IsCaptionError && !IsSubNodeCaptionError; }
        }

        private bool isValidLink = true;
        public bool IsValidLink
        {
            get { return isValidLink; }
            set
            {
                isValidLink = value;
                RaisePropertyChanged("IsValidLink");
                RaisePropertyChanged("IsValidSetting");
            }
        }

        private bool isCaptionError = false;
        public bool IsCaptionError
        {
            get { return isCaptionError; }
            set
            {
                isCaptionError = value;
                RaisePropertyChanged("IsCaptionError");
                RaisePropertyChanged("IsValidSetting");
            }
        }

        private string captionErrorMessage;
        public string CaptionErrorMessage
        {
            get { return captionErrorMessage; }
            set
            {
                captionErrorMessage = value;
                RaisePropertyChanged("CaptionErrorMessage");
            }
        }

        private bool isSubNodeCaptionError = false;
        public bool IsSubNodeCaptionError
        {
            get { return isSubNodeCaptionError; }
            set
            {
                isSubNodeCaptionError = value;
                RaisePropertyChanged("IsSubNodeCaptionError");
                RaisePropertyChanged("IsValidSetting");
            }
        }

        /// <summary>
        /// These subscriptions are removed again in Dispose.
        /// </summary>
        public EditObjectLinkSettingViewModel()
        {
            addLinkSettingViewModel.OKEvent += addLinkSettingViewModel_OKEvent;
            addLinkSettingViewModel.CancelEvent += addLinkSettingViewModel_CancelEvent;
            editLinkSettingViewModel.OKEvent += editLinkSettingViewModel_OKEvent;
            editLinkSettingViewModel.CancelEvent += editLinkSettingViewModel_CancelEvent;
        }

        public void InitializeSetting(AnalysisProtocolProvider provider)
        {
            Provider = provider;

            nameCheckingAnalysisProtocol = null;

            // When AnalysisProtocol is null, linkSetting is also null and the method returns
            // before this list is used.
            var detectSettingList = provider.AnalysisProtocol?.ObjectDetectSettingList;
            // Working on a clone leaves the provider's protocol unchanged until a caller takes the
            // result of GetObjectLinkSetting.
            var linkSetting = provider.AnalysisProtocol?.ObjectLinkSetting?.Clone() as ObjectLinkSetting;
            Source = linkSetting;

            if (linkSetting == null)
            {
                // An empty tree; validation, control setup and nameCheckingAnalysisProtocol are
                // all skipped.
                TreeRoot = null;
                return;
            }
            else
            {
                // The detect setting is matched by Name against TrgetNode; SingleOrDefault yields
                // null when nothing matches and throws when more than one does.
                TreeRoot = new ObjectLinkSettingNodeViewModel()
                {
                    Source = linkSetting.Root,
                    RefObjectDetectSetting = detectSettingList.SingleOrDefault(setting => setting.Name == linkSetting.Root.TrgetNode)
                };

            }


            // Sub-links are grouped by ParentNode so each node finds its children with one lookup,
            // keeping their SubLinkList order within each group.
            var link_parentDict = new Dictionary<string, List<SubLinkSetting>>();
            foreach (var link in linkSetting.SubLinkList)
            {
                if (!link_parentDict.ContainsKey(link.ParentNode))
                {
                    link_parentDict.Add(link.ParentNode, new List<SubLinkSetting>());
                }
                link_parentDict[link.ParentNode].Add(link);
            }

            // Breadth-first build: for root "R" and sub-links A (parent R) and B (parent A), R
            // gets child A and A gets child B. A sub-link whose ParentNode names no reachable node
            // never enters the tree, so GetObjectLinkSetting leaves it out.
            var queue = new Queue<ObjectLinkSettingNodeViewModel>();
            queue.Enqueue(TreeRoot);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (link_parentDict.ContainsKey(current.Name))
                {
                    foreach (var subLink in link_parentDict[current.Name])
                    {
                        var child = new ObjectLinkSettingNodeViewModel()
                        {
                            Source = subLink,
                            Parent = current,
                            RefObjectDetectSetting = detectSettingList.SingleOrDefault(setting => setting.Name == subLink.TrgetNode)
                        };
                        current.Children.Add(child);
                        queue.Enqueue(child);
                    }
                }
            }

            IsValidLink = ValidateProtocol();

            // Both control view models receive the same provider.
            addLinkSettingViewModel.Initialize(provider);
            editLinkSettingViewModel.Initialize(provider);


            // Set up after the tree exists, so the caption check below sees the full tree.
            nameCheckingAnalysisProtocol = provider.AnalysisProtocol.ReferClone() as AnalysisProtocol;
            nameCheckingAnalysisProtocol.ObjectLinkSetting = GetObjectLinkSetting();
            ValidateCaption();
        }

        /// <summary>
        /// Clones Source to carry its other properties, then takes the root and the sub-links from
        /// the tree. SubLinkList comes out level by level (root's children, then grandchildren) and
        /// holds the nodes' own setting objects, not copies. Source and TreeRoot must both be
        /// non-null.
        /// </summary>
        public ObjectLinkSetting GetObjectLinkSetting()
        {
            var linkSetting = Source.Clone() as ObjectLinkSetting;
            // Taken from the tree because UpdateRootLinkSetting replaces the root node's Source
            // with an edited clone.
            linkSetting.Root = TreeRoot.Source as RootLinkSetting;

            linkSetting.SubLinkList.Clear();
            var queue = new Queue<ObjectLinkSettingNodeViewModel>();
            queue.Enqueue(TreeRoot);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current.Source is SubLinkSetting)
                {
                    linkSetting.SubLinkList.Add(current.Source as SubLinkSetting);
                }

                if (current.Children != null)
                {
                    foreach (var child in current.Children)
                    {
                        queue.Enqueue(child);
                    }
                }
            }

            return linkSetting;
        }

        /// <summary>
        /// Marks every node and returns false if any node fails. CheckRelationOfTargetNode returns
        /// a result per setting object; the lookup by current.Source works because
        /// GetObjectLinkSetting puts the nodes' own objects into the setting it checks.
        /// </summary>
        private bool ValidateProtocol()
        {
            bool isValid = true;

            var target_validValueDict = AnalysisProtocolProvider.CheckRelationOfTargetNode(GetObjectLinkSetting());

            var queue = new Queue<ObjectLinkSettingNodeViewModel>();
            queue.Enqueue(TreeRoot);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                var validValue = target_validValueDict[current.Source];

                // Item1 false gives the "1:1 and 1:Many" message; Item1 true with Item2 false
                // gives the "several times in 1:1" message.
                if (!validValue.Item1 || !validValue.Item2)
                {
                    isValid = false;

                    current.IsError = true;
                    // Needs RefObjectDetectSetting to be non-null on any node that fails.
                    current.ErrorMessage = (!validValue.Item1)
                        ? current.RefObjectDetectSetting.Caption + " is linked 1:1 and 1:Many"
                        : current.RefObjectDetectSetting.Caption + " is linked several times in 1:1";
                }
                else
                {
                    // Clearing here removes errors left by an earlier check once the node passes.
                    current.IsError = false;
                    current.ErrorMessage = null;
                }

                if (current.Children != null)
                {
                    foreach (var child in current.Children)
                    {
                        queue.Enqueue(child);
                    }
                }
            }

            return isValid;
        }

        private void addLinkSettingViewModel_OKEvent()
        {
            // The flag is cleared first; the tree is then changed before validation, because both
            // checks below read the tree.
            DoAddLinkSetting = false;

            var setting = addLinkSettingViewModel.Source;

            var child = new ObjectLinkSettingNodeViewModel()
            {
                Source = setting,
                Parent = addLinkSettingViewModel.Parent,
                RefObjectDetectSetting = addLinkSettingViewModel.SelectedDetectSetting
            };
            // The new node goes under the node that was selected when the add view opened, at the
            // end of its children.
            addLinkSettingViewModel.Parent.Children.Add(child);

            IsValidLink = ValidateProtocol();
            
            // Refreshed so later name lists and caption checks include the new link.
            nameCheckingAnalysisProtocol.ObjectLinkSetting = GetObjectLinkSetting();
            ValidateCaption();
        }


        private void addLinkSettingViewModel_CancelEvent()
        {
            DoAddLinkSetting = false;
        }

        private void editLinkSettingViewModel_OKEvent()
        {
            DoEditLinkSetting = false;

            // The control's Source is a clone, so its type decides which update runs.
            if(editLinkSettingViewModel.Source is RootLinkSetting)
            {
                UpdateRootLinkSetting();
            }
            else
            {
                UpdateSubLinkSetting();
            }

            IsValidLink = ValidateProtocol();
            
            nameCheckingAnalysisProtocol.ObjectLinkSetting = GetObjectLinkSetting();
            ValidateCaption();
        }


        private void editLinkSettingViewModel_CancelEvent()
        {
            DoEditLinkSetting = false;
        }

        /// <summary>
        /// Replaces the root's setting with the edited clone, then rewrites each direct child's
        /// ParentNode to the root's possibly new Name, so the parent-name links stay consistent.
        /// Children's captions are refreshed because a non-1:1 caption includes the parent's
        /// caption; deeper levels are not touched.
        /// </summary>
        private void UpdateRootLinkSetting()
        {
            var setting = editLinkSettingViewModel.Source;

            var rootNode = TreeRoot;
            rootNode.Source = setting;

            foreach (var child in rootNode.Children)
            {
                (child.Source as SubLinkSetting).ParentNode = setting.Name;

                child.UpdateCaption();
            }
        }

        private void UpdateSubLinkSetting()
        {
            var setting = editLinkSettingViewModel.Source;

            // The edited Source is a clone, so the node is found by Name among the parent's
            // children rather than by reference; First throws if none matches.
            var selected = editLinkSettingViewModel.Parent.Children.Where(child => child.Name == setting.Name).First();

            // Switching a node with children to OneToMany removes those children, so the user must
            // confirm; Cancel leaves the node as it was. This matches the add command, which only
            // allows children under OneToOne nodes.
            var isDel = (setting.Relationship == RelationshipType.OneToMany && selected.Children.Count > 0);
            var result = true;
            if (isDel)
            {
                var rst = MessageBox.Show(owner, "Deleting child node.", MessageBoxImage.Exclamation.ToString(),
                                          MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);

                result = (rst == MessageBoxResult.OK);
            }

            if (result)
            {
                selected.Source = setting;
                selected.RefObjectDetectSetting = editLinkSettingViewModel.SelectedDetectSetting;

                if (isDel)
                {
                    // Their sub-links are removed from source.SubLinkList before the children are
                    // dropped from the tree.
                    foreach (var child in selected.Children)
                    {
                        RemoveSettingNode(child);
                    }
                    selected.Children.Clear();
                }
                else
                {
                    // Child captions may include this node's caption, so they are rebuilt.
                    foreach (var child in selected.Children)
                    {
                        child.UpdateCaption();
                    }
                }
            }
        }

        /// <summary>
        /// Reads TreeRoot and nameCheckingAnalysisProtocol, so it runs only after InitializeSetting
        /// has set both.
        /// </summary>
        private void ValidateCaption()
        {
            ValidateCaption_TreeName(nameCheckingAnalysisProtocol);
            ValidateCaption_AllNode(nameCheckingAnalysisProtocol);
        }

        private void ValidateCaption_TreeName(AnalysisProtocol protocol)
        {
            var usedNameList = AnalysisProtocolNameManager.GetCaptionList(protocol, includingSelf: false,
                                                                    containingClassification: true,
                                                                    containingObjectLinkSetting: true,
                                                                    containingPostActionList: false);
            string message;
            // The used names come from the protocol with includingSelf false, covering
            // classifications and link settings but not post actions.
            IsCaptionError = !AnalysisProtocolNameManager.CheckCaptionOfLinkTree(this.Caption, usedNameList, out message, 25);
            CaptionErrorMessage = message;

            // The tree's own caption must also differ from every node caption; the first match
            // sets the same-name error and ends the search.
            if (!IsCaptionError)
            {
                var queue = new Queue<ObjectLinkSettingNodeViewModel>();
                queue.Enqueue(TreeRoot);
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    if (current.Caption == Caption)
                    {
                        IsCaptionError = true;
                        CaptionErrorMessage = AnalysisProtocolNameManager.Error_SameName_Message;
                        return;
                    }

                    if (current.Children != null)
                    {
                        foreach (var child in current.Children)
                        {
                            queue.Enqueue(child);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares every pair of nodes; with captions A, B, A the first and third nodes are
        /// flagged and B is cleared. IsSubNodeCaptionError becomes true when any node is flagged.
        /// </summary>
        private void ValidateCaption_AllNode(AnalysisProtocol protocol)
        {
            var nodeList = GetNodeList();
            foreach (var node in nodeList)
            {
                bool isError = false;
                string errorMsg = null;

                foreach (var nd in nodeList)
                {
                    if (node != nd && node.Caption == nd.Caption)
                    {
                        isError = true;
                        errorMsg = AnalysisProtocolNameManager.Error_SameName_Message;
                        break;
                    }
                }

                node.IsCaptionError = isError;
                node.CaptionErrorMessage = errorMsg;
            }

            bool flg = false;
            foreach (var node in nodeList)
            {
                if (node.IsCaptionError)
                {
                    flg = true;
                    break;
                }
            }

            IsSubNodeCaptionError = flg;
        }

        /// <summary>
        /// Returns all nodes in breadth-first order, root first.
        /// </summary>
        private List<ObjectLinkSettingNodeViewModel> GetNodeList()
        {
            var ret = new List<ObjectLinkSettingNodeViewModel>();
            {
                var queue = new Queue<ObjectLinkSettingNodeViewModel>();
                queue.Enqueue(TreeRoot);

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    ret.Add(current);

                    if (current.Children != null)
                    {
                        foreach (var child in current.Children)
                        {
                            queue.Enqueue(child);
                        }
                    }
                }
            }

            return ret;
        }

        private RelayCommand openAddNodeViewCommand;
        public ICommand OpenAddNodeViewCommand
        {
            get
            {
                if (openAddNodeViewCommand == null)
                {
                    openAddNodeViewCommand = new RelayCommand(
                        OpenAddNodeView_Exec,
                        OpenAddNodeView_CanExecute);
                }
                return openAddNodeViewCommand;
            }
        }

        /// <summary>
        /// Adding is allowed only when the selected node is OneToOne and has fewer than 9 children;
        /// no selection or a OneToMany node gives false.
        /// </summary>
        private bool OpenAddNodeView_CanExecute()
        {
            return (selectedItem?.Relationship == RelationshipType.OneToOne) ? selectedItem.Children.Count < 9 : false;
        }

        private void OpenAddNodeView_Exec()
        {
            var detectSettingList = provider.AnalysisProtocol.ObjectDetectSettingList;
            // Picks the detect setting after the selected node's one, clamped to the last. With 3
            // settings and the node's at index 2, index 3 is clamped to 2; a setting not in the
            // list gives IndexOf -1, so index 0.
            var index = detectSettingList.IndexOf(selectedItem.RefObjectDetectSetting) + 1;
            var DefaultDetectSetting = detectSettingList[(index < detectSettingList.Count) ? index : detectSettingList.Count - 1];

            var link = AnalysisProtocolProvider.GetDefaultSubLinkSetting(AnalysisProtocolNameManager.GetLinkName(nameCheckingAnalysisProtocol), DefaultDetectSetting);
            // ParentNode ties the new link to the selected node by name, the same link
            // InitializeSetting follows.
            link.ParentNode = selectedItem.Name;

            AddLinkSettingViewModel.Parent = selectedItem;
            AddLinkSettingViewModel.Source = link;
            // The list comes from the in-progress protocol, so names used in the unsaved tree are
            // included.
            AddLinkSettingViewModel.UsedNameList = AnalysisProtocolNameManager.GetCaptionList(nameCheckingAnalysisProtocol, includingSelf: true,
                                                                                      containingClassification: false,
                                                                                      containingObjectLinkSetting: true,
                                                                                      containingPostActionList: true);
        }

        private RelayCommand openOpenEditNodeViewViewCommand;
        public ICommand OpenEditNodeViewCommand
        {
            get
            {
                if (openOpenEditNodeViewViewCommand == null)
                {
                    openOpenEditNodeViewViewCommand = new RelayCommand(
                        OpenEditNodeView_Exec,
                        OpenEditNodeView_CanExecute);
                }
                return openOpenEditNodeViewViewCommand;
            }
        }
        
        private bool OpenEditNodeView_CanExecute()
        {
            return selectedItem != null;
        }

        private void OpenEditNodeView_Exec()
        {
            // The edit control gets a clone, so Cancel leaves the node untouched; the parent is
            // kept for the lookup in UpdateSubLinkSetting.
            EditLinkSettingViewModel.Parent = selectedItem.Parent;
            EditLinkSettingViewModel.Source = selectedItem.Source.Clone() as ITargetNode;

            var usedNameList = AnalysisProtocolNameManager.GetCaptionList(nameCheckingAnalysisProtocol, includingSelf: true,
                                                                              containingClassification: false,
                                                                              containingObjectLinkSetting: true,
                                                                              containingPostActionList: true);

            // Every other node's caption is added so duplicates within the tree are caught, while
            // the selected node may keep its own caption.
            foreach (var node in GetNodeList())
            {
                if (node != selectedItem)
                {
                    usedNameList.Add(node.Caption);
                }
            }

            EditLinkSettingViewModel.UsedNameList = usedNameList;
        }

        private RelayCommand deleteNodeCommand;
        public ICommand DeleteNodeCommand
        {
            get
            {
                if (deleteNodeCommand == null)
                {
                    deleteNodeCommand = new RelayCommand(
                        DeleteNode_Exec,
                        DeleteNode_CanExecute);
                }
                return deleteNodeCommand;
            }
        }
        private bool DeleteNode_CanExecute()
        {
            // The root node can never be deleted.
            return (selectedItem != null && !(selectedItem.Source is RootLinkSetting));
        }

        private void DeleteNode_Exec()
        {
            // Checked again because a command can be executed without its CanExecute being
            // consulted.
            if (!DeleteNode_CanExecute())
            {
                return;
            }

            // The subtree's sub-links are removed from the working setting first, then the node is
            // detached from its parent.
            RemoveSettingNode(selectedItem);
            selectedItem.Parent.Children.Remove(selectedItem);

            IsValidLink = ValidateProtocol();

            nameCheckingAnalysisProtocol.ObjectLinkSetting = GetObjectLinkSetting();
            ValidateCaption();
        }

        /// <summary>
        /// Recurses depth-first through the whole subtree, removing each node's sub-link from the
        /// working setting's list.
        /// </summary>
        private void RemoveSettingNode(ObjectLinkSettingNodeViewModel node)
        {
            source.SubLinkList.Remove(node.Source as SubLinkSetting);
            foreach (var child in node.Children)
            {
                RemoveSettingNode(child);
            }
        }

        /// <summary>
        /// Removes the handlers added in the constructor and drops the window reference.
        /// </summary>
        public void Dispose()
        {
            addLinkSettingViewModel.OKEvent -= addLinkSettingViewModel_OKEvent;
            addLinkSettingViewModel.CancelEvent -= addLinkSettingViewModel_CancelEvent;
            editLinkSettingViewModel.OKEvent -= editLinkSettingViewModel_OKEvent;
            editLinkSettingViewModel.CancelEvent -= editLinkSettingViewModel_CancelEvent;
            owner = null;
        }


    }
}
