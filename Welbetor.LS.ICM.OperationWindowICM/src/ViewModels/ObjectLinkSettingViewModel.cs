/*
 * Builds the tree shown on the object link setting screen from an analysis protocol's
 * ObjectLinkSetting, which holds a root node plus SubLinkSetting entries that each name their
 * parent node. InitializeSetting groups the sub links by parent name and walks outward from the
 * root breadth first. It creates one ObjectLinkSettingNodeViewModel per reachable link and pairs
 * each with the object detect setting named by its TrgetNode. UpdateRefObjectDetectSetting walks
 * the same tree again to re-pair the nodes and regenerate captions after the detect settings
 * change. The nested LinkMethodType is the method type that EditLinkSettingControlViewModel uses
 * when choosing an imaging method.
 */
using GalaSoft.MvvmLight;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public partial class ObjectLinkSettingViewModel
    {
        /// <summary>
        /// 関連付けメソッドタイプ
        /// </summary>
        public enum LinkMethodType
        {
            /// <summary>
            /// インクルード
            /// </summary>
            Include,
            /// <summary>
            /// ネイバー
            /// </summary>
            Neighbor,
        }

    }

    /// <summary>
    /// オブジェクトリンク設定の VM
    /// </summary>
    public partial class ObjectLinkSettingViewModel : ViewModelBase
    {
        #region Property

        #region Provider プロパティ
        private AnalysisProtocolProvider provider;
        /// <summary>
        /// Provider プロパティ
        /// </summary>
        public AnalysisProtocolProvider Provider
        {
            get { return provider; }
            private set { provider = value; }
        }


        #endregion

        #region Source プロパティ
        private ObjectLinkSetting source;
        /// <summary>
        /// 指し示しているデータ
        /// </summary>
        public ObjectLinkSetting Source
        {
            get { return source; }
            set
            {
                source = value;
                RaisePropertyChanged(() => this.Source);
                RaisePropertyChanged(() => this.Name);
                RaisePropertyChanged(() => this.Caption);
            }
        }


        #endregion

        #region Name プロパティ
        /// <summary>
        /// Name プロパティ
        /// </summary>
        public string Name
        {
            get
            {
                if (source == null)
                {
                    return null;
                }
                return this.source.Name;
            }
        }

        #endregion

        #region Caption プロパティ
        /// <summary>
        /// Caption プロパティ
        /// </summary>
        public string Caption
        {
            get
            {
                if (source == null)
                {
                    return null;
                }
                return this.source.Caption;
            }
        }


        #endregion

        #region TreeRootList プロパティ
        /// <summary>
        /// ツリー表示用ルートノードリスト
        /// </summary>
        private ObservableCollection<ObjectLinkSettingNodeViewModel> treeRootList = new ObservableCollection<ObjectLinkSettingNodeViewModel>();
        /// <summary>
        /// ツリー表示用ルートノードリスト
        /// </summary>
        public ObservableCollection<ObjectLinkSettingNodeViewModel> TreeRootList
        {
            get { return treeRootList; }
            set
            {
                treeRootList = value;
                RaisePropertyChanged(() => this.TreeRootList);
            }
        }


        #endregion

        #region TreeRoot プロパティ
        /// <summary>
        /// ツリー表示用ルートノード
        /// </summary>
        public ObjectLinkSettingNodeViewModel TreeRoot
        {
            // The tree is exposed through TreeRootList, which holds at most one node here. The
            // setter replaces the collection's content rather than raising a property
            // notification, so the observable collection reports the change itself.
            get => treeRootList.Count > 0 ? treeRootList.First() : null;
            set
            {
                treeRootList.Clear();
                if (value != null)
                {
                    treeRootList.Add(value);
                }
            }
        }

        #endregion

        #region SelectedItem プロパティ
        private ObjectLinkSettingNodeViewModel selectedItem;
        /// <summary>
        /// 選択中のアイテム
        /// </summary>
        public ObjectLinkSettingNodeViewModel SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                RaisePropertyChanged(() => this.SelectedItem);
                // These are raised by name after every selection change, so bindings re-read them
                // for the new selected node.
                RaisePropertyChanged("IsEnableAddNode");
                RaisePropertyChanged("IsEnableEditNode");
                RaisePropertyChanged("IsEnableDeleteNode");
            }
        }

        #endregion

        #endregion //Property

        #region method

        /// <summary>
        /// Shows the link tree linkSetting over the objects detectSettingList, a tree that is not
        /// the current protocol's (a CellPathfinder protocol's, for example).
        /// </summary>
        public void InitializeSetting(List<ObjectDetectSetting> detectSettingList, ObjectLinkSetting linkSetting)
        {
            // Wraps the given lists in a new provider, so this view model's Provider becomes that
            // new object. Both overloads then share the same build path.
            var provider = new AnalysisProtocolProvider();
            provider.SetProtocol(new MeasurementProtocol { AnalysisProtocol = new AnalysisProtocol { ObjectDetectSettingList = detectSettingList, ObjectLinkSetting = linkSetting } });
            this.InitializeSetting(provider);
        }

        public void InitializeSetting(AnalysisProtocolProvider provider)
        {
            this.Provider = provider;

            List<ObjectDetectSetting> objSettingList = provider?.AnalysisProtocol?.ObjectDetectSettingList;

            ObjectLinkSetting linkSetting = provider?.AnalysisProtocol?.ObjectLinkSetting;
            this.Source = linkSetting;
            // With no link setting, Source is null and the tree is emptied.
            if (linkSetting == null)
            {
                TreeRoot = null;
                return;
            }
            // RefObjectDetectSetting is null when no detect setting has the root's TrgetNode as
            // its name, and SingleOrDefault throws if several do.
            TreeRoot = new ObjectLinkSettingNodeViewModel()
            {
                Source = linkSetting.Root,
                RefObjectDetectSetting = objSettingList.SingleOrDefault(setting => setting.Name == linkSetting.Root.TrgetNode)
            };

            // Groups the sub links by the name of their parent node, keeping list order. For
            // example, sub links A (parent R), B (parent A) and C (parent X) give R:[A], A:[B] and
            // X:[C].
            var parentNodeLinkDic = new Dictionary<string, List<SubLinkSetting>>();
            foreach (var info in linkSetting.SubLinkList)
            {
                if (!parentNodeLinkDic.ContainsKey(info.ParentNode))
                {
                    parentNodeLinkDic.Add(info.ParentNode, new List<SubLinkSetting>());
                }
                parentNodeLinkDic[info.ParentNode].Add(info);
            }

            // Walks breadth first from the root; a node's children are the sub links grouped under
            // its Name. With the groups above and root R the tree is R, A, B, and C never appears
            // because no reachable node is named X.
            var queue = new Queue<ObjectLinkSettingNodeViewModel>();
            queue.Enqueue(TreeRoot);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                if (parentNodeLinkDic.ContainsKey(node.Name))
                {
                    foreach (var subLink in parentNodeLinkDic[node.Name])
                    {
                        var child = new ObjectLinkSettingNodeViewModel()
                        {
                            Source = subLink,
                            Parent = node,
                            RefObjectDetectSetting = objSettingList.SingleOrDefault(setting => setting.Name == subLink.TrgetNode)
                        };
                        node.Children.Add(child);
                        queue.Enqueue(child);
                    }
                }
            }

        }

        /// <summary>
        /// Re-pairs every node with a detect setting by its TrgetNode, using the provider saved by
        /// InitializeSetting, and rebuilds each node's caption.
        /// </summary>
        public void UpdateRefObjectDetectSetting()
        {
            List<ObjectDetectSetting> objSettingList = provider?.AnalysisProtocol?.ObjectDetectSettingList;

            var queue = new Queue<ObjectLinkSettingNodeViewModel>();
            // TreeRoot is null when the tree is empty, and then there is nothing to update.
            if (TreeRoot == null)
            {
                return;
            }
            queue.Enqueue(TreeRoot);
            // The breadth-first order matters here: a parent's caption is updated before its
            // children are dequeued, so GetCaption for each child receives the parent's new
            // caption.
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                node.RefObjectDetectSetting = objSettingList.SingleOrDefault(setting => setting.Name == node.TrgetNode);
                node.Caption = ObjectLinkSettingNodeViewModel.GetCaption(node.RefObjectDetectSetting, node.Source, node.Parent?.Caption);
                foreach (var child in node.Children)
                {
                    queue.Enqueue(child);
                }
            }

        }

        #endregion //method
    }
}
