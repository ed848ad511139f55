/*
 * Runs a panel's own key bindings while Ctrl is held down. The preview key-down handler sets a
 * flag when either Ctrl key goes down, and the preview key-up handler clears it. Any other key
 * pressed while the flag is set is matched against the sender's InputBindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// ImageTab.xaml の相互作用ロジック
    /// </summary>
    public partial class ImageTab : UserControl
    {
        /// <summary>
        /// True from a Ctrl key-down until its key-up; both preview handlers share it.
        /// </summary>
        private bool isCtrlPressed = false;
        public ImageTab()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void StackPanel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                isCtrlPressed = true;
            }
            else
            {
                if (isCtrlPressed)
                {
                    // Each binding is cast to a KeyGesture, and only its Key is compared, not its
                    // modifiers, so while Ctrl is held an S press matches a binding declared for
                    // S.
                    foreach (var input in (sender as FrameworkElement).InputBindings)
                    {
                        var gesture = input as InputBinding;

                        if (e.Key == (gesture.Gesture as KeyGesture).Key && gesture.Command.CanExecute(gesture.CommandParameter))
                        {
                            gesture.Command.Execute(gesture.CommandParameter);
                            // Handling the event stops it from reaching child elements, and the
                            // loop exits so only the first matching binding that can execute runs.
                            e.Handled = true;
                            break;
                        }
                    }
                }
            }
        }

        private void StackPanel_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                isCtrlPressed = false;
            }
        }
    }
}
