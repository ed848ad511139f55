/*
 * Alternates row styles in a ListView by the item's position in Container: odd indexes get the
 * "odd" style and even indexes get "even".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class ListViewStyleSelector : StyleSelector
    {
        public ListView Container { get; set; }

        public override Style SelectStyle(Object item, DependencyObject container)
        {
            // Container has to be assigned, usually from XAML, before rows are styled; without it
            // no style is applied.
            if (Container == null)
            {
                return null;
            }

            FrameworkElement _container = (FrameworkElement)container;

            // Index 3 gives 3 % 2 = 1, so the row is "odd". An item not found gives -1, and -1 % 2
            // = -1 is not above 0, so it gets "even".
            if (Container.Items.IndexOf(item) % 2 > 0)
            {
                return (Style)_container.FindResource("odd");
            }
            else
            {
                return (Style)_container.FindResource("even");
            }
        }
    }
}
