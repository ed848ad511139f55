/*
 * Attached property for ToggleButton. Setting it to true subscribes to the button's
 * IsEnabledChanged, and setting it to false unsubscribes. Whenever the button becomes enabled
 * while checked, its template is removed and put back, which forces WPF to rebuild its visuals.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ToggleButton was checked but IsEnabled was False が発生するので、強制的に Invalidate する AttachProperty を作成
    /// </summary>
    public static class CorrectToggleButtonCheckedEnableBehavior
    {
        public static bool GetIsActive(ToggleButton toggleButton)
        {
            return (bool)toggleButton.GetValue(CorrectToggleButtonCheckedEnableBehavior.IsActiveProperty);
        }

        public static void SetIsActive(ToggleButton toggleButton, bool value)
        {
            toggleButton.SetValue(CorrectToggleButtonCheckedEnableBehavior.IsActiveProperty, value);
        }

        public static readonly DependencyProperty IsActiveProperty
            = DependencyProperty.RegisterAttached("IsActive",
                                                  typeof(bool),
                                                  typeof(CorrectToggleButtonCheckedEnableBehavior),
                                                  new UIPropertyMetadata(false, OnIsActiveChanged));

        /// <summary>
        /// Runs only when IsActive actually changes value. Removing with a new delegate instance
        /// still works because delegates compare by method and target.
        /// </summary>
        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var toggleButton = (ToggleButton)d;
            if (CorrectToggleButtonCheckedEnableBehavior.GetIsActive(toggleButton))
                toggleButton.IsEnabledChanged += new DependencyPropertyChangedEventHandler(ToggleButton_IsEnabledChanged);
            else
                toggleButton.IsEnabledChanged -= new DependencyPropertyChangedEventHandler(ToggleButton_IsEnabledChanged);
        }

        private static void ToggleButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var toggleButton = (ToggleButton)sender;
            // A null IsChecked (indeterminate) counts as unchecked, so no rebuild happens for it.
            if (toggleButton.IsEnabled &&
                toggleButton.IsChecked.GetValueOrDefault() == true)
                Invalidate(toggleButton);
        }

        /// <summary>
        /// Setting Template to null and then back to the same instance makes WPF discard and
        /// re-apply the template's visual tree, so its state is evaluated afresh.
        /// </summary>
        private static void Invalidate(ToggleButton toggleButton)
        {
            var template = toggleButton.Template;
            toggleButton.Template = null;
            toggleButton.Template = template;
        }
    }
}
