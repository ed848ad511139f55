/*
 * Chooses data templates for link-setting views by looking up named resources from the container.
 * LinkNodeTemplateSelector picks by the runtime type of an item's Source, and the item must
 * implement the nested ILinkNodeTemplate. LinkRelationTemplateSelector picks by a RelationshipType
 * value, and LinkMethodTemplateSelector picks by a LinkMethodType value. Each selector returns
 * null for a null item or an item it cannot handle.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls {
    public class LinkNodeTemplateSelector : DataTemplateSelector {
        /// <summary>
        /// 指定一个数据模板(DataTemplate）给item
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            // Items that do not implement the interface get no template.
            if (!(item is ILinkNodeTemplate)) {
                return null;
            }
            // 从Resource中取出相应的模板
            if ((item as ILinkNodeTemplate).Source is RootLinkSetting) {
                // TryFindResource searches the container, its ancestors and then the application
                // resources. It returns null when the key is not found.
                return (container as FrameworkElement).TryFindResource("rootTemplate") as DataTemplate;
            } else if ((item as ILinkNodeTemplate).Source is SubLinkSetting) {
                return (container as FrameworkElement).TryFindResource("subTemplate") as DataTemplate;
            }

            // A Source that is neither a root nor a sub setting, including null, gets no template.
            return null;
        }


        /// <summary>
        /// 建立绑定供模型使用的接口.
        /// </summary>
        public interface ILinkNodeTemplate {
            /// <summary>
            /// The type of Source decides which template the node gets. Relationship is nullable,
            /// so a node may carry no relationship.
            /// </summary>
            ITargetNode Source {
                get;
            }

            RelationshipType? Relationship {
                get;
            }
        }
    }

    public class LinkRelationTemplateSelector : DataTemplateSelector {
        /// <summary>
        /// 指定一个数据模板(DataTemplate）给item
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            if (item == null) {
                return null;
            }

            try {
                // Only OneToOne gets relationOneTemplate; every other relationship value gets
                // relationManyTemplate. An item that cannot be unboxed to RelationshipType throws,
                // and the catch then returns null.
                if ((RelationshipType)item == RelationshipType.OneToOne) {
                    return (container as FrameworkElement).TryFindResource("relationOneTemplate") as DataTemplate;
                } else {
                    return (container as FrameworkElement).TryFindResource("relationManyTemplate") as DataTemplate;
                }
            } catch {
                return null;
            }
        }
    }

    public class LinkMethodTemplateSelector : DataTemplateSelector {
        /// <summary>
        /// 指定一个数据模板(DataTemplate）给item
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            if (item == null) {
                return null;
            }

            try {
                // Include selects methodIncludeTemplate; every other method value selects
                // methodNeighborTemplate, and a non-matching item type returns null through the
                // catch.
                if ((ObjectLinkSettingViewModel.LinkMethodType)item == ObjectLinkSettingViewModel.LinkMethodType.Include) {
                    return (container as FrameworkElement).TryFindResource("methodIncludeTemplate") as DataTemplate;
                } else {
                    return (container as FrameworkElement).TryFindResource("methodNeighborTemplate") as DataTemplate;
                }
            } catch {
                return null;
            }
        }
    }
}
