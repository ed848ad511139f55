/*
 * Holds the zoom scale, canvas size and shared models for the past-map viewer and passes them on
 * to its recording-set and CV map sub view models, which it creates in PastMapViewer mode. ScaleX
 * and ScaleY are clamped between a minimum derived from MUISModel and a maximum derived from the
 * current areas and the camera size. Initialize and CloseingViewerWindow reset the sub view
 * models, and Initialize also calls back into the control through MapDishLayerInitialize.
 */
using System;
using System.ComponentModel;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// PastMapViewerViewModel
    /// PastMapViewerのViewModel
    /// </summary>
    public class PastMapViewerViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// 座標系変換モデル
        /// </summary>
        MapUISizeModel mUISModel;
        /// <summary>
        /// 測定設定
        /// </summary>
        ImagingProtocol measurementSetting;
        /// <summary>
        /// 計測コンテキストViewModel
        /// </summary>
        MeasurementContextViewModel measurementContextViewModel;

        /// <summary>
        /// 横方向の倍率
        /// </summary>
        double scaleX;
        /// <summary>
        /// 縦方向の倍率
        /// </summary>
        double scaleY;

        double canvasWidth;
        double canvasHeight;

        MapControlMode mapControlMode = MapControlMode.PastMapViewer;


        public PastMapViewerViewModel()
        {
            // The sub view models exist from construction, so the setters below forward to them
            // without null checks.
            RecSetViewModel = new RecSetViewModel(MapControlMode.PastMapViewer);
            CVMapViewModel = new CVMapViewModel(MapControlMode.PastMapViewer);
        }
        #region Properties

        /// <summary>
        /// 座標系変換用モデルを取得、設定します。
        /// </summary>
        /// <value>The measurement setting or protocol.</value>
        public MapUISizeModel MUISModel
        {
            get
            {
                return mUISModel;
            }
            set
            {
                mUISModel = value;
                RecSetViewModel.MUISModel = mUISModel;
                CVMapViewModel.MUISModel = mUISModel;

                // The minimum zoom is the minimum shown size divided by the full map size, for
                // example 500 / 2000 = 0.25. Both scales are reset to it through their setters,
                // which evaluate maxScale, so MeasurementContextViewModel must already be set when
                // areas exist.
                minScale = mUISModel.MapViewUIMinShowSize_Pixel / mUISModel.MapViewUISize_Pixel;
                ScaleX = minScale;
                ScaleY = minScale;
            }
        }

        /// <summary>
        /// 測定設定を取得、設定します。
        /// </summary>
        /// <value>The measurement setting or protocol.</value>
        public ImagingProtocol MeasurementSetting
        {
            get { return measurementSetting; }
            set 
            { 
                measurementSetting = value;
                RecSetViewModel.MeasurementSetting = value;
                CVMapViewModel.MeasurementSetting = value;
            }
        }

        /// <summary>
        /// 計測コンテキストViewModelを取得、設定します。
        /// </summary>
        /// <value>The measurement information.</value>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set
            {
                measurementContextViewModel = value;
                // Only the CV map's temporary size model receives the context; RecSetViewModel is
                // not updated here.
                CVMapViewModel.TemporaryMUISModel.MeasurementContextViewModel = value;
            }
        }

        double minScale { get; set; }
        /// <summary>
        /// 横方向の倍率を取得、設定します。
        /// </summary>
        /// <value>The scale X.</value>
        public double ScaleX
        {
            get { return scaleX; }
            set
            {
                scaleX = value;
                // The lower bound is applied before the upper one, so if maxScale is below
                // minScale the result is maxScale.
                if (scaleX < minScale)
                {
                    scaleX = minScale;
                }
                if (scaleX > maxScale)
                {
                    scaleX = maxScale;
                }
                PropertyChanged(this, new PropertyChangedEventArgs("ScaleX"));
            }
        }

        /// <summary>
        /// 縦方向の倍率を取得、設定します。
        /// </summary>
        /// <value>The scale Y.</value>
        public double ScaleY
        {
            get { return scaleY; }
            set
            {
                scaleY = value;
                if (scaleY < minScale)
                {
                    scaleY = minScale;
                }
                if (scaleY > maxScale)
                {
                    scaleY = maxScale;
                }
                PropertyChanged(this, new PropertyChangedEventArgs("ScaleY"));
            }
        }

        double maxScale
        {
            get
            {
                if (RecSetViewModel.CurrentAreaViewModels.Count == 0)
                {
                    // With no areas loaded, the upper bound is a flat 10.
                    return 10;
                }
                // Otherwise zoom is allowed until CameraUIXsize_pixel covers twice
                // MapViewUIMinShowSize_Pixel, for example 2 × 500 / 50 = 20.
                return 2 * MeasurementContextViewModel.MapViewUIMinShowSize_Pixel / RecSetViewModel.MUISModel.CameraUIXsize_pixel;
            }
        }

        public void MapUpdate(int wellNumber)
        {
            // Both sub view models switch to the given well number.
            RecSetViewModel.PastViewerCurrentWellChanged(wellNumber);
            CVMapViewModel.PastViewerCurrentWellChanged(wellNumber);
        }

        public double CanvasWidth
        {
            get { return canvasWidth; }
            set
            {
                canvasWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CanvasWidth"));
            }
        }

        public double CanvasHeight
        {
            get { return canvasHeight; }
            set
            {
                canvasHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CanvasHeight"));
            }
        }

        public MapControlMode MapControlMode
        {
            get { return mapControlMode; }
        }

        public RecSetViewModel RecSetViewModel { get; set; }

        public CVMapViewModel CVMapViewModel { get; set; }

        public AreaViewModels CurrentAreaViewModels { get { return RecSetViewModel.CurrentAreaViewModels; } }


        /// <summary>
        /// Set by the control when its DataContext changes; Initialize invokes it without a null
        /// check.
        /// </summary>
        public Action MapDishLayerInitialize { get; set; }

        #endregion

        public void Initialize()
        {
            
            // Closes the CV map viewer, clears the area collections and map images, then has the
            // dish layer reinitialize through the delegate.
            CVMapViewModel.CloseingViewerWindow();
            RecSetViewModel.AllAreaViewModelDic.Clear();
            CVMapViewModel.CurrentMapImageViewModels = null;
            
            RecSetViewModel.CurrentAreaViewModels.Clear();
            RecSetViewModel.SameSettingUsingAreaViewModels.Clear();
            MapDishLayerInitialize();


        }

        public void CloseingViewerWindow()
        {
            // Lighter than Initialize: it only closes the CV map viewer and clears the area
            // dictionary, leaving the current areas and the dish layer as they are.
            CVMapViewModel.CloseingViewerWindow();
            RecSetViewModel.AllAreaViewModelDic.Clear();
        }
    }
}
