/*
 * Hosts the camera image inside a scroll viewer and turns mouse input into view-model updates.
 * Moving the pointer reports its position over the image, and leaving reports that it is out of
 * range. The wheel scales the image, and the scroll-changed handler then re-centres the view using
 * the scroll state saved before the zoom. Dragging with the right button pans the view. Dragging
 * with the left button draws a rectangle, only in objective-magnification-correction mode, and the
 * correction is calculated when the button is released. When the data context changes, the view
 * hands the view model delegates for the gauge, the histogram and a bitmap snapshot.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Contexts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.AdjustmentTool.Control;
using Welbetor.LS.ICM.AdjustmentTool.Model;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;
using Welbetor.LS.ICM.ImageLib;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// CameraToolView.xaml の相互作用ロジック
    /// </summary>
    public partial class CameraToolView : UserControl
    {
        /// <summary>
        /// mainScrollVIewerをドラッグ中かどうか。
        /// </summary>
        private bool scroolViewMouseDown;

        /// <summary>
        /// ホイール操作によって画像のサイズが変化する前後かどうか。
        /// </summary>
        private bool isWheelChanged;

        /// <summary>
        /// rectangle mouse moveフラグ
        /// </summary>
        private bool isRegionMove;

        /// <summary>
        /// プレビューマウスダウンしたときのマウスポジション。
        /// ドラッグした時の基準として使用する
        /// </summary>
        private Point DragStartPos;

        /// <summary>
        /// プレビューマウスダウンしたときのスクロールビューのポジション。
        /// ドラッグした時の基準として使用する
        /// </summary>
        private Point DragStartScrollPos;

        /// <summary>
        /// ホイール操作によって画像のサイズが変化する前の拡張幅。
        /// ホイール操作時、表示中の中心座標を保持するために使用する。
        /// </summary>
        private double beforeExtexntWidth;

        /// <summary>
        /// ホイール操作によって画像のサイズが変化する前の拡張高さ。
        /// ホイール操作時、表示中の中心座標を保持するために使用する。
        /// </summary>
        private double beforeExtexntHeight;

        /// <summary>
        /// ホイール操作操作によって画像のサイズが変化する前のスクロール可能幅。
        /// ホイール操作時、表示中の中心座標を保持するために使用する。
        /// </summary>
        private double beforeScrollableWidth;

        /// <summary>
        /// ホイール操作操作によって画像のサイズが変化する前のスクロール可能高さ。
        /// ホイール操作時、表示中の中心座標を保持するために使用する。
        /// </summary>
        private double beforeScrollableHeight;

        /// <summary>
        /// ホイール操作操作によって画像のサイズが変化する前の横方向にスクロールされている量
        /// ホイール操作時、表示中の中心座標を保持するために使用する。
        /// </summary>
        private double beforeHolizontalOffset;

        /// <summary>
        /// ホイール操作操作によって画像のサイズが変化する前の縦方向にスクロールされている量
        /// ホイール操作時、表示中の中心座標を保持するために使用する。
        /// </summary>
        private double beforeVerticalOffset;

        /// <summary>
        /// rectangleの始点
        /// </summary>
        private Point rectangleStartPoint;

        /// <summary>
        /// rectangle のdraw中かどうか
        /// </summary>
        private bool isDrawRectangel;

        /// <summary>
        /// Cameraコントロールコンストラクタ
        /// </summary>
        public CameraToolView()
        {
            InitializeComponent();
        }

        #region プロパティ

        /// <summary>
        /// Yields null when the data context is not a CameraToolViewModel; every handler below
        /// dereferences it without a check, so they assume that type is set.
        /// </summary>
        private CameraToolViewModel CameraToolViewModel
        {
            get { return this.DataContext as CameraToolViewModel; }
        }

        #endregion

        #region イベントメソッド

        /// <summary>
        /// ScrollViewer上をマウスが動いた時
        /// </summary>
        private void ScrollViewer_MouseMove(object sender, MouseEventArgs e)
        {
            // The position is taken relative to the image element and sent together with its
            // rendered size, so the view model can map it to image coordinates whatever the
            // current scale is.
            Point mousePoint = Mouse.GetPosition(imageSource);
            CameraToolViewModel.UpdatePosAndImage(mousePoint, imageSource.ActualWidth, imageSource.ActualHeight);
        }

        /// <summary>
        /// ScrollViewer上からマウスが離れた時
        /// </summary>
        private void ScrollViewer_MouseLeave(object sender, MouseEventArgs e)
        {
            CameraToolViewModel.UpdateOutRangePos();
        }

        /// <summary>
        /// ScrollViewer上でマウスホイールが回された時
        /// </summary>
        private void Grid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch scales by a factor of 1.1 in either direction, so one step out and
            // one step in return to the same scale (1.0 / 1.1 * 1.1).
            if (e.Delta < 0)
            {
                CameraToolViewModel.Scale /= 1.1;
            }
            else
            {
                CameraToolViewModel.Scale *= 1.1;
            }

            ScrollViewer scroll = this.mainScrollViewer;
            // The extent does not change until layout runs, so the scroll state is saved here and
            // the flag tells the next ScrollChanged event to re-centre using these values.
            this.isWheelChanged = true;
            this.beforeExtexntWidth = scroll.ExtentWidth;
            this.beforeExtexntHeight = scroll.ExtentHeight;
            this.beforeScrollableWidth = scroll.ScrollableWidth;
            this.beforeScrollableHeight = scroll.ScrollableHeight;
            this.beforeHolizontalOffset = scroll.HorizontalOffset;
            this.beforeVerticalOffset = scroll.VerticalOffset;
        }

        /// <summary>
        /// ScrollViewer上でマウスが動いた時
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed
                && this.scroolViewMouseDown)
            {
                //マウスポイントのスクロールビューにおける座標を更新
                ScrollViewer scroll = this.mainScrollViewer;
                Point mousePoint = Mouse.GetPosition(this);
                // The offset is the start offset plus the distance the mouse moved, so the content
                // follows the pointer. For example, starting at offset 100 and moving the mouse 30
                // left gives offset 130. The mouse is measured against this control, not the
                // scrolled content, so the reference point stays fixed while scrolling.
                scroll.ScrollToHorizontalOffset(DragStartScrollPos.X
                    + DragStartPos.X - mousePoint.X);
                scroll.ScrollToVerticalOffset(DragStartScrollPos.Y
                    + DragStartPos.Y - mousePoint.Y);
            }

            // The flag is set only in correction mode, so this branch needs no mode check of its
            // own.
            if(e.LeftButton == MouseButtonState.Pressed && this.isDrawRectangel == true)
            {
                Point p1 = Mouse.GetPosition(imageSource);

                // Left, top, width and height are normalised so the rectangle can be dragged in
                // any direction. For example, start (50,40) and pointer (20,60) give left 20, top
                // 40, width 30 and height 20.
                if (rectangleStartPoint.X > p1.X)
                {
                    Canvas.SetLeft(this.Rectange1, p1.X);
                }
                else
                {
                    Canvas.SetLeft(this.Rectange1, rectangleStartPoint.X);
                }
                this.Rectange1.Width = Math.Abs(rectangleStartPoint.X - p1.X);

                if (rectangleStartPoint.Y > p1.Y)
                {
                    Canvas.SetTop(this.Rectange1, p1.Y);
                }
                else
                {
                    Canvas.SetTop(this.Rectange1, rectangleStartPoint.Y);
                }
                this.Rectange1.Height = Math.Abs(rectangleStartPoint.Y - p1.Y);

                ///　Rectに新しい倍率補正の長方形設定する。
                double resultX = Canvas.GetLeft(Rectange1);
                double resultY = Canvas.GetTop(Rectange1);
                var r1 = new Rect(resultX, resultY, Rectange1.Width, Rectange1.Height);
                // The view model receives the updated rectangle on every move, not only on
                // release, in the image element's coordinates.
                CameraToolViewModel.OMCRect = r1;

            }
        }

        /// <summary>
        /// ScrollViewer上で右ボタン
        /// </summary>
        private void Grid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ScrollViewer scroll = this.mainScrollViewer;
            this.scroolViewMouseDown = true;
            // The pan start is recorded as the mouse position plus the current offsets;
            // Grid_MouseMove measures each move against this pair.
            DragStartPos = Mouse.GetPosition(this);
            DragStartScrollPos.X = scroll.HorizontalOffset;
            DragStartScrollPos.Y = scroll.VerticalOffset;
            // Capturing the mouse keeps move and button-up events coming while the pointer is
            // outside the scroll viewer during a drag.
            Mouse.Capture(sender as ScrollViewer);
        }

        /// <summary>
        /// ScrollViewer上で右ボタン離される
        /// </summary>
        private void Grid_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.scroolViewMouseDown = false;
            // Passing null releases the capture taken on right-button down.
            Mouse.Capture(null);
        }

        private void mainScrollViewer_ScrollChanged_1(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scroll = sender as ScrollViewer;
            if (this.isWheelChanged == true) //画面の拡大率変更操作時に、スクロールビューを再度設定する
            {
                // The old offset is scaled by the extent ratio, then half the viewport times
                // (ratio - 1) is added, which keeps the centre point fixed. For example, extent
                // 1000 to 1100, viewport 400 and offset 300 give 300*1.1 + 400*0.1/2 = 350, so the
                // centre moves from 500 to 550, the same relative point.
                scroll.ScrollToHorizontalOffset(
                    beforeHolizontalOffset * scroll.ExtentWidth / beforeExtexntWidth + (scroll.ViewportWidth * (scroll.ExtentWidth / beforeExtexntWidth - 1)) / 2);
                scroll.ScrollToVerticalOffset(
                    this.beforeVerticalOffset * scroll.ExtentHeight / beforeExtexntHeight + (scroll.ViewportHeight * (scroll.ExtentHeight / beforeExtexntHeight - 1)) / 2);
            }
            // The flag is cleared on the first ScrollChanged after a wheel step, whether or not
            // re-centring ran.
            this.isWheelChanged = false;
        }

        private RenderTargetBitmap GetRenderTargetBitmapFromThisControl()
        {
            // Renders the whole control at 96 dpi, with its actual size truncated to whole pixels,
            // in premultiplied BGRA.
            RenderTargetBitmap bmp = new RenderTargetBitmap(
                (int)this.ActualWidth, (int)this.ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            bmp.Render(this);
            return bmp;
        }

        /// <summary>
        /// Viewのデータコンテキストが変更された時
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Passes the gauge and histogram initialisers, plus a snapshot function, to the view
            // model as delegates so it can update these controls without referring to them
            // directly.
            CameraToolViewModel.UpdateColorGage = ColorGauge.Initialize;
            CameraToolViewModel.UpdateHistogram = histogramControl.Initialize;
            CameraToolViewModel.UpdateHistgramLine = histogramControl.InitializeLine;
            CameraToolViewModel.GetControlRenderTargetBitmap = GetRenderTargetBitmapFromThisControl;
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Rectangle drawing only starts in objective-magnification-correction mode; in any
            // other mode a left press does nothing here.
            if (CameraToolViewModel.CameraShowMode !=  CameraShowMode.ObjectiveMagnificationCorrection)
                return;

            this.isDrawRectangel = true;
            this.rectangleStartPoint = Mouse.GetPosition(imageSource);
            // The rectangle is collapsed to zero size so the previous one disappears until the
            // first move redraws it.
            this.Rectange1.Width = 0;
            this.Rectange1.Height = 0;
        }

        private void Grid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (CameraToolViewModel.CameraShowMode != CameraShowMode.ObjectiveMagnificationCorrection)
                return;
            if (this.isDrawRectangel == true)
            {
                this.isDrawRectangel = false;
                try {
                    // Any exception from the calculation is caught and shown as a bilingual
                    // message asking the user to redraw the rectangle; the drawing flag is already
                    // cleared either way.
                    CameraToolViewModel.CalcMagCorrection();
                } catch
                {
                    MessageBox.Show("長方形の角が目盛のライン上にあるか、長方形が小さすぎます。再度、やり直してください。" + Environment.NewLine + "The coners of the rectangle is on the line of the tick or the rectangle is too small. Please reset rectangle. ");
                }
            }
        }
        private void Rectange1_DragDelta(object sender, DragDeltaEventArgs e)
        { 
        }
        #endregion
    }
}
