/*
 * Places a sampling marker over the image viewer and turns a picked image pixel into a target
 * position in the well. Update derives micrometres per display pixel from the camera cell size,
 * the objective magnification and the display scale, and the marker's outer, inner and tip sizes
 * in pixels follow from that. UpdateCellSamplerViewModel reads the field position through
 * GetViewImageLocationFunc and the pixel through GetImageLocationPixelFunc. It then writes the
 * well coordinates into the shared CellSamplerViewModel and raises UpdatePoint. SetupUpdateMode
 * switches to an update mode whose UpdateCommand runs a supplied command and then removes the
 * control through DeleteCommand.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Linq;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using System.Windows;
using Welbetor.LS.ICM.Model.CellSamplerToolInterface;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows.Input;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Windows.Media;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class CellSamplingPositionControlViewModel : ViewModelBase
    {
        /// <summary>
        /// Static, so all instances share one brush: a colour picked on one instance changes what
        /// every instance returns, though only that instance raises PropertyChanged.
        /// </summary>
        private static Brush barBrush = Brushes.Orange;
        private ImagingProtocolProvider _measurementSetting;

        /// <summary>
        /// Supplies the well, the field index and the field's stage position in micrometres; a null
        /// X or Y makes UpdateCellSamplerViewModel clear the target instead.
        /// </summary>
        public delegate void GetViewImageLocationDelegate(out int wellID, out int fieldIndex, out decimal? fieldX_um, out decimal? fieldY_um, out decimal? fieldZCenterAbs_um);
        private ICommand baseUpdateCommand;
        /// <summary>
        /// Passed to baseUpdateCommand for both CanExecute and Execute; SetupUpdateMode sets it
        /// from useTipCorrectOffset.
        /// </summary>
        private bool updateCommandParameter;
        /// <summary>
        /// Starts with an empty handler so it can be raised without a null check when nothing is
        /// subscribed.
        /// </summary>
        public event Action<decimal?, decimal?, decimal?> UpdatePoint = (x, y, z) => { };
        /// <summary>
        /// No-op until SetupUpdateMode replaces it; DeleteCommand calls it and then drops it.
        /// </summary>
        private Action updateExitCallback = () => { };

        private bool isMaintenanceMode;
        private ViewerMode viewerMode;

        private Func<Point?> getImageLocationPixelFunc;
        private GetViewImageLocationDelegate getViewImageLocationFunc;

        private double canvasTop = 100;
        private double canvasLeft = 100;

        public Visibility updateBottonVisibility = Visibility.Collapsed;

        private double _scale_um;
        private GridLength tipDiameter_pixel;
        private double outerDiameter_pixel;

        /// <summary>
        /// _measurementSetting must be assigned before UpdateScale, which reads its selected
        /// channel and objective. When isAddTargetMode is set, an EnableAddTarget notification is
        /// sent on the SafetyLock token, and DisableAddTarget sends the matching message.
        /// </summary>
        public CellSamplingPositionControlViewModel(ImagingProtocolProvider setting, double frameWidth, double frameHeight, ViewerMode vMode, double scale, double od, double id, bool isAddTargetMode)
        {
            this.ViewerMode = vMode;
            this._measurementSetting = setting;
            this.OuterDiameter = od;
            this.InnerDiameter = id;
            this.GetViewImageLocationFunc = GetViewImageLocationDefault;
            UpdateScale(frameWidth, frameHeight, scale, od, id);

            if(isAddTargetMode)  base.MessengerInstance.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("EnableAddTarget"), "SafetyLock");
        }

        public bool IsMaintenanceMode
        {
            get { return this.isMaintenanceMode; }
            set
            {
                this.isMaintenanceMode = value;
                RaisePropertyChanged(() => this.IsMaintenanceMode);
            }
        }

        /// <summary>
        /// Reuses the diameters the constructor stored.
        /// </summary>
        public void UpdateScale(double frameWidth, double frameHeight, double scale)
        {
            var camera = _measurementSetting.SelectedChannel.CameraSetting.Camera;
            Update(camera, frameWidth, frameHeight, scale, OuterDiameter, InnerDiameter);
        }
        /// <summary>
        /// Uses od and id for this computation only and does not store them, so a later
        /// three-argument call goes back to the constructor's diameters.
        /// </summary>
        public void UpdateScale(double frameWidth, double frameHeight, double scale, double od, double id)
        {
            var camera = _measurementSetting.SelectedChannel.CameraSetting.Camera;
            Update(camera, frameWidth, frameHeight, scale, od, id);
        }
        /// <summary>
        /// Scale_um is micrometres per display pixel: cell size divided by magnification and by
        /// scale, times sensor pixels per frame pixel. Example: a 6.5 µm cell, a 10x lens, scale 1
        /// and 2048 sensor pixels in a 1024-wide frame give 6.5 / 10 / 1 * 2 = 1.3. Then od 130
        /// gives ContentLength 100 and a tip of 100 / 2 - 2 = 48, and id 65 gives 50.
        /// </summary>
        private void Update(ICameraAccessor camera, double frameWidth, double frameHeight, double scale, double od, double id)
        {
            var cs = (double)camera.HorizonalCellSize_um;
            var mg = (double)_measurementSetting.SelectedObjectiveLens.Magnification;
            Scale_um = cs / mg / scale * (camera.EffectiveHorizontalPixels_pixel / frameWidth);
            ContentLength = od / Scale_um;
            TipDiameter_pixel = new GridLength(ContentLength / 2 - 2, GridUnitType.Pixel);
            OuterDiameter_pixel = ContentLength;
            InnerDiameter_pixel = id / Scale_um;

            // The pixel-size setters raise no notification, so the view learns of new sizes only
            // from these calls; the button positions depend on ContentLength and are refreshed
            // too.
            RaisePropertyChanged(() => this.TipDiameter_pixel);
            RaisePropertyChanged(() => this.OuterDiameter_pixel);
            RaisePropertyChanged(() => this.InnerDiameter_pixel);
            RaisePropertyChanged(() => this.ButtonCanvasLeft);
            RaisePropertyChanged(() => this.ButtonCanvasTop);
        }

        public ViewerMode ViewerMode
        {
            get { return this.viewerMode; }
            set
            {
                this.viewerMode = value;
                RaisePropertyChanged(() => this.ViewerMode);
            }
        }
        public double CanvasTop
        {
            get { return canvasTop; }
            set
            {
                this.canvasTop = value;
                RaisePropertyChanged(() => this.CanvasTop);
                RaisePropertyChanged(() => this.ButtonCanvasTop);
            }
        }
        public double CanvasLeft
        {
            get { return this.canvasLeft; }
            set
            {
                this.canvasLeft = value;
                RaisePropertyChanged(() => this.CanvasLeft);
                RaisePropertyChanged(() => this.ButtonCanvasLeft);
            }
        }
        public System.Windows.Visibility UpdateBottonVisibility
        {
            get
            {
                return this.updateBottonVisibility;
            }
            set
            {
                this.updateBottonVisibility = value;
                RaisePropertyChanged(() => this.UpdateBottonVisibility);
            }
        }

        /// <summary>
        /// Puts the update button 2 pixels below the marker: CanvasTop 100 and ContentLength 100
        /// give 202.
        /// </summary>
        public double ButtonCanvasTop { get { return CanvasTop + ContentLength + 2; } }
        public double ButtonCanvasLeft { get { return CanvasLeft + 2; } }

        public Func<Point?> GetImageLocationPixelFunc { get { return getImageLocationPixelFunc; } set { this.getImageLocationPixelFunc = value; } }
        public GetViewImageLocationDelegate GetViewImageLocationFunc { get { return getViewImageLocationFunc; } set { this.getViewImageLocationFunc = value; } }

        /// <summary>
        /// If the field X or Y is unknown, or no pixel is available because the function is unset
        /// or returns null, the shared target is cleared instead. With useBinning, pixel counts are
        /// divided by the camera binning and cell sizes multiplied by it.
        /// </summary>
        public void UpdateCellSamplerViewModel(bool useBinning = false)
        {
            var vvm = Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MeasurementViewModel;
            int wellID;
            int fieldIndex;
            decimal? fieldX_um;
            decimal? fieldY_um;
            decimal? fieldZCenterAbs_um;
            GetViewImageLocationFunc(out wellID, out fieldIndex, out fieldX_um, out fieldY_um, out fieldZCenterAbs_um);
            if (fieldX_um == null || fieldY_um == null)
            {
                ResetTargetLocation();
                return;
            }
            var p = GetImageLocationPixelFunc?.Invoke();
            if (p == null)
            {
                ResetTargetLocation();
                return;
            }
            var locX = p.Value.X;
            var locY = p.Value.Y;
            var ws = _measurementSetting.Protocol.Wells.StitchParameter;
            var cs = _measurementSetting.Protocol.ChannelList[0].CameraSetting;
            var binning = useBinning ? cs.Binning : 1;
            var zoom = vvm.CurrentMagnificationRatio.Coefficient;
            // Unlike Update, this uses the protocol's first channel and first objective, and
            // multiplies the objective magnification by the current zoom coefficient.
            var mg = _measurementSetting.Protocol.ObjectiveList[0].Magnification * zoom;
            // With stitching, the width is the device pixel count scaled by NaX / 100; otherwise
            // it is the effective width. Binning divides pixels and multiplies cell size, so the
            // field of view in micrometres changes only by the integer truncation.
            var pixelX = ws.IsStitchEnabled ? (int)(cs.Camera.DeviceEffectiveHorizontalPixels_pixel / binning * ws.NaX / 100) : cs.Camera.EffectiveHorizontalPixels_pixel / binning;
            var pixelY = ws.IsStitchEnabled ? (int)(cs.Camera.DeviceEffectiveVerticalPixels_pixel / binning * ws.NaY / 100) : cs.Camera.EffectiveVerticalPixels_pixel / binning;
            var cellSizeX = cs.Camera.HorizonalCellSize_um * binning;
            var cellSizeY = cs.Camera.VerticalCellSize_um * binning;
            var fovX = pixelX * cellSizeX;
            var fovY = pixelY * cellSizeY;
            var imgWellX = (decimal)locX * cellSizeX / mg;
            var imgWellY = (decimal)locY * cellSizeY / mg;
            // The offset is measured from the image centre, and Y is mirrored so a larger locY
            // gives a smaller targetY. Example: 2048 pixels, 6.5 µm cells and magnification 10
            // give a half field of 665.6; locX 1024 gives imgWellX 665.6, so targetX equals
            // fieldX_um.
            var targetX = fieldX_um + imgWellX - (fovX / mg / 2);
            var targetY = fieldY_um + (fovY / mg / 2) - imgWellY;
            var targetZ = fieldZCenterAbs_um;
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetXPosInWell_um = targetX;
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetYPosInWell_um = targetY;
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetZPosInWell_um = targetZ;
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetWellID = wellID;
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetFieldIndex = fieldIndex;
            // Subscribers get the same Z that was stored as TargetZPosInWell_um.
            UpdatePoint(targetX, targetY, fieldZCenterAbs_um);
        }

        /// <summary>
        /// Reads the viewer's current enabled well, field and position. Z is the viewer's own Z
        /// only when it shows a single slice; for any other Z image type the protocol's Z centre is
        /// used.
        /// </summary>
        internal void GetViewImageLocationDefault(out int wellID, out int fieldIndex, out decimal? fieldX_um, out decimal? fieldY_um, out decimal? fieldZCenterAbs_um)
        {
            var svm = Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.ViewerViewModel;

            wellID = svm.W_Enabled_Current;
            fieldIndex = svm.F_Current;
            fieldX_um = svm.InfoPosX;
            fieldY_um = svm.InfoPosY;
            fieldZCenterAbs_um = (svm.ViewZImageType == ZImageType.Slice) ? svm.InfoPosZ : _measurementSetting.Protocol.ZSetting.CenterAbs_um;
        }

        private double Scale_um
        {
            get { return _scale_um; }
            set { _scale_um = value; }
        }
        public GridLength TipDiameter_pixel { get { return tipDiameter_pixel; } set { tipDiameter_pixel = value; } }
        public double OuterDiameter_pixel { get { return outerDiameter_pixel; } set { outerDiameter_pixel = value; } }
        public double InnerDiameter_pixel { get; set; }

        public double InnerDiameter { get; private set; }
        public double OuterDiameter { get; private set; }
        public double ContentLength { get; private set; }

        public Brush BarBrush
        {
            get { return barBrush; }
            set
            {
                barBrush = value;
                RaisePropertyChanged(() => this.BarBrush);
            }
        }

        public Action<CellSamplingPositionControlViewModel> Delete { get; set; }

        private DelegateCommand deleteCommand;
        /// <summary>
        /// Built on first access. It clears the target, passes this instance to the Delete
        /// callback, which must be assigned, runs the exit callback, and then drops the delegates
        /// and the base command.
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    deleteCommand = new DelegateCommand(() =>
                    {
                        ResetTargetLocation();
                        Delete(this);
                        updateExitCallback();
                        updateExitCallback = null;

                        GetImageLocationPixelFunc = null;
                        GetViewImageLocationFunc = null;
                        baseUpdateCommand = null;
                    });
                }
                return deleteCommand;
            }
        }

        private DelegateCommand colorSettingCommand;
        public ICommand ColorSettingCommand
        {
            get
            {
                if (colorSettingCommand == null)
                {
                    colorSettingCommand = new DelegateCommand(() =>
                    {
                        foregroundChange();
                    });
                }
                return colorSettingCommand;
            }
        }

        private GalaSoft.MvvmLight.Command.RelayCommand updateCommand;
        /// <summary>
        /// Runs the base update command with updateCommandParameter and then removes this control
        /// through DeleteCommand. It is enabled only after SetupUpdateMode has supplied a command
        /// that can run with that parameter.
        /// </summary>
        public ICommand UpdateCommand
        {
            get
            {
                return updateCommand ?? (updateCommand = new GalaSoft.MvvmLight.Command.RelayCommand(
                    () =>
                    {
                        if (this.baseUpdateCommand != null) baseUpdateCommand.Execute(updateCommandParameter);
                        DeleteCommand.Execute(null);
                    },
                    () =>
                    {
                        return this.baseUpdateCommand != null && baseUpdateCommand.CanExecute(updateCommandParameter);
                    }));
            }
        }

        private MeasurementViewModel MeasurementViewModel { get { return Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MeasurementViewModel; } }

        public void ResetTargetLocation()
        {
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetWellID = null;
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetFieldIndex = null;
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetXPosInWell_um = null;
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetYPosInWell_um = null;
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.CellSamplerViewModel.TargetZPosInWell_um = null;

        }

        public void DisableAddTarget()
        {
            base.MessengerInstance.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage("DisableAddTarget"), "SafetyLock");
        }

        /// <summary>
        /// Seeds the dialog with the current brush's RGB, so BarBrush must be a SolidColorBrush;
        /// only an OK result replaces the brush, and the dialog's alpha is copied as well.
        /// </summary>
        private void foregroundChange()
        {
            System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();

            SolidColorBrush brush = (SolidColorBrush)BarBrush;
            colorDialog.Color = System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B);

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SolidColorBrush setColor = new SolidColorBrush();
                Color color = new Color();
                color.B = colorDialog.Color.B;
                color.R = colorDialog.Color.R;
                color.G = colorDialog.Color.G;
                color.A = colorDialog.Color.A;
                setColor.Color = color;
                BarBrush = setColor;

            }
        }

        /// <summary>
        /// The supplied location delegate replaces GetViewImageLocationDefault for later
        /// UpdateCellSamplerViewModel calls, and viewButtons shows or hides the update button.
        /// </summary>
        public void SetupUpdateMode(ICommand baseUpdateCommand, bool useTipCorrectOffset, GetViewImageLocationDelegate getViewImageLocationFunc, Action updateExitCallback, bool viewButtons)
        {
            this.updateExitCallback = updateExitCallback;
            this.GetViewImageLocationFunc = getViewImageLocationFunc;
            this.baseUpdateCommand = baseUpdateCommand;
            this.updateCommandParameter = useTipCorrectOffset;
            this.UpdateBottonVisibility = viewButtons ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
