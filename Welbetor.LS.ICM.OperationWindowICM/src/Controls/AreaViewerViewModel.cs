/*
 * View model for an area viewer that lays out one image tile per field of an area on a canvas,
 * sized so the area's longer side is near 512 units, and fills those tiles with per-channel images
 * from live preview stacks or from database results. Live frames arrive through LiveImageUpdate.
 * Database loads run PreDataBaseImageUpdate, then DataBaseImageUpdate once per job, then
 * PostDataBaseImageUpdate. Both paths share imageTileDic (1-based field index to tile), mirrored
 * by ImageTileVMs, and AreaViewerDataClear empties both so the next update rebuilds the layout.
 * The view model also clamps zoom, picks a decode level from decodeLevelDic, hosts scale bar, text
 * box and timestamp overlays, and reports pixel brightness under the mouse.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Area viewerのViewModel
    /// </summary>
    public class AreaViewerViewModel : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// 見えている範囲のルート位置などList
        /// </summary>
        private double startViewPointX;
        /// <summary>
        /// Together with startViewPointX these hold the visible rectangle in unscaled canvas units;
        /// Calc_ViewPoint writes them and IsContainImageOnControl reads them.
        /// </summary>
        private double startViewPointY;
        private double endViewPointX;
        private double endViewPointY;

        /// <summary>
        /// エリアビューワのイメージサイズ
        /// </summary>
        private double areaImage_WIDTH;
        /// <summary>
        /// Written by MakeScaleParameter; this is the whole canvas size at scale 1, and a tile's
        /// size is this divided by the column or row count.
        /// </summary>
        private double areaImage_HIGHT;

        /// <summary>
        /// Viewerの大きさ
        /// 横×縦
        /// </summary>
        private double canvasWidth;
        private double canvasHeight;

        /// <summary>
        /// 1枚あたりの画像の表示サイズ
        /// </summary>
        private double imageWidth;
        /// <summary>
        /// Per-tile size for the live path, computed once when the first tile is created after a
        /// clear; the database path uses its own local sizes instead.
        /// </summary>
        private double imageHeight;

        /// <summary>
        /// Holds the soft-focus flag seen on the last UpdateImage call, so a tile's images are
        /// cleared only when the flag flips to off; previosFIdex records footPrintCursor.F at that
        /// flip.
        /// </summary>
        private bool previosIsSoftFocus;
        private int previosFIdex;

        /// <summary>
        /// 領域情報からRegionsViewModelを作成する
        /// </summary>
        public Func<List<YRegions>, int?, ZImageType, int[], RegionsViewModel> CreateRegionViewModelList;

        /// <summary>
        /// スケーリングの度合い
        /// </summary>
        private double scaleX = 1;
        /// <summary>
        /// Both scales start at 1, which is unscaled; the ScaleX and ScaleY setters clamp any new
        /// value between minScale and maxScale.
        /// </summary>
        private double scaleY = 1;

        /// <summary>
        /// Both events start with an empty handler, so they are raised below without a null check.
        /// </summary>
        public event EventHandler<MouseMoveOnImageEventArg> InfoImageMouseChanged = (sender, arg) => { };
        public event EventHandler BrightnessChanged = (sender, arg) => { };

        /// <summary>
        /// Field番号→表示するImageのVM
        /// </summary>
        private Dictionary<int, ImageTileViewModel> imageTileDic = new Dictionary<int, ImageTileViewModel>();

        /// <summary>
        /// エリアの列数、行数
        /// </summary>
        private int areaColumnCount = 1;
        /// <summary>
        /// Filled through ref by CalcAreaRowColIndex before any tile is built; used to map a
        /// 1-based field index to a grid cell.
        /// </summary>
        private int areaRowCount = 1;

        public AreaViewerViewModel()
        {
        }

        /// <summary>
        /// Decides IsSaveHDD and whether AddScaleBar copies the past magnification ratio.
        /// </summary>
        public ViewerMode ViewerMode { get; set; }

        public double CanvasWidth
        {
            get
            {
                return this.canvasWidth;
            }
            set
            {
                this.canvasWidth = value;
                // PropertyChanged also has an empty default handler, so it can be raised here
                // directly.
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("CanvasWidth"));
            }
        }

        public double CanvasHeight
        {
            get
            {
                return this.canvasHeight;
            }
            set
            {
                this.canvasHeight = value;
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("CanvasHeight"));
            }
        }

        public double ScaleX
        {
            get { return this.scaleX; }
            set
            {
                this.scaleX = value;
                // Max is applied before min, so if minScale ever exceeded maxScale the min would
                // win; with no tiles both limits are 1, which forces the scale back to 1.
                if (this.scaleX > this.maxScale) this.scaleX = this.maxScale;
                if (this.scaleX < this.minScale) this.scaleX = this.minScale;
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ScaleX"));
                // Scale bars are resized from the first tile's display size whenever ScaleX
                // changes, and only when a tile exists.
                if (this.imageTileDic.Count != 0) this.UpdateScaleBar(this.imageTileDic.First().Value.ImageWidth, this.imageTileDic.First().Value.ImageHeight, this.ScaleX);
            }
        }

        public double ScaleY
        {
            get { return this.scaleY; }
            set
            {
                this.scaleY = value;
                if (this.scaleY > this.maxScale) this.scaleY = this.maxScale;
                if (this.scaleY < this.minScale) this.scaleY = this.minScale;
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ScaleY"));
            }
        }

        /// <summary>
        /// Upper zoom limit: a factor of 10 for cameras with fewer than 1000 effective horizontal
        /// pixels, else 20, times the larger grid index of the last-enumerated tile. Example: a 3x2
        /// grid on a large camera has a last tile at IndexX 3, IndexY 2, giving 20 * 3 = 60.
        /// </summary>
        private double maxScale
        {
            get
            {
                if (this.imageTileDic.Count == 0) return 1;
                double n = 1;
                // When no protocol is set the condition is false, so the larger factor is used.
                if (MeasurementSetting != null && MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel < 1000)
                {
                    n = 10;
                }
                else
                {
                    n = 20;
                }

                return this.imageTileDic.Last().Value.IndexX > this.imageTileDic.Last().Value.IndexY ? n * this.imageTileDic.Last().Value.IndexX : n * this.imageTileDic.Last().Value.IndexY;
            }
        }

        /// <summary>
        /// Lower zoom limit: 0.5 for small cameras, else 0.25, divided by the square root of the
        /// last tile's larger grid index. Example: 0.25 / sqrt(3) is about 0.144 for a three-column
        /// grid.
        /// </summary>
        private double minScale
        {
            get
            {
                if (this.imageTileDic.Count == 0) return 1;
                double n = 1;
                if (MeasurementSetting != null && MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel < 1000)
                {
                    n = 0.5;
                }
                else
                {
                    n = 0.25;
                }

                ImageTileViewModel lastVM = this.imageTileDic.Last().Value;
                return lastVM.IndexX > lastVM.IndexY ? n / Math.Sqrt(lastVM.IndexX) : n / Math.Sqrt(lastVM.IndexY);
            }
        }

        /// <summary>
        /// Halves both axes; each setter clamps on its own, and only the ScaleX setter refreshes
        /// the scale bars.
        /// </summary>
        public void ScaleDown()
        {
            this.ScaleX = this.ScaleX / 2;
            this.ScaleY = this.ScaleY / 2;
        }

        /// <summary>
        /// Doubles both axes, with the same clamping as ScaleDown.
        /// </summary>
        public void ScaleUP()
        {
            this.ScaleX = this.ScaleX * 2;
            this.ScaleY = this.ScaleY * 2;
        }

        /// <summary>
        /// スケールバーのList
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<ScaleBarControlViewModel> _scaleBarContainer = new ObservableCollection<ScaleBarControlViewModel>();

        /// <summary>
        /// ビューワのViewModel
        /// </summary>
        public ViewerViewModel ViewerViewModel { get; set; }

        /// <summary>
        /// 画像表示部上の座標
        /// </summary>
        public double InfoImageMouseX { get; set; }
        public double InfoImageMouseY { get; set; }

        /// <summary>
        /// 縮小倍率→Viewerサイズに表示したい画像幅
        /// </summary>
        private Dictionary<int, double> decodeLevelDic = new Dictionary<int, double>();
        /// <summary>
        /// Keys are the reduction factors 1 and 4; values are the camera width after binning
        /// divided by that factor, filled by UpdateDecodeLevel.
        /// </summary>
        public Dictionary<int, double> DecodeLevelDic { get { return decodeLevelDic; } }
        
        /// <summary>
        /// 輝度表示部用ListBrightness
        /// </summary>
        public ObservableCollection<Brightness> ListBrightness { get; set; }

        /// <summary>
        /// 表示するZイメージの種類
        /// </summary>
        private ZImageType viewZImageType;
        public ZImageType ViewZImageType { get { return this.viewZImageType; } set { this.viewZImageType = value; } }

        private Measurement _measurement;
        public Measurement Measurement { get { return this._measurement; } set { this._measurement = value; } }

        /// <summary>
        /// measurementのプレビューデータ
        /// </summary>
        private MeasurementPrevirewData measurementPrevirewData;
        public MeasurementPrevirewData MeasurementPrevirewData { get { return this.measurementPrevirewData; } set { this.measurementPrevirewData = value; } }
        public ImageViewerParameter ImageViewerParameter { get; set; }

        /// <summary>
        /// AreaViewerに計測しているプロトコルをセットする
        /// </summary>
        private ImagingProtocolProvider _imagingProtocolProvider;
        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get { return this._imagingProtocolProvider; }
            set
            {
                this._imagingProtocolProvider = value;
                this.ChannelRegisted(null, null);
            }
        }

        /// <summary>
        /// Returns null when no provider is set; several methods below read ChannelList from this
        /// without a check, so a provider must be assigned before any image update.
        /// </summary>
        public ImagingProtocol MeasurementSetting
        {
            get
            {
                if (this._imagingProtocolProvider == null) return null;
                return this._imagingProtocolProvider.Protocol;
            }
        }
        private MeasurementViewModel measurementViewModel;
        /// <summary>
        /// 計測開始のイベントが登録されたVM
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get { return this.measurementViewModel; }
            set
            {
                this.measurementViewModel = value;
                // The handler is detached again in CloseingViewerWindow.
                this.measurementViewModel.MeasurementStatusChanged += this.measurementViewModel_MeasurementStatusChanged;
            }
        }

        /// <summary>
        /// On Idle the scale bars are refreshed from the first tile before AreaViewerDataClear
        /// empties the tiles, so this order matters; decode levels are rebuilt on every status
        /// change.
        /// </summary>
        private void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            if (this.measurementViewModel.MeasurementStatus == EMeasurementStatus.Idle)
            {
                if (this.imageTileDic.Count != 0) this.UpdateScaleBar(this.imageTileDic.First().Value.ImageWidth, this.imageTileDic.First().Value.ImageHeight, this.ScaleX);
                this.AreaViewerDataClear();
            }
            this.UpdateDecodeLevel();
        }

        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        /// <summary>
        /// Detaches the status handler and then clears all tiles; EffectClear must be assigned
        /// because AreaViewerDataClear invokes it.
        /// </summary>
        public void CloseingViewerWindow()
        {
            if (this.MeasurementViewModel != null) this.measurementViewModel.MeasurementStatusChanged -= this.measurementViewModel_MeasurementStatusChanged;
            this.AreaViewerDataClear();
        }

        public void ChannelRegisted(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Clears first, so any early return leaves the dictionary empty. Example: 2048 effective
        /// pixels with binning 2 gives 1024 by integer division, yielding {1: 1024, 4: 256}.
        /// </summary>
        public void UpdateDecodeLevel()
        {
            this.decodeLevelDic.Clear();
            if (this.MeasurementSetting == null) return;
            Channel ch = this.MeasurementSetting.ChannelList.FirstOrDefault();
            if (ch == null || ch.CameraSetting == null || ch.CameraSetting.Camera == null) return;
            int viewerWidth = ch.CameraSetting.Camera.EffectiveHorizontalPixels_pixel / ch.CameraSetting.Binning;
            for (int i = 0; i < 2; i++)
            {
                // The two entries are added with key 1 first and key 4 second; Calc_ReducedScale
                // walks them in that order and takes the first that fits.
                double reducedScale = i == 0 ? 1 : 4;
                this.decodeLevelDic.Add((int)reducedScale, viewerWidth / reducedScale);
            }
        }

        /// <summary>
        /// Entry point for each live frame; all the work happens in UpdateImage.
        /// </summary>
        public void LiveImageUpdate(FootPrintCursor footPrintCursor)
        {
            this.UpdateImage(footPrintCursor);
        }

        /// <summary>
        /// 表示するImageのVMs
        /// </summary>
        private ObservableCollection<ImageTileViewModel> imageTileVMs = new ObservableCollection<ImageTileViewModel>();
        public ObservableCollection<ImageTileViewModel> ImageTileVMs
        {
            get { return this.imageTileVMs; }
            set { this.imageTileVMs = value; }
        }

        /// <summary>
        /// True in both result modes; otherwise true unless in Preview with an Xyz, XyzCt or
        /// XyzJump recording mode. Short-circuiting means MeasurementViewModel is read only in
        /// Preview mode.
        /// </summary>
        private bool IsSaveHDD
        {
            get
            {
                return (this.ViewerMode == ViewerMode.MeasurementResult ||
                       this.ViewerMode == ViewerMode.MeasurementResultOffline) ||
                       !(this.ViewerMode == ViewerMode.Preview && (MeasurementViewModel.RecordingMode == ERecordingMode.Xyz ||
                       MeasurementViewModel.RecordingMode == ERecordingMode.XyzCt || MeasurementViewModel.RecordingMode == ERecordingMode.XyzJump));
            }
        }

        /// <summary>
        /// viewerのサイズや比率を整理
        /// </summary>
        /// <param name="colNumber"></param>
        /// <param name="rowNumber"></param>
        /// <param name="cameraPixelH"></param>
        /// <param name="cameraPixelV"></param>
        private void MakeScaleParameter(int colNumber, int rowNumber, int cameraPixelH, int cameraPixelV)
        {
            // Chooses a tile size in canvas units. It collects divisors common to both pixel
            // counts, turns each into a candidate tile edge (pixel count divided by that divisor)
            // along whichever side of the whole area has more pixels, and keeps the edge whose
            // total is closest to 512. The other side is scaled in proportion. Example: a
            // 2048x2048 camera with 3 columns and 2 rows takes the width branch; 128 * 3 = 384
            // beats 256 * 3 = 768, so the width is 384 and the height is 4096 / 16 = 256.
            List<int> hDivisorList = this.MakeYakusuu(cameraPixelH);
            List<int> vDivisorList = this.MakeYakusuu(cameraPixelV);
            List<int> hvYakusuu = new List<int>();
            List<int> compareList = new List<int>();
            foreach (int i in hDivisorList)
            {
                if (vDivisorList.Contains(i)) hvYakusuu.Add(i);
            }

            int standardDivisor = 0;
            // Compares the total pixel extent of the area; a tie goes to the width branch.
            if (cameraPixelV * rowNumber > cameraPixelH * colNumber)
            {
                foreach (int i in hvYakusuu)
                {
                    compareList.Add(cameraPixelV / i);
                }
                // The divisors are ascending, so candidate edges are descending; OrderBy is
                // stable, so on equal distance from 512 the larger edge is kept.
                standardDivisor = compareList.OrderBy(a => Math.Abs(a * rowNumber - 512)).First();

                // Both operands are int, so the division truncates before the result is stored as
                // a double.
                this.areaImage_WIDTH = (cameraPixelH * colNumber) / (cameraPixelV / standardDivisor);
                this.areaImage_HIGHT = standardDivisor * rowNumber;
            }
            else
            {
                foreach (int i in hvYakusuu)
                {
                    compareList.Add(cameraPixelH / i);
                }
                standardDivisor = compareList.OrderBy(a => Math.Abs(a * colNumber - 512)).First();
                this.areaImage_WIDTH = standardDivisor * colNumber;
                this.areaImage_HIGHT = (cameraPixelV * rowNumber) / (cameraPixelH / standardDivisor);
            }

            // These setters raise PropertyChanged; callers assign the same values again
            // afterwards.
            this.CanvasWidth = this.areaImage_WIDTH;
            this.CanvasHeight = this.areaImage_HIGHT;
        }

        /// <summary>
        /// 約数リストを作る
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private List<int> MakeYakusuu(int x)
        {
            // Trial division up to x / 2, then x itself, so the list is ascending and ends with x.
            // Example: 12 gives 1, 2, 3, 4, 6, 12, and 1 gives just [1].
            List<int> yakusuu = new List<int>();
            for (int i = 1; i <= (x / 2); i++)
            {
                if (x % i == 0) yakusuu.Add(i);
            }
            yakusuu.Add(x);
            return yakusuu;
        }

        /// <summary>
        /// 画像注目部分の情報でViewerを更新する
        /// </summary>
        /// <param name="footPrintCursor"></param>
        private void UpdateImage(FootPrintCursor footPrintCursor)
        {
            // The layout is computed only when no tile exists, i.e. on the first frame after a
            // clear.
            if (this.imageTileDic.Count == 0)
            {
                //calc Number of Row and column
                this.CalcAreaRowColIndex(ref this.areaRowCount, ref this.areaColumnCount, footPrintCursor.CurrentArea);

                double areaPixelWidth = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
                double areaPixelHeight = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel;
                this.MakeScaleParameter(this.areaColumnCount, this.areaRowCount, (int)areaPixelWidth, (int)areaPixelHeight);
                this.CanvasWidth = (double)this.areaImage_WIDTH;
                this.CanvasHeight = (double)this.areaImage_HIGHT;
                this.imageWidth = this.areaImage_WIDTH / this.areaColumnCount;
                this.imageHeight = this.areaImage_HIGHT / this.areaRowCount;

                //show fieldIndex
                if (this.MeasurementViewModel.RecordingMode == ERecordingMode.XyzCt ||
                    this.MeasurementViewModel.RecordingMode == ERecordingMode.XyzJump ||
                    this.MeasurementViewModel.RecordingMode == ERecordingMode.Xyz)
                {
                    this.FieldIndexes = new List<int>() { 1 };
                }
                else
                {
                    this.FieldIndexes = footPrintCursor.CurrentWell.GetSerialFieldIndexesOnArea(footPrintCursor.CurrentArea);
                }
                this.UpdateScaleBar(this.imageWidth, this.imageHeight, this.ScaleX);
            }

            //JF index計算する
            int focus_Indexcount = footPrintCursor.F;
            // 1-based position of the current field within its area; a field that is not found
            // would give 0.
            int fieldIndex = footPrintCursor.CurrentArea.Fields.IndexOf(footPrintCursor.CurrentField) + 1;
            int channelNumber = footPrintCursor.CurrentChannel.Number;

            //視野に含まれる画像がTileViewModelを作成する
            if (!this.imageTileDic.ContainsKey(fieldIndex))
            {
                ImageTileViewModel imgViwModel = new ImageTileViewModel();
                this.ImageTileVMs.Add(imgViwModel);
                this.imageTileDic[fieldIndex] = imgViwModel;
                this.Calc_ReducedScale();
                imgViwModel.ReducedScale = this.ReducedScale;
                imgViwModel.Index = fieldIndex;
                imgViwModel.Channels = MeasurementSetting.ChannelList;
                // Row-major 1-based grid mapping. Example with 3 columns: index 5 gives IndexX 2
                // and IndexY 2, and index 6 gives IndexX 3 and IndexY 2.
                imgViwModel.IndexX = imgViwModel.Index % this.areaColumnCount == 0 ? this.areaColumnCount : imgViwModel.Index % this.areaColumnCount;
                imgViwModel.IndexY = imgViwModel.Index % this.areaColumnCount == 0 ? imgViwModel.Index / this.areaColumnCount : (imgViwModel.Index / this.areaColumnCount) + 1;
                imgViwModel.ImageWidth = this.imageWidth;
                imgViwModel.ImageHeight = this.imageHeight;
                // Tile origin in unscaled canvas units: the zero-based column and row times the
                // tile size.
                imgViwModel.PositionX = (imgViwModel.IndexX - 1) * this.imageWidth;
                imgViwModel.PositionY = (imgViwModel.IndexY - 1) * this.imageHeight;
            }

            // Reacts only to a change of the soft-focus flag; turning it off drops the tile's
            // current images before new ones are set.
            if(this.previosIsSoftFocus!= footPrintCursor.IsSoftFocus)
            {
                this.previosIsSoftFocus = footPrintCursor.IsSoftFocus;
                if (!footPrintCursor.IsSoftFocus && this.imageTileDic.ContainsKey(fieldIndex))
                {
                    //Image clear
                    this.imageTileDic[fieldIndex].ImageStackMerge.Clear();
                }
                this.previosFIdex = footPrintCursor.F;
            }
            // Calc_ShowIndexes must be assigned; it refreshes ShowIndexes, which
            // SetImage_LiveUpdate reads to decide on full resolution.
            this.Calc_ShowIndexes();
            this.SetImage_LiveUpdate(footPrintCursor, fieldIndex);
            // The bitmap is rebuilt only after the channel images have been placed.
            this.imageTileDic[fieldIndex].UpdateBmpSource();
        }

        /// <summary>
        /// Fills a tile's channel images from the preview stacks. When the cursor is at the last Z
        /// and last C the full stack is shown, possibly downscaled, and file paths may be prepared.
        /// Otherwise the in-progress slice, MIP or SUM is shown at native size.
        /// </summary>
        private void SetImage_LiveUpdate(FootPrintCursor footPrintCursor, int index)
        {
            //現在視野が注目部分の場合
            if (footPrintCursor.Z == footPrintCursor.Z_Count && footPrintCursor.C == footPrintCursor.C_Count)
            {
                //imageStack作成
                this.imageTileDic[index].ImageStackMerge.Clear();
                // Each stack's key is used as the channel key in ChannelImageDic; ElementAt walks
                // the dictionary again on every call.
                for (int i = 0; i < this.measurementPrevirewData.ChannelImageStacks.Count; i++)
                {
                    //Zが注目部分だったらProjectionSumもしくはProjectionMip表示
                    if (this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.MipImage != null && this.viewZImageType == ZImageType.MIP)
                    {
                        // Full resolution only when ReducedScale is 1 and the tile is visible;
                        // otherwise the image is shrunk by 1 / the tile's ReducedScale with
                        // nearest neighbour. Example: a tile ReducedScale of 4 gives a factor of
                        // 0.25.
                        if (this.ReducedScale == 1 && this.ShowIndexes.Contains(index))
                        {
                            this.imageTileDic[index].ImageStackMerge.ChannelImageDic[this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Key] = this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.MipImage;
                        }
                        else
                        {
                            this.imageTileDic[index].ImageStackMerge.ChannelImageDic[this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Key] = YCVImageLoader.CreateYCVImageScaledDown(this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.MipImage, 1.0 / this.imageTileDic[index].ReducedScale, YCVImageLoader.BinningMethod.NearestNeighbor);
                        }
                    }
                    else if (this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.SumImage != null && this.viewZImageType == ZImageType.SUM)
                    {
                        if (this.ReducedScale == 1 && this.ShowIndexes.Contains(index))
                        {
                            this.imageTileDic[index].ImageStackMerge.ChannelImageDic[this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Key] = this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.SumImage;
                        }
                        else
                        {
                            this.imageTileDic[index].ImageStackMerge.ChannelImageDic[this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Key] = YCVImageLoader.CreateYCVImageScaledDown(this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.SumImage, 1.0 / this.imageTileDic[index].ReducedScale, YCVImageLoader.BinningMethod.NearestNeighbor);
                        }
                    }
                    else
                    {
                        if (this.ReducedScale == 1 && this.ShowIndexes.Contains(index))
                        {
                            if (this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.ContainsKey(footPrintCursor.Z_Count))
                                this.imageTileDic[index].ImageStackMerge.ChannelImageDic[this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Key] = this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value[footPrintCursor.Z_Count];
                        }
                        else
                        {
                            if (this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.ContainsKey(footPrintCursor.Z_Count))
                                this.imageTileDic[index].ImageStackMerge.ChannelImageDic[this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Key] = YCVImageLoader.CreateYCVImageScaledDown(this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value[footPrintCursor.Z_Count], 1.0 / this.imageTileDic[index].ReducedScale, YCVImageLoader.BinningMethod.NearestNeighbor);
                        }
                    }
                }
                //liveは保存判定に入らない
                if (this.IsSaveHDD && footPrintCursor.IsSoftFocus == false)
                {
                    this.imageTileDic[index].GetPixelSize();
                    this.imageTileDic[index].GetBeginPixelSize();
                    string dbFolder = this.Measurement.RecordingItems.ImageDatabase.SourceFolder;
                    this.imageTileDic[index].GetFilePath(dbFolder);
                }
            }
            else
            {

                // In-progress branch: images are placed at native size regardless of ReducedScale.
                this.imageTileDic[index].ImageStackMerge.Clear();
                //Channelのセット
                for (int i = 0; i < this.measurementPrevirewData.ChannelImageStacks.Count; i++)
                {
                    // A slice is taken at the current Z if present; MIP and SUM are set only when
                    // not null, and any type other than Slice or MIP is treated as SUM.
                    if (this.viewZImageType == ZImageType.Slice)
                    {
                        if (this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.ContainsKey(footPrintCursor.Z))
                            this.imageTileDic[index].ImageStackMerge.ChannelImageDic[this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Key] = this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value[footPrintCursor.Z];
                    }
                    else if (this.viewZImageType == ZImageType.MIP)
                    {
                        if (this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.MipImage != null)
                            this.imageTileDic[index].ImageStackMerge.ChannelImageDic[this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Key] = this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.MipImage;
                    }
                    else
                    {
                        if (this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.SumImage != null)
                            this.imageTileDic[index].ImageStackMerge.ChannelImageDic[this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Key] = this.measurementPrevirewData.ChannelImageStacks.ElementAt(i).Value.SumImage;
                    }

                }
            }
        }

        #region "DataBase"

        /// <summary>
        /// Both delegates are invoked without a null check (EffectClear by AreaViewerDataClear,
        /// Calc_ShowIndexes by the update paths), so they must be assigned before use.
        /// </summary>
        public Action EffectClear { get; set; }
        public Action Calc_ShowIndexes { get; set; }

        private Area dataBaseArea;
        public Area DataBaseArea
        {
            get
            {
                return this.dataBaseArea;
            }
            set
            {
                // Does nothing when both old and new are null; clears the viewer when the old area
                // is null, or when Equals reports the new value as different.
                if (this.dataBaseArea != null || value != null)
                {
                    if (this.dataBaseArea == null || !this.dataBaseArea.Equals(value))
                    {
                        //AreaClear
                        this.AreaViewerDataClear();
                    }
                }
                this.dataBaseArea = value;
            }
        }

        /// <summary>
        /// The first entry is the field number subtracted in DataBaseImageUpdate to find a tile's
        /// 1-based index.
        /// </summary>
        public List<int> FieldIndexes { get; set; }
        public bool IsDataBaceAcessFlag { get; set; }
        /// <summary>
        /// Holds a decode-level key (1 or 4) chosen by Calc_ReducedScale.
        /// </summary>
        public int ReducedScale { get; set; }
        private List<int> showIndexes = new List<int>();
        public List<int> ShowIndexes { get { return this.showIndexes; } }

        /// <summary>
        /// Rebuilds bitmaps only for tiles that hold at least one channel image.
        /// </summary>
        public void UpdateImageByChannel()
        {
            //Update
            foreach (var set in this.imageTileDic)
            {
                if (set.Value.ImageStackMerge.ChannelImageDic.Count != 0)
                {
                    set.Value.UpdateBmpSource();
                }
            }
        }

        /// <summary>
        /// Order matters: clear, derive rows and columns from DataBaseArea, rebuild decode levels,
        /// lay out the canvas, pick a reduced scale, then create one tile per field. DataBaseArea
        /// and the protocol must be set.
        /// </summary>
        public void PreDataBaseImageUpdate()
        {
            //AreaViewer Dataのクリア
            this.AreaViewerDataClear();

            //ImageのClear
            foreach (ImageTileViewModel imgTileVM in imageTileVMs)
            {
                imgTileVM.ImageStackMerge.Clear();
            }
            //Calc Number of Row and column
            this.CalcAreaRowColIndex(ref this.areaRowCount, ref this.areaColumnCount, this.DataBaseArea);
            this.UpdateDecodeLevel();
            double pixelwidth = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            double pixelheight = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel;
            this.MakeScaleParameter(this.areaColumnCount, this.areaRowCount, (int)pixelwidth, (int)pixelheight);
            this.CanvasWidth = (double)this.areaImage_WIDTH;
            this.CanvasHeight = (double)this.areaImage_HIGHT;
            double imgWidth = this.areaImage_WIDTH / this.areaColumnCount;
            double imgHeight = this.areaImage_HIGHT / this.areaRowCount;
            this.Calc_ReducedScale();

            // Tiles cover fields 1 to Fields.Count in order and use the same grid mapping as the
            // live path, so ImageTileVMs[i - 1] is field i.
            for (int FieldIndex = 1; FieldIndex <= this.DataBaseArea.Fields.Count; FieldIndex++)
            {
                if (!this.imageTileDic.ContainsKey(FieldIndex))
                {
                    ImageTileViewModel imgViwModel = new ImageTileViewModel();
                    this.ImageTileVMs.Add(imgViwModel);
                    this.imageTileDic[FieldIndex] = imgViwModel;
                    imgViwModel.ReducedScale = this.ReducedScale;
                    imgViwModel.Index = FieldIndex;
                    imgViwModel.Channels = MeasurementSetting.ChannelList;
                    imgViwModel.IndexX = imgViwModel.Index % this.areaColumnCount == 0 ? this.areaColumnCount : imgViwModel.Index % this.areaColumnCount;
                    imgViwModel.IndexY = imgViwModel.Index % this.areaColumnCount == 0 ? imgViwModel.Index / this.areaColumnCount : (imgViwModel.Index / this.areaColumnCount) + 1;
                    imgViwModel.ImageWidth = imgWidth;
                    imgViwModel.ImageHeight = imgHeight;
                    imgViwModel.PositionX = (imgViwModel.IndexX - 1) * imgWidth;
                    imgViwModel.PositionY = (imgViwModel.IndexY - 1) * imgHeight;
                    // ViewerViewModel and its RegionAdjustViewModel must be non-null; the tile
                    // copies the highlight and max-count settings from it.
                    imgViwModel.RegionAdjustViewModel = this.ViewerViewModel.RegionAdjustViewModel;
                    imgViwModel.ShowObjectID = false;
                    imgViwModel.ShowHighlightObjectID = imgViwModel.RegionAdjustViewModel.ShowObjectID;
                    imgViwModel.MaxShowCount = imgViwModel.RegionAdjustViewModel.MaxShowCount;
                }
            }

            this.Calc_ShowIndexes();
        }

        /// <summary>
        /// Called once per database job. A null or empty list blanks the bitmap of the tile keyed
        /// by totalJobNumber, which must exist. Otherwise the tile index is the first image's field
        /// number minus the first FieldIndexes entry plus 1. Example: FieldIndexes [5, 6, 7] and F
        /// = 6 give index 2.
        /// </summary>
        public void DataBaseImageUpdate(List<YCVImage> databaseimages, List<YRegions> regions, int? zIndex, int totalJobNumber, int[] zSeries)
        {
            if(databaseimages == null || databaseimages.Count == 0)
            {
                this.imageTileDic[totalJobNumber].BmpSource = null;
                return;
            }
            if (databaseimages.Count == 0 || this.imageTileDic.Count == 0) return;
                int index = databaseimages.First().Description.F - this.FieldIndexes.First() + 1;
                foreach(YCVImage img in databaseimages)
                {
                    this.imageTileDic[index].ImageStackMerge.ChannelImageDic[img.Description.ChannelNumber] = img;
                }

                // Visible tiles use the current ReducedScale; the others use the last decode-level
                // key, so decodeLevelDic must be non-empty.
                if (this.ShowIndexes.Contains(index)) this.imageTileDic[index].ReducedScale = this.ReducedScale;
                else this.imageTileDic[index].ReducedScale = this.decodeLevelDic.Last().Key;
                this.imageTileDic[index].GetPixelSize();
                this.imageTileDic[index].GetBeginPixelSize();
                // Only the file path depends on IsSaveHDD; pixel sizes are always refreshed.
                if (this.IsSaveHDD)
                {
                    string dbFolder = this.Measurement.RecordingItems.ImageDatabase.SourceFolder;
                    this.imageTileDic[index].GetFilePath(dbFolder);
                }
                this.imageTileDic[index].UpdateBmpSource();
                //Update Balloon View
                RegionsViewModel regionViewModel = this.CreateRegionViewModelList(regions, zIndex, this.ViewZImageType, zSeries);
                if (regionViewModel == null)
                {
                    this.imageTileDic[index].Regions = null;
                }
                else
                {
                    //Regionが固定の場合20倍位の大きさになってしまうのでここで幅と高さをStCanvasに入れておく
                    var regionSize = regions.First();
                    this.imageTileDic[index].RegionWidth = regionSize.Width;
                    this.imageTileDic[index].RegionHeight = regionSize.Height;
                    this.imageTileDic[index].RegionScaleWidth = this.imageTileDic[index].ImageWidth / regionSize.Width;
                    this.imageTileDic[index].RegionScaleHeight = this.imageTileDic[index].ImageHeight / regionSize.Height;
                    this.imageTileDic[index].Regions = regionViewModel;
                }
        }
        public List<YCVImage> GetImagesForContrast()
        {
            // Gathers every channel image of each visible tile; ShowIndexes are 1-based, matching
            // the order in which PreDataBaseImageUpdate adds tiles.
            List<YCVImage> images = new List<YCVImage>();
            foreach (var index in ShowIndexes)
            {
                foreach (var img in this.imageTileVMs[index - 1].ImageStackMerge.ChannelImageDic.Values)
                {
                    images.Add(img);
                }
            }
            return images;
        }

        public void PostDataBaseImageUpdate()
        {
            // Rebuilds bitmaps and then scale bars from the first tile, so at least one tile must
            // exist; it then lowers IsDataBaceAcessFlag.
            foreach (ImageTileViewModel imgTileVM in imageTileVMs)
            {
                if (imgTileVM.ImageStackMerge.ChannelImageDic.Count != 0)
                {
                    imgTileVM.UpdateBmpSource();
                }
            }
            this.UpdateScaleBar(this.imageTileDic.First().Value.ImageWidth, this.imageTileDic.First().Value.ImageHeight, this.ScaleX);
            this.IsDataBaceAcessFlag = false;
        }

        /// <summary>
        /// チャンネルごとにMaxIntensityで並べた先頭の画像を返す
        /// </summary>
        /// <param name="databaseimages"></param>
        /// <returns></returns>
        public List<YCVImage> GetMaxIntensityImages(List<YCVImage> databaseimages)
        {
            // For each protocol channel in order, sorts that channel's images by MaxIntensity
            // ascending and keeps the first, i.e. the lowest; channels with no images are skipped.
            // Example: MaxIntensity 900, 300 and 600 give the image with 300.
            List<YCVImage> result = new List<YCVImage>();
            foreach (Channel channel in this.MeasurementSetting.ChannelList)
            {
                int chNumber = channel.Number;
                var chImages = databaseimages.Where(img => chNumber == img.Description.ChannelNumber);
                var ordered = chImages.OrderBy(img => img.Description.MaxIntensity);
                if (ordered.Count() == 0) continue;
                List<YCVImage> newList = ordered.ToList();
                result.Add(newList.First());
            }
            return result;
        }

        /// <summary>
        /// 平均輝度を返す
        /// </summary>
        /// <param name="databaseimages"></param>
        /// <returns></returns>
        public bool GetAverageIntensity(List<YCVImage> databaseimages, Channel ch, ref int maxIntensity, ref int minIntensity)
        {
            // Returns false and leaves both refs untouched when the channel has no images;
            // otherwise it averages and truncates. Example: MaxIntensity 100 and 151 average to
            // 125.5, giving 125.
            int chNumber = ch.Number;
            var chImages = databaseimages.Where(img => chNumber == img.Description.ChannelNumber);
            if (chImages.Count() == 0) return false;
            maxIntensity = (int)chImages.ToList().Average(img => img.Description.MaxIntensity);
            minIntensity = (int)chImages.ToList().Average(img => img.Description.MinIntensity);
            return true;
        }

        /// <summary>
        /// Public wrapper so callers can read the grid shape of any area.
        /// </summary>
        public void GetAreaRowColIndex(ref int row, ref int col, Area area)
        {
            CalcAreaRowColIndex(ref row, ref col, area);
        }

        /// <summary>
        /// Counts columns as the leading run of fields whose X strictly increases and stops at the
        /// first non-increase; rows are the field count divided by columns, truncated. Example: X
        /// values 0, 10, 20, 0, 10, 20 give 3 columns and 2 rows, and a single field gives 1 and 1.
        /// </summary>
        private void CalcAreaRowColIndex(ref int row, ref int col, Area area)
        {
            //UI上の行数、カラム数を求める
            int colindex = 1;
            for (int i = 0; i < area.Fields.Count - 1; i++)
            {
                if ((area.Fields[i + 1].X - area.Fields[i].X) <= decimal.Zero) break;
                colindex += 1;
            }
            //x座標でわればカラム
            col = colindex;
            //インデックスをカラムでわればRow
            //少数点以下切捨て
            row = area.Fields.Count / col;
        }

        /// <summary>
        /// Drops images and bitmaps but keeps the tiles themselves.
        /// </summary>
        private void ImageDataClear()
        {
            //ImageのClear
            foreach (ImageTileViewModel imgTileVM in this.imageTileVMs)
            {
                imgTileVM.ImageStackMerge.Clear();
                imgTileVM.BmpSource = null;
            }
        }

        /// <summary>
        /// Emptying imageTileDic makes the next UpdateImage recompute the whole layout.
        /// </summary>
        private void ImageControlsClear()
        {
            this.imageTileDic.Clear();
            this.imageTileVMs.Clear();
        }

        /// <summary>
        /// Clears effects, then images, then the tile collections, and writes a line to the
        /// console.
        /// </summary>
        public void AreaViewerDataClear()
        {
            System.Console.WriteLine("data Clear");
            this.EffectClear();
            this.ImageDataClear();
            this.ImageControlsClear();
        }

        /// <summary>
        /// Clears everything so the tiles are rebuilt at the new decode level on the next update.
        /// </summary>
        public void ReducedScaleChange()
        {
            this.AreaViewerDataClear();
        }

        public void Calc_ViewPoint(double horizontalOffset, double verticalOffset, double viewPortWidth, double viewportHeight)
        {
            // Converts scroll offsets and viewport size from scaled to unscaled canvas units by
            // dividing by scaleX. Example: offset 200 and width 400 at scale 2 give 100 to 300.
            this.startViewPointX = horizontalOffset / this.scaleX;
            this.startViewPointY = verticalOffset / this.scaleX;
            this.endViewPointX = (horizontalOffset + viewPortWidth) / this.scaleX;
            this.endViewPointY = (verticalOffset + viewportHeight) / this.scaleX;
        }

        public void Calc_ReducedScale()
        {
            // Does nothing without tiles. Otherwise it defaults to the coarsest key and takes the
            // first key whose target width is below the first tile's width * ScaleX * 1.5. Example
            // with {1: 1024, 4: 256} and a 128-unit tile: scale 4 gives 768, which picks 4, and
            // scale 8 gives 1536, which picks 1.
            if (this.ImageTileVMs.Count != 0)
            {
                this.ReducedScale = this.decodeLevelDic.Keys.Last();
                ImageTileViewModel tileVM = this.ImageTileVMs.First();
                foreach (KeyValuePair<int, double> item in this.decodeLevelDic)
                {
                    if (tileVM.ImageWidth * this.ScaleX * 1.5 > item.Value)
                    {
                        this.ReducedScale = item.Key;
                        break;
                    }
                }
            }
        }

        public void Reset()
        {
            // Removes overlay tools first, then all image data.
            this.ClearTool();
            this.AreaViewerDataClear();
        }

        /// <summary>
        /// 指定した領域に画像が含まれるかの判定
        /// 指定する領域はcontrolに表示される領域を入力してください。
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool IsContainImageOnControl(ImageTileViewModel item)
        {
            // Intersects the visible rectangle from Calc_ViewPoint with the tile's rectangle, both
            // in unscaled canvas units.
            Rect rect = new Rect(this.startViewPointX, this.startViewPointY, this.endViewPointX - this.startViewPointX, this.endViewPointY - this.startViewPointY);
            Rect imgrect = new Rect(item.PositionX, item.PositionY, item.ImageWidth, item.ImageHeight);
            return rect.IntersectsWith(imgrect);
        }

        #endregion "DataBase"

        #region "ToolOperation"

        /// <summary>
        /// The empty default handler lets setters above raise this without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };

        public System.Collections.ObjectModel.ObservableCollection<ScaleBarControlViewModel> ScaleBarContainer { get { return this._scaleBarContainer; } set { this._scaleBarContainer = value; } }

        private ObservableCollection<ViewerTextBoxViewModel> textBlockContainer = new ObservableCollection<ViewerTextBoxViewModel>();
        public ObservableCollection<ViewerTextBoxViewModel> TextBlockContainer { get { return this.textBlockContainer; } set { this.textBlockContainer = value; } }

        private ObservableCollection<TimeStampControlViewModel> timeStampContainer = new ObservableCollection<TimeStampControlViewModel>();
        public ObservableCollection<TimeStampControlViewModel> TimeStampContainer { get { return this.timeStampContainer; } set { this.timeStampContainer = value; } }

        public void ToolOperation(string parameter)
        {
            // Dispatches on the keys ScaleBar, TextBox, TimeStamp and Clear; any other string
            // makes the Dictionary indexer throw KeyNotFoundException.
            this.ToolOperationDic[parameter.ToString()]();
        }

        private Dictionary<string, Action> toolOperationDic;

        private Dictionary<string, Action> ToolOperationDic
        {
            get
            {
                // The table is built once, on first use.
                if (this.toolOperationDic == null)
                {
                    this.toolOperationDic = new Dictionary<string, Action>()
                {
                    {"ScaleBar", () =>{AddScaleBar();} },
                    {"TextBox", () =>{AddTextBlock();} },
                    {"TimeStamp", () =>{AddTimeStamp();} },
                    {"Clear", () =>{ClearTool();} }
                };
                }
                return this.toolOperationDic;
            }
        }

        public void AddScaleBar()
        {
            // Added only when tiles exist, sized from the first tile and the current ScaleX; in
            // the result modes MeasurementContextViewModel must be set to supply the past
            // magnification ratio.
            if (this.imageTileDic.Count != 0)
            {
                double frameWidth = this.imageTileDic.First().Value.ImageWidth;
                double frameHeight = this.imageTileDic.First().Value.ImageHeight;
                ScaleBarControlViewModel scaleVm = new ScaleBarControlViewModel(this.ImagingProtocolProvider, frameWidth, frameHeight, this.ViewerMode, this.ScaleX);
                // The Delete callback lets the overlay remove itself from ScaleBarContainer.
                scaleVm.Delete = this.DeleteScaleBar;
                if (this.ViewerMode == ViewerMode.MeasurementResult || this.ViewerMode == ViewerMode.MeasurementResultOffline) scaleVm.PastMagnificationRatio = this.MeasurementContextViewModel.CurrentMagnificationRatio;
                this.ScaleBarContainer.Add(scaleVm);
            }
        }

        public void AddTextBlock()
        {
            ViewerTextBoxViewModel vm = new ViewerTextBoxViewModel();
            // Same self-removal wiring as the scale bar.
            vm.Delete = this.DeleteTextBlock;
            this.TextBlockContainer.Add(vm);
        }

        public void AddTimeStamp()
        {
            TimeStampControlViewModel vm = new TimeStampControlViewModel();
            // Same self-removal wiring as the scale bar.
            vm.Delete = this.DeleteTimeStamp;
            this.TimeStampContainer.Add(vm);
        }

        public void ClearTool()
        {
            this.ScaleBarContainer.Clear();
            this.TextBlockContainer.Clear();
            this.TimeStampContainer.Clear();
        }

        public void UpdateScaleBar(double frameWidth, double frameHeight, double scale)
        {
            // Applies one frame size and scale to every scale bar.
            foreach (var v in this.ScaleBarContainer) v.UpdateScale(frameWidth, frameHeight, scale);
        }

        public void UpdateTimeStamp(double ts)
        {
            // Every timestamp overlay gets the same duration.
            foreach (var v in this.TimeStampContainer) v.Duration = ts;
        }

        public void DeleteScaleBar(ScaleBarControlViewModel scaleBarControlViewModel)
        {
            this.ScaleBarContainer.Remove(scaleBarControlViewModel);
        }

        public void DeleteTextBlock(ViewerTextBoxViewModel viewerTextBoxViewModel)
        {
            this.TextBlockContainer.Remove(viewerTextBoxViewModel);
        }

        public void DeleteTimeStamp(TimeStampControlViewModel timeStampControlViewModel)
        {
            this.TimeStampContainer.Remove(timeStampControlViewModel);
        }

        public void ImageMouseMove(System.Windows.Point p, ImageTileViewModel imgTileVM, double Width, double Height)
        {
            // Returns early for a tile with no images; the first channel image defines pixel size
            // and binning.
            if (this.imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.Count == 0) return;
            var imax = this.imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.First().Value.Width;
            var jmax = this.imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.First().Value.Height;
            double binning = this.imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.First().Value.Description.BinningNumber;

            // Maps the pointer from display units to image pixels. Example: a 512-pixel-wide image
            // shown 128 units wide with the pointer at 64 gives X 256.
            System.Windows.Point pt = new System.Windows.Point()
            {
                X = imax * (p.X / (Width)),
                Y = jmax * (p.Y / (Height))
            };
            foreach (Brightness brightness in this.ListBrightness)
            {
                if (this.imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.ContainsKey(brightness.ChannelNumber))
                {
                    YCVImage brightImage = this.imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic[brightness.ChannelNumber];
                    // Reads the pixel in row-major order at x + y * width; channels missing from
                    // the tile get a null value.
                    brightness.BrightnessValue = brightImage.data[(int)pt.X + (int)pt.Y * brightImage.Width];
                }
                else
                {
                    brightness.BrightnessValue = null;
                }
            }
            // Location in whole-area pixels: the fractional position times WidthBeginPixel plus
            // the tile's column offset. Example: 2048, halfway across, IndexX 2 gives 1024 + 2048
            // = 3072.
            System.Windows.Point imageViewLocation = new Point()
            {
                X = (imageTileDic[imgTileVM.Index].WidthBeginPixel * (p.X / (Width))) + (imageTileDic[imgTileVM.Index].WidthBeginPixel * (imageTileDic[imgTileVM.Index].IndexX - 1)),
                Y = (imageTileDic[imgTileVM.Index].HeightBeginPixcel * (p.Y / (Height))) + (imageTileDic[imgTileVM.Index].HeightBeginPixcel * (imageTileDic[imgTileVM.Index].IndexY - 1))
            };

            // The binning is cast to int for the event.
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg() { PosX = imageViewLocation.X, PosY = imageViewLocation.Y, BinningNumber = (int)binning });
        }

        public void ImageMouseLeave()
        {
            //Brightness
            foreach (Brightness brightness in this.ListBrightness)
            {
                brightness.BrightnessValue = null;
            }
            this.BrightnessChanged(this, EventArgs.Empty);
            //on image location
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg() { PosX = null, PosY = null });
        }

        #endregion "ToolOperation"

        #region "RegionAdjust"

        /// <summary>
        /// 領域情報のUpdate
        /// </summary>
        public void UpdateRegionDetail()
        {
            // Reapplies the region adjust settings to every tile, the same values
            // PreDataBaseImageUpdate copies when it creates a tile.
            foreach (var vm in this.imageTileVMs)
            {
                //PmtListViewModelを作成してからだから、ここで初めてShowObjectIDがVMに適用される
                vm.ShowObjectID = false;
                vm.ShowHighlightObjectID = vm.RegionAdjustViewModel.ShowObjectID;
                vm.MaxShowCount = vm.RegionAdjustViewModel.MaxShowCount;
            }
        }
        #endregion "RegionAdjust"
    }
}
