using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// CVPPSettingControl.xaml의 상호 작용 논리
    /// </summary>
    public partial class CVPPSettingControl : UserControl
    {
        public CVPPSettingControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null unless the DataContext is a CVPPSettingViewModel; the click and drop handlers
        /// return early then.
        /// </summary>
        public CVPPSettingViewModel ViewModel
        {
            get => this.DataContext as CVPPSettingViewModel;
        }

        private void FolderSelectButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
                return;

            // An empty DestFolder is passed to the dialog as null, the same as an unset one.
            var prevPath = (ViewModel.DestFolder != null && ViewModel.DestFolder != "")? ViewModel.DestFolder : null;
            var path = ControlUtil.OpenFolderDialog(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_SelectDestinationFolder, prevPath, true);

            // A null result leaves DestFolder unchanged.
            if(path != null)
                ViewModel.DestFolder = path;
        }

        /// <summary>
        /// 폴더 드래그 오버 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DestTextBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // 이벤트 미사용 (탐색기-> TextBox 드래그 이벤트 끊김)
            e.Handled = true;
        }

        /// <summary>
        /// 폴더를 드래그 드랍하여 저장 경로 변경 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DestTextBox_Drop(object sender, DragEventArgs e)
        {
            if (ViewModel == null)
                return;

            //첫번째 파일만 가져오는 것으로 제한
            var path = ControlUtil.GetFirstFolderString(e);
            // A null result keeps the current DestFolder.
            if (path != null)
                ViewModel.DestFolder = path;

            // Marks the drop handled so elements further up the tree do not process it.
            e.Handled = true;
        }

        private void DestTextBox_DragEnter(object sender, DragEventArgs e)
        {
            // Shows the copy effect for every drag, whatever its content.
            e.Effects = DragDropEffects.Copy;
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
                return;

            // Opening the protocol selection is left to the view model.
            ViewModel.ShowSelectProtocolWindow();
        }
    }
}
