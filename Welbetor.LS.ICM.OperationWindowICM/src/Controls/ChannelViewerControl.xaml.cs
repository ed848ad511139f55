using System;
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

        /// <summary> Releases each channel's image and effect before the channel list is rebuilt. </summary>
        public void EffectClear()
        {
            foreach (var item in this.channelItemControl.Items)
            {
                var presenter = (ContentPresenter)this.channelItemControl.ItemContainerGenerator.ContainerFromItem(item);
                DataTemplate template = presenter?.ContentTemplate;
                if (template == null) return;
                try
                {
                    // FindName throws while the template is not yet applied (the tab not shown).
                    if (template.FindName("image1", presenter) is Image image)
                    {
                        image.Source = null;
                        image.Effect = null;
                    }
                }
                catch (InvalidOperationException) { }
            }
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
