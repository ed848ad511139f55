using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>Handler of ImageViewControl.ScrollChanged.</summary>
    public delegate void ImageViewScrollChangedHandler(Rect? scrollViewerArea, Rect? imageArea);

    /// <summary>Handler of ImageViewControl.ImageArea_MouseMove.</summary>
    public delegate void ImageAreaMouseMoveHandler(int x, int y);

    /// <summary>
    /// Shows one image (the ViewImage of its DataContext) in a scroll viewer. Scrolling and the
    /// pointer's image position are reported, and the view can be moved to a location, so several
    /// views can be kept on the same place.
    /// </summary>
    public partial class ImageViewControl : UserControl
    {
        public ImageViewControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised when the view scrolls: the visible area in the scroll viewer and the image's area
        /// (null when no image is shown).
        /// </summary>
        public event ImageViewScrollChangedHandler ScrollChanged;

        /// <summary>Raised when the pointer moves over the image, with its image pixel (x, y).</summary>
        public event ImageAreaMouseMoveHandler ImageArea_MouseMove;

        /// <summary>Scrolls the view so that (x, y) is at its top left.</summary>
        public void ChangeViewLocation(double x, double y)
        {
            this.scrollViewer.ScrollToHorizontalOffset(x);
            this.scrollViewer.ScrollToVerticalOffset(y);
        }

        private void scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var viewArea = new Rect(e.HorizontalOffset, e.VerticalOffset, e.ViewportWidth, e.ViewportHeight);
            Rect? imageArea = this.image.Source == null ? (Rect?)null : new Rect(0, 0, this.image.ActualWidth, this.image.ActualHeight);
            this.ScrollChanged?.Invoke(viewArea, imageArea);
        }

        private void image_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(this.image);
            this.ImageArea_MouseMove?.Invoke((int)p.X, (int)p.Y);
        }
    }
}
