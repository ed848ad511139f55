/*
 * Provides a toggle button that opens its assigned context menu below itself when clicked.
 * IsChecked is bound to the menu's IsOpen, so the button appears pressed while the menu is open
 * and unchecks when the menu closes by any means.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Welbetor.LS.ICM.Utility.WpfControlLibrary
{
    public sealed class DropDownMenuButton : ToggleButton
    {
        public static readonly DependencyProperty DropDownContextMenuProperty = DependencyProperty.Register(
            "DropDownContextMenu", typeof(ContextMenu), typeof(DropDownMenuButton),
            new UIPropertyMetadata(null));

        public ContextMenu DropDownContextMenu
        {
            get => GetValue(DropDownContextMenuProperty) as ContextMenu;
            set => SetValue(DropDownContextMenuProperty, value);
        }

        public DropDownMenuButton()
        {
            Binding isCheckedBinding = new Binding("DropDownContextMenu.IsOpen")
            {
                Source = this
            };

            SetBinding(IsCheckedProperty, isCheckedBinding);
        }

        /// <summary>
        /// Replaces the base toggle behavior. With no menu assigned, a click does nothing.
        /// Otherwise the click flips the menu's open state, and the binding carries that state into
        /// IsChecked.
        /// </summary>
        protected override void OnClick()
        {
            if (DropDownContextMenu == null)
                return;

            DropDownContextMenu.PlacementTarget = this;
            DropDownContextMenu.Placement = PlacementMode.Bottom;
            DropDownContextMenu.IsOpen = !DropDownContextMenu.IsOpen;
        }
    }
}
