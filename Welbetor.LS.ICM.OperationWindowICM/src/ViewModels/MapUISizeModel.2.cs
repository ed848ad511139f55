/*
 * Computes the scale between stage positions in micrometres and map positions in pixels for a dish
 * or well container, and converts field positions between the two. Calc_SCUILength, or
 * Calc_SCUILength_PastMap, must run first: it sets the margin and fits the container, plus
 * margins, into MapViewUISize_Pixel along its longer side. Calc_CameraUILength then sizes one
 * camera field on that map from the camera pixels, cell size and total magnification, and chooses
 * the label font size. The conversion methods all read these stored lengths. Setting
 * TemporaryMagnification re-runs both calculations.
 */
using System.Windows;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using S = Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class MapUISizeModel
    {
        // === UI 仕様 ==================================================

        public const double MAPVIEWUISIZE_PIXEL_PARAMETER = 1600.0;
        /// <summary>
        /// These are the values the parameterless constructor uses, as the longest map side and the
        /// minimum display size in pixels.
        /// </summary>
        public const double MAPVIEWUIMINSHOWSIZE_PIXEL_PARAMETER = 400.0;

        //表示するマップのUIサイズ[pixel]
        //Xの最大長を定義する
        public MapUISizeModel()
        {
            // The other constructor lets a caller supply both sizes instead of these defaults.
            this.MapViewUIMinShowSize_Pixel = MAPVIEWUIMINSHOWSIZE_PIXEL_PARAMETER;
            this.MapViewUISize_Pixel = MAPVIEWUISIZE_PIXEL_PARAMETER;
        }
        public MapUISizeModel(double mapViewUIMinShowSize_Pixel, double mapViewUISize_Pixel)
        {
            this.MapViewUIMinShowSize_Pixel = mapViewUIMinShowSize_Pixel;
            this.MapViewUISize_Pixel = mapViewUISize_Pixel;
        }
        //データ
        MeasurementViewModel measurementViewModel = null;
        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            set
            {
                measurementViewModel = value;
            }
        }

        ImagingProtocolProvider imagingProtocolProvider = null;
        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get
            {
                if (this.MeasurementViewModel != null)
                {
                    // While a MeasurementViewModel is attached, the provider comes from its
                    // measurement settings target, and a value given to the setter is used only
                    // when none is attached.
                    return this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging;
                }
                else
                {
                    return imagingProtocolProvider;
                }
            }
            set
            {
                imagingProtocolProvider = value;
            }
        }

        public S.ImagingProtocol MeasurementSetting
        {
            // This needs a provider from one of the two sources in ImagingProtocolProvider.
            get { return this.ImagingProtocolProvider.Protocol; }
        }

        //dataUI
        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        public double CameraEffectiveXsize_um { get; set; }//有効camera視野X幅[um]
        public double CameraEffectiveYsize_um { get; set; }//有効camera視野Y幅[um]
        public double CameraFieldXsize_um { get; set; }//camera視野X幅[um]
        public double CameraFieldYsize_um { get; set; }//camera視野Y幅[um]
        public double CameraUIXsize_pixel { get; set; }//UI camera Size X幅[pixel]
        public double CameraUIYsize_pixel { get; set; }//UI camera Size Y幅[pixel]

        double scuiLenghtX_pixel = 0.0;
        /// <summary>
        /// This is the map width in pixels of the container including margins, written by
        /// Calc_SCUILength_Base.
        /// </summary>
        public double SCUILenghtX_pixel
        {
            get { return scuiLenghtX_pixel; }
            set { scuiLenghtX_pixel = value; }
        }
        public double SCUILenghtY_pixel { get; set; }//UI Sample Container Size Y幅[pixel]
        public double SCLenghtX_um { get; set; }//Sample Container幅[um]
        public double SCLenghtY_um { get; set; }//Sample Container幅[um]

        /// <summary>
        /// This is a copy of the context's MapMarginRange_mm, refreshed by Calc_SCUILength and
        /// Calc_SCUILength_PastMap.
        /// </summary>
        public double MapMarginRange_mm { get; set; }

        //表示上の見せかけサイズ（伸縮している場合の真のサイズ）
        public double RealSCUILenghtX_pixel { get; set; }//真のサンプルコンテナサイズ[pixel]
        public double RealSCUILenghtY_pixel { get; set; }//真のサンプルコンテナサイズ[pixel]
        public double RealSCLenghtX_um { get; set; }//真のサンプルコンテナサイズ[um]
        public double RealSCLenghtY_um { get; set; }//真のサンプルコンテナサイズ[um]

        public double Fontsize { get; set; }//フィールド番号の大きさ

        /// <summary>
        /// This is used by TotalMagnification only when no MeasurementViewModel is attached.
        /// </summary>
        double? temporaryMagnification = null;

        public double TotalMagnification
        {
            get
            {
                if (MeasurementViewModel != null)
                {
                    // The attached measurement's objective lens times its magnification ratio
                    // takes priority over the other two sources.
                    return (double)(MeasurementViewModel.CurrentObjectiveLens.Magnification * MeasurementViewModel.CurrentMagnificationRatio.Coefficient);
                }
                if (TemporaryMagnification != null)
                {
                    return (double)temporaryMagnification;
                }
                // The fallback is the provider's selected lens times the context's magnification
                // ratio, so MeasurementContextViewModel must be set.
                return (double)(ImagingProtocolProvider.SelectedObjectiveLens.Magnification * MeasurementContextViewModel.CurrentMagnificationRatio.Coefficient);
            }
        }
        public double? TemporaryMagnification
        {
            get { return temporaryMagnification; }
            set
            {
                temporaryMagnification = value;
                // The container is fitted again before the camera rectangle is sized, because
                // Calc_CameraUILength reads MapMarginRange_mm.
                Calc_SCUILength_PastMap();
                Calc_CameraUILength();
            }
        }

        //表示のUIサイズ
        public double MapViewUISize_Pixel { get; set; }
        //表示のUIの最低サイズ
        public double MapViewUIMinShowSize_Pixel { get; set; }

        /// <summary>
        /// Derives the map margin from the container and writes it both to the context's Source and
        /// to this model, then fits the container. A dish always gets margin 0.
        /// </summary>
        public void Calc_SCUILength()
        {
            if (MeasurementContextViewModel.SelectedSampleContainer is S.Dish)
            {
                MeasurementContextViewModel.Source.MapMarginRange_mm = 0.0;
            }
            else if (MeasurementContextViewModel.SelectedSampleContainer is S.IWellHandling)
            {
                S.IWellHandling wll = (S.IWellHandling)MeasurementContextViewModel.SelectedSampleContainer;

                decimal JYOGEN = 0.0M;
                if (wll.RowPitch_mm != 0.0M && wll.ColumnPitch_mm != 0.0M)
                {
                    // When both pitches are non-zero the smaller one is taken; when only one is
                    // non-zero, that one is used; when both are zero the value stays 0.
                    JYOGEN = wll.RowPitch_mm < wll.ColumnPitch_mm && wll.ColumnPitch_mm != 0.0M ? wll.RowPitch_mm : wll.ColumnPitch_mm;
                }
                else if (wll.RowPitch_mm != 0.0M && wll.ColumnPitch_mm == 0.0M)
                {
                    JYOGEN = wll.RowPitch_mm;
                }
                else if (wll.RowPitch_mm == 0.0M && wll.ColumnPitch_mm != 0.0M)
                {
                    JYOGEN = wll.ColumnPitch_mm;
                }

                decimal KADAI = wll.WellBottomWidth_mm < wll.WellBottomHeight_mm ? wll.WellBottomWidth_mm : wll.WellBottomHeight_mm;
                // Margin = smaller pitch minus the smaller well-bottom side, clamped at 0. For
                // example, pitches of 9 mm and a 6.4 x 6.4 mm bottom give 2.6 mm.
                if ((double)(JYOGEN - KADAI) >= 0.0)
                {
                    MeasurementContextViewModel.Source.MapMarginRange_mm = (double)(JYOGEN - KADAI);
                }
                else
                {
                    MeasurementContextViewModel.Source.MapMarginRange_mm = 0.0;
                }
            }

            MapMarginRange_mm = MeasurementContextViewModel.Source.MapMarginRange_mm;

            Calc_SCUILength_Base();
        }

        /// <summary>
        /// Reuses the margin already stored in the context instead of deriving it again, then fits
        /// the container.
        /// </summary>
        public void Calc_SCUILength_PastMap()
        {
            MapMarginRange_mm = MeasurementContextViewModel.Source.MapMarginRange_mm;

            Calc_SCUILength_Base();
        }

        /// <summary>
        /// Nothing is changed when no container is selected.
        /// </summary>
        public void Calc_SCUILength_Base()
        {
            if (MeasurementContextViewModel.SelectedSampleContainer != null)
            {
                if (MeasurementContextViewModel.SelectedSampleContainer is S.Dish)
                {
                    // A dish maps to a square of MapViewUISize_Pixel on each side, spanning its
                    // observable diameter, with equal real and padded sizes.
                    double realSCLenghtX_um =
                        (double)(MeasurementContextViewModel.SelectedSampleContainer as S.Dish).ObservableCircleDiameter_mm * 1000.0;

                    SCLenghtX_um = realSCLenghtX_um;
                    SCLenghtY_um = realSCLenghtX_um;

                    SCUILenghtX_pixel = MapViewUISize_Pixel;
                    SCUILenghtY_pixel = MapViewUISize_Pixel;

                    RealSCLenghtX_um = SCLenghtX_um;
                    RealSCLenghtY_um = SCLenghtY_um;

                    RealSCUILenghtX_pixel = SCUILenghtX_pixel;
                    RealSCUILenghtY_pixel = SCUILenghtY_pixel;
                }
                else if (MeasurementContextViewModel.SelectedSampleContainer is S.IWellHandling)
                {
                    // The margin is added on both sides. For example, a 6.4 mm bottom with a 2.6
                    // mm margin spans (6.4 + 5.2) x 1000 = 11600 um.
                    double realSCLenghtX_um =
                        ((double)(MeasurementContextViewModel.SelectedSampleContainer
                            as S.IWellHandling).WellBottomWidth_mm + MapMarginRange_mm * 2.0) * 1000.0;

                    double realSCLenghtY_um =
                        ((double)(MeasurementContextViewModel.SelectedSampleContainer
                            as S.IWellHandling).WellBottomHeight_mm + MapMarginRange_mm * 2.0) * 1000.0;

                    SCLenghtX_um = realSCLenghtX_um;
                    SCLenghtY_um = realSCLenghtY_um;

                    // The longer side gets the full map size and the other side is scaled to keep
                    // the aspect ratio. For example, 10000 x 5000 um gives 1600 x 800 px.
                    if (SCLenghtX_um >= SCLenghtY_um)
                    {
                        SCUILenghtX_pixel = MapViewUISize_Pixel;
                        SCUILenghtY_pixel = MapViewUISize_Pixel * SCLenghtY_um / SCLenghtX_um;
                    }
                    else
                    {
                        SCUILenghtX_pixel = MapViewUISize_Pixel * SCLenghtX_um / SCLenghtY_um;
                        SCUILenghtY_pixel = MapViewUISize_Pixel;
                    }

                    double rel_rfU_x = (double)(MeasurementContextViewModel.SelectedSampleContainer
                        as S.IWellHandling).WellBottomWidth_mm * 1000.0;
                    double rel_rfU_y = (double)(MeasurementContextViewModel.SelectedSampleContainer
                        as S.IWellHandling).WellBottomHeight_mm * 1000.0;

                    RealSCLenghtX_um = rel_rfU_x;
                    RealSCLenghtY_um = rel_rfU_y;

                    // This gives the pixel size of the bare well bottom inside the padded map. For
                    // example, 1600 x 6400 / 11600 ≈ 882.8 px.
                    RealSCUILenghtX_pixel = SCUILenghtX_pixel * rel_rfU_x / realSCLenghtX_um;
                    RealSCUILenghtY_pixel = SCUILenghtY_pixel * rel_rfU_y / realSCLenghtY_um;
                }
            }
        }

        public void Calc_CameraUILength()
        {
            // The calculation runs when no MeasurementViewModel is attached, or when it has a
            // current objective lens and a container is selected.
            if (MeasurementViewModel == null || (MeasurementViewModel.CurrentObjectiveLens != null
                && MeasurementContextViewModel.SelectedSampleContainer != null))
            {
                // Effective sensor size = cell size x effective pixels. For example, 6.5 um x 2048
                // = 13312 um, which at a total magnification of 10 covers 1331.2 um of sample.
                CameraEffectiveXsize_um = (double)(ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.HorizonalCellSize_um
                    * ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel);
                CameraEffectiveYsize_um = (double)(ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.VerticalCellSize_um
                    * ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel);

                CameraFieldXsize_um = CameraEffectiveXsize_um / TotalMagnification;
                CameraFieldYsize_um = CameraEffectiveYsize_um / TotalMagnification;

                if (MeasurementContextViewModel.SelectedSampleContainer is S.Dish)
                {
                    double realSCLenghtX_um =
                            (double)(MeasurementContextViewModel.SelectedSampleContainer as S.Dish)
                            .ObservableCircleDiameter_mm * 1000.0;
                    // The field is scaled by the same pixels-per-micrometre as the map. For
                    // example, 1600 x 13312 / 10 / 20000 um ≈ 106.5 px for a 20 mm dish.
                    CameraUIXsize_pixel = MapViewUISize_Pixel * CameraEffectiveXsize_um / TotalMagnification / (realSCLenghtX_um);
                    CameraUIYsize_pixel = MapViewUISize_Pixel * CameraEffectiveYsize_um / TotalMagnification / (realSCLenghtX_um);
                }
                else if (MeasurementContextViewModel.SelectedSampleContainer is S.IWellHandling)
                {
                    double tmpGapSizeX_um =
                            (double)(MeasurementContextViewModel.SelectedSampleContainer as S.IWellHandling)
                            .WellBottomWidth_mm * 1000.0;

                    double tmpGapSizeY_um =
                            (double)(MeasurementContextViewModel.SelectedSampleContainer as S.IWellHandling)
                            .WellBottomHeight_mm * 1000.0;

                    tmpGapSizeX_um = tmpGapSizeX_um + MapMarginRange_mm * 1000.0 * 2.0;
                    tmpGapSizeY_um = tmpGapSizeY_um + MapMarginRange_mm * 1000.0 * 2.0;

                    // Dividing by the longer padded side matches the scale that
                    // Calc_SCUILength_Base used for that side; when the sides are equal, both
                    // branches give the same result.
                    if (tmpGapSizeX_um > tmpGapSizeY_um)
                    {
                        CameraUIXsize_pixel = MapViewUISize_Pixel * CameraEffectiveXsize_um / TotalMagnification / (tmpGapSizeX_um);
                        CameraUIYsize_pixel = MapViewUISize_Pixel * CameraEffectiveYsize_um / TotalMagnification / (tmpGapSizeX_um);
                    }
                    else
                    {
                        CameraUIXsize_pixel = MapViewUISize_Pixel * CameraEffectiveXsize_um / TotalMagnification / (tmpGapSizeY_um);
                        CameraUIYsize_pixel = MapViewUISize_Pixel * CameraEffectiveYsize_um / TotalMagnification / (tmpGapSizeY_um);
                    }
                }

                // The font size depends on the camera rectangle just computed, so it has to follow
                // it.
                Calc_FontSize();
            }
        }

        //UIのpixel座標を、コールバックによる、um座標(XY)に変換する
        public void Calc_UI_To_um(ref S.Field field, Point coordUI)
        {
            // The mesh gets the rectangle's top-left pixel position and current camera size before
            // the field's stage position is set from them.
            FieldViewWrap.GetMesh(field).X = coordUI.X;
            FieldViewWrap.GetMesh(field).Y = coordUI.Y;
            FieldViewWrap.GetMesh(field).RectSideX = CameraUIXsize_pixel;
            FieldViewWrap.GetMesh(field).RectSideY = CameraUIYsize_pixel;

            // The pixel position is the rectangle's top-left corner, while the stage origin is the
            // container centre with Y pointing up. For example, with a map width of 1600 px, a
            // container width of 11600 um and a 100 px camera, x = 750 px gives (750 + 50 - 800) =
            // 0 um, and x = 1550 px gives 5800 um.
            field.X = (decimal)(SCLenghtX_um * (coordUI.X + CameraUIXsize_pixel / 2.0 - SCUILenghtX_pixel / 2.0) / SCUILenghtX_pixel);
            field.Y = -(decimal)(SCLenghtY_um * (coordUI.Y + CameraUIYsize_pixel / 2.0 - SCUILenghtY_pixel / 2.0) / SCUILenghtY_pixel);
        }

        //コールバックによる、um座標(XY)を、UIのpixel座標に変換する
        public void Calc_um_To_UI(ref S.Field field, Point coordStage)
        {
            // The field takes the stage position as it is, and the mesh position is derived from
            // it.
            field.X = (decimal)coordStage.X;
            field.Y = (decimal)coordStage.Y;

            FieldViewWrap.GetMesh(field).RectSideX = CameraUIXsize_pixel;
            FieldViewWrap.GetMesh(field).RectSideY = CameraUIYsize_pixel;

            // This is the inverse of Calc_UI_To_um: for example, 5800 um x 1600 / 11600 + 800 - 50
            // = 1550 px.
            FieldViewWrap.GetMesh(field).X = (double)(field.X) * (SCUILenghtX_pixel / SCLenghtX_um) + SCUILenghtX_pixel / 2.0 - CameraUIXsize_pixel / 2.0;
            FieldViewWrap.GetMesh(field).Y = (double)(-field.Y) * (SCUILenghtY_pixel / SCLenghtY_um) + SCUILenghtY_pixel / 2.0 - CameraUIYsize_pixel / 2.0;
        }
        //コールバックによる、um座標(XY)を、UIのpixel座標に変換する
        public Point Calc_um_To_UI(decimal posX, decimal posY)
        {
            Point UIPoint = new Point();
            UIPoint.X = (double)(posX) * (SCUILenghtX_pixel / SCLenghtX_um) + SCUILenghtX_pixel / 2.0 - CameraUIXsize_pixel / 2.0;
            UIPoint.Y = (double)(-posY) * (SCUILenghtY_pixel / SCLenghtY_um) + SCUILenghtY_pixel / 2.0 - CameraUIYsize_pixel / 2.0;

            return UIPoint;
        }

        //UIのpixel座標を、コールバックによる、um座標(XY)に変換する
        public Coord<decimal> Calc_UI_To_um(double posX, double posY)
        {
            // This is the same formula as the ref overload, without touching a field or mesh.
            Coord<decimal> UIPoint = new Coord<decimal>();
            UIPoint.X = (decimal)(SCLenghtX_um * (posX + CameraUIXsize_pixel / 2.0 - SCUILenghtX_pixel / 2.0) / SCUILenghtX_pixel);
            UIPoint.Y = -(decimal)(SCLenghtY_um * (posY + CameraUIYsize_pixel / 2.0 - SCUILenghtY_pixel / 2.0) / SCUILenghtY_pixel);

            return UIPoint;
        }

        public void Calc_Index(ref S.Field field, int indexI, int indexJ)
        {
            // Only the mesh's grid indices change; the field's position is untouched.
            FieldViewWrap.GetMesh(field).I = indexI;
            FieldViewWrap.GetMesh(field).J = indexJ;
        }

        public void Calc_FontSize()
        {
            const double tmpSize1 = 1.0;
            const double pluss = 0.1;

            // Sizes are tried from 0.1 upward in steps of 0.1, measuring "99" in italic Verdana,
            // until the text is wider than a third of the camera rectangle's width or taller than
            // a third of its height.
            for (double Mag = pluss; Mag < 1000.0; Mag += pluss)
            {
                var dai = new System.Windows.Media.FormattedText(
                        "99",
                        System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                         System.Windows.FlowDirection.LeftToRight,
                        new System.Windows.Media.Typeface("Verdana"),
                        Mag,
                        System.Windows.Media.Brushes.Black);

                dai.SetFontStyle(FontStyles.Italic);

                if (dai.Width <= CameraUIXsize_pixel / 3.0 && dai.Height <= CameraUIYsize_pixel / 3.0)
                {
                    continue;
                }
                else
                {
                    // When the first size that does not fit is below 1.0, the method returns and
                    // Fontsize keeps its previous value.
                    if (Mag < tmpSize1)
                    {
                        Mag = tmpSize1;
                        return;
                    }
                    // Fontsize becomes the first size that no longer fits within a third of the
                    // rectangle, not the last size that did.
                    Fontsize = Mag;
                    break;
                }
            }

        }
    }
}
