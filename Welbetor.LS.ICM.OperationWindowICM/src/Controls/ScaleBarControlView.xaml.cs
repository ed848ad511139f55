/*
 * Lets the user resize and move a scale-bar box (borderContent) on a canvas by dragging Thumbs
 * whose Tag letters select the edges or a move. Resized widths are snapped down to whole multiples
 * of Space_pixel_Calibed from the view model, which is taken from the DataContext. Moves are
 * clamped inside the tab control of the enclosing AllImageViewer, found by walking up the visual
 * tree. Opening the context menu sets the view model's maintenance flag from the viewer mode and
 * the measurement context.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ScaleBarControlView.xaml の相互作用ロジック
    /// </summary>
    public partial class ScaleBarControlView : UserControl
    {
        public ScaleBarControlView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is null when the DataContext is not a ScaleBarControlViewModel.
        /// </summary>
        public ScaleBarControlViewModel ScaleBarControlViewModel
        {
            get
            {
                return this.DataContext as ScaleBarControlViewModel;
            }
        }

        private void Thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // A Tag may hold several letters, such as "TL" for a corner, and each branch below is
            // checked in turn: T, L, B, R, then M.
            string sTag = ((System.Windows.Controls.Primitives.Thumb)sender).Tag as string;

            if (sTag.Contains("T"))
            {
                // Dragging up gives a negative VerticalChange, so the height grows within
                // MinHeight and MaxHeight; the top then shifts by the height difference so the
                // bottom edge stays put, for example ActualHeight 50 and a change of -10 give a
                // height of 60 and a top 10 higher.
                this.borderContent.Height = Math.Min(
                    Math.Max(
                        this.borderContent.MinHeight,
                        this.borderContent.ActualHeight - e.VerticalChange),
                    this.borderContent.MaxHeight);
                Canvas.SetTop(this.borderContent, Canvas.GetTop(this.borderContent) - this.borderContent.Height + this.borderContent.ActualHeight);
            }
            if (sTag.Contains("L"))
            {
                double width = Canvas.GetLeft(this.borderContent) + e.HorizontalChange;
                double pixel = this.ScaleBarControlViewModel.Space_pixel_Calibed;
                // The left edge only moves while the new left would not be negative; for example,
                // a size of 137 with a pixel of 20 snaps to 120, and the left shifts so the right
                // edge stays fixed.
                if (width >= 0)
                {
                    double size = (int)(this.borderContent.ActualWidth - e.HorizontalChange);
                    size = ((int)(size / pixel)) * pixel;
                    if (size > this.borderContent.MinWidth)
                    {
                        this.borderContent.Width = size;
                        Canvas.SetLeft(this.borderContent, Canvas.GetLeft(this.borderContent) - this.borderContent.Width + this.borderContent.ActualWidth);

                    }
                }
            }
            if (sTag.Contains("B"))
            {
                // Dragging the bottom edge changes only the height, within the same limits,
                // because the top stays in place.
                this.borderContent.Height = Math.Min(
                    Math.Max(
                        this.borderContent.MinHeight,
                        this.borderContent.ActualHeight + e.VerticalChange),
                    this.borderContent.MaxHeight);
            }
            if (sTag.Contains("R"))
            {
                // The current left and top are copied to CenterX and CenterY before the right edge
                // is resized.
                this.ScaleBarControlViewModel.CenterX = Canvas.GetLeft(this.borderContent);
                this.ScaleBarControlViewModel.CenterY = Canvas.GetTop(this.borderContent);

                double Width = SearchParentItem<MainDockPanel>(this).AllImageViewer.tabControl.ActualWidth;
                double RightX = Canvas.GetLeft(this.borderContent) + this.borderContent.ActualWidth + e.HorizontalChange;
                // The box may only widen while its new right edge stays left of the tab control's
                // width, and the new width is snapped down in the same way as for the left edge.
                if (Width > RightX)
                {
                    double pixel = this.ScaleBarControlViewModel.Space_pixel_Calibed;
                    double size = (int)(this.borderContent.ActualWidth + e.HorizontalChange);
                    size = ((int)(size / pixel)) * pixel;
                    if (size > this.borderContent.MinWidth)
                    {
                        this.borderContent.Width = size;
                    }
                }
            }
            if (sTag.Contains("M"))
            {
                double y = Canvas.GetTop(this.borderContent) + e.VerticalChange;
                double x = Canvas.GetLeft(this.borderContent) + e.HorizontalChange;
                AllImageViewer NowImage = SearchParentItem<AllImageViewer>(this);
                double MaxWidth = NowImage.tabControl.ActualWidth;
                double MaxHeight = NowImage.tabControl.ActualHeight;
                MaxWidth -= this.borderContent.ActualWidth;
                MaxHeight -= this.borderContent.ActualHeight;
                // x is kept between 0 and the tab width minus the box width; if the box is wider
                // than the tab, the x<0 check runs last, so x ends at 0. The same applies to y.
                if (x > MaxWidth)
                {
                    x = MaxWidth;
                }
                if (x < 0)
                {
                    x = 0;
                }
                if (y > MaxHeight)
                {
                    y = MaxHeight;
                }
                if (y < 0)
                {
                    y = 0;
                }
                Canvas.SetTop(this.borderContent, y);
                Canvas.SetLeft(this.borderContent, x);
            }
            // Marking the event handled stops the drag from bubbling further up.
            e.Handled = true;
        }

        /// <summary>
        /// The walk starts at the parent, not at the element itself, and needs an exact type match,
        /// so a derived type does not count; it returns default, which is null for a class type,
        /// once the root is passed.
        /// </summary>
        private static T SearchParentItem<T>(FrameworkElement startElement)
        {
            Type t = typeof(T);
            DependencyObject parent = startElement;

            do
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (parent == null) return default(T);
            }
            while (parent.GetType().Equals(t) == false);

            return (T)(object)parent;
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The flag is reset on every opening and set to true only for the Preview viewer mode
            // while the measurement context is in maintenance mode.
            this.ScaleBarControlViewModel.IsMaintenanceMode = false;
            if(this.ScaleBarControlViewModel.ViewerMode == ViewerMode.Preview && AppModel.CurrentInstance.MeasurementContextViewModel.IsMaintenanceMode)
            {
                this.ScaleBarControlViewModel.IsMaintenanceMode = true;
                return;
            }
        }
    }
}
