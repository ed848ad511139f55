/*
 * Maps a sample container (a dish or a well) onto a square map view of MapViewUISize_Pixel pixels
 * and converts positions between map pixels and stage micrometres. Calc_SCUILength or
 * Calc_SCUILength_PastMap first sets the margin around the well and scales the container's longer
 * side to the map size. Calc_CameraUILength then sizes one camera image on that map from the
 * camera sensor and TotalMagnification, and ends by choosing a label font in Calc_FontSize. The
 * conversion methods read the lengths these calculations leave in the properties, so they need to
 * run afterwards. Magnification and the imaging protocol come from MeasurementViewModel when one
 * is set, otherwise from the stored provider and MeasurementContextViewModel.
 */
using System;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class MapUISizeModel
    {
        private MeasurementViewModel measurementViewModel = null;
        private ImagingProtocolProvider imagingProtocolProvider;
        
        /// <summary>
        /// Default edge length in pixels of the map view, used by the parameterless constructor;
        /// the container's longer side is scaled to this length.
        /// </summary>
        public const double MAPVIEWUISIZE_PIXEL_PARAMETER = 1600.0;
        public const double MAPVIEWUIMINSHOWSIZE_PIXEL_PARAMETER = 400.0;
        public MapUISizeModel()
        {
            this.MapViewUIMinShowSize_Pixel = MapUISizeModel.MAPVIEWUIMINSHOWSIZE_PIXEL_PARAMETER;
            this.MapViewUISize_Pixel = MapUISizeModel.MAPVIEWUISIZE_PIXEL_PARAMETER;
        }

        public MapUISizeModel(double mapViewUIMinShowSize_Pixel, double mapViewUISize_Pixel)
        {
            this.MapViewUIMinShowSize_Pixel = mapViewUIMinShowSize_Pixel;
            this.MapViewUISize_Pixel = mapViewUISize_Pixel;
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get { return this.measurementViewModel; }
            set { this.measurementViewModel = value; }
        }

        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get
            {
                // When a MeasurementViewModel is attached, the provider comes from its source
                // settings and any value assigned through the setter is ignored until
                // MeasurementViewModel is null again.
                if (this.MeasurementViewModel != null)
                {
                    return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging;
                }
                else
                {
                    return this.imagingProtocolProvider;
                }
            }
            set
            {
                this.imagingProtocolProvider = value;
            }
        }

        public ImagingProtocol MeasurementSetting
        {
            get
            {
                // Requires ImagingProtocolProvider to resolve to an object; it is read on every
                // access, so it follows changes to MeasurementViewModel.
                return ImagingProtocolProvider.Protocol;
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        public double CameraEffectiveXsize_um { get; set; }

        public double CameraEffectiveYsize_um { get; set; }

        public double CameraFieldXsize_um { get; set; }

        public double CameraFieldYsize_um { get; set; }

        public double CameraUIXsize_pixel { get; set; }
        public double CameraUIYsize_pixel { get; set; }
        public double SCUILenghtX_pixel
        {
            get
            {
                return scuiLenghtX_pixel;
            }

            set
            {
                 scuiLenghtX_pixel = value;
            }
        }
        public double SCUILenghtY_pixel { get; set; }
        public double SCLenghtX_um { get; set; }
        public double SCLenghtY_um { get; set; }

        /// <summary>
        /// Margin in millimetres added on every side of a well bottom, copied from
        /// MeasurementContextViewModel.Source so the map and camera calculations use the same
        /// value.
        /// </summary>
        public double MapMarginRange_mm { get; set; }

        /// <summary>
        /// The Real values describe the bare well bottom without the margin, in the same pixel
        /// scale as the SCUI lengths; for a dish they equal them.
        /// </summary>
        public double RealSCUILenghtX_pixel { get; set; }
        public double RealSCUILenghtY_pixel { get; set; }
        public double RealSCLenghtX_um { get; set; }
        public double RealSCLenghtY_um { get; set; }
        public double Fontsize { get; set; }

        public double TotalMagnification
        {
            get
            {
                // Resolved in priority order: the objective lens of MeasurementViewModel times its
                // magnification ratio, then TemporaryMagnification, then the provider's selected
                // lens times the context's ratio. Example: a 20x lens with coefficient 0.5 gives
                // 10.
                if (MeasurementViewModel != null)
                {
                    return (double)(MeasurementViewModel.CurrentObjectiveLens.Magnification *
                               MeasurementViewModel.CurrentMagnificationRatio.Coefficient);
                }

                if (TemporaryMagnification != null)
                {
                    return (double)TemporaryMagnification;
                }

                return (double)(ImagingProtocolProvider.SelectedObjectiveLens.Magnification * 
                                MeasurementContextViewModel.CurrentMagnificationRatio.Coefficient);
            }
        }

        private double? temporaryMagnification;
        public double? TemporaryMagnification 
        {
            get
            {
                return temporaryMagnification;
            }

            set
            {

                // The value is stored before recalculating because both calculations divide by
                // TotalMagnification, which returns it when MeasurementViewModel is null; the
                // margin is re-read from the source, not recomputed.
                this.temporaryMagnification = value;
                this.Calc_SCUILength_PastMap();
                this.Calc_CameraUILength();
            }
        }

        public double MapViewUISize_Pixel { get; set; }
        public double MapViewUIMinShowSize_Pixel { get; set; }

        private double scuiLenghtX_pixel;
        /// <summary>
        /// マップ上のSCの画面上での長さを計算する。
        /// </summary>
        public void Calc_SCUILength()
        {
            // The margin is written back to the shared MeasurementContextViewModel.Source so
            // Calc_SCUILength_PastMap can reuse it later without the container geometry; a dish
            // gets no margin.
            if (MeasurementContextViewModel.SelectedSampleContainer is Dish)
            {
                MeasurementContextViewModel.Source.MapMarginRange_mm = 0.0;
            }
            else if (MeasurementContextViewModel.SelectedSampleContainer is IWellHandling)
            {
                var sc = (IWellHandling)MeasurementContextViewModel.SelectedSampleContainer;
                // Pitch is the smaller of the two pitches when both are non-zero, otherwise
                // whichever is non-zero, and stays 0 when both are 0. Example: row pitch 9.0 and
                // column pitch 4.5 give 4.5.
                decimal pitch = 0;
                if(sc.RowPitch_mm != 0 && sc.ColumnPitch_mm!= 0)
                {
                    pitch = sc.RowPitch_mm < sc.ColumnPitch_mm && sc.ColumnPitch_mm != 0? sc.RowPitch_mm : sc.ColumnPitch_mm;
                }
                else if(sc.RowPitch_mm != 0 && sc.ColumnPitch_mm == 0)
                {
                    pitch = sc.RowPitch_mm;
                }
                else if(sc.RowPitch_mm == 0 && sc.ColumnPitch_mm != 0)
                {
                    pitch = sc.ColumnPitch_mm;
                }
                
                decimal minWellBottom = sc.WellBottomWidth_mm < sc.WellBottomHeight_mm ? sc.WellBottomWidth_mm : sc.WellBottomHeight_mm;
                // Margin is pitch minus the smaller well-bottom side, clamped at zero. Example:
                // pitch 9.0 and a 6.4 x 6.4 bottom give 2.6 mm; pitch 4.5 with the same bottom
                // gives -1.9, stored as 0.
                if ((double)(pitch - minWellBottom) >= 0.0)
                {
                    MeasurementContextViewModel.Source.MapMarginRange_mm = (double)(pitch - minWellBottom);
                }
                else
                {
                    MeasurementContextViewModel.Source.MapMarginRange_mm = 0.0;
                }
            }
            
            // Containers of any other type, or no container, leave the source margin unchanged,
            // and it is still copied here.
            this.MapMarginRange_mm = MeasurementContextViewModel.Source.MapMarginRange_mm;

            this.Calc_SCUILength_Base();
        }

        public void Calc_SCUILength_PastMap()
        {
            // Reuses the margin already stored in the source instead of recomputing it from the
            // container's pitches.
            this.MapMarginRange_mm = MeasurementContextViewModel.Source.MapMarginRange_mm;

            this.Calc_SCUILength_Base();
        }

        public void Calc_SCUILength_Base()
        {
            // Nothing changes when no container is selected or it is neither a Dish nor an
            // IWellHandling.
            if (MeasurementContextViewModel.SelectedSampleContainer != null)
            {
                if (MeasurementContextViewModel.SelectedSampleContainer is Dish)
                {
                    // A dish fills the whole map in both directions, sized by its observable
                    // circle diameter.
                    double dishDiameter = (double)(MeasurementContextViewModel.SelectedSampleContainer as Dish).ObservableCircleDiameter_mm*1000.0;
                    SCLenghtX_um = dishDiameter;
                    SCLenghtY_um = dishDiameter;

                    SCUILenghtX_pixel = this.MapViewUISize_Pixel;
                    SCUILenghtY_pixel = this.MapViewUISize_Pixel;

                    RealSCLenghtX_um = SCLenghtX_um;
                    RealSCLenghtY_um = SCLenghtY_um;
                    RealSCUILenghtX_pixel = SCUILenghtX_pixel;
                    RealSCUILenghtY_pixel = SCUILenghtY_pixel;
                }
                else if (MeasurementContextViewModel.SelectedSampleContainer is IWellHandling)
                {
                    // Each side grows by the margin on both edges. Example: a 6.4 mm bottom with a
                    // 2.6 mm margin gives 6400 + 5200 = 11600 um.
                    double bottomWidth = (double)(MeasurementContextViewModel.SelectedSampleContainer  as IWellHandling).WellBottomWidth_mm * 1000 + (this.MapMarginRange_mm * 1000 * 2);
                    double bottomHeight = (double)(MeasurementContextViewModel.SelectedSampleContainer  as IWellHandling).WellBottomHeight_mm * 1000 + (this.MapMarginRange_mm * 1000 * 2);

                    SCLenghtX_um = bottomWidth;
                    SCLenghtY_um = bottomHeight;
                    
                        // The longer side is mapped to MapViewUISize_Pixel and the shorter one
                        // keeps the aspect ratio. Example: 11600 x 5800 um on a 1600 pixel map
                        // gives 1600 x 800 pixels.
                        if (SCLenghtX_um >= SCLenghtY_um)
                        {
                            SCUILenghtX_pixel = this.MapViewUISize_Pixel;
                            SCUILenghtY_pixel = this.MapViewUISize_Pixel * (SCLenghtY_um / SCLenghtX_um);
                        }
                        else
                        {
                            SCUILenghtX_pixel = this.MapViewUISize_Pixel * (SCLenghtX_um / SCLenghtY_um);
                            SCUILenghtY_pixel = this.MapViewUISize_Pixel;
                        }
                        
                    
                    double realBottomWidth = (double)(MeasurementContextViewModel.SelectedSampleContainer  as IWellHandling).WellBottomWidth_mm * 1000;
                    double realBottomHeight = (double)(MeasurementContextViewModel.SelectedSampleContainer  as IWellHandling).WellBottomHeight_mm * 1000;

                    RealSCLenghtX_um = realBottomWidth;
                    RealSCLenghtY_um = realBottomHeight;
                    
                    // Scales the margin-inclusive pixel length down to the bare well bottom.
                    // Example: 1600 * 6400 / 11600 is about 882.8 pixels.
                    RealSCUILenghtX_pixel = SCUILenghtX_pixel * realBottomWidth / bottomWidth;
                    RealSCUILenghtY_pixel = SCUILenghtY_pixel * realBottomHeight / bottomHeight;
                }
            }
        }

        /// <summary>
        /// マップ上でのイメージの長さを計算する。
        /// </summary>
        public void Calc_CameraUILength()
        {
            // Without a camera on the selected channel, all camera sizes and Fontsize keep their
            // previous values.
            if (ImagingProtocolProvider.SelectedChannel?.CameraSetting?.Camera == null)
            {
                return;
            }

            // Runs only with a selected container and, when a MeasurementViewModel is attached,
            // only if it has a current objective lens, since TotalMagnification reads that lens.
            if ((MeasurementViewModel == null || MeasurementViewModel.CurrentObjectiveLens != null) && MeasurementContextViewModel.SelectedSampleContainer != null)
            {
                // Effective sensor size is cell size times effective pixel count; dividing by
                // TotalMagnification gives the field of view on the sample. Example: 6.5 um cells
                // x 2048 pixels = 13312 um, a 1331.2 um field at 10x.
                CameraEffectiveXsize_um = (double)(ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.HorizonalCellSize_um * (decimal)ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel);
                CameraEffectiveYsize_um = (double)(ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.VerticalCellSize_um * (decimal)ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel);

                CameraFieldXsize_um = CameraEffectiveXsize_um / TotalMagnification;
                CameraFieldYsize_um = CameraEffectiveYsize_um / TotalMagnification;

                if (MeasurementContextViewModel.SelectedSampleContainer is Dish)
                {
                    double dishDiameter = (double)((MeasurementContextViewModel.SelectedSampleContainer  as Dish).ObservableCircleDiameter_mm) * 1000;
                    // Uses the same scale as Calc_SCUILength_Base, MapViewUISize_Pixel over the
                    // dish diameter. Example: a 1331.2 um field on a 35000 um dish at 1600 pixels
                    // is about 60.9 pixels.
                    CameraUIXsize_pixel = (double)(this.MapViewUISize_Pixel * CameraEffectiveXsize_um / TotalMagnification / dishDiameter);
                    CameraUIYsize_pixel = (double)(this.MapViewUISize_Pixel * CameraEffectiveYsize_um / TotalMagnification / dishDiameter);
                }
                else
                {
                    double bottomWidth = (double)((MeasurementContextViewModel.SelectedSampleContainer  as IWellHandling).WellBottomWidth_mm) * 1000;
                    double bottomHeight = (double)((MeasurementContextViewModel.SelectedSampleContainer  as IWellHandling).WellBottomHeight_mm) * 1000;

                    // The margin is added as in Calc_SCUILength_Base, so the result matches the
                    // map only if that method ran with the same MapMarginRange_mm.
                    bottomWidth += (double)(this.MapMarginRange_mm * 1000 * 2);
                    bottomHeight += (double)(this.MapMarginRange_mm * 1000 * 2);

                    // Divides by the longer side because Calc_SCUILength_Base stretched that side
                    // to MapViewUISize_Pixel, so both axes share one scale; this branch treats
                    // every non-dish container as an IWellHandling.
                    if (bottomWidth > bottomHeight)
                    {
                        CameraUIXsize_pixel = (double)(this.MapViewUISize_Pixel * CameraEffectiveXsize_um / TotalMagnification / bottomWidth);
                        CameraUIYsize_pixel = (double)(this.MapViewUISize_Pixel * CameraEffectiveYsize_um / TotalMagnification / bottomWidth);
                    }
                    else
                    {
                        CameraUIXsize_pixel = (double)(this.MapViewUISize_Pixel * CameraEffectiveXsize_um / TotalMagnification / bottomHeight);
                        CameraUIYsize_pixel = (double)(this.MapViewUISize_Pixel * CameraEffectiveYsize_um / TotalMagnification / bottomHeight);
                    }
                }

                // Font size depends on the camera rectangle, so it is recalculated after it.
                this.Calc_FontSize();
            }
        }

        /// <summary>
        /// UI上の座標[pixel]をステージ上の座標[um]に変換する。
        /// </summary>
        public void Calc_UI_To_um(ref Field field, System.Windows.Point coordUI)
        {
            // coordUI is the top-left corner of the camera rectangle; it is stored on the field's
            // mesh together with the rectangle size.
            FieldViewWrap.GetMesh(field).X = coordUI.X;
            FieldViewWrap.GetMesh(field).Y = coordUI.Y;
            FieldViewWrap.GetMesh(field).RectSideX = CameraUIXsize_pixel;
            FieldViewWrap.GetMesh(field).RectSideY = CameraUIYsize_pixel;
            // Adding half the camera rectangle gives its centre, and subtracting half the
            // container's map length moves the origin to the map centre before scaling to
            // micrometres. Example: 11600 um on 1600 pixels, a 60 pixel camera rectangle and X =
            // 1000 give (1000 + 30 - 800) * 11600 / 1600 = 1667.5 um.
            field.X = (decimal)(this.SCLenghtX_um * (coordUI.X + (this.CameraUIXsize_pixel / 2.0) - (this.SCUILenghtX_pixel / 2.0)) / this.SCUILenghtX_pixel);
            
            // zが反転しているので、マイナスを付ける。
            field.Y = -(decimal)(this.SCLenghtY_um * (coordUI.Y + (this.CameraUIYsize_pixel / 2.0) - (this.SCUILenghtY_pixel / 2.0)) / this.SCUILenghtY_pixel);
            // Snaps both stage coordinates to the XY stage resolution; with a step of 1 the 1667.5
            // above becomes 1668.
            field.X = (decimal)round(field.X,MainViewModel.Current.EquipmentProvider.Config.MotorsSpecification.XYStageResolution);
            field.Y = (decimal)round(field.Y,MainViewModel.Current.EquipmentProvider.Config.MotorsSpecification.XYStageResolution);
        }

        /// <summary>
        /// Rounds to the nearest multiple of step with halves going away from zero; decimal
        /// remainder keeps the sign of value, hence Math.Abs. Example: -1667.5 with step 1 gives
        /// remainder 0.5 and returns -1668. A step of 0 throws DivideByZeroException.
        /// </summary>
        private decimal round(decimal value,decimal step)
        {
            decimal amari = Math.Abs(value % step);
            if(amari >= step/2)
            {
                return value >= 0 ? value - amari + step : value + amari - step;
            }
            else
            {
                return value >= 0 ? value - amari : value + amari;
            }
        }

        /// <summary>
        /// ステージ上の座標[um]をUI上の座標[pixel]に変換する。
        /// </summary>
        public void Calc_um_To_UI(ref Field field, System.Windows.Point coordStage)
        {
            // Inverse of Calc_UI_To_um: stage coordinates are stored unrounded and the mesh gets
            // the top-left corner of the camera rectangle.
            field.X = (decimal)coordStage.X;
            field.Y = (decimal)coordStage.Y;

            FieldViewWrap.GetMesh(field).RectSideX = CameraUIXsize_pixel;
            FieldViewWrap.GetMesh(field).RectSideY = CameraUIYsize_pixel;

            FieldViewWrap.GetMesh(field).X = (double)field.X * (this.SCUILenghtX_pixel / this.SCLenghtX_um) + (this.SCUILenghtX_pixel / 2.0) - (this.CameraUIXsize_pixel / 2.0);
            // Negating Y mirrors the sign flip in Calc_UI_To_um, so a point converted there and
            // back returns to its pixel position apart from rounding.
            FieldViewWrap.GetMesh(field).Y = (double)(-field.Y) * (this.SCUILenghtY_pixel / this.SCLenghtY_um) + (this.SCUILenghtY_pixel / 2.0) - (this.CameraUIYsize_pixel / 2.0);
        }

        public System.Windows.Point Calc_um_To_UI(decimal posX, decimal posY, decimal imageSizeRatio = 1)
        {
            var res = new System.Windows.Point();
            // Returns the top-left corner for an image imageSizeRatio times the camera rectangle,
            // so only the half-camera offset is scaled; with the default 1 it matches the ref
            // overload, and no field or mesh is touched.
            res.X = (double)posX * (this.SCUILenghtX_pixel / this.SCLenghtX_um) + (this.SCUILenghtX_pixel / 2.0) - (this.CameraUIXsize_pixel / 2.0) * (double)imageSizeRatio;
            res.Y = (double)(-posY) * (this.SCUILenghtY_pixel / this.SCLenghtY_um) + (this.SCUILenghtY_pixel / 2.0) - (this.CameraUIYsize_pixel / 2.0) * (double)imageSizeRatio;
     
            return res;
        }

        public Coord<decimal> Calc_UI_To_um(double posX, double posY)
        {
            var res = new Coord<decimal>();
            // Same formula as the ref overload, but not rounded to the stage resolution and
            // without updating any mesh.
            res.X = (decimal)(this.SCLenghtX_um * (posX + (this.CameraUIXsize_pixel / 2.0) - (this.SCUILenghtX_pixel / 2.0)) / this.SCUILenghtX_pixel);

            // zが反転しているので、マイナスを付ける。
            res.Y = -(decimal)(this.SCLenghtY_um * (posY + (this.CameraUIYsize_pixel / 2.0) - (this.SCUILenghtY_pixel / 2.0)) / this.SCUILenghtY_pixel);

            return res;
        }

        public void Calc_Index(ref Field field, int indexI, int indexJ)
        {
            FieldViewWrap.GetMesh(field).I = indexI;
            FieldViewWrap.GetMesh(field).J = indexJ;
        }

        public void Calc_FontSize()
        {
            // Searches upward in 0.1 steps from 0.1 for the first size at which italic Verdana
            // "99" is wider than a third of the camera rectangle's width or taller than a third of
            // its height.
            double size = 0.1;
            // Dpiを取得。DpiScaleがメインスレッドでなければダメということなので、メインスレッドで実施する。
            double pixelsPerDip = 1;

            UIThreadUtil.ExecInSTAThread(new Action(() =>
            {
                pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(System.Windows.Application.Current.MainWindow).PixelsPerDip;
            }), null, true);
            
            // If no size below 1000 qualifies, Fontsize keeps its previous value.
            while (size < 1000.0)
            {
                System.Windows.Media.FormattedText ft =
                     new System.Windows.Media.FormattedText("99",
                         System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                         System.Windows.FlowDirection.LeftToRight,
                         new System.Windows.Media.Typeface("Verdana"),
                         size,
                         System.Windows.Media.Brushes.Black, pixelsPerDip);
                ft.SetFontStyle(System.Windows.FontStyles.Italic);
                // Example: a 60 x 45 pixel rectangle stops at the first size whose text exceeds 20
                // pixels wide or 15 pixels high.
                if (ft.Width > (((double)CameraUIXsize_pixel) / 3.0) || ft.Height > (((double)CameraUIYsize_pixel)/3.0))
                {
                    // Sizes below 1.0 are raised to 1.0, which happens when the camera rectangle
                    // is only a few pixels across.
                    if (size < 1.0)
                    {
                        size = 1.0;
                    }
                    Fontsize = size;
                    break;
                }
                size += 0.1;
            }
        }
    }
}
