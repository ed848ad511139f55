/*
 * Backs the sub-screen that edits one node of an object link tree, which is either a root node or
 * a SubLinkSetting that hangs under a parent node. The caller subscribes to OKEvent and
 * CancelEvent and calls Initialize before setting Source, because the Source setter looks up the
 * node's detect setting in the list that Initialize fills. Setting Source rebuilds the selectable
 * imaging methods, selects the matching detect setting and validates the caption, while caption
 * regeneration is held off. Later edits to the detect setting, relationship or method type are
 * written straight into the Source object. Those edits pick a matching imaging method through the
 * two dictionaries, regenerate the caption and revalidate it, and CommitCommand stays unavailable
 * while the caption is in error.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels {
    /// <summary>
    /// オブジェクトリンク設定画面のサブ画面
    /// </summary>
    public class EditLinkSettingControlViewModel : ViewModelBase {
        //  [DOMAIN] NeighborToMany
        //! [DOMAIN] IncludeToManyをVMだけで使用するため
        private static readonly Dictionary<Tuple<ObjectLinkSettingViewModel.LinkMethodType, RelationshipType>, string> methodKeyDic = new Dictionary<Tuple<ObjectLinkSettingViewModel.LinkMethodType, RelationshipType>, string> {
            { new Tuple<ObjectLinkSettingViewModel.LinkMethodType, RelationshipType>(ObjectLinkSettingViewModel.LinkMethodType.Include, RelationshipType.OneToOne), "Include" },
            { new Tuple<ObjectLinkSettingViewModel.LinkMethodType, RelationshipType>(ObjectLinkSettingViewModel.LinkMethodType.Include, RelationshipType.OneToMany), "IncludeToMany" },
            { new Tuple<ObjectLinkSettingViewModel.LinkMethodType, RelationshipType>(ObjectLinkSettingViewModel.LinkMethodType.Neighbor, RelationshipType.OneToOne), "Neighbor" },
            { new Tuple<ObjectLinkSettingViewModel.LinkMethodType, RelationshipType>(ObjectLinkSettingViewModel.LinkMethodType.Neighbor, RelationshipType.OneToMany), "NeighborToMany" }
        };

        /// <summary>
        /// While this is true, UpdateCaption returns without doing anything. The Source setter
        /// keeps it true for its whole body, so loading a node keeps the caption already stored on
        /// it instead of rebuilding one from the selected detect setting.
        /// </summary>
        private bool suspendUpdateCaption;

        #region event
        /// <summary>
        /// OK イベント
        /// </summary>
        public event Action OKEvent = () => { };

        /// <summary>
        /// Cancel イベント
        /// </summary>
        public event Action CancelEvent = () => { };

        #endregion

        #region 選択肢を作るのにひつようなところ

        #region methodDic プロパティ
        /// <summary>
        /// 撮像メソッド群
        /// </summary>
        private Dictionary<string, ImagingMethod> methodDic = new Dictionary<string, ImagingMethod>();
        #endregion

        #endregion

        #region Property

        /// <summary>
        /// Replaces the default header text "Set Link" with the given header.
        /// </summary>
        public EditLinkSettingControlViewModel(string header) {
            this.HederText = header;
        }

        #region Provider プロパティ
        private AnalysisProtocolProvider provider;
        /// <summary>
        /// Provider プロパティ
        /// </summary>
        public AnalysisProtocolProvider Provider {
            get { return provider; }
            private set { provider = value; }
        }


        #endregion

        #region HederText プロパティ
        /// <summary>
        /// ヘッダー文字列
        /// </summary>
        private string hederText = "Set Link";
        /// <summary>
        /// ヘッダー文字列
        /// </summary>
        public string HederText {
            get { return hederText; }
            set {
                hederText = value;
                RaisePropertyChanged(() => this.HederText);
            }
        }

        #endregion

        #region Source プロパティ
        private ITargetNode source;
        /// <summary>
        /// 指し示しているデータ
        /// </summary>
        public ITargetNode Source {
            get { return this.source; }

            set {
                // Suspends caption regeneration so that the setters triggered below cannot
                // overwrite the caption of the node being loaded.
                this.suspendUpdateCaption = true;

                this.source = value;

                // Rebuilds the method dictionary for each node. For a SubLinkSetting it then
                // replaces the fresh entry with the same MethodName by the node's own
                // ImagingMethod instance, so reselecting that method later returns the existing
                // object rather than the one built by ToImagingMethod.
                this.methodDic = this.CreateSelectableMethodInfo();
                if (this.source is SubLinkSetting) {
                    var method = (this.source as SubLinkSetting).ImagingMethod;
                    this.methodDic[(this.source as SubLinkSetting).ImagingMethod.MethodName] = method;
                }

                // The properties read from source have no backing fields of their own, so bindings
                // must be told to re-read each of them after the node changes.
                RaisePropertyChanged(() => this.Source);
                RaisePropertyChanged(() => this.Name);
                RaisePropertyChanged(() => this.Caption);
                RaisePropertyChanged(() => this.TrgetNode);
                RaisePropertyChanged(() => this.Relationship);

                RaisePropertyChanged(() => this.IsSubNode);
                RaisePropertyChanged(() => this.Method);
                RaisePropertyChanged(() => this.MethodType);

                // This runs while captions are suspended. It sets SelectedDetectSetting, whose
                // setter writes the match's Name back into source.TrgetNode, or null when no
                // listed setting has that name. ValidateCaption then checks the caption exactly as
                // it was loaded.
                this.UpdateSelecteDetectSetting();
                this.ValidateCaption();
                // Cleared only after selection and validation, so edits made after loading
                // regenerate the caption.
                this.suspendUpdateCaption = false;
            }
        }


        #endregion

        #region Name プロパティ
        /// <summary>
        /// Name プロパティ
        /// </summary>
        public string Name {
            get {
                if (this.source == null) {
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
        public string Caption {
            get {
                if (this.source == null) {
                    return null;
                }
                return this.source.Caption;
            }
            set {
                if (this.source != null) {
                    // The value is trimmed before it is stored, and the error state is rechecked
                    // on every change, including changes made through UpdateCaption.
                    this.source.Caption = value.Trim();
                    RaisePropertyChanged(() => this.Caption);
                    this.ValidateCaption();
                }
            }
        }

        #endregion

        #region TrgetNode プロパティ
        /// <summary>
        /// TrgetNode プロパティ
        /// </summary>
        public string TrgetNode {
            get {
                if (this.source == null) {
                    return null;
                }
                return this.source.TrgetNode;
            }
            set {
                if (this.source != null) {
                    this.source.TrgetNode = value;
                    RaisePropertyChanged(() => this.TrgetNode);
                }
            }
        }

        #endregion

        #region Mode関連

        #region Relationship プロパティ
        /// <summary>
        /// Relationship プロパティ
        /// </summary>
        public RelationshipType? Relationship {
            get {
                if (this.source == null) {
                    return null;
                }
                return this.source.Relationship;
            }
            set {
                // Only a SubLinkSetting can change its relationship. For a root node, or for a
                // null value, the setter does nothing and raises no notification.
                if (this.source is SubLinkSetting && value != null) {
                    (this.source as SubLinkSetting).Relationship = value.Value;
                    RaisePropertyChanged(() => this.Relationship);

                    // When the node already has a method, its link method type is kept and only
                    // the relationship half changes. For example, a node on "Include" set to
                    // OneToMany gets "IncludeToMany" from methodKeyDic, and that entry of
                    // methodDic becomes its ImagingMethod. Each looked-up name must be a key of
                    // methodDic, or the indexer throws.
                    if (this.MethodType != null) {
                        //  [DOMAIN] NeighborToMany
                        //! [DOMAIN] IncludeToManyに対するメソッドが変わる命名になっているため対応
                        var linkTypeTuple = new Tuple<ObjectLinkSettingViewModel.LinkMethodType, RelationshipType>(this.MethodType.Value, value.Value);
                        (this.source as SubLinkSetting).ImagingMethod = this.methodDic[methodKeyDic[linkTypeTuple]];
                    }
                    // Regenerates the caption, which also revalidates it through the Caption
                    // setter. This matters because the relationship decides whether
                    // ValidateCaption checks used names at all.
                    this.UpdateCaption();
                }
            }
        }

        #endregion

        #region Method プロパティ
        /// <summary>
        /// Method プロパティ
        /// </summary>
        public string Method {
            // Null for a root node. For a SubLinkSetting this is the MethodName of its current
            // ImagingMethod, which MethodType classifies.
            get {
                SubLinkSetting subLink = this.source as SubLinkSetting;
                if (subLink == null) {
                    return null;
                }
                return subLink.ImagingMethod.MethodName;
            }
        }

        #endregion

        #region MethodType プロパティ
        /// <summary>
        /// MethodType プロパティ
        /// </summary>
        public ObjectLinkSettingViewModel.LinkMethodType? MethodType {
            get {
                if (this.Method == null) {
                    return null;
                }
                // Classifies by substring: any name containing "Include", such as "IncludeToMany",
                // is Include, and every other non-null name, such as "NeighborToMany", falls to
                // Neighbor.
                if (this.Method.Contains(ObjectLinkSettingViewModel.LinkMethodType.Include.ToString()) == true) {
                    return ObjectLinkSettingViewModel.LinkMethodType.Include;
                }
                return ObjectLinkSettingViewModel.LinkMethodType.Neighbor;
            }
            // Mirrors the Relationship setter from the other side: it keeps the relationship and
            // swaps in the methodDic entry that methodKeyDic names for the new type. For example,
            // Neighbor with OneToMany selects "NeighborToMany". Relationship is non-null only when
            // source is set. If either value is null nothing changes, but both notifications are
            // still raised.
            set {
                //  [DOMAIN] E0393
                //! [DOMAIN] 関連付けメソッドの選択コンボボックスから、関連付けメソッドを切り替えたときに、コンボボックスの表示される文言も切り替えるように修正
                if (this.Relationship != null && value != null) {
                    //  [DOMAIN] NeighborToMany
                    //! [DOMAIN] IncludeToManyに対するメソッドが変わる命名になっているため対応
                    var linkTypeTuple = new Tuple<ObjectLinkSettingViewModel.LinkMethodType, RelationshipType>(value.Value, this.Relationship.Value);
                    (this.source as SubLinkSetting).ImagingMethod = this.methodDic[methodKeyDic[linkTypeTuple]];
                }
                RaisePropertyChanged(() => this.MethodType);
                RaisePropertyChanged(() => this.Method);
            }
        }

        #endregion
        #endregion

        #region Parent プロパティ
        /// <summary>
        /// Starts as a new node object, not null, so IsSubNode is true and IsRootNode false until
        /// the caller sets Parent to null. The parent's Caption is what UpdateCaption passes to
        /// GetCaption.
        /// </summary>
        private ObjectLinkSettingNodeViewModel parent = new ObjectLinkSettingNodeViewModel();
        /// <summary>
        /// Parent プロパティ
        /// </summary>
        public ObjectLinkSettingNodeViewModel Parent {
            get { return this.parent; }
            set {
                this.parent = value;
                RaisePropertyChanged(() => this.Parent);
                RaisePropertyChanged(() => this.ParentCaption);
                RaisePropertyChanged(() => this.IsSubNode);
            }
        }


        #endregion

        #region ParentCaption プロパティ
        /// <summary>
        /// ParentCaption プロパティ
        /// </summary>
        public string ParentCaption {
            get {
                if (this.parent == null) {
                    return null;
                }
                return this.parent.Caption;
            }
        }

        #endregion

        #region IsRootNode プロパティ
        /// <summary>
        /// IsRootNode プロパティ
        /// </summary>
        public bool IsRootNode => parent == null;

        #endregion

        #region IsSubNode プロパティ
        /// <summary>
        /// IsSubNode プロパティ
        /// </summary>
        public bool IsSubNode => parent != null;

        #endregion

        #region SelectableDetectSettingList プロパティ
        private ObservableCollection<ObjectDetectSetting> selectableDetectSettingList = new ObservableCollection<ObjectDetectSetting>();
        /// <summary>
        /// 選択可能な x オブジェクト検出AS のリスト
        /// </summary>
        public ObservableCollection<ObjectDetectSetting> SelectableDetectSettingList {
            get { return selectableDetectSettingList; }
            set {
                selectableDetectSettingList = value;
                RaisePropertyChanged(() => this.SelectableDetectSettingList);
            }
        }


        #endregion

        #region SelectedDetectSetting プロパティ
        private ObjectDetectSetting selectedDetectSetting;
        /// <summary>
        /// 選択されている x オブジェクト検出AS
        /// </summary>
        public ObjectDetectSetting SelectedDetectSetting {
            get { return this.selectedDetectSetting; }
            set {
                this.selectedDetectSetting = value;
                RaisePropertyChanged(() => this.SelectedDetectSetting);
                // Choosing a detect setting writes its Name into the node's TrgetNode, or null
                // when nothing is selected, and then regenerates the caption unless the Source
                // setter is running.
                this.TrgetNode = this.selectedDetectSetting?.Name;
                this.UpdateCaption();
            }
        }


        #endregion

        #region UsedNameList プロパティ
        private HashSet<string> usedNameList;
        /// <summary>
        /// 使用済の文字列
        /// </summary>
        public HashSet<string> UsedNameList {
            get { return usedNameList; }
            set {
                usedNameList = value;
                RaisePropertyChanged(() => this.UsedNameList);
                // A new set of used names changes what CheckCaption compares the caption against,
                // so the caption is revalidated at once.
                this.ValidateCaption();
            }
        }

        #endregion

        #region IsCaptionError プロパティ
        private bool isCaptionError = false;
        /// <summary>
        /// キャプションにエラーがあるかどうか
        /// </summary>
        public bool IsCaptionError {
            // Read by Commit_CanExecute, so while this is true CommitCommand cannot execute.
            get { return this.isCaptionError; }
            set {
                this.isCaptionError = value;
                RaisePropertyChanged(() => this.IsCaptionError);
            }
        }


        #endregion

        #region CaptionErrorMessage プロパティ
        private string captionErrorMessage = "";
        /// <summary>
        /// キャプションのエラーメッセージ
        /// </summary>
        public string CaptionErrorMessage {
            get { return this.captionErrorMessage; }
            set {
                this.captionErrorMessage = value;
                RaisePropertyChanged(() => this.CaptionErrorMessage);
            }
        }

        #endregion

        #endregion

        #region method

        /// <summary>
        /// Fills the list that UpdateSelecteDetectSetting searches, so call it before setting
        /// Source. The same collection instance is cleared and refilled, so bindings to it see the
        /// new items through the collection's own notifications.
        /// </summary>
        public void Initialize(AnalysisProtocolProvider provider) {
            this.Provider = provider;
            this.SelectableDetectSettingList.Clear();
            foreach (var detectSetting in provider.AnalysisProtocol.ObjectDetectSettingList) {
                this.SelectableDetectSettingList.Add(detectSetting);
            }


        }

        private void UpdateSelecteDetectSetting() {
            // SingleOrDefault gives null when no setting has that name and throws when more than
            // one does.
            this.SelectedDetectSetting = this.selectableDetectSettingList.SingleOrDefault(setting => setting.Name == this.source.TrgetNode);
        }

        /// <summary>
        /// 選択可能なメソッドの Dic を取得
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, ImagingMethod> CreateSelectableMethodInfo() {
            // 「オブジェクトリンク設定」で設定可能なメソッドを抽出
            var methodInfos = ImagingMethodInfoProvider.GetImagingMethodInfoDefines()
                .Where(methodInfo => methodInfo.MethodType == AnalysisMethodType.RelatedObjectChecking);


            // Keyed by MethodName. Add throws if two RelatedObjectChecking definitions share a
            // name.
            var methodDic = new Dictionary<string, ImagingMethod>();
            foreach (ImagingMethodInfo methodInfo in methodInfos) {
                methodDic.Add(methodInfo.MethodName, methodInfo.ToImagingMethod());
            }

            return methodDic;
        }



        private void UpdateCaption() {
            if (this.suspendUpdateCaption == true) {
                return;
            }
            // Builds the caption from the selected detect setting, the node and the parent's
            // caption, which is null for a root node. The result goes through the Caption setter,
            // so it is trimmed and validated.
            this.Caption = ObjectLinkSettingNodeViewModel.GetCaption(this.selectedDetectSetting, this.source, this.Parent?.Caption);
        }

        private void ValidateCaption() {
            // OneToOne links skip the name check and clear the error. Every other relationship,
            // including a null one, goes through CheckCaption against usedNameList; a false result
            // marks an error, and the returned message becomes CaptionErrorMessage.
            if (this.Relationship == RelationshipType.OneToOne) {
                this.IsCaptionError = false;
                this.CaptionErrorMessage = null;
                return;
            }

            string message;
            bool checkResult = AnalysisProtocolNameManager.CheckCaption(this.source.Caption, this.usedNameList, out message);
            this.IsCaptionError = !checkResult;
            this.CaptionErrorMessage = message;

        }

        #endregion

        #region コマンド

        #region CommitCommand
        /// <summary>
        /// Created on the first read of CommitCommand and reused after that.
        /// </summary>
        private RelayCommand commitCommand;
        /// <summary>
        /// OK ボタン押下時データを反映して Control を非表示にする。
        /// </summary>
        public ICommand CommitCommand => commitCommand ?? (commitCommand = new RelayCommand(Commit_Exec, Commit_CanExecute));

        private bool Commit_CanExecute() => IsCaptionError == false;

        private void Commit_Exec()
        {
            // The setters have already written every edit into Source, so raising OKEvent is all
            // the commit does. Both events start with an empty handler, so raising them with no
            // subscribers does not throw.
            this.OKEvent();
        }

        #endregion

        #region CancelCommand
        private RelayCommand cancelCommand;
        /// <summary>
        /// Cancel ボタンで変更を反映しないにして Control を非表示にする
        /// </summary>
        public ICommand CancelCommand => cancelCommand ?? (cancelCommand = new RelayCommand(Cancel_Exec, Cancel_CanExecute));

        private bool Cancel_CanExecute() => true;

        /// <summary>
        /// Raises CancelEvent only; this class does not roll back values already written into
        /// Source.
        /// </summary>
        private void Cancel_Exec() => CancelEvent();

        #endregion

        #endregion

    }

}
