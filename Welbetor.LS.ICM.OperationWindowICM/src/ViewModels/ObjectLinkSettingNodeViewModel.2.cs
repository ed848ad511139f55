/*
 * Wraps one link setting, root or sub-link, as a tree node: it exposes the setting's fields,
 * derived display text, validation flags and its parent and child nodes. Setting Source raises
 * change notifications for every property read through it. GetCaption and UpdateCaption derive a
 * node caption from the referenced detect setting, adding the parent's caption in parentheses for
 * links that are not OneToOne.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls.LinkNodeTemplateSelector;


namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ObjectLinkSettingNodeViewModel : ViewModelBase, ILinkNodeTemplate
    {
        private ITargetNode source = null;
        public ITargetNode Source
        {
            get { return source; }
            set 
            { 
                // Every property read through Source is re-raised, so one assignment refreshes the
                // whole node's bindings.
                source = value;
                RaisePropertyChanged("Source");
                RaisePropertyChanged("Name");
                RaisePropertyChanged("Caption");
                RaisePropertyChanged("TrgetNode");
                RaisePropertyChanged("Relationship");
                RaisePropertyChanged("Method");
                RaisePropertyChanged("MethodType");
                RaisePropertyChanged("Description");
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
                    // The caption is written into the setting object itself, which
                    // GetObjectLinkSetting places directly in the rebuilt list; unlike the tree
                    // caption it is not trimmed.
                    Source.Caption = value;
                    RaisePropertyChanged("Caption");
                    RaisePropertyChanged("Description");
                }
            }
        }

        public string TrgetNode
        {
            get { return Source?.TrgetNode; }
        }

        public RelationshipType? Relationship
        {
            // Nullable, so a node without Source reports no relationship instead of a default
            // value.
            get { return (Source != null) ? (RelationshipType?)Source.Relationship : null; }
        }

        public string Method
        {
            get 
            {
                var setting = Source as SubLinkSetting;
                // Only sub-links carry an imaging method; a root node gives null.
                return ((setting == null) ? null : setting.ImagingMethod.MethodName);
            }
        }

        public ObjectLinkSettingViewModel.LinkMethodType? MethodType
        {
            get {
                if (Method == null)
                {
                    return null;
                }
                // A method name containing the text "Include" maps to Include; any other non-null
                // name maps to Neighbor.
                return Method.Contains(ObjectLinkSettingViewModel.LinkMethodType.Include.ToString()) ?
                   ObjectLinkSettingViewModel.LinkMethodType.Include :
                   ObjectLinkSettingViewModel.LinkMethodType.Neighbor;
            }
        }

        private ObjectDetectSetting refObjectDetectSetting = null;
        public ObjectDetectSetting RefObjectDetectSetting
        {
            get { return refObjectDetectSetting; }
            set 
            { 
                refObjectDetectSetting = value;
                RaisePropertyChanged("RefObjectDetectSetting");
                RaisePropertyChanged("Description");
                RaisePropertyChanged("TrgetNodeCaption");
            }
        }

        public string TrgetNodeCaption
        {
            get { return RefObjectDetectSetting?.Caption; }
        }

        private ObjectLinkSettingNodeViewModel parent = null;
        public ObjectLinkSettingNodeViewModel Parent
        {
            get { return parent; }
            set 
            { 
                parent = value;
                RaisePropertyChanged("Parent");
                RaisePropertyChanged("IsRoot");
                RaisePropertyChanged("Description");
            }
        }

        public bool IsRoot
        {
            // Only the root node has no parent.
            get { return Parent == null; }
        }

        private ObservableCollection<ObjectLinkSettingNodeViewModel> children = new ObservableCollection<ObjectLinkSettingNodeViewModel>();
        public ObservableCollection<ObjectLinkSettingNodeViewModel> Children
        {
            get { return children; }
            set 
            { 
                children = value;
                RaisePropertyChanged("Children");
            }
        }

        private bool isSelected = false;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Nodes start expanded.
        /// </summary>
        private bool isExpanded = true;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                isExpanded = value;
                RaisePropertyChanged("IsExpanded");
            }
        }

        /// <summary>
        /// Builds a multi-line summary: the name line always, a target line only for OneToMany, and
        /// method and relation lines only for non-root nodes. A root with a OneToOne relationship
        /// yields just "Name\t:" plus its caption.
        /// </summary>
        public string Description
        {
            get 
            {
                var desc = new StringBuilder();

                desc.Append("Name\t:" + Caption);

                if (Relationship.HasValue && Relationship.Value == RelationshipType.OneToMany)
                {
                    desc.AppendLine();
                    desc.Append("Target\t:" + TrgetNodeCaption);
                }

                if (!IsRoot)
                {
                    desc.AppendLine();
                    // AppendLine ends this line, so the relation follows on its own line.
                    desc.AppendLine("Method\t:" + MethodType);
                    desc.Append("Relation\t:" + Relationship);
                }

                return desc.ToString();
            }
        }

        private bool isError = false;
        public bool IsError
        {
            get { return isError; }
            set 
            {
                isError = value;
                RaisePropertyChanged("IsError");
            }
        }

        private string errorMessage = "";
        public string ErrorMessage
        {
            get { return errorMessage; }
            set 
            {
                errorMessage = value;
                RaisePropertyChanged("ErrorMessage");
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
            }
        }

        private string captionErrorMessage = "";
        public string CaptionErrorMessage
        {
            get { return captionErrorMessage; }
            set
            {
                captionErrorMessage = value;
                RaisePropertyChanged("CaptionErrorMessage");
            }
        }

        /// <summary>
        /// Returns null if either argument is missing. OneToOne uses the detect setting's caption
        /// alone; otherwise the parent caption is appended, so "Cell" under a tree caption "Tree1"
        /// becomes "Cell (Tree1)".
        /// </summary>
        internal static string GetCaption(ObjectDetectSetting detectSetting, ITargetNode link, string parentCaption)
        {
            if (detectSetting == null || link == null) return null;

            return (link.Relationship == RelationshipType.OneToOne) ? detectSetting.Caption 
                                                                    : detectSetting.Caption + " (" + parentCaption + ")";
        }

        /// <summary>
        /// A root passes a null parent caption. Only this node is updated, so callers refresh
        /// children themselves, and the Caption setter also re-raises Description.
        /// </summary>
        public void UpdateCaption()
        {
            Caption = GetCaption(refObjectDetectSetting, source, (Parent != null) ? Parent.Caption : null);
        }

    }
}
