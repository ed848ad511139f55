/*
 * Code-behind for the DPC parameter dialog. OK, Cancel and Escape end it with a DialogResult, and
 * the other buttons forward to the DPCParameterViewModel held as DataContext. Three image views
 * are kept scrolled to the same location. A scroll in the top or bottom view moves the opposite
 * view plus the DPC view, and a scroll in the DPC view moves both of the others.
 */
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views.Dialog
{
    /// <summary>
    /// DPCParameterSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DPCParameterSettingWindow : Window
    {
        public DPCParameterSettingWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Reads DataContext as DPCParameterViewModel, giving null for any other type. Set it
        /// before the buttons are used, since every handler below calls into it.
        /// </summary>
        public DPCParameterViewModel ViewModel
        {
            get => this.DataContext as DPCParameterViewModel;
            set => this.DataContext = value;
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Setting DialogResult is allowed only when the window was opened with ShowDialog.
                // Handled stops the key from reaching other handlers.
                this.DialogResult = false;
                this.Close();
                e.Handled = true;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;

            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;

            this.Close();
        }

        private void SearchZButton_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.SearchZIndex();
        }

        private void DefaultButton_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.SetDefault();
        }

        private void Button_CalculateNormalizeValue_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.CalculateNormalizeValue();
        }

        #region スクロールビューの同期

        private void imageView_ImageArea_MouseMove(int arg1, int arg2)
        {
            // The two ints reported by the image view's mouse move go straight to the view model
            // for its location readout.
            this.ViewModel.UpdateMouseLocationInfo(arg1, arg2);
        }

        private void imageViewTop_ScrollChanged(Rect? scrollViewerArea, Rect? imageArea)
        {
            this.UpdatePreviewAreaFromSource(this.imageViewBottom, scrollViewerArea, imageArea);
        }

        private void imageViewBottom_ScrollChanged(Rect? scrollViewerArea, Rect? imageArea)
        {
            this.UpdatePreviewAreaFromSource(this.imageViewTop, scrollViewerArea, imageArea);
        }

        /// <summary>
        /// プレビュー領域を更新する
        /// </summary>
        /// <param name="target">自動的な描画更新が起動しても良いImageViewControl</param>
        /// <param name="scrollViewerArea">スクロールビュアー領域</param>
        /// <param name="imageArea">画像表示エリア</param>
        private void UpdatePreviewAreaFromSource(ImageViewControl target, Rect? scrollViewerArea, Rect? imageArea)
        {
            // A null scroll area leaves every view where it is. imageArea is not used.
            if (scrollViewerArea.HasValue)
            {
                // The handlers pass the other view as the target, never the sender, so the view
                // that scrolled is not moved again. The DPC view always follows.
                target.ChangeViewLocation(scrollViewerArea.Value.X, scrollViewerArea.Value.Y);
                this.imageViewDPC.ChangeViewLocation(scrollViewerArea.Value.X, scrollViewerArea.Value.Y);
            }
        }

        private void imageViewDPC_ScrollChanged(Rect? scrollViewerArea, Rect? imageArea)
        {
            // The DPC view's counterpart to UpdatePreviewAreaFromSource: it moves the top and
            // bottom views but not itself.
            if (scrollViewerArea.HasValue)
            {
                this.imageViewTop.ChangeViewLocation(scrollViewerArea.Value.X, scrollViewerArea.Value.Y);
                this.imageViewBottom.ChangeViewLocation(scrollViewerArea.Value.X, scrollViewerArea.Value.Y);
            }
        }

        #endregion スクロールビューの同期
    }
}
