using System.Windows;

namespace Welbetor.LS.ICM.Utility.WpfControlLibrary
{
    /// <summary>
    /// Visual effects shared by the windows' controls.
    /// </summary>
    public static class VisualEffectClass
    {
        /// <summary> Opacity of a disabled control. </summary>
        public const double DisabledOpacity = 0.4;

        /// <summary>
        /// Dims a disabled element and shows an enabled one fully; called from IsEnabledChanged.
        /// </summary>
        public static void SetEnableDisableOpacityValue(object sender)
        {
            var element = sender as UIElement;
            if (element != null)
            {
                element.Opacity = element.IsEnabled ? 1.0 : DisabledOpacity;
            }
        }
    }
}
