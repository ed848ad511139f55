// Stand-in for the Infragistics dock manager: its panes are plain WPF tabs (a tab group is a
// TabControl, a content pane a TabItem) with no docking, floating or dragging. The layout it saves
// and loads is each pane's header and visibility, in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Infragistics.Windows.Controls;

namespace Infragistics.Windows.Controls
{
    public enum PaneNavigationOrder
    {
        /// <summary>Every pane, the one activated last first.</summary>
        ActivationOrder,

        /// <summary>The visible panes, in layout order.</summary>
        VisibleOrder,
    }
}

namespace Infragistics.Windows.DockManager.Events
{
    public class PaneDragOverEventArgs : RoutedEventArgs
    {
    }
}

namespace Infragistics.Windows.DockManager
{
    public enum PaneCloseAction
    {
        HidePane,
        RemovePane,
    }

    public class XamDockManager : ContentControl
    {
#pragma warning disable CS0067 // raised when a pane is dragged, which the stand-in does not offer
        public event EventHandler<Events.PaneDragOverEventArgs> PaneDragOver;
#pragma warning restore CS0067

        public IEnumerable<ContentPane> GetPanes(PaneNavigationOrder order)
        {
            IEnumerable<ContentPane> panes = PanesIn(this.Content);
            return order == PaneNavigationOrder.VisibleOrder
                ? panes.Where(pane => pane.Visibility == Visibility.Visible)
                : panes.OrderByDescending(pane => pane.ActivationStamp);
        }

        /// <summary>Adds a pane for the content to the first tab group, making one if there is none.</summary>
        public ContentPane AddDocument(object header, object content)
        {
            var pane = new ContentPane { Header = header, Content = content };
            TabGroupPane group = GroupsIn(this.Content).FirstOrDefault();
            if (group == null)
            {
                var host = this.Content as DocumentContentHost ?? new DocumentContentHost();
                group = new TabGroupPane();
                host.Items.Add(new SplitPane { Items = { group } });
                this.Content = host;
            }

            group.Items.Add(pane);
            return pane;
        }

        public void SaveLayout(Stream stream)
        {
            new XElement(
                "layout",
                PanesIn(this.Content).Select(pane => new XElement(
                    "pane",
                    new XAttribute("header", pane.Header?.ToString() ?? string.Empty),
                    new XAttribute("visibility", pane.Visibility)))).Save(stream);
        }

        /// <summary>
        /// Gives each pane named in the layout its saved visibility and moves it to the end of its
        /// group, so the groups take the saved order; panes the layout does not name stay as they are.
        /// </summary>
        public void LoadLayout(Stream stream)
        {
            List<ContentPane> panes = PanesIn(this.Content).ToList();
            foreach (XElement saved in XElement.Load(stream).Elements("pane"))
            {
                ContentPane pane = panes.FirstOrDefault(item => item.Header?.ToString() == (string)saved.Attribute("header"));
                if (pane == null)
                {
                    continue;
                }

                pane.Visibility = (Visibility)Enum.Parse(typeof(Visibility), (string)saved.Attribute("visibility"));
                if (pane.Parent is ItemsControl group)
                {
                    group.Items.Remove(pane);
                    group.Items.Add(pane);
                }
            }
        }

        private static IEnumerable<ContentPane> PanesIn(object element)
        {
            return element is ContentPane pane
                ? new[] { pane }
                : element is ItemsControl items ? items.Items.Cast<object>().SelectMany(PanesIn) : Enumerable.Empty<ContentPane>();
        }

        private static IEnumerable<TabGroupPane> GroupsIn(object element)
        {
            return element is TabGroupPane group
                ? new[] { group }
                : element is ItemsControl items ? items.Items.Cast<object>().SelectMany(GroupsIn) : Enumerable.Empty<TabGroupPane>();
        }
    }

    public class DocumentContentHost : ItemsControl
    {
    }

    public class SplitPane : ItemsControl
    {
    }

    public class TabGroupPane : TabControl
    {
    }

    public class ContentPane : TabItem
    {
        private static long lastActivation;

        public PaneCloseAction CloseAction { get; set; }

        public Visibility WindowPositionMenuVisibility { get; set; }

        internal long ActivationStamp { get; private set; }

        /// <summary>Selects the pane's tab.</summary>
        public void Activate()
        {
            this.ActivationStamp = ++lastActivation;
            this.IsSelected = true;
        }
    }
}
