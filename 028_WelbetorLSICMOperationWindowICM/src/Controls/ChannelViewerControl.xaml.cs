using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The channel tab of the image viewer: each channel's image side by side.
    /// </summary>
    public partial class ChannelViewerControl : UserControl
    {
        public ChannelViewerControl()
        {
            InitializeComponent();
        }

        public ChannelViewerViewModel ChannelViewerViewModel => DataContext as ChannelViewerViewModel;

        /// <summary> The space the channel images share. </summary>
        public Size GetGridSize()
        {
            return new Size(grid.ActualWidth, grid.ActualHeight);
        }

        public void EffectClear()
        {
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ChannelViewerViewModel?.GridSizeChanged(e.NewSize.Width, e.NewSize.Height);
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            var image = (Image)sender;
            ChannelViewerViewModel?.ImageMouseMove(e.GetPosition(image), image.DataContext as ChannelImageViewModel, image.ActualWidth, image.ActualHeight);
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            ChannelViewerViewModel?.ImageMouseLeave(((Image)sender).DataContext as ChannelImageViewModel);
        }
    }
}
