/*
 * Hosts a zoomable, scrollable past-map canvas built from a dish layer, a recording-set layer and
 * a CV map layer, and keeps its PastMapViewerViewModel in step with the ScrollViewer. MUISModel
 * must be assigned first, because it pushes the size model into the layers and the
 * ImagingProtocolProvider and MeasurementContextViewModel setters dereference it. The
 * MeasurementContextViewModel setter also needs a PastMapViewerViewModel DataContext, since it
 * resizes the canvas and reinitializes the layers. Wheel zoom and an area-list double-click change
 * the scale and set a flag, and ScrollChanged later turns that flag into new scroll offsets before
 * clearing it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.ComponentModel;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// PastMapViewer.xaml の相互作用ロジック
    /// </summary>
    public partial class PastMapViewer : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// スクロールビューでマウス右（ドラック）が押されたかどうか
        /// </summary>
        bool scroolViewMouseDown;
        /// <summary>
        /// ズームされたかどうか
        /// </summary>
        bool isWheelChanged;
        /// <summary>
        /// エリアリストでダブルクリックされたかどうか
        /// </summary>
        bool isAreaListDoubleClick;

        /// <summary>
        /// Mouse position relative to this control and the scroll offsets, both captured at
        /// right-button press; drag panning measures movement from these.
        /// </summary>
        Point DragStartPos;
        Point DragStartScrollPos;
        /// <summary>
        /// ScrollViewer extent, scrollable size and offsets captured just before a wheel zoom, so
        /// the next ScrollChanged can rescale the offsets against the new extent.
        /// </summary>
        double beforeExtexntWidth;
        double beforeExtexntHeight;
        double beforeScrollableWidth;
        double beforeScrollableHeight;
        double beforeHolizontalOffset;
        double beforeVerticalOffset;

        /// <summary>
        /// 座標系変換モデル
        /// </summary>
        MapUISizeModel mUISModel;
        /// <summary>
        /// イメージングプロトコルプロバイダ
        /// </summary>
        ImagingProtocolProvider imagingProtocolProvider;
        /// <summary>
        /// 計測コンテキストViewModel
        /// </summary>
        MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// 現在選ばれているエリアのViewModel
        /// </summary>
        AreaViewModel currentAreaViewModel;

        /// <summary>
        /// Both events start with an empty delegate, so they can be invoked without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        public event EventHandler MapModeChanged = delegate { };

        public PastMapViewer()
        {
            InitializeComponent();
        }

        #region Properties

        /// <summary>
        /// Gets the pastmapviewer view model.
        /// </summary>
        /// <value>
        /// The pastmapviewer view model.
        /// </value>
        public PastMapViewerViewModel PastMapViewerViewModel
        {
            // Null when DataContext is not a PastMapViewerViewModel, and the handlers below
            // dereference it without checks.
            get { return DataContext as PastMapViewerViewModel; }
        }

        /// <summary>
        /// 座標系変換用モデルを取得、設定します。
        /// 取得のみのタイプと、設定時に関連するViewModelにも設定するタイプとで使い分けている。
        /// </summary>
        /// <value>The mu is model.</value>
        public MapUISizeModel MUISModel
        {
            get { return mUISModel; }
            set 
            {
                // Each layer gets its own reference here, so a replacement model only reaches the
                // layers through this setter.
                mUISModel = value;
                MapDishLayer.MUISModel = MUISModel;
                RecSetLayer.MUISModel = MUISModel;
                CVMapLayer.MUISModel = MUISModel;
            }
        }
        /// <summary>
        /// イメージングプロトコルプロバイダを取得、設定します。
        /// 取得のみのタイプと、設定時に関連するクラスにも設定するタイプとで使い分けている。
        /// </summary>
        /// <value>The imaging protocol provider.</value>
        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get { return imagingProtocolProvider; }
            set 
            { 
                imagingProtocolProvider = value;
                MUISModel.ImagingProtocolProvider = value;
            }
        }
        public ImagingProtocol MeasurementSetting
        {
            // Reads through the provider, so it throws until ImagingProtocolProvider has been set.
            get { return imagingProtocolProvider.Protocol; }
        }
        /// <summary>
        /// 計測コンテキストViewModelを取得、設定します。
        /// 取得のみのタイプと、設定時に関連するViewModelにも設定するタイプとで使い分けている。
        /// </summary>
        /// <value>The measurement information.</value>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set
            {
                measurementContextViewModel = value;
                MUISModel.MeasurementContextViewModel = measurementContextViewModel;
                MapDishLayer.MeasurementContextViewModel = measurementContextViewModel;
                // Besides forwarding the context, this recomputes sizes and rebuilds every layer,
                // so MUISModel and a PastMapViewerViewModel DataContext must already be in place.
                LenzAndSampleContainerSelectedChanged();
            }
        }
        #endregion

        #region Functions

        private void LenzAndSampleContainerSelectedChanged()
        {
            // Sizes are recalculated first because the canvas dimensions below are read from
            // MUISModel right afterwards.
            MUISModel.Calc_SCUILength_PastMap();
            MUISModel.Calc_CameraUILength();

            PastMapViewerViewModel.CanvasWidth = MUISModel.SCUILenghtX_pixel;
            PastMapViewerViewModel.CanvasHeight = MUISModel.SCUILenghtY_pixel;

            MapDishLayer.MapControlMode = MapControlMode.PastMapViewer;
            MapDishLayer.Initialize();
            CVMapLayer.Initialize();
            RecSetLayer.Initialize();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Ignores null and any other DataContext type, leaving the layers bound as they were.
            if (!(e.NewValue is PastMapViewerViewModel))
            {
                return;
            }
            RecSetLayer.DataContext = (e.NewValue as PastMapViewerViewModel).RecSetViewModel;
            CVMapLayer.DataContext = (e.NewValue as PastMapViewerViewModel).CVMapViewModel;
            // Hands the dish layer's initializer to the view model, whose Initialize invokes it;
            // until this runs, that delegate is null.
            PastMapViewerViewModel.MapDishLayerInitialize = MapDishLayer.InitializeProtocolStatusChanged;
        }

        #endregion


        /// <summary>
        /// スクロールビュー上でマウスホイールを回した時の動作です  
        /// ズームを行います
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void scrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch divides or multiplies the scale by 1.1, so 1.0 becomes about 0.909
            // on scroll down and 1.1 on scroll up. The view model clamps the result, and both axes
            // change together.
            if (e.Delta < 0)
            {
                PastMapViewerViewModel.ScaleX /= 1.1;
                PastMapViewerViewModel.ScaleY /= 1.1;
            }
            else
            {
                PastMapViewerViewModel.ScaleX *= 1.1;
                PastMapViewerViewModel.ScaleY *= 1.1;
            }
            ScrollViewer viewer = sender as ScrollViewer;

            PastMapViewerViewModel.CVMapViewModel.Calc_ViewPoint(viewer.HorizontalOffset, viewer.VerticalOffset, viewer.ViewportWidth, viewer.ViewportHeight, PastMapViewerViewModel.ScaleX);
            // The flag and the pre-zoom snapshot tell the next ScrollChanged to re-centre against
            // the old extent.
            isWheelChanged = true;
            beforeExtexntWidth = viewer.ExtentWidth;
            beforeExtexntHeight = viewer.ExtentHeight;
            beforeScrollableWidth = viewer.ScrollableWidth;
            beforeScrollableHeight = viewer.ScrollableHeight;
            beforeHolizontalOffset = viewer.HorizontalOffset;
            beforeVerticalOffset = viewer.VerticalOffset;
        }
        /// <summary>
        /// スクロールビューのスクロールが変更された時の処理です  
        /// ズーム時はズーム中心を真ん中となるように、表示領域を設定します
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollChanged();
        }

        private void ScrollChanged()
        {
            // The view point is computed here and again after any re-centring, so CVMapViewModel
            // ends with the final position.
            PastMapViewerViewModel.CVMapViewModel.Calc_ViewPoint(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset, scrollViewer.ViewportWidth, scrollViewer.ViewportHeight, PastMapViewerViewModel.ScaleX);
            if (isWheelChanged)
            {
                // Scales the old offset by the extent ratio r and adds half the viewport's growth,
                // which keeps the viewport centre on the same content point. Example: extent 1000
                // to 1100 (r = 1.1), offset 200 and viewport 400 give 220 + 400 × 0.1 / 2 = 240,
                // so the centre moves from 400 to 440, that is 400 × 1.1.
                scrollViewer.ScrollToHorizontalOffset(beforeHolizontalOffset * scrollViewer.ExtentWidth / (beforeExtexntWidth) + scrollViewer.ViewportWidth * ((scrollViewer.ExtentWidth / (beforeExtexntWidth)) - 1) / 2);
                scrollViewer.ScrollToVerticalOffset(beforeVerticalOffset * scrollViewer.ExtentHeight / (beforeExtexntHeight) + (scrollViewer.ViewportHeight) * ((scrollViewer.ExtentHeight / (beforeExtexntHeight)) - 1) / 2);
            }
            else if (isAreaListDoubleClick && currentAreaViewModel != null)
            {
                // Centres the chosen area. The visible width in canvas pixels is SCUILenghtX_pixel
                // × ViewportWidth / ExtentWidth, and the area's left edge is moved back by half
                // the gap between that and Column × CameraUIXsize_pixel; rows work the same
                // vertically.
                double divideLength = 2;
                double transrationY = currentAreaViewModel.CanvasTop;
                double transrationX = currentAreaViewModel.CanvasLeft;
                AreaViewModel ari = currentAreaViewModel;
                MapUISizeModel muis = MUISModel;

                // Example: CanvasLeft 500, span 100 and visible width 300 give 500 − 200 / 2 =
                // 400, so the view covers 400 to 700 and the area, 500 to 600, sits in the middle.
                transrationX -= Math.Abs(ari.Column * muis.CameraUIXsize_pixel - muis.SCUILenghtX_pixel * scrollViewer.ViewportWidth / scrollViewer.ExtentWidth) / divideLength;
                transrationY -= Math.Abs(ari.Row * muis.CameraUIYsize_pixel - muis.SCUILenghtY_pixel * scrollViewer.ViewportHeight / scrollViewer.ExtentHeight) / divideLength;

                // Converts canvas pixels into scroll units using the ratio of extent to canvas
                // length.
                scrollViewer.ScrollToHorizontalOffset(transrationX / muis.SCUILenghtX_pixel * scrollViewer.ExtentWidth);
                scrollViewer.ScrollToVerticalOffset(transrationY / muis.SCUILenghtY_pixel * scrollViewer.ExtentHeight);
            }
            PastMapViewerViewModel.CVMapViewModel.Calc_ViewPoint(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset, scrollViewer.ViewportWidth, scrollViewer.ViewportHeight, PastMapViewerViewModel.ScaleX);
            PastMapViewerViewModel.CVMapViewModel.DecodePixelChange(PastMapViewerViewModel.ScaleX);
            // Flags are cleared last, so the scroll events produced by the ScrollTo calls above
            // only refresh the view point and do not repeat the adjustment.
            isWheelChanged = false;
            isAreaListDoubleClick = false;

        }

        #region マウス右ボタンによるドラッグ移動
        private void scrollViewer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and button-up events coming to the viewer even when
            // the pointer leaves it during a drag.
            scroolViewMouseDown = true;

            DragStartPos = Mouse.GetPosition(this);
            DragStartScrollPos.X = (sender as ScrollViewer).HorizontalOffset;
            DragStartScrollPos.Y = (sender as ScrollViewer).VerticalOffset;

            Mouse.Capture(sender as ScrollViewer);
        }
        private void scrollViewer_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            scroolViewMouseDown = false;
            Mouse.Capture(null);
        }
        private void scrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Needs both the pressed button and the recorded press, so a right-button move that
            // began outside the viewer does nothing.
            if (e.RightButton == MouseButtonState.Pressed && scroolViewMouseDown)
            {
                ScrollViewer scrollViewer = (sender as ScrollViewer);
                Point pos = Mouse.GetPosition(this);

                // The offset moves opposite to the mouse. For example, start offset 300 with the
                // pointer moving from x 100 to 60 gives 300 + 40 = 340, so the content follows the
                // pointer.
                scrollViewer.ScrollToHorizontalOffset(DragStartScrollPos.X + DragStartPos.X - pos.X);
                scrollViewer.ScrollToVerticalOffset(DragStartScrollPos.Y + DragStartPos.Y - pos.Y);
            }
        }
        #endregion

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records the area on press so ScrollChanged has a centring target; the sender must be
            // a Border whose DataContext is an AreaViewModel.
            AreaViewModel ari = (sender as Border).DataContext as AreaViewModel;
            currentAreaViewModel = ari;
        }

        /// <summary>
        /// リストビュー上でダブルクリックした時の処理です 
        /// 該当エリアを画面中央に表示されるように、拡大表示を行います
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            var ari = (AreaViewModel)((ListViewItem)sender).DataContext;
            currentAreaViewModel = ari;
            // Doubling the area size makes the fitted area fill about half the viewport along its
            // longer side. For example, an area of 200 × 100 in a viewport 800 wide gives sizeX
            // 400 and scale 2, before the view model's clamping.
            double sizeX = 2 * Math.Abs(ari.StartPoint_pixel.X - ari.EndPoint_pixel.X);
            double sizeY = 2 * Math.Abs(ari.StartPoint_pixel.Y - ari.EndPoint_pixel.Y);

            double vw = scrollViewer.ViewportWidth;
            double vh = scrollViewer.ViewportHeight;

            // When the computed scale equals the current one, centring runs immediately. Otherwise
            // it is left to the ScrollChanged handler that follows the scale change, guided by the
            // flag.
            bool isScaleChanged = true;
            if (sizeX > sizeY)
            {
                if(PastMapViewerViewModel.ScaleX == vw / sizeX) { isScaleChanged = false; }
                PastMapViewerViewModel.ScaleX = vw / sizeX;
                PastMapViewerViewModel.ScaleY = vw / sizeX;
            }
            else
            {
                if(PastMapViewerViewModel.ScaleX == vh / sizeY) { isScaleChanged = false; }
                PastMapViewerViewModel.ScaleX = vh / sizeY;
                PastMapViewerViewModel.ScaleY = vh / sizeY;
            }
            isAreaListDoubleClick = true;
            if (!isScaleChanged)
            {
                ScrollChanged();
            }
        }
    }
}
