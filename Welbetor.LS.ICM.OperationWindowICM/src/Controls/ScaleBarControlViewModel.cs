using System;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// A scale bar laid over an image viewer. The bar is drawn in whole steps of Pitch_um; one step
    /// is Space_pixel_Calibed screen pixels, worked out from the camera cell size, the share of the
    /// sensor the shown frame covers, the objective lens magnification with its calibrated ratio,
    /// and the viewer zoom.
    /// </summary>
    public class ScaleBarControlViewModel : ViewModelBase
    {
        private readonly ImagingProtocolProvider imagingProtocolProvider;
        private double frameWidth;
        private double frameHeight;
        private double scaleX;
        private EScaleStep scaleStep = EScaleStep.S10;
        private bool isMaintenanceMode;
        private LensMagnificationCoefficient pastMagnificationRatio;

        public ScaleBarControlViewModel(ImagingProtocolProvider imagingProtocolProvider, double frameWidth, double frameHeight, ViewerMode viewerMode, double scaleX)
        {
            this.imagingProtocolProvider = imagingProtocolProvider;
            this.frameWidth = frameWidth;
            this.frameHeight = frameHeight;
            this.ViewerMode = viewerMode;
            this.scaleX = scaleX;
        }

        public ViewerMode ViewerMode { get; private set; }

        /// <summary> Removes this bar from its viewer; set by the viewer that adds it. </summary>
        public Action<ScaleBarControlViewModel> Delete { get; set; }

        /// <summary> Top-left corner of the bar on the viewer canvas. </summary>
        public double CenterX { get; set; }

        public double CenterY { get; set; }

        public bool IsMaintenanceMode { get => isMaintenanceMode; set { isMaintenanceMode = value; RaisePropertyChanged(nameof(IsMaintenanceMode)); } }

        /// <summary>
        /// The magnification ratio a past measurement was taken with; when null the current ratio
        /// of the machine is used.
        /// </summary>
        public LensMagnificationCoefficient PastMagnificationRatio
        {
            get => pastMagnificationRatio;
            set { pastMagnificationRatio = value; RaiseScaleChanged(); }
        }

        public EScaleStep ScaleStep { get => scaleStep; set { scaleStep = value; RaiseScaleChanged(); } }

        /// <summary> One step of the bar in micrometres: 1, 5 or 10. </summary>
        public double Pitch_um => GetPitch_um(ScaleStep);

        /// <summary> Micrometres on the sample per pixel of the shown frame. </summary>
        public double PixelSize_um
        {
            get
            {
                var camera = imagingProtocolProvider?.SelectedChannel?.CameraSetting?.Camera;
                var lens = imagingProtocolProvider?.SelectedObjectiveLens;
                if (camera == null || lens == null)
                {
                    return 0d;
                }
                var ratio = PastMagnificationRatio ?? AppModel.CurrentInstance?.MeasurementContextViewModel?.CurrentMagnificationRatio;
                return CalcPixelSize_um(camera.HorizonalCellSize_um, camera.EffectiveHorizontalPixels_pixel, frameWidth, lens.Magnification, ratio?.Coefficient ?? 1m);
            }
        }

        /// <summary> Screen pixels of one bar step at the present zoom. </summary>
        public double Space_pixel_Calibed => CalcStepLength_pixel(Pitch_um, PixelSize_um, scaleX);

        /// <summary>
        /// The viewer shows another frame size at the same zoom.
        /// </summary>
        public void UpdateScale(double frameWidth, double frameHeight)
        {
            UpdateScale(frameWidth, frameHeight, scaleX);
        }

        /// <summary>
        /// The viewer shows another frame size or zoom.
        /// </summary>
        public void UpdateScale(double frameWidth, double frameHeight, double scale)
        {
            this.frameWidth = frameWidth;
            this.frameHeight = frameHeight;
            this.scaleX = scale;
            RaiseScaleChanged();
        }

        /// <summary>
        /// Sample micrometres per frame pixel: the camera cell size, times the sensor pixels one frame
        /// pixel covers (binning), over the total magnification (lens times calibrated ratio).
        /// Example: 6.5 µm cells, 2048 sensor pixels shown as 1024 (binning 2), 20x lens and ratio 1
        /// give 0.65 µm.
        /// </summary>
        public static double CalcPixelSize_um(decimal cellSize_um, int sensorPixels, double framePixels, decimal magnification, decimal magnificationCoefficient)
        {
            var totalMagnification = (double)(magnification * magnificationCoefficient);
            if (totalMagnification <= 0 || framePixels <= 0 || sensorPixels <= 0)
            {
                return 0d;
            }
            return (double)cellSize_um * (sensorPixels / framePixels) / totalMagnification;
        }

        /// <summary>
        /// Screen pixels of one step of pitch_um, for frame pixels of pixelSize_um shown at zoom scale.
        /// Example: 10 µm at 0.65 µm per pixel and zoom 0.5 gives 7.69 pixels. No pixel size gives 0.
        /// </summary>
        public static double CalcStepLength_pixel(double pitch_um, double pixelSize_um, double scale)
        {
            if (pixelSize_um <= 0)
            {
                return 0d;
            }
            return pitch_um / pixelSize_um * scale;
        }

        public static double GetPitch_um(EScaleStep step)
        {
            switch (step)
            {
                case EScaleStep.S1:
                    return 1d;
                case EScaleStep.S5:
                    return 5d;
                default:
                    return 10d;
            }
        }

        private void RaiseScaleChanged()
        {
            RaisePropertyChanged(nameof(ScaleStep));
            RaisePropertyChanged(nameof(Pitch_um));
            RaisePropertyChanged(nameof(PixelSize_um));
            RaisePropertyChanged(nameof(Space_pixel_Calibed));
        }
    }
}
