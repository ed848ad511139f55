/*
 * Attached behavior for ToggleButton. Setting IsActive to true subscribes to the button's
 * IsEnabledChanged, and setting it to false unsubscribes. When a button becomes enabled while
 * IsChecked is true, its Template is set to null and then restored, so WPF rebuilds the button's
 * visual tree from the same template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public static class CorrectToggleButtonCheckedEnableBehavior
    {
        /// <summary>
        /// connect the functional bit
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(CorrectToggleButtonCheckedEnableBehavior), new UIPropertyMetadata(false, new PropertyChangedCallback(OnIsActiveChanged)));

        /// <summary>
        /// Get the functional bit
        /// </summary>
        public static bool GetIsActive(ToggleButton toggleButton)
        {
            return (bool)toggleButton.GetValue(IsActiveProperty);
        }

        /// <summary>
        /// Set the functional bit
        /// </summary>
        public static void SetIsActive(ToggleButton toggleButton, bool value)
        {
            toggleButton.SetValue(IsActiveProperty, value);
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Direct cast: IsActive must only be attached to a ToggleButton, or this throws
            // InvalidCastException.
            ToggleButton button = (ToggleButton)d;
            // The callback fires only when the value actually changes, so setting true twice does
            // not add the handler twice.
            if (GetIsActive(button))
            {
                button.IsEnabledChanged += ToggleButton_IsEnabledChanged;
            }
            else
            {
                button.IsEnabledChanged -= ToggleButton_IsEnabledChanged;
            }
        }

        private static void ToggleButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ToggleButton button = (ToggleButton)sender;
            // Runs only on a change to enabled, and only when IsChecked is exactly true; false and
            // null (indeterminate) are ignored.
            if (button.IsEnabled)
            {
                if (button.IsChecked == true)
                {
                    Invalidate(button);
                }
            }
        }

        private static void Invalidate(ToggleButton toggleButton)
        {
            ControlTemplate template = toggleButton.Template;
            // Clearing and restoring the same template forces it to be applied again instead of
            // keeping the existing visuals.
            toggleButton.Template = null;
            toggleButton.Template = template;
        }
    }
}
