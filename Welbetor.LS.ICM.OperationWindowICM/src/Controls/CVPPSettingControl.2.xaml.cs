/*
 * Code-behind for a user control that edits the destination folder and protocol of a settings view
 * model held in its DataContext. The folder can be chosen through a folder dialog or by dropping a
 * folder onto the text box, and both paths write the result into the view model's DestFolder.
 * Every handler returns early when the DataContext is not that view model.
 */
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// CVPPSettingControl.xaml の相互作用ロジック
    /// </summary>
    public partial class CVPPSettingControl : UserControl
    {
        public CVPPSettingControl()
        {
            InitializeComponent();
        }

        public CVPPSettingViewModel ViewModel
        {
            get { return this.DataContext as CVPPSettingViewModel; }
        }

        private void FolderSelectButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // An empty or null current folder gives the dialog no initial directory; otherwise the
            // dialog opens at the current folder.
            string initdir = ViewModel.DestFolder != null && ViewModel.DestFolder != "" ? ViewModel.DestFolder : null;
            string destpath = ControlUtil.OpenFolderDialog("Select Destination Folder", initdir, true);
            // A null result leaves the existing destination unchanged.
            if (destpath != null)
            {
                ViewModel.DestFolder = destpath;
            }
        }

        /// <summary>
        /// Marking the preview drag-over as handled stops the text box's own text drag handling, so
        /// a dropped folder reaches the Drop handler.
        /// </summary>
        private void DestTextBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void DestTextBox_Drop(object sender, DragEventArgs e)
        {
            if (ViewModel == null) return;
            // Only a folder is taken from the drop data, so a drop without one keeps the current
            // destination.
            string path = ControlUtil.GetFirstFolderString(e);
            if (path != null)
            {
                ViewModel.DestFolder = path;
            }
            e.Handled = true;
        }

        private void DestTextBox_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            ViewModel.ShowSelectProtocolWindow();
        }
    }
}
