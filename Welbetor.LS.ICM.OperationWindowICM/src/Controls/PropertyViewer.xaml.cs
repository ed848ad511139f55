using System.Windows.Controls;
using System.Windows.Input;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The property viewer pane: the protocol, report and messages of the measurement (or cell
    /// sample) a PropertyViewerViewModel (its DataContext) shows.
    /// </summary>
    public partial class PropertyViewer : UserControl
    {
        public PropertyViewer()
        {
            InitializeComponent();
        }

        private void Description_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (this.DataContext as PropertyViewerViewModel)?.BeginEdit();
        }

        private void Description_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var viewModel = this.DataContext as PropertyViewerViewModel;
            if (viewModel != null && viewModel.Modified())
            {
                viewModel.SaveDescription();
            }
        }
    }
}
