// Stand-in for the Infragistics context menu service: the manager's menu becomes the element's
// WPF context menu, and the menu raises Opening when it opens.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Controls.Menus
{
    public static class ContextMenuService
    {
        public static readonly DependencyProperty ManagerProperty = DependencyProperty.RegisterAttached(
            "Manager", typeof(ContextMenuManager), typeof(ContextMenuService),
            new PropertyMetadata((d, e) =>
            {
                if (d is FrameworkElement element && e.NewValue is ContextMenuManager manager)
                {
                    element.ContextMenu = manager.ContextMenu;
                }
            }));

        public static ContextMenuManager GetManager(DependencyObject element)
        {
            return (ContextMenuManager)element.GetValue(ManagerProperty);
        }

        public static void SetManager(DependencyObject element, ContextMenuManager value)
        {
            element.SetValue(ManagerProperty, value);
        }
    }

    public class ContextMenuManager : DependencyObject
    {
        public XamContextMenu ContextMenu { get; set; }
    }

    public class XamContextMenu : ContextMenu
    {
        public event EventHandler<OpeningEventArgs> Opening;

        protected override void OnOpened(RoutedEventArgs e)
        {
            base.OnOpened(e);
            // Raised here after the menu has opened, with empty arguments; Infragistics raises
            // Opening before the menu shows.
            this.Opening?.Invoke(this, new OpeningEventArgs());
        }
    }

    public class OpeningEventArgs : EventArgs
    {
    }
}
