/*
 * Holds the view state for a plate thumbnail viewer: one ThumbnailImageViewModel tile per well,
 * arranged as a lattice or as horizontal or vertical stacks, together with captions and overlay
 * tools. MakeViewModels builds the tiles from the well keys and the imaging protocol.
 * Calc_Position gives each tile 1-based grid indices, and Resize turns those indices into pixel
 * positions and sizes that keep the camera's aspect ratio, then picks a decode reduction level.
 * Images load in three steps: PreDataBaseImageUpdate rebuilds the tiles, DataBaseImageUpdate fills
 * one well's channel images and regions per call, and PostDataBaseImageUpdate renders every tile.
 * Moving the mouse over a tile samples per-channel pixel values into ListBrightness and raises
 * InfoImageMouseChanged.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Views.InfragisticsView.Chart;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Microsoft.Win32;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class ThumbnailViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the wells to show. MakeViewModels creates one tile per key in the order
        /// returned, and Calc_Position_Lattice ranks the keys' distinct rows and columns.
        /// </summary>
        public Func<List<WellKey>> GetWellKeysFunc { get; set; }
        /// <summary>
        /// Supplies the area available for layout. Resize, MakeViewModels and the IsShowCaption,
        /// TileNumber and ShowMode setters all call it, so it must be assigned before any of them
        /// runs.
        /// </summary>
        public Func<Size> GetControlSize { get; set; }
        /// <summary>
        /// Invoked with no null check by WellPlateViewerDataClear, so it must be assigned before
        /// tiles are cleared, including through the ImagingProtocolProvider setter.
        /// </summary>
        public Action EffectClear { get; set; }
        /// <summary>
        /// Handed unchanged to every tile that MakeViewModels creates.
        /// </summary>
        public Action<RegionViewModel, ThumbnailImageViewModel> MoveToSingleRegion { get; set; }
        /// <summary>
        /// Passed to each tile's UpdateRegion in DataBaseImageUpdate to build the region view
        /// models for the loaded images.
        /// </summary>
        public Func<List<YRegions>, Nullable<int>, ZImageType, int[], RegionsViewModel> CreateRegionViewModelList;

        /// <summary>
        /// Maps each tile's 1-based creation index, as assigned in MakeViewModels, to the tile. It
        /// holds the same tiles as ImageTileVMs and is cleared together with it.
        /// </summary>
        public Dictionary<int, ThumbnailImageViewModel> imageTileDic = new Dictionary<int, ThumbnailImageViewModel>();

        /// <summary>
        /// Hides the base class event of the same name. It starts with an empty handler, so it can
        /// be invoked without a null check.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

        private Measurement measurement;
        public Measurement Measurement
        {
            set
            {
                // Used by DataBaseImageUpdate to find the image database source folder.
                measurement = value;
            }
            get
            {
                return measurement;
            }
        }

        private ImagingProtocolProvider imagingProtocolProvider;
        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get
            {
                return imagingProtocolProvider;
            }
            // Assigning a provider also clears every tile and rebuilds the decode levels through
            // ChannelRegisted, so set it before building tiles, not after.
            set
            {
                imagingProtocolProvider = value;
                ChannelRegisted(null, null);
            }
        }


        /// <summary>
        /// Returns null while no provider is set. Resize, MakeViewModels and the cursor builders
        /// dereference it without checking, so they need a provider first.
        /// </summary>
        public ImagingProtocol MeasurementSetting
        {
            get
            {
                if (imagingProtocolProvider == null) return null;
                return imagingProtocolProvider.Protocol;
            }
        }

        public ImageViewerParameter ImageViewerParameter { get; set; }

        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        private ObservableCollection<ThumbnailImageViewModel> imageTileVMs = new ObservableCollection<ThumbnailImageViewModel>();
        public ObservableCollection<ThumbnailImageViewModel> ImageTileVMs
        {
            set { imageTileVMs = value; }
            get { return imageTileVMs; }
        }

        private ObservableCollection<CaptionViewModels> captionVMs = new ObservableCollection<CaptionViewModels>();
        public ObservableCollection<CaptionViewModels> CaptionVMs
        {
            set { captionVMs = value; }
            get { return captionVMs; }
        }

        /// <summary>
        /// Decode reduction factor (a key of decodeLevelDic) chosen by Calc_ReducedScale and copied
        /// to every tile at the end of Resize.
        /// </summary>
        private int reducedScale = 1;
        public int ReducedScale
        {
            get { return reducedScale; }
            set { reducedScale = value; }
        }

        /// <summary>
        /// Set by DataBaseAccessOneWellImageUpdate and reset by PostDataBaseImageUpdate. While it
        /// is true, PreDataBaseImageUpdate skips its per-tile clear pass.
        /// </summary>
        private bool isOneWellChangeAccess = false;

        public bool IsOneWellChangeAccess
        {
            get { return isOneWellChangeAccess; }
            set { isOneWellChangeAccess = value; }
        }



        public ViewerViewModel ViewerViewModel { get; set; }

        /// <summary>
        /// Viewer-wide lock. GetLockMode reports a tile as locked only when both this flag and the
        /// tile's own IsLock are set.
        /// </summary>
        private bool isLock;
        public bool IsLock
        {
            get
            {
                return isLock;
            }
            // The one-well reload paths set this to true; the clear paths then leave tile locks in
            // place.
            set
            {
                isLock = value;
                RaisePropertyChanged("IsLock");
            }
        }


        private bool isShowCaption = true;
        public bool IsShowCaption
        {
            get { return isShowCaption; }
            // Captions reserve layout space, so toggling them recomputes positions through Resize
            // before notifying.
            set
            {
                isShowCaption = value;
                Resize(GetControlSize());
                RaisePropertyChanged("IsShowCaption");
            }
        }
        public ViewerMode ViewerMode { get; set; }

        /// <summary>
        /// Number of tiles per line in the stack modes; Calc_Position_Stack divides by it, so it
        /// must be at least 1.
        /// </summary>
        private int tileNumber = 5;
        public int TileNumber
        {
            get { return tileNumber; }
            // Calc_Position must run before Resize because Resize reads the IndexX and IndexY
            // values that it sets.
            set
            {
                tileNumber = value;
                Calc_Position();
                Resize(GetControlSize());
                RaisePropertyChanged("TileNumber");
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when no tile was created with that index.
        /// </summary>
        public bool GetLockMode(int index)
        {
            ThumbnailImageViewModel container = imageTileDic[index];
            return IsLock && container.IsLock;
        }

        public double InfoImageMouseX { get; set; }

        public double InfoImageMouseY { get; set; }

        /// <summary>
        /// Starts with an empty handler so the mouse handlers can raise it without a null check.
        /// </summary>
        public event EventHandler<MouseMoveOnImageEventArg> InfoImageMouseChanged = (sender, arg) => { };

        public ObservableCollection<Brightness> ListBrightness { get; set; }

        /// <summary>
        /// Starts with an empty handler so ImageMouseLeave can raise it without a null check.
        /// </summary>
        public event EventHandler BrightnessChanged = (sender, arg) => { };


        /// <summary>
        /// Maps a reduction factor to the image width in pixels at that factor. UpdateDecodeLevel
        /// fills it and Calc_ReducedScale reads it.
        /// </summary>
        private Dictionary<int, double> decodeLevelDic = new Dictionary<int, double>();

        public Dictionary<int, double> DecodeLevelDic
        {
            get { return decodeLevelDic; }
        }
        /// <summary>
        /// Empties both tile collections after WellPlateViewerDataClear has released each tile's
        /// content.
        /// </summary>
        public void CloseingViewerWindow()
        {
            WellPlateViewerDataClear();
            imageTileVMs.Clear();
            imageTileDic.Clear();
        }


        /// <summary>
        /// Has an event-handler signature so it can be attached to an event; the provider setter
        /// calls it directly with null arguments.
        /// </summary>
        public void ChannelRegisted(object sender, EventArgs e)
        {
            WellPlateViewerDataClear();
            UpdateDecodeLevel();
        }

        /// <summary>
        /// Uses the first channel's camera width divided by its binning as the factor-1 width.
        /// Example: 2048 pixels at binning 1 gives 1→2048, 2→1024, 4→512, 8→256. A width of 1000 or
        /// less gets no factor-8 entry; 1024 at binning 2 gives 1→512, 2→256, 4→128.
        /// </summary>
        public void UpdateDecodeLevel()
        {
            decodeLevelDic.Clear();
            // With no protocol the dictionary stays empty, and Calc_ReducedScale must not run
            // while tiles exist because it reads the first entry.
            if (MeasurementSetting == null) return;
            double pixel = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel / MeasurementSetting.ChannelList.First().CameraSetting.Binning;
            if (pixel > 1000)
            {
                decodeLevelDic.Add(1, pixel);
                decodeLevelDic.Add(2, pixel / 2);
                decodeLevelDic.Add(4, pixel / 4);
                decodeLevelDic.Add(8, pixel / 8);
            }
            else
            {
                decodeLevelDic.Add(1, pixel);
                decodeLevelDic.Add(2, pixel / 2);
                decodeLevelDic.Add(4, pixel / 4);
            }
        }

        /// <summary>
        /// Fits all tiles into the given size. It subtracts the gaps and caption bands for the
        /// current mode, then sizes one tile so that the full grid fits on its tighter axis while
        /// keeping the camera's horizontal-to-vertical pixel ratio.
        /// </summary>
        public void Resize(Size size)
        {
            // Captions are rebuilt from scratch on each resize, so they are cleared even when
            // there are no tiles to lay out.
            CaptionVMs.Clear();
            if (ImageTileVMs.Count == 0)
            {
                return;
            }
            double captionSize = 20;
            double offset = 2;
            // The unbinned camera dimensions fix the tile aspect ratio.
            double pixelX = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            double pixelY = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel;
            // Grid indices are 1-based, so these maxima are the number of columns and rows in use,
            // and they are never zero when tiles exist.
            int maxCol = ImageTileVMs.Max(item => item.IndexX);
            int maxRow = ImageTileVMs.Max(item => item.IndexY);
            double scale;
            double scaleY;


            double width = size.Width;

            double height = size.Height;
            // Lattice reserves one caption band across the top and one down the left side.
            // Vertical stacks reserve a band above each row, horizontal stacks reserve a band
            // beside each column, and with no captions only the 2-pixel gaps are reserved.
            if (isShowCaption == true && ShowMode == ShowMode.Lattice)
            {
                width = width - (maxCol + 1) * offset - captionSize;
                height = height - (maxRow + 1) * offset - captionSize;
            }
            else if (IsShowCaption == true && ShowMode == ShowMode.VerticalStack)
            {
                width = width - (maxCol + 1) * offset;
                height = height - (maxRow + 1) * captionSize;
            }
            else if (IsShowCaption == true && ShowMode == ShowMode.HorizontalStack)
            {
                width = width - (maxCol + 1) * captionSize;
                height = height - (maxRow + 1) * offset;
            }
            else
            {
                width = width - (maxCol + 1) * offset;
                height = height - (maxRow + 1) * offset;
            }

            // Compares the scale that each axis would allow per tile and keeps the smaller one.
            // Example: 1000x800 in Lattice with captions, 3 columns and 2 rows, and a 2048x2048
            // camera leave 972x774. Then 972/2048/3 ≈ 0.158 is less than 774/2048/2 ≈ 0.189, so
            // tiles are 324x324.
            if (((width / pixelX) / maxCol) < ((height / pixelY) / maxRow))
            {
                scale = width / maxCol;
                scaleY = scale * pixelY / pixelX;
            }
            else
            {
                scaleY = height / maxRow;
                scale = scaleY * pixelX / pixelY;
            }
            ResizeSetPosition(captionSize, offset, scale, scaleY);
            ResizeSetCaption(captionSize, offset, scale, scaleY);

            // The decode level depends on the new tile width, so it is computed after the
            // positions are set.
            Calc_ReducedScale();

            foreach (ThumbnailImageViewModel tileVM in imageTileVMs)
            {
                tileVM.ReducedScale = ReducedScale;
            }
        }

        /// <summary>
        /// Parameters arrive as caption band size, gap, tile width and tile height. Lattice mode
        /// makes one caption per distinct column (its number) and per distinct row (a letter).
        /// Stack modes make one caption per tile, such as "B5" for row 2, column 5.
        /// </summary>
        private void ResizeSetCaption(double offset1, double offset2, double imageWidth, double imageHeight)
        {
            if (isShowCaption == true && ShowMode == ShowMode.Lattice)
            {
                List<int> colNum = ImageTileVMs.Select(item => item.Col).Distinct().ToList();
                List<int> rowNum = ImageTileVMs.Select(item => item.Row).Distinct().ToList();

                colNum.Sort();
                rowNum.Sort();
                // Column captions run along the top; X advances by one tile width plus one gap per
                // column after the first, starting past the left caption band.
                for (Nullable<int> i = 0; i < colNum.Count(); i++)
                {
                    CaptionViewModels captionVM = new CaptionViewModels
                    {
                        Height = offset1,
                        Width = imageWidth,
                        PositionX = i.Value * imageWidth + offset1 + (i.Value - 1) * offset2,
                        PositionY = 0,
                        Caption = colNum[i.Value].ToString(),
                    };
                    CaptionVMs.Add(captionVM);
                }

                for (Nullable<int> i = 0; i < rowNum.Count(); i++)
                {
                    CaptionViewModels captionVM = new CaptionViewModels
                    {
                        Width = offset1,
                        Height = imageHeight,
                        PositionX = 0,
                        PositionY = i.Value * imageHeight + offset1 + (i.Value - 1) * offset2,
                        Caption = GetColumnName(rowNum[i.Value] - 1),
                    };
                    CaptionVMs.Add(captionVM);
                }
            }
            else if (IsShowCaption == true && ShowMode == ShowMode.VerticalStack)
            {
                foreach (ThumbnailImageViewModel tileVM in ImageTileVMs)
                {
                    CaptionViewModels captionVM = new CaptionViewModels
                    {
                        Width = imageWidth,
                        Height = offset1,
                        PositionX = (tileVM.IndexX - 1) * imageWidth + (tileVM.IndexX) * offset2,
                        PositionY = (tileVM.IndexY - 1) * imageHeight + (tileVM.IndexY - 1) * offset1,
                        Caption = GetColumnName(tileVM.Row - 1) + tileVM.Col,

                    };
                    CaptionVMs.Add(captionVM);
                }
            }
            else if (IsShowCaption == true && ShowMode == ShowMode.HorizontalStack)
            {
                foreach (ThumbnailImageViewModel tileVM in ImageTileVMs)
                {
                    // Captions in horizontal stacks are rotated 90 degrees and placed in the band
                    // beside their tile's column.
                    CaptionViewModels captionVM = new CaptionViewModels
                    {
                        Width = imageWidth,
                        Height = offset1,
                        PositionX = (tileVM.IndexX) * imageWidth + (tileVM.IndexX) * offset1,
                        PositionY = (tileVM.IndexY - 1) * imageHeight + (tileVM.IndexY - 1) * offset2,
                        Caption = GetColumnName(tileVM.Row - 1) + tileVM.Col,
                        Rotation = 90,

                    };
                    CaptionVMs.Add(captionVM);
                }
            }
        }

        /// <summary>
        /// Parameters arrive as caption band size, gap, tile width and tile height. Each tile gets
        /// its new size and a pixel position derived from its 1-based IndexX and IndexY under the
        /// current mode and caption setting.
        /// </summary>
        private void ResizeSetPosition(double offset1, double offset2, double imageWidth, double imageHeight)
        {
            foreach (ThumbnailImageViewModel tileVM in imageTileVMs)
            {

                // 変更量
                double modifyWidth = imageWidth / tileVM.ImageWidth;
                // Ratio of the new tile size to the old one. Example: a width change from 200 to
                // 300 gives 1.5.
                double modifyHeight = imageHeight / tileVM.ImageHeight;

                tileVM.ImageWidth = imageWidth;
                tileVM.ImageHeight = imageHeight;


                // A zoomed overlay showing a region keeps the same relative place. With a ratio of
                // 1.5, PositionScaledX 40 becomes 60, and the region is then re-applied.
                if (tileVM.BmpSourceScaled != null && tileVM.currentRegionViewModel != null)
                {
                    tileVM.PositionScaledX = tileVM.PositionScaledX * modifyWidth;
                    tileVM.PositionScaledY = tileVM.PositionScaledY * modifyHeight;
                    tileVM.ImageScaledWidth = tileVM.ImageScaledWidth * modifyWidth;
                    tileVM.ImageScaledHeight = tileVM.ImageScaledHeight * modifyHeight;
                    tileVM.MoveToSingleRegion(tileVM.currentRegionViewModel, tileVM);
                }
                tileVM.UpdateRegionScaleWidth();


                if (isShowCaption == true && ShowMode == ShowMode.Lattice)
                {
                    // Lattice example: tile width 324, caption band 20 and gap 2 put IndexX 2 at
                    // 324 + 20 + 2 = 346.
                    tileVM.PositionX = (tileVM.IndexX - 1) * imageWidth + offset1 + (tileVM.IndexX - 1) * offset2;
                    tileVM.PositionY = (tileVM.IndexY - 1) * imageHeight + offset1 + (tileVM.IndexY - 1) * offset2;
                }
                else if (IsShowCaption == true && ShowMode == ShowMode.VerticalStack)
                {
                    tileVM.PositionX = (tileVM.IndexX - 1) * imageWidth + (tileVM.IndexX) * offset2;
                    tileVM.PositionY = (tileVM.IndexY - 1) * imageHeight + (tileVM.IndexY) * offset1;
                }
                else if (IsShowCaption == true && ShowMode == ShowMode.HorizontalStack)
                {
                    tileVM.PositionX = (tileVM.IndexX - 1) * imageWidth + (tileVM.IndexX - 1) * offset1 + offset2;
                    tileVM.PositionY = (tileVM.IndexY - 1) * imageHeight + (tileVM.IndexY) * offset2;
                }
                else
                {
                    // With no captions, every tile is preceded by one gap, so IndexX 1 starts at X
                    // = 2.
                    tileVM.PositionX = (tileVM.IndexX - 1) * imageWidth + (tileVM.IndexX) * offset2;
                    tileVM.PositionY = (tileVM.IndexY - 1) * imageHeight + (tileVM.IndexY) * offset2;

                }
            }
        }
        /// <summary>
        /// Converts a 0-based index to spreadsheet-style letters by repeated base-26 steps,
        /// subtracting one after each division so that the letters carry over without a zero digit.
        /// Example: 701 gives 25 → "Z", then 26 - 1 = 25 → "Z", then -1 ends the loop, so the
        /// result is "ZZ".
        /// </summary>
        private string GetColumnName(int index)
        {
            string columnName = "";

            do
            {
                // Aを0として数えて1を余りの数に足す
                // 0 -> A、1 -> B、25 -> Z
                columnName = Convert.ToChar(index % 26 + 0x41) + columnName;

                // 0->A、25 -> Z、26 -> AAと桁が上がる処理
                index = (int)(index / 26) - 1;
            } while (index != -1);
            

            return columnName;
        }

        public Welbetor.LS.ICM.Views.InfragisticsView.Chart.ShowMode ShowMode
        {
            get
            {
                return showMode;
            }
            // Switching modes recomputes grid indices before positions, for the same reason as in
            // TileNumber.
            set
            {
                showMode = value;
                Calc_Position();
                Resize(GetControlSize());
                RaisePropertyChanged("ShowMode");
            }
        }

        private ShowMode showMode = ShowMode.Lattice;

        /// <summary>
        /// Rebuilds every tile from the current well keys. Each tile copies the channel list, its
        /// well's row, column and number, and the viewer's current T, Z and F. Indices are numbered
        /// from 1 in imageTileDic, then positions and sizes are computed.
        /// </summary>
        private void MakeViewModels()
        {
            WellPlateViewerDataClear();
            List<WellKey> wells = GetWellKeysFunc();
            if (wells.Count == 0)
            {
                return;
            }
            bool usesSameSettingParWell = MeasurementSetting.Wells.UsesSameSettingParWell;
            int count = 1;
            foreach (WellKey item in wells)
            {
                ThumbnailImageViewModel tileVM = new ThumbnailImageViewModel(DataBaseAccessLocalIndexChange);
                ImageTileVMs.Add(tileVM);
                imageTileDic[count] = tileVM;

                tileVM.Index = count;

                tileVM.Channels = MeasurementSetting.ChannelList;

                tileVM.Col = item.Column;
                tileVM.Row = item.Row;
                tileVM.MoveToSingleRegion = MoveToSingleRegion;

                tileVM.RegionAdjustViewModel = ViewerViewModel.RegionAdjustViewModel;

                // Every well key must match a well in the protocol, because the result is
                // dereferenced right away.
                Well well = MeasurementSetting.Wells.SingleOrDefault(w => w.Row == item.Row && w.Column == item.Column);
                tileVM.W = well.Number;
                // Falls back to index 1 when the protocol returns no index for the well.
                tileVM.EnableWellIndex = MeasurementSetting.GetWellIndex(well.Column, well.Row) ?? 1;

                // When all wells share one setting, the field count and area come from the viewer
                // and the shared setting; otherwise each well supplies its own.
                if (usesSameSettingParWell)
                {
                    tileVM.F_Max = ViewerViewModel.F_Max;
                    tileVM.AreaInWell = MeasurementSetting.Wells.SameSetting;
                }
                else
                {
                    tileVM.F_Max = well.GetFieldsTotalCount();
                    tileVM.AreaInWell = well;
                }
                tileVM.T = ViewerViewModel.T_Current;
                tileVM.Z = ViewerViewModel.Z_Current;
                tileVM.F = ViewerViewModel.F_Current;
                tileVM.Z_Max = ViewerViewModel.Z_Max;
                tileVM.ViewZImageType = ViewerViewModel.ViewZImageType;
                count++;

            }
            Calc_Position();
            Resize(GetControlSize());
        }


        private void Calc_Position()
        {
            if (ShowMode == ShowMode.Lattice)
            {
                Calc_Position_Lattice();
            }
            else if (ShowMode == ShowMode.HorizontalStack)
            {
                Calc_Position_Stack(true);
            }
            else
            {
                Calc_Position_Stack(false);
            }
        }

        /// <summary>
        /// Gives each tile its 1-based rank among the distinct sorted columns and rows of the well
        /// keys. Example: columns 3, 5 and 9 give a tile in column 5 IndexX 2, so empty columns in
        /// between take no space.
        /// </summary>
        private void Calc_Position_Lattice()
        {
            Size viewSize = GetControlSize();


            //ウエルの情報
            List<WellKey> wells = GetWellKeysFunc();

            if (wells == null || wells.Count == 0)
            {
                return;
            }

            List<int> rows = wells.Select(item => item.Row).Distinct().ToList();
            List<int> cols = wells.Select(item => item.Column).Distinct().ToList();

            rows.Sort();
            cols.Sort();
            
            int lastRow = rows.Last();
            int firstRow = rows.First();
            int countRow = rows.Count();

            int lastCol = cols.Last();
            int firstCol = cols.First();
            int countCols = cols.Count();

            foreach (ThumbnailImageViewModel tileVM in ImageTileVMs)
            {
                int indexX = 1;
                for (int i = 0; i < countCols; i++)
                {
                    if (tileVM.Col == cols[i])
                    {
                        break;
                    }
                    indexX++;
                }
                int indexY = 1;
                for (int i = 0; i < countRow; i++)
                {
                    if (tileVM.Row == rows[i])
                    {
                        break;
                    }
                    indexY++;
                }

                tileVM.IndexX = indexX;
                tileVM.IndexY = indexY;
            }

        }

        private void Calc_Position_Stack(bool isVertical)
        {
            int itemsCount = ImageTileVMs.Count();

            int countNumberLine = 0;

            Size viewSize = GetControlSize();
            double horizontalPixels = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            double verticalPixels = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel;

            countNumberLine = TileNumber;

            for (int i = 0; i < ImageTileVMs.Count(); i++)
            {
                int indexTileViewModel = i % countNumberLine + 1;
                int lineNumber = i / countNumberLine + 1;
                if (isVertical)
                {
                    ImageTileVMs[i].IndexX = lineNumber;
                    ImageTileVMs[i].IndexY = indexTileViewModel;
                }
                else
                {
                    ImageTileVMs[i].IndexX = indexTileViewModel;
                    ImageTileVMs[i].IndexY = lineNumber;
                }
            }



        }


        /// <summary>
        /// Re-renders only the tiles that hold images, the full stack and the zoomed stack
        /// separately, so empty tiles are left untouched.
        /// </summary>
        public void UpdateImageByChannel()
        {
            foreach (var container in imageTileDic)
            {
                if (container.Value.ImageStackMerge.ChannelImageDic.Count != 0)
                {
                    container.Value.UpdateBmpSource();
                }
                if (container.Value.ImageStackMergeScaled.ChannelImageDic.Count != 0)
                {
                    container.Value.UpdateBmpScaledSource();
                }
            }
        }


        public void UpdateRegion()
        {
            foreach (var container in ImageTileVMs)
            {

                container.UpdateRegion();
            }
        }

        public void UpdateRegionDetail()
        {
            foreach (var container in ImageTileVMs)
            {
                container.UpdateRegionDetail();
            }
        }


        /// <summary>
        /// Reports whether a tile exists for that well; SingleOrDefault throws if two tiles share
        /// the same column and row.
        /// </summary>
        public bool SelectCurrentThumbnailImageViewModel(int col, int row)
        {
            ThumbnailImageViewModel tileVM = imageTileVMs.Where(item => item.Col == col && item.Row == row).SingleOrDefault();
            if (tileVM == null)
            {
                return false;
            }
            return true;

        }
        /// <summary>
        /// Points one tile at a single object chosen from a chart. It drops any multi-object
        /// selection and zoomed image and sets the field. The well is reloaded only once the
        /// viewer's database access has completed, and the reload locks the viewer first.
        /// </summary>
        public void DataBaseAcessCellJump(int f, int col, int row, string objectName, Nullable<long> objID)
        {
            // Single throws when no tile matches, so callers must pass a well that is shown.
            ThumbnailImageViewModel tileVM = imageTileVMs.Where(item => item.Col == col && item.Row == row).Single();
            tileVM.ObjectIDFromChart = objID;
            tileVM.ObjectDatas = null;
            tileVM.ObjectName = objectName;
            tileVM.SetFIndex(f);
            tileVM.BmpSourceScaled = null;
            tileVM.ImageStackMergeScaled.Clear();
            if (ViewerViewModel.IsDataBaseCompleted == true)
            {
                this.IsLock = true;
                DataBaseAccessOneWellImageUpdate(tileVM);
            }
        }
        /// <summary>
        /// Counterpart of DataBaseAcessCellJump for several objects: the single object ID is
        /// cleared, and the regions are reselected only when isUpdate is true.
        /// </summary>
        public void DataBaseAcessMultiCellJump(int col, int row, string objectName, List<ObjectData> objectdatas, bool isUpdate)
        {
            ThumbnailImageViewModel tileVM = imageTileVMs.Where(item => item.Col == col && item.Row == row).Single();
            tileVM.ObjectIDFromChart = null;
            tileVM.ObjectDatas = objectdatas;
            tileVM.ObjectName = objectName;
            if (isUpdate)
            {
                tileVM.SelectedMultiRegions();
            }
        }
        /// <summary>
        /// First step of a load: rebuilds the tiles. Unless only one well is being reloaded, each
        /// tile is cleared, and tile locks are released while the viewer is unlocked.
        /// </summary>
        public void PreDataBaseImageUpdate()
        {
            MakeViewModels();
            if (IsOneWellChangeAccess == false)
            {
                foreach (var item in imageTileVMs)
                {
                    item.Clear();
                    if (IsLock == false)
                    {
                        item.IsLock = false;
                    }
                }
            }
        }

        /// <summary>
        /// DataBaseから取り出した画像を表示します。
        /// </summary>
        /// <param name="databaseimages">DataBaseから取り出した加工済みのYCVImage</param>
        public void DataBaseImageUpdate(List<YCVImage> databaseimages, List<YRegions> regions, int currentJOBNumber, Nullable<int> zIndex, int[] zSeries)
        {
            // Fills one well's tile from a set of images that belong to that well, which is taken
            // from the first image's row and column. Images are keyed by channel number, so a
            // later image with the same channel replaces an earlier one. Empty input or no wells
            // leaves everything unchanged.
            if (databaseimages.Count() == 0) return;
            List<WellKey> wellscordinates = GetWellKeysFunc();
            if (wellscordinates.Count() == 0) return;

            YCVImage ycvImage = databaseimages.First();
            Well well = MeasurementSetting.Wells.SingleOrDefault(w => w.Row == ycvImage.Description.RowIndex && w.Column == ycvImage.Description.ColumnIndex);

            bool usesSameSettingParWell = MeasurementSetting.Wells.UsesSameSettingParWell;
            int wellNumber = well.Number;

            ThumbnailImageViewModel tileVM = imageTileVMs.Where(item => item.Row == well.Row && item.Col == well.Column).Single();
            tileVM.Clear();
            for (int i = 0; i < databaseimages.Count; i++)
            {
                int channelnumber = databaseimages[i].Description.ChannelNumber;
                tileVM.ImageStackMerge.ChannelImageDic[channelnumber] = databaseimages[i];
            }
            // Checks the tile registered under currentJOBNumber, which must be a key of
            // imageTileDic or the lookup throws. When that tile has images, pixel sizes and the
            // file path (null without an image database) are set before rendering.
            if (imageTileDic[currentJOBNumber].ImageStackMerge.ChannelImageDic.Count != 0)
            {
                tileVM.GetPixelSize();
                tileVM.GetBeginPixelSize();
                string folderPath = measurement.RecordingItems.ImageDatabase != null ? 
                    measurement.RecordingItems.ImageDatabase.SourceFolder : null;
                tileVM.GetFilePath(folderPath);
                tileVM.UpdateBmpSource();
            }

            tileVM.UpdateBmpSource();
            tileVM.UpdateRegion(regions, CreateRegionViewModelList, zIndex, zSeries);
        }

        /// <summary>
        /// Final step of a load: renders every tile and ends single-well mode, so the next
        /// PreDataBaseImageUpdate clears all tiles again.
        /// </summary>
        public void PostDataBaseImageUpdate()
        {
            foreach (ThumbnailImageViewModel tileVM in imageTileVMs)
            {
                tileVM.UpdateBmpSource();
            }
            IsOneWellChangeAccess = false;
        }
        /// <summary>
        /// Given to each tile's constructor as its index-change callback. Once database access has
        /// completed, it locks the viewer, drops the tile's object data and reloads that one well.
        /// </summary>
        private void DataBaseAccessLocalIndexChange(ThumbnailImageViewModel vm)
        {
            if (ViewerViewModel.IsDataBaseCompleted == true)
            {
                this.IsLock = true;
                vm.ObjectDataReset();
                DataBaseAccessOneWellImageUpdate(vm);
            }
        }

        /// <summary>
        /// 指定したウェルの画像を更新してきます。
        /// </summary>
        /// <param name="vm">更新したウェル</param>
        public void DataBaseAccessOneWellImageUpdate(ThumbnailImageViewModel vm)
        {
            IsOneWellChangeAccess = true;
            

            ImageCursor cursor = new ImageCursor();
            cursor.WellIndex = MeasurementSetting.GetWellIndex(vm.Col, vm.Row);
            cursor.WellNumber = MeasurementSetting.GetWellFromWellIndex(cursor.WellIndex.Value).Number;
            cursor.TimePointIndex = ViewerViewModel.T_Current;
            cursor.FieldIndex = vm.F;
            cursor.Zindex = vm.Z;
            cursor.ZMax = vm.Z_Max;
            cursor.Mip = ViewerViewModel.ViewZImageType == ZImageType.MIP;
            cursor.Sum = ViewerViewModel.ViewZImageType == ZImageType.SUM;
            cursor.IsPreviewMode = false;
            ViewerViewModel.DataBaseAccessThreadBase(cursor);
        }
        /// <summary>
        /// Builds the cursor for the tile with that creation index, taking the Z mode from the
        /// argument instead of the viewer. Unlike DataBaseAccessOneWellImageUpdate, it leaves
        /// WellNumber unset.
        /// </summary>
        public ImageCursor MakeCursorAtLock(int index, ZImageType imageType)
        {
            ImageCursor ret = new ImageCursor();
            ret.TimePointIndex = ViewerViewModel.T_Current;
            ThumbnailImageViewModel container = imageTileDic[index];
            ret.WellIndex = MeasurementSetting.GetWellIndex(container.Col, container.Row);
            ret.FieldIndex = container.F;
            ret.Zindex = container.Z;
            ret.ZMax = container.Z_Max;
            ret.Mip = imageType == ZImageType.MIP;
            ret.Sum = imageType == ZImageType.SUM;
            ret.IsPreviewMode = false;
            return ret;
        }


        /// <summary>
        /// Each tile is cleared, and unlocked when the viewer is unlocked, before the collections
        /// are emptied, because afterwards the tiles can no longer be reached from here.
        /// </summary>
        public void WellPlateViewerDataClear()
        {
            foreach (var item in imageTileVMs)
            {
                item.Clear();
                if (IsLock == false)
                {
                    item.IsLock = false;
                }
            }
            EffectClear();
            imageTileVMs.Clear();
            imageTileDic.Clear();
            CaptionVMs.Clear();
        }

        public void Calc_ViewPoint(double horizontalOffset, double verticalOffset, double viewPortWidth, double viewportHeight)
        {
        }

        //スクロールバーを使用した場合の縮小倍率計算モジュール
        public void Calc_ReducedScale()
        {
            if (ImageTileVMs.Count != 0)
            {
                var vm = ImageTileVMs.First();
                KeyValuePair<int, double> vmOldDecoderLevel = decodeLevelDic.First();
                foreach (var item in decodeLevelDic)
                {
                    if (vm.ImageWidth > item.Value)
                    {
                        break;
                    }
                    vmOldDecoderLevel = item;
                }
                this.reducedScale = vmOldDecoderLevel.Key;
            }
        }


        /// <summary>
        /// WellPlateViewerウインドウが閉じるときにリセットする処理をひとまとめにした関数
        /// </summary>
        public void Reset()
        {
            // Overlay tools go first, then all tile data and captions.
            ClearTool();
            WellPlateViewerDataClear();
        }
        public void ObjectDataReset()
        {
            foreach (ThumbnailImageViewModel vm in ImageTileVMs)
            {
                vm.ObjectDataReset();
            }
        }

        public ObservableCollection<ScaleBarControlViewModel> ScaleBarContainer
        {
            get { return _scaleBarContainer; }
            set { _scaleBarContainer = value; }
        }

        public ObservableCollection<ViewerTextBoxViewModel> TextBlockContainer
        {
            get { return textBlockContainer; }
            set { textBlockContainer = value; }
        }

        public ObservableCollection<TimeStampControlViewModel> TimeStampContainer
        {
            get { return timeStampContainer; }
            set { timeStampContainer = value; }
        }
        private ObservableCollection<ScaleBarControlViewModel> _scaleBarContainer = new ObservableCollection<ScaleBarControlViewModel>();
        private ObservableCollection<ViewerTextBoxViewModel> textBlockContainer = new ObservableCollection<ViewerTextBoxViewModel>();
        private ObservableCollection<TimeStampControlViewModel> timeStampContainer = new ObservableCollection<TimeStampControlViewModel>();

        private Dictionary<string, Action> toolOperationDic;
        /// <summary>
        /// Built on first use; it maps each tool command name to the method that carries it out.
        /// </summary>
        private Dictionary<string, Action> ToolOperationDic
        {
            get
            {
                if (toolOperationDic == null)
                {
                    toolOperationDic = new Dictionary<string, Action>
                    {
                        { "ScaleBar", () => AddScaleBar() },
                        { "TextBox", () => AddTextBlock() },
                        { "TimeStamp", () => AddTimeStamp() },
                        { "Clear", () => ClearTool() },
                    };
                }
                return toolOperationDic;
            }
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary lookup.
        /// </summary>
        public void ToolOperation(string parameter)
        {
            ToolOperationDic[parameter.ToString()]();
        }

        public void AddScaleBar()
        {
            if (imageTileDic.Count != 0)
            {
                double imageWidth = imageTileDic.First().Value.ImageWidth;
                double imageHeight = imageTileDic.First().Value.ImageHeight;
            }
            return;
        }

        public void AddTextBlock()
        {
            var textBox = new ViewerTextBoxViewModel();
            // Gives the box its removal callback so it can delete itself from the container.
            textBox.Delete = DeleteTextBlock;
            TextBlockContainer.Add(textBox);
        }


        public void AddTimeStamp()
        {
            // Gives the stamp its removal callback so it can delete itself from the container.
            var timeStamp = new TimeStampControlViewModel()
            {
                Delete = DeleteTimeStamp
            };
            TimeStampContainer.Add(timeStamp);
        }


        public void ClearTool()
        {
            ScaleBarContainer.Clear();
            TextBlockContainer.Clear();
            TimeStampContainer.Clear();
        }

        /// <summary>
        /// Passes the same frame size and scale to every scale bar.
        /// </summary>
        public void UpdateScaleBar(double frameWidth, double frameHeight, double scale)
        {
            

            foreach (ScaleBarControlViewModel scaleBarControlViewModel in ScaleBarContainer)
            {

                scaleBarControlViewModel.UpdateScale(frameWidth, frameHeight, scale);


            }
        }

        /// <summary>
        /// Every time stamp shows the same duration.
        /// </summary>
        public void UpdateTimeStamp(double ts)
        {
            foreach (var item in TimeStampContainer)
            {
                item.Duration = ts;

            }
        }
        public void DeleteScaleBar(ScaleBarControlViewModel scaleBarControlViewModel)
        {
            ScaleBarContainer.Remove(scaleBarControlViewModel);
        }

        public void DeleteTextBlock(ViewerTextBoxViewModel viewerTextBoxViewModel)
        {
            TextBlockContainer.Remove(viewerTextBoxViewModel);
        }

        public void DeleteTimeStamp(TimeStampControlViewModel timeStampControlViewModel)
        {
            TimeStampContainer.Remove(timeStampControlViewModel);
        }


        /// <summary>
        /// Chooses which image to sample. Without a zoomed overlay it uses the full image. With
        /// one, only a point strictly inside the overlay rectangle samples the zoomed image, and
        /// points on its edge or outside it fall back to the full image.
        /// </summary>
        public void ImageMouseMove(Point p, ThumbnailImageViewModel imgTileVM, double Width, double Height)
        {
            if (imgTileVM.BmpSourceScaled == null)
            {
                ImageMouseMoveForBiningImage(ref p, imgTileVM, Width, Height);
            }
            else if (p.X > imgTileVM.PositionScaledX
                && p.X < imgTileVM.PositionScaledX + imgTileVM.ImageScaledWidth
                && p.Y > imgTileVM.PositionScaledY
                && p.Y < imgTileVM.PositionScaledY + imgTileVM.ImageScaledHeight)
            {
                ImageMouseMoveForScaledImage(ref p, imgTileVM, Width, Height);
            }
            else
            {
                ImageMouseMoveForBiningImage(ref p, imgTileVM, Width, Height);
            }
        }

        /// <summary>
        /// Maps the pointer in tile coordinates to a pixel in proportion to size. Example: a
        /// 512-pixel image in a 256-wide tile maps X 100 to pixel 200. Points outside the image
        /// return with no update; otherwise each brightness entry reads its channel's row-major
        /// value, and channels that are absent get null.
        /// </summary>
        private void ImageMouseMoveForBiningImage(ref Point p, ThumbnailImageViewModel imgTileVM, double Width, double Height)
        {
            if (imgTileVM.ImageStackMerge.ChannelImageDic.Count == 0)
            {
                return;
            }
            double imageWidth = imgTileVM.ImageStackMerge.ChannelImageDic.First().Value.Width;
            double imageHeigh = imgTileVM.ImageStackMerge.ChannelImageDic.First().Value.Height;
            double bin = imgTileVM.ImageStackMerge.ChannelImageDic.First().Value.Description.BinningNumber;

            Point shiftP = new Point { X = imageWidth * (p.X / Width), Y = imageHeigh * (p.Y / Height) };
            if ((int)shiftP.X < 0 || (int)shiftP.X >= imageWidth)
            {
                return;
            }
            if ((int)shiftP.Y < 0 || (int)shiftP.Y >= imageHeigh)
            {
                return;
            }
            foreach (Brightness itemBrightness in ListBrightness)
            {
                if (imgTileVM.ImageStackMerge.ChannelImageDic.ContainsKey(itemBrightness.ChannelNumber))
                {
                    YCVImage ycvImage = imgTileVM.ImageStackMerge.ChannelImageDic[itemBrightness.ChannelNumber];
                    itemBrightness.BrightnessValue = (int)ycvImage.data[((int)shiftP.X + (int)shiftP.Y * ycvImage.Width)];
                }
                else
                    itemBrightness.BrightnessValue = null;
            }

            // The reported position uses the tile's begin-pixel size, not the sampled image, and
            // the binning comes from the first channel image.
            Point realPiont = new Point { X = imgTileVM.WidthBeginPixel * (p.X / Width), Y = imgTileVM.HeightBeginPixcel * (p.Y / Height) };
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg
            {
                PosX = realPiont.X,
                PosY = realPiont.Y,
                BinningNumber = (int)bin,
            });
        }

        /// <summary>
        /// Like the full-image handler, but it subtracts the overlay origin and divides by the
        /// overlay size. Example: overlay X 50, width 100 and a 400-pixel image map pointer X 75 to
        /// pixel 100. The binning comes from the full stack, which must therefore hold an image.
        /// </summary>
        private void ImageMouseMoveForScaledImage(ref Point p, ThumbnailImageViewModel imgTileVM, double Width, double Height)
        {
            if (imgTileVM.ImageStackMergeScaled.ChannelImageDic.Count == 0) return;
            double imageWidth = imgTileVM.ImageStackMergeScaled.ChannelImageDic.First().Value.Width;
            double imageHeigh = imgTileVM.ImageStackMergeScaled.ChannelImageDic.First().Value.Height;
            double bin = imgTileVM.ImageStackMerge.ChannelImageDic.First().Value.Description.BinningNumber;

            Point shiftP = new Point
            {
                X = imageWidth * ((p.X - imgTileVM.PositionScaledX) / imgTileVM.ImageScaledWidth),
                Y = imageHeigh * ((p.Y - imgTileVM.PositionScaledY) / imgTileVM.ImageScaledHeight)
            };
            if ((int)shiftP.X < 0 || (int)shiftP.X >= imageWidth) return;
            if ((int)shiftP.Y < 0 || (int)shiftP.Y >= imageHeigh) return;

            foreach (Brightness itemBrightness in ListBrightness)
            {
                if (imgTileVM.ImageStackMergeScaled.ChannelImageDic.ContainsKey(itemBrightness.ChannelNumber))
                {
                    YCVImage ycvImage = imgTileVM.ImageStackMergeScaled.ChannelImageDic[itemBrightness.ChannelNumber];
                    itemBrightness.BrightnessValue = (int)ycvImage.data[((int)shiftP.X + (int)shiftP.Y * ycvImage.Width)];
                }
                else itemBrightness.BrightnessValue = null;
            }
            // The reported position is relative to the whole tile, as in the full-image handler,
            // so both paths report on the same scale.
            Point realPiont = new Point { X = imgTileVM.WidthBeginPixel * (p.X / Width), Y = imgTileVM.HeightBeginPixcel * (p.Y / Height) };
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg
            {
                PosX = realPiont.X,
                PosY = realPiont.Y,
                BinningNumber = (int)bin,
            });
        }

        /// <summary>
        /// Clears every brightness reading and raises both events, the mouse event with default
        /// arguments, so listeners can blank their displays.
        /// </summary>
        public void ImageMouseLeave()
        {
            foreach (Brightness itemBrightness in ListBrightness)
            {
                itemBrightness.BrightnessValue = null;
            }
            BrightnessChanged(this, EventArgs.Empty);
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg());
        }
    }
}
