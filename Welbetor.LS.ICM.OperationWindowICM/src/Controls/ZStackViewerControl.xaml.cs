/*
 * Hosts a z-stack image viewer whose ZstackViewerViewModel is read from the DataContext. A change
 * to ReducedScaleIndex is turned into a reduction factor, chosen by the first channel's camera
 * width, and passed to the view model. Mouse movement over an image and leaving it are sent on to
 * the view model. A right-click on an image in measurement mode, while the measurement is idle,
 * opens a context menu that is built once and reused. The file also has a layout reset helper and
 * a recursive search of the visual tree.
 */
using Welbetor.LS.ICM.LocalizeResource.Properties;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Welbetor.LS.ICM.Model.Models;
using System.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ZStackViewerControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ZStackViewerControl : UserControl
    {
        public static readonly DependencyProperty ReducedScaleIndexProperty =
                DependencyProperty.Register("ReducedScaleIndex", typeof(double), typeof(ZStackViewerControl),
                    new PropertyMetadata(new PropertyChangedCallback(OnReducedScaleIndexChanged)));

        public double ReducedScaleIndex
        {
            get { return (double)GetValue(ReducedScaleIndexProperty); }
            set { SetValue(ReducedScaleIndexProperty, value); }
        }

        /// <summary>
        /// Maps the index to a factor. A width over 1000 pixels gives 1→16, 2→8, any other value→4;
        /// narrower cameras give 1→8, 2→4, other→2. For example, a 2048-pixel camera at index 2
        /// gives 8, and an 800-pixel camera at index 3 gives 2.
        /// </summary>
        private static void OnReducedScaleIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ZStackViewerControl _this = (ZStackViewerControl)d;
            // Nothing happens until the DataContext holds a ZstackViewerViewModel.
            if (_this.ZstackViewerViewModel != null)
            {
                double localReducedScaleIndex = 0.0;
                // First() throws if the channel list is empty.
                if (_this.ZstackViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel > 2000)
                {
                    if (_this.ReducedScaleIndex == 1) localReducedScaleIndex = 16;
                    else if (_this.ReducedScaleIndex == 2) localReducedScaleIndex = 8;
                    else localReducedScaleIndex = 4;
                }
                else if (_this.ZstackViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel > 1000)
                {
                    if (_this.ReducedScaleIndex == 1) localReducedScaleIndex = 16;
                    else if (_this.ReducedScaleIndex == 2) localReducedScaleIndex = 8;
                    else localReducedScaleIndex = 4;
                }
                else
                {
                    if (_this.ReducedScaleIndex == 1) localReducedScaleIndex = 8;
                    else if (_this.ReducedScaleIndex == 2) localReducedScaleIndex = 4;
                    else localReducedScaleIndex = 2;

                }
                _this.ZstackViewerViewModel.ReducedScaleChange(localReducedScaleIndex);
                // Forces layout of the items control so the new scale is measured at once.
                _this.zStackItemControl.UpdateLayout();
            }
        }
        public ZStackViewerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns null when the DataContext is missing or of another type.
        /// </summary>
        public ZstackViewerViewModel ZstackViewerViewModel
        {
            get
            {
                return DataContext as ZstackViewerViewModel;
            }
        }

        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            Image img = sender as Image;

            // The point is relative to the image, and it is passed with the image's set Width and
            // Height.
            Point mouseOnImagePoint = Mouse.GetPosition(sender as Image);
            ZstackImageViewModel zstackImageViewModel = (sender as Image).DataContext as ZstackImageViewModel;
            ZstackViewerViewModel.ImageMouseMove(mouseOnImagePoint, zstackImageViewModel, img.Width, img.Height);
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            ZstackViewerViewModel.ImageMouseLeave();
        }

        /// <summary>
        /// Kept in fields so the menu is built only on the first right-click; menuItem is reused
        /// for each entry, so it ends up holding only the last one.
        /// </summary>
        ContextMenu contextMenu;
        MenuItem menuItem;
        private void MakeContexMenu()
        {
            contextMenu = new ContextMenu();

            // One command instance, holding the view model current at build time, is shared by all
            // three items; only the SnapMode parameter tells them apart.
            SetZrangeZStackViewerCommand command = new SetZrangeZStackViewerCommand()
            {
                ZstackViewerViewModel = ZstackViewerViewModel
            };
            menuItem = new MenuItem();
            menuItem.Header = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MENU_Viewer_SetZRangeTop;
            menuItem.Command = command;
            menuItem.CommandParameter = SnapMode.Top;
            contextMenu.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MENU_Viewer_SetZRangeCenter;
            menuItem.Command = command;
            menuItem.CommandParameter = SnapMode.Center;
            contextMenu.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MENU_Viewer_SetZRangeBottom;
            menuItem.Command = command;
            menuItem.CommandParameter = SnapMode.Bottom;
            contextMenu.Items.Add(menuItem);
        }

        private void Image_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The menu is offered only in measurement mode while the measurement view model
            // reports idle; in any other state the right-click does nothing here.
            if (ZstackViewerViewModel.ViewerMode == ZstackViewerViewModel.EnumViewerMode.Measurement && ZstackViewerViewModel.MeasurementViewModel.IsIdle)
            {
                // Releases any mouse capture before the menu opens.
                Mouse.Capture(null);

                // Stores the right-clicked image's view model on the viewer view model before the
                // menu is shown.
                ZstackViewerViewModel.CurrentMouseCursorZstackImageViewModel = (sender as Image).DataContext as ZstackImageViewModel;

                if (contextMenu == null)
                {
                    MakeContexMenu();
                }

                contextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// 共通処理切り出し
        /// </summary>
        public void DataClearProcess()
        {
            // Collapsing the height to 0, forcing layout, and then setting NaN (auto) makes the
            // items control measure its content again from scratch.
            zStackItemControl.Height = 0;
            this.UpdateLayout();
            zStackItemControl.Height = Double.NaN;
        }
        public void EffectClear()
        {
        }

        /// <summary>
        /// VisualTree検索ルー知
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            // A null root, or a tree with no match, returns null.
            if (depObj != null)
            {
                // Depth-first: each child is tested before its own children are searched, so the
                // first match in visual order is returned.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }

                    T childItem = FindVisualChild<T>(child);
                    if (childItem != null) return childItem;
                }
            }
            return null;
        }

    }
}
