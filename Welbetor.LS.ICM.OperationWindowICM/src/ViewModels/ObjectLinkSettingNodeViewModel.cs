/*
 * Presents one node of a tree of object link settings, wrapping an ITargetNode source and deriving
 * its display values from that source, a referenced detect setting and the parent node. Most
 * getters read through to the source or the referenced setting without keeping copies, so each
 * setter raises change notifications for every property that depends on the field it writes.
 * Description joins localized labels with those values, adding lines by relationship and by
 * whether the node is the root. UpdateCaption rebuilds the caption from the detect setting and the
 * parent's caption, so Source, RefObjectDetectSetting and Parent should be assigned before it is
 * called.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using static Welbetor.LS.ICM.OperationWindowICM.Controls.LinkNodeTemplateSelector;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 対物設定で表示するノードのViewModel
    /// </summary>
    public class ObjectLinkSettingNodeViewModel : ViewModelBase, ILinkNodeTemplate
    {
        #region フィールド

        /// <summary>
        /// The wrapped node; every getter derived from it returns null while it is unset.
        /// </summary>
        private ITargetNode source;
        /// <summary>
        /// Supplies TrgetNodeCaption and is the caption source used by UpdateCaption.
        /// </summary>
        private ObjectDetectSetting refObjectDetectSetting;
        /// <summary>
        /// Starts as an empty collection, so Children is non-null unless the setter is given null.
        /// </summary>
        private ObservableCollection<ObjectLinkSettingNodeViewModel> children =
            new ObservableCollection<ObjectLinkSettingNodeViewModel>();
        private ObjectLinkSettingNodeViewModel parent;
        private bool isSelected;
        /// <summary>
        /// Nodes start expanded.
        /// </summary>
        private bool isExpanded = true;
        private bool isError;
        private string errorMessage = "";
        private bool isCaptionError;
        private string captionErrorMessage = "";

        #endregion

        #region プロパティ

        /// <summary>
        /// 表示対象のオブジェクト
        /// </summary>
        public ITargetNode Source
        {
            get { return source; }
            set
            {
                // Name, Caption, TrgetNode, Relationship, Method, MethodType and Description have
                // no backing fields and read this value, so each is re-notified below.
                source = value;
                RaisePropertyChanged(nameof(Source));
                RaisePropertyChanged(nameof(Name));
                RaisePropertyChanged(nameof(Caption));
                RaisePropertyChanged(nameof(TrgetNode));
                RaisePropertyChanged(nameof(Relationship));
                RaisePropertyChanged(nameof(Method));
                RaisePropertyChanged(nameof(MethodType));
                RaisePropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name
        {
            get { return source == null ? null : source.Name; }
        }

        /// <summary>
        /// 名称
        /// </summary>
        public string Caption
        {
            get
            {
                return source == null ? null : source.Caption;
            }
            set
            {
                // With no source the assignment is dropped and nothing is raised; otherwise the
                // value is written into the source itself, and Description is re-raised because it
                // embeds Caption.
                if (null != source)
                {
                    source.Caption = value;
                    RaisePropertyChanged(nameof(Caption));
                    RaisePropertyChanged(nameof(Description));
                }
            }
        }

        /// <summary>
        /// 連結先オブジェクト ID群
        /// </summary>
        public string TrgetNode
        {
            get { return source == null ? null : source.TrgetNode; }
        }

        /// <summary>
        /// 連結関係
        /// </summary>
        public RelationshipType? Relationship
        {
            get
            {
                // Null here means there is no source, letting Description skip the relationship
                // check.
                if (source == null) return null;
                return source.Relationship;
            }
        }

        /// <summary>
        /// 撮像方法
        /// </summary>
        public string Method
        {
            get
            {
                // Only SubLinkSetting sources carry an imaging method; any other source yields
                // null, which in turn makes MethodType null.
                var link = source as SubLinkSetting;
                if (link == null) return null;
                return link.ImagingMethod.MethodName;
            }
        }

        /// <summary>
        /// 連結方法
        /// </summary>
        public ObjectLinkSettingViewModel.LinkMethodType? MethodType
        {
            get
            {
                if (Method == null)
                    return null;
                // Chosen by case-sensitive substring match on the Include member's name: a method
                // name containing "Include" gives Include, and any other non-null name gives
                // Neighbor.
                return Method.Contains(ObjectLinkSettingViewModel.LinkMethodType.Include.ToString()) ?
                    ObjectLinkSettingViewModel.LinkMethodType.Include : ObjectLinkSettingViewModel.LinkMethodType.Neighbor;
            }
        }

        /// <summary>
        /// 参照対象の検出設定
        /// </summary>
        public ObjectDetectSetting RefObjectDetectSetting
        {
            get { return refObjectDetectSetting; }
            set
            {
                refObjectDetectSetting = value;
                RaisePropertyChanged(nameof(RefObjectDetectSetting));
                RaisePropertyChanged(nameof(Description));
                RaisePropertyChanged(nameof(TrgetNodeCaption));
            }
        }

        /// <summary>
        /// 参照対象の検出設定の名称
        /// </summary>
        public string TrgetNodeCaption
        {
            get
            {
                // Null until a detect setting has been referenced.
                if (refObjectDetectSetting == null) return null;
                return refObjectDetectSetting.Caption;
            }
        }

        /// <summary>
        /// 親
        /// </summary>
        public ObjectLinkSettingNodeViewModel Parent
        {
            get { return parent; }
            set
            {
                // IsRoot and Description depend on this field, so both are re-raised; neither
                // node's Children collection is altered and the caption is not rebuilt.
                parent = value;
                RaisePropertyChanged(nameof(Parent));
                RaisePropertyChanged(nameof(IsRoot));
                RaisePropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// ルートかどうか
        /// </summary>
        public bool IsRoot
        {
            get { return Parent == null; }
        }

        /// <summary>
        /// 子
        /// </summary>
        public ObservableCollection<ObjectLinkSettingNodeViewModel> Children
        {
            get { return children; }
            set
            {
                // The new items' Parent values are left as they are.
                children = value;
                RaisePropertyChanged(nameof(Children));
            }
        }

        /// <summary>
        /// 選択されているかどうか
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// 展開されているかどうか
        /// </summary>
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                isExpanded = value;
                RaisePropertyChanged(nameof(IsExpanded));
            }
        }

        /// <summary>
        /// 説明
        /// </summary>
        public string Description
        {
            get
            {
                // Always starts with the name line; a OneToMany node adds a target line, and a
                // non-root node adds method and relationship lines. A non-root OneToMany node
                // therefore gives four lines: name, target, method, relationship.
                StringBuilder builder = new StringBuilder();
                builder.Append(LocalizeResource.Properties.Resources.ObjectLinkSettingNode_Description_Name + Caption);
                // HasValue is checked first because reading Value on an empty nullable throws.
                if (Relationship.HasValue)
                {
                    if (Relationship.Value == RelationshipType.OneToMany)
                    {
                        builder.AppendLine();
                        builder.Append(LocalizeResource.Properties.Resources.ObjectLinkSettingNode_Description_Target + TrgetNodeCaption);
                    }
                }
                if (!IsRoot)
                {
                    builder.AppendLine();
                    // AppendLine ends the method line so the relationship follows on its own line;
                    // an unset MethodType or Relationship prints nothing after its label.
                    builder.AppendLine(LocalizeResource.Properties.Resources.ObjectLinkSettingNode_Description_Method + MethodType.ToString());
                    builder.Append(LocalizeResource.Properties.Resources.ObjectLinkSettingNode_Description_Relation + Relationship.ToString());
                }
                // No trailing newline, because the last line of each branch is written with
                // Append.
                return builder.ToString();
            }
        }

        /// <summary>
        /// エラーかどうか
        /// </summary>
        public bool IsError
        {
            get { return isError; }
            set
            {
                // IsError and ErrorMessage are set independently; neither setter changes the
                // other.
                isError = value;
                RaisePropertyChanged(nameof(IsError));
            }
        }

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                errorMessage = value;
                RaisePropertyChanged(nameof(ErrorMessage));
            }
        }

        /// <summary>
        /// 名称エラーかどうか
        /// </summary>
        public bool IsCaptionError
        {
            get { return isCaptionError; }
            set
            {
                // The caption error pair is kept apart from the general error pair, so either can
                // be flagged alone.
                isCaptionError = value;
                RaisePropertyChanged(nameof(IsCaptionError));
            }
        }

        /// <summary>
        /// 名称エラーメッセージ
        /// </summary>
        public string CaptionErrorMessage
        {
            get { return captionErrorMessage; }
            set
            {
                captionErrorMessage = value;
                RaisePropertyChanged(nameof(CaptionErrorMessage));
            }
        }
        #endregion

        #region メソッド

        /// <summary>
        /// 名称を作成する
        /// </summary>
        /// <param name="detectSetting">検出設定</param>
        /// <param name="link">名称の作成の元になるノードの情報</param>
        /// <param name="parentCaption">親の名称</param>
        /// <returns>名称</returns>
        internal static string GetCaption(ObjectDetectSetting detectSetting, ITargetNode link, string parentCaption)
        {
            // Missing input gives null, so through UpdateCaption a node with a source but no
            // referenced detect setting has its caption cleared.
            if (detectSetting == null || link == null) return null;
            // Only OneToOne returns the detect setting's caption unchanged. Any other relationship
            // appends the parent caption, e.g. "Nucleus" under "Cell" gives "Nucleus (Cell)". A
            // null parentCaption gives "Nucleus ()".
            if (link.Relationship == RelationshipType.OneToOne)
            {
                return detectSetting.Caption;
            }
            else
            {
                return detectSetting.Caption + " (" + parentCaption + ")";
            }
        }

        /// <summary>
        /// 名称を更新する
        /// </summary>
        public void UpdateCaption()
        {
            // Reads the parent's current Caption, so parents must be updated before their children
            // for nested names to build top-down; a root passes null. A later change to a parent's
            // caption leaves its children's captions unchanged until they are updated again.
            Caption = GetCaption(refObjectDetectSetting, source, Parent?.Caption);
        }
        #endregion
    }
}
