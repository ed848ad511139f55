using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The image viewer pane: one tab per way of showing the images, in the order of
    /// ViewerTabSelection.
    /// </summary>
    public partial class AllImageViewer : UserControl
    {
        public AllImageViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The viewer model reads, draws and exports for the tab in view. The selectors inside the
        /// tabs raise SelectionChanged too: only the tab control's own change is the tab's.
        /// </summary>
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == this.tabControl)
            {
                (this.DataContext as ViewerViewModel)?.TabSelectionChangedProcess(this.tabControl.SelectedIndex);
            }
        }

        /// <summary>
        /// A picture of the tab in view, at its size on screen; null when it has no size.
        /// </summary>
        public RenderTargetBitmap GetCaptureImage()
        {
            var content = (tabControl.SelectedItem as TabItem)?.Content as FrameworkElement;
            if (content == null || content.ActualWidth < 1 || content.ActualHeight < 1)
            {
                return null;
            }
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);
            return bitmap;
        }
    }
}
