/*
 * Shows a Z-stack of images bound to a ZstackViewerViewModel, which it reads from DataContext.
 * Changes to the reduced-scale index are turned into a magnification that depends on the camera
 * width, and that value is pushed to the view model. Mouse movement, mouse leave and right-clicks
 * on each image are passed to the view model together with that image's own ZstackImageViewModel.
 * The right-click context menu sets the Z range and is built once, on first use.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Point = System.Windows.Point;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls {
    /// <summary>
    /// ZStackViewerControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ZStackViewerControl : UserControl {


        public double ReducedScaleIndex {

            get { return (double)GetValue(ReducedScaleIndexProperty); }
            set { SetValue(ReducedScaleIndexProperty, value); }
        }

        /*リデュースモード変更時のコマンドを投げる処理*/
        private static void OnReducedScaleIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {

            // The callback is static, so the control whose property changed is recovered from the
            // sender.
            ZStackViewerControl SendZstackViewer = (ZStackViewerControl)d;

            if (SendZstackViewer.ZstackViewerViewModel != null) {
                // The result is a magnification. For example, a camera 2500 pixels wide with index
                // 1 gives 16, and a camera 800 pixels wide with index 1 gives 8.
                double ReducedScale = 0;// modelDataに格納するリデュースモードのenumごと倍率。０は指定されていない状態として定義。

                // Only the first channel's camera width is used. First throws if ChannelList is
                // empty.
                if (SendZstackViewer.ZstackViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel > 2000) {

                    // Indexes 1 and 2 select 16 and 8. Any other value, including 0, falls through
                    // to 4.
                    if (SendZstackViewer.ReducedScaleIndex == 1) {
                        ReducedScale = 16;

                    } else if (SendZstackViewer.ReducedScaleIndex == 2) {
                        ReducedScale = 8;
                    } else {
                        ReducedScale = 4;
                    }

                } else if (SendZstackViewer.ZstackViewerViewModel.MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel > 1000) {

                    if (SendZstackViewer.ReducedScaleIndex == 1) {
                        ReducedScale = 16;

                    } else if (SendZstackViewer.ReducedScaleIndex == 2) {
                        ReducedScale = 8;
                    } else {
                        ReducedScale = 4;
                    }

                } else {

                    // Cameras 1000 pixels wide or narrower get half the magnifications used in the
                    // wider bands.
                    if (SendZstackViewer.ReducedScaleIndex == 1) {
                        ReducedScale = 8;

                    } else if (SendZstackViewer.ReducedScaleIndex == 2) {
                        ReducedScale = 4;
                    } else {
                        ReducedScale = 2;
                    }

                }

                SendZstackViewer.ZstackViewerViewModel.ReducedScaleChange(ReducedScale);
                // The layout is refreshed right away so the items are redrawn at the new scale.
                SendZstackViewer.zStackItemControl.UpdateLayout();
            }
        }

        public static readonly DependencyProperty ReducedScaleIndexProperty =DependencyProperty.Register("ReducedScaleIndex", typeof(double), typeof(ZStackViewerControl), new PropertyMetadata(OnReducedScaleIndexChanged));



        public ZStackViewerControl() {
            InitializeComponent();

        }

        public ZstackViewerViewModel ZstackViewerViewModel {
            // This returns null until a ZstackViewerViewModel is the DataContext, and the change
            // callback above checks for that.
            get { return DataContext as ZstackViewerViewModel; }

        }

        private void Image_MouseEnter(object sender, MouseEventArgs e) {
        }

        private void Image_MouseMove(object sender, MouseEventArgs e) {
            Image targetZstackImage = (sender as Image);
            // The position is measured relative to the image under the cursor, not to the whole
            // control.
            Point pos = System.Windows.Input.Mouse.GetPosition(sender as Image);
            ZstackImageViewModel currentZstackImageViewModel = (sender as Image).DataContext as ZstackImageViewModel;
            this.ZstackViewerViewModel.ImageMouseMove(pos, currentZstackImageViewModel, targetZstackImage.Width, targetZstackImage.Height);
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e) {
            this.ZstackViewerViewModel.ImageMouseLeave();
        }

        private void MakeContexMenu() {

            contextMenu = new ContextMenu();

            // All three menu items share one command instance. It keeps the view model that was
            // current when the menu was first built.
            SetZrangeZStackViewerCommand command = new SetZrangeZStackViewerCommand {
                ZstackViewerViewModel = ZstackViewerViewModel
            };

            menuItem = new MenuItem();
            menuItem.Header = "Set ZRange Top";
            menuItem.Command = command;
            // The SnapMode parameter tells the shared command which edge of the Z range to set.
            menuItem.CommandParameter = SnapMode.Top;
            contextMenu.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "Set ZRange Center";
            menuItem.Command = command;
            menuItem.CommandParameter = SnapMode.Center;
            contextMenu.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = "Set ZRange Bottom";
            menuItem.Command = command;
            menuItem.CommandParameter = SnapMode.Bottom;
            contextMenu.Items.Add(menuItem);
        }



        /// <summary>
        /// These fields stay null until the first right-click that passes the checks below, and the
        /// menu is then reused.
        /// </summary>
        ContextMenu contextMenu = null;
        MenuItem menuItem = null;

        private void Image_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
            // The menu opens only in Z observation mode while the measurement is idle.
            if (ZstackViewerViewModel.ViewerMode == MeasurementViewMode.ZObservation) {
                if (ZstackViewerViewModel.MeasurementViewModel.IsIdle) {
                    // Mouse capture is released so that the opening menu can receive input.
                    System.Windows.Input.Mouse.Capture(null);
                    // The hovered image is recorded before the menu opens, so the command acts on
                    // that image.
                    ZstackViewerViewModel.CurrentMouseCursorZstackImageViewModel = (sender as Image).DataContext as ZstackImageViewModel;
                    if (contextMenu == null)
                        MakeContexMenu();

                    contextMenu.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// objectのサイズを強制的に変更することによって描画させ、その後最初のサイズに戻す処理
        /// </summary>
        public void DataClearProcess() {
            // Collapsing the height to zero and calling UpdateLayout forces a new measure and
            // arrange pass.
            zStackItemControl.Height = 0;
            this.UpdateLayout(); //コンテンツリセット命令
            // NaN restores automatic height after that pass.
            zStackItemControl.Height = double.NaN;
        }

        public void EffectClear() {
        }


        /// <summary>
        /// 移動対象のチャイルドコントロールを探す
        /// depObj：親コントロール
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject depObj)
            where T : DependencyObject {
            // This is a depth-first search. Each child is tested before its own subtree, so the
            // first match in that order is returned.
            if (depObj != null) {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T) {

                        return (T)child;
                    }

                    T childItem = FindVisualChild<T>(child);
                    if (childItem != null) return childItem;
                }
            }
            // Null is returned when depObj is null or when no descendant is of type T.
            return null;
        }



    }
}
