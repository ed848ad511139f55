/*
 * Serves as the view model for a whole well-plate image viewer. It lays out one ImageTileViewModel
 * per well of the imaging protocol on a fixed-width canvas, fills those tiles with channel images
 * read from the database, and picks the decode level (resolution) each tile loads.
 * UpdateWellViewerModel builds imageTileVMs and imageTileDic (keyed by well number), and the image
 * methods rely on that layout in the order PreDataBaseImageUpdate, then DataBaseImageUpdate once
 * per well, then PostDataBaseImageUpdate. The zoom ScaleX is clamped by a maximum taken from the
 * tile grid and drives both the scale-bar overlays and Calc_ReducedScale. It also hosts overlay
 * tools chosen by name and turns mouse positions over a tile into per-channel brightness readings
 * and events.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Derives from DependencyObject but raises its own PropertyChanged event, and setters name
    /// their property with a string literal, so renaming a property means updating that literal
    /// too.
    /// </summary>
    public class WellPlateViewerViewModel
        : DependencyObject, INotifyPropertyChanged
    {
        #region private change Event
        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check even
        /// when nothing has subscribed.
        /// </summary>
        public event EventHandler<MouseMoveOnImageEventArg> InfoImageMouseChanged = (sender, arg) => { return; };
        public event EventHandler BrightnessChanged = (sender, arg) => { return; };
        #endregion private change Event

        public WellPlateViewerViewModel()
        {
        }
        public ViewerMode ViewerMode { get; set; }

        #region プロバティとパブリックメソッド

        #region 仮MouseDoubleClickイベント
        /// <summary>
        /// Starts with an empty handler for the same reason, which lets every setter below call
        /// PropertyChanged directly.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = (sender, arg) => { return; };

        private bool isLock = false;
        public bool IsLock
        {
            get => this.isLock;
            set
            {
                this.isLock = value;
                PropertyChanged(this, new PropertyChangedEventArgs("IsLock"));
            }
        }

        /// <summary>
        /// index is a 1-based position in MeasurementSetting.Wells, but the tile is found by that
        /// well's Number; the result is true only when both the viewer and that tile are locked. If
        /// tiles have not been built for the well, the dictionary lookup throws.
        /// </summary>
        public bool GetLockMode(int index)
        {
            var well = MeasurementSetting.Wells[index - 1];

            var imvm = imageTileDic[well.Number];
            return IsLock && imvm.IsLock;
        }
        #endregion 仮MouseDoubleClickイベント


        #region ImageView用Property
        private double canvasWidth = 0;
        public double CanvasWidth
        {
            get => this.canvasWidth;
            set
            {
                this.canvasWidth = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CanvasWidth"));
            }
        }

        private double canvasHeight = 0;
        public double CanvasHeight
        {
            get => this.canvasHeight;
            set
            {
                this.canvasHeight = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CanvasHeight"));
            }
        }

        /// <summary>
        /// Backing value for ScaleX; Calc_ViewPoint divides by it, and the setter keeps it at 1 or
        /// more.
        /// </summary>
        private double scaleX = 1;

        /// <summary>
        /// The setter clamps the value to the range [1, maxScale], applying the lower bound first,
        /// so with no tiles (maxScale 1) any value becomes 1. For example, with a last tile at
        /// column 12, row 8, setting 75 stores 60. Once tiles exist, scale bars are resized using
        /// the first tile's frame size.
        /// </summary>
        public double ScaleX
        {
            get => this.scaleX;
            set
            {
                scaleX = value;

                if (scaleX < 1)
                {
                    scaleX = 1;
                }

                if (scaleX > maxScale)
                {
                    scaleX = maxScale;
                }

                PropertyChanged(this, new PropertyChangedEventArgs("ScaleX"));

                if(imageTileDic.Count != 0)
                    this.UpdateScaleBar(imageTileDic.First().Value.ImageWidth, imageTileDic.First().Value.ImageHeight, ScaleX);
            }
        }

        private double scaleY = 1;

        /// <summary>
        /// Clamped to the same range as ScaleX, but it does not touch the scale bars.
        /// </summary>
        public double ScaleY
        {
            get => this.scaleY;
            set
            {
                this.scaleY = value;

                if (scaleY < 1)
                {
                    scaleY = 1;
                }

                if (scaleY > maxScale)
                {
                    scaleY = maxScale;
                }

                PropertyChanged(this, new PropertyChangedEventArgs("ScaleY"));
            }
        }

        /// <summary>
        /// Five times the larger grid index (column or row) of the tile that enumerates last in
        /// imageTileDic, or 1 when there are no tiles. For example, IndexX 12 and IndexY 8 give 60.
        /// </summary>
        private double maxScale
        {
            get
            {
                if (imageTileDic.Count == 0) return 1;
                if (imageTileDic.Last().Value.IndexX > imageTileDic.Last().Value.IndexY)
                {
                    return 5 * imageTileDic.Last().Value.IndexX;
                }
                return 5 * imageTileDic.Last().Value.IndexY;
            }
        }

        /// <summary>
        /// Maps a decode divisor to the pixel width it yields. UpdateDecodeLevel adds keys in
        /// ascending order, so Last() is the coarsest level and enumeration runs from finest to
        /// coarsest.
        /// </summary>
        private Dictionary<int, double> decodeLevelDic = new Dictionary<int, double>();

        public double InfoImageMouseX { get; set; }
        public double InfoImageMouseY { get; set; } 
        public ObservableCollection<Brightness> ListBrightness { get; set; }
        public Dictionary<int, double> DecodeLevelDic
        {
            get =>decodeLevelDic;
        }

        /// <summary>
        /// These four values hold the visible rectangle in unscaled canvas units. Calc_ViewPoint
        /// writes them and IsContainImageOnControl reads them.
        /// </summary>
        private double startViewPointX = 0;
        private double startViewPointY = 0;
        private double endViewPointX = 0;
        private double endViewPointY = 0;
        #endregion

        #region ImageViewer用Property
        public Measurement Measurement
        {
            get => this.measurement;
            set => this.measurement = value;
        }
        public ImageViewerParameter ImageViewerParameter { get; set; }

        private ImagingProtocolProvider imagingProtocolProvider;
        /// <summary>
        /// Assigning a provider immediately clears tile images and recomputes the decode levels for
        /// the new protocol.
        /// </summary>
        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get => imagingProtocolProvider;
            set
            {
                imagingProtocolProvider = value;
                ChannelRegisted(null, null);
            }
        }

        public ImagingProtocol MeasurementSetting
        {
            get
            {
                //Excelから直接DB参照した際にnullとなる
                if (imagingProtocolProvider == null) return null;
                return imagingProtocolProvider.Protocol;
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }
        #endregion


        #endregion プロバティとパブリックメソッド

        #region 変数
        /// <summary>
        /// ウェルプレートの全体図の幅
        /// </summary>
        const Double WELLPLATE_WIDTH = 600.0D;
        /// <summary>
        /// Canvas height, recomputed from the plate's rows, columns and the camera aspect ratio
        /// each time a plate is laid out.
        /// </summary>
        private Double wELLPLATE_HIGHT;
        /// <summary>
        /// 親クラスで描画
        /// </summary>
        public Action<IWellHandling, double, double> DrawWellPlate;

        /// <summary>
        /// Stays null until UpdateWellViewerModel receives a container that implements
        /// IWellHandling; DataBaseImageUpdate does nothing while it is null.
        /// </summary>
        private IWellHandling wellplate;

        private Measurement measurement;
        #endregion 変数


        #region メソッド関連
        /// <summary>
        /// Tile images are cleared before the collections are emptied; in the reverse order there
        /// would be no tiles left to clear.
        /// </summary>
        public void CloseingViewerWindow()
        {
            //イメージビュアーを閉じたときの挙動
            this.WellPlateViewerDataClear();
            this.imageTileVMs.Clear();
            this.imageTileDic.Clear();
        }

        public void ChannelRegisted(Object sender, EventArgs e)
        {
            //Wellの設定変更
            this.WellPlateViewerDataClear();
            UpdateDecodeLevel();
        }

        /// <summary>
        /// Reads only the first channel's camera. For example, 2048 effective pixels with binning 2
        /// gives a width of 1024, which is above 1000, so the levels are {1:1024, 4:256, 8:128}. A
        /// width of 1000 gives only {1:1000, 4:250}. With no protocol the dictionary stays empty,
        /// and callers that use Last() on it then throw.
        /// </summary>
        public void UpdateDecodeLevel()
        {
            this.decodeLevelDic.Clear();

            if (MeasurementSetting == null) return;

            //チャンネルで利用できるdecodeレベルを計算
            double cameraWidth = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel / MeasurementSetting.ChannelList.First().CameraSetting.Binning;

            if (cameraWidth > 1000)
            {
                decodeLevelDic.Add(1, cameraWidth);
                decodeLevelDic.Add(4, cameraWidth / 4);
                decodeLevelDic.Add(8, cameraWidth / 8);
            }
            else
            {
                decodeLevelDic.Add(1, cameraWidth);
                decodeLevelDic.Add(4, cameraWidth / 4);
            }
        }

        //ユーザー選択wellの描画
        public void UpdateWellViewerModel(SampleContainer sampleContainer, EAttachmentType sampleHolderType)
        {
            // This empties tile images. For a well plate, imageTileVMs and imageTileDic are then
            // emptied and rebuilt below.
            this.WellPlateViewerDataClear();

            // Only well-handling containers produce tiles. For any other container, the tile
            // images are cleared and the existing tiles are left in place.
            if (sampleContainer is IWellHandling)
            {
                //文字用マージン
                double margin = 25;

                this.WellPlate = sampleContainer as IWellHandling;

                double cameraWidth = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
                double cameraHeight = MeasurementSetting.ChannelList.First().CameraSetting.Camera.EffectiveVerticalPixels_pixel;

                // Worked example: the usable width is 600 - 37.5 = 562.5. With 12 columns each
                // cell is 46.875 wide; a 2048x1536 camera (ratio 0.75) makes each cell 35.156
                // high; 8 rows then give 281.25, plus the 25 margin, for a height of 306.25.
                this.wELLPLATE_HIGHT = (WELLPLATE_WIDTH - margin * 1.5) / this.wellplate.ColumnCount * (cameraHeight / cameraWidth) * this.wellplate.RowCount + margin;
                this.CanvasWidth = WELLPLATE_WIDTH;
                this.CanvasHeight = (double)this.wELLPLATE_HIGHT;

                var wellwidth = (WELLPLATE_WIDTH - margin * 1.5) / wellplate.ColumnCount;
                var wellHeght = wellwidth * cameraHeight / cameraWidth;

                // Tiles are rebuilt from scratch so that imageTileVMs and imageTileDic hold the
                // same objects, in MeasurementSetting.Wells order.
                this.imageTileVMs.Clear();
                this.imageTileDic.Clear();

                foreach (var well in MeasurementSetting.Wells)
                {
                    var imvm = new ImageTileViewModel();
                    this.imageTileVMs.Add(imvm);
                    imageTileDic[well.Number] = imvm;
                    imvm.Index = well.Number;
                    imvm.Channels = this.MeasurementSetting.ChannelList;
                    imvm.IndexX = well.Column;
                    imvm.IndexY = well.Row;
                    // Each tile is 2 units smaller than its cell, which leaves a gap between
                    // wells. Positions treat Column and Row as 1-based and are offset by the
                    // margin to leave room for labels.
                    imvm.ImageWidth = wellwidth - 2;
                    imvm.ImageHeight = wellHeght - 2;

                    imvm.PositionX = (well.Column - 1) * wellwidth + margin;
                    imvm.PositionY = (well.Row - 1) * wellHeght + margin;
                }
                // DrawWellPlate must be assigned by the owner before this runs, because it is
                // invoked without a check.
                this.DrawWellPlate(this.wellplate, wellwidth, wellHeght);
            }
        }

        public IWellHandling WellPlate
        {
            get
            {
                return this.wellplate;
            } 
            set => this.wellplate = value;
        }
        #endregion

        #region ImageTile関連
        private ObservableCollection<ImageTileViewModel> imageTileVMs = new ObservableCollection<ImageTileViewModel>();
        public ObservableCollection<ImageTileViewModel> ImageTileVMs
        {
            get=>imageTileVMs;
            set=>imageTileVMs=value;
        }
        #endregion
        /// <summary>
        /// Holds the same tile objects as imageTileVMs, keyed by well Number; most lookups in this
        /// class go through it.
        /// </summary>
        private Dictionary<int, ImageTileViewModel> imageTileDic = new Dictionary<int, ImageTileViewModel>();
        #region 撮影画像更新関連
       /// <summary>
       /// Redraws only tiles that currently hold channel images; empty tiles are left unchanged.
       /// </summary>
       public void UpdateImageByChannel()
        {
            foreach (var item in imageTileDic)
                if (item.Value.ImageStackMerge.ChannelImageDic.Count != 0)
                    item.Value.UpdateBmpSource();
        }

        public int ReducedScale { get; set; }

        private List<int> tmpshowIndexes = new List<int>();
        /// <summary>
        /// Holds the wells that get the current ReducedScale; the Calc_ShowIndexes delegate fills
        /// it. DataBaseImageUpdate compares entries with well numbers, while GetImagesForContrast
        /// treats them as 1-based positions in ImageTileVMs.
        /// </summary>
        public List<int> ShowIndexes = new List<int>();

        /// <summary>
        /// Must be assigned before PreDataBaseImageUpdate, which calls it without a check.
        /// </summary>
        public Action Calc_ShowIndexes {get;set;}
        private bool isOneWellChangeAccess;
        public bool IsOneWellChangeAccess
        {
            get=>isOneWellChangeAccess;
            set=>isOneWellChangeAccess=value;
        }

        /// <summary>
        /// For a plate-wide read, every tile's image stack is emptied first, and tile locks are
        /// released unless the viewer itself is locked. For a single-well read, other tiles keep
        /// their images, because DataBaseImageUpdate then clears only the target well.
        /// </summary>
        public void PreDataBaseImageUpdate()
        {
            //全Wellの一斉アクセスの場合
            if (!IsOneWellChangeAccess)
            {
                foreach (var vm in imageTileVMs)
                {
                    vm.ImageStackMerge.Clear();
                    if (!IsLock)
                        vm.IsLock = false;//解除
                }
            }

            Calc_ShowIndexes();
        }
        public ViewerViewModel ViewerViewModel { get; set; }
        /// <summary>
        /// Every image in one call is treated as belonging to the well matched by the first image's
        /// row and column. An empty list instead blanks the well at position currentJOBNumber
        /// (1-based) among EnabledWells.
        /// </summary>
        public void DataBaseImageUpdate(List<YCVImage> databaseimages,int currentJOBNumber)
        {
            if (wellplate == null || databaseimages == null) return;

            if (databaseimages == null || databaseimages.Count == 0)
            {
                //Well番号
                var wellNumber = this.MeasurementSetting.EnabledWells[currentJOBNumber - 1].Number;
                //まだ撮影してない箇所は描画を解除
                if (imageTileDic.ContainsKey(wellNumber))
                    this.imageTileDic[wellNumber].BmpSource = null;
                return;
            }

            var fontScale = GetFontScale(this.wellplate.WellCount);

            var ycv = databaseimages.First();
            int wellIndex = MeasurementSetting.Wells.SingleOrDefault(w => w.Row == ycv.Description.RowIndex && w.Column == ycv.Description.ColumnIndex).Number;

            #region ウェルを指定アクセス時はクリアーを行う
            // In single-well mode, the target well's stack and bitmap are reset before the new
            // channels are added.
            if (IsOneWellChangeAccess)
            {
                imageTileDic[wellIndex].ImageStackMerge.Clear();
                imageTileDic[wellIndex].BmpSource = null;
            }
            #endregion

            #region チャンネル追加
            // Channels are keyed by channel number, so a repeated channel replaces the earlier
            // image instead of adding a second one.
            for (int i = 0; i < databaseimages.Count; i++)
            {
                var channelNumber = databaseimages[i].Description.ChannelNumber;
                //同じChannelが上書き
                imageTileDic[wellIndex].ImageStackMerge.ChannelImageDic[channelNumber] = databaseimages[i];
            }
            #endregion

            var tmp = imageTileDic[wellIndex];
            //最高画質で撮影したWell以外は低解像度画像を読み込む
            if (this.ShowIndexes.Contains(wellIndex))
            {
                imageTileDic[wellIndex].ReducedScale = ReducedScale;
            }
            else
            {
                imageTileDic[wellIndex].ReducedScale = decodeLevelDic.Last().Key;
            }

            tmp.W = wellIndex;
            tmp.T = ViewerViewModel.T_Current;
            tmp.F = ycv.Description.F;

            // For MIP or SUM views the tile takes the viewer's current Z; for a single slice it
            // takes the Z recorded on the image.
            if(ViewerViewModel.ViewZImageType != ZImageType.Slice)
                tmp.Z = ViewerViewModel.Z_Current;
            else
                tmp.Z = ycv.Description.Z;

            tmp.F_Max = ViewerViewModel.F_Max;
            tmp.Z_Max = ViewerViewModel.Z_Max;

            tmp.ViewZImageType = ViewerViewModel.ViewZImageType;

            tmp.FontScale = fontScale;

            #region 画像再描画
            // Redraw order: pixel sizes first, then the file path under the database source
            // folder, then the bitmap.
            if (imageTileDic[wellIndex].ImageStackMerge.ChannelImageDic.Count != 0)
            {
                tmp.GetPixelSize();
                tmp.GetBeginPixelSize();

                string sourceFolder = this.measurement.RecordingItems.ImageDatabase.SourceFolder;

                tmp.GetFilePath(sourceFolder);
                tmp.UpdateBmpSource();
            }
            #endregion

        }
        /// <summary>
        /// Collects every channel image of the wells listed in ShowIndexes, treating each entry as
        /// a 1-based position in ImageTileVMs.
        /// </summary>
        public List<YCVImage> GetImagesForContrast()
        {
            List<YCVImage> list = new List<YCVImage>();
            foreach (var item in ShowIndexes)
            {
                foreach (var item1 in imageTileVMs[item - 1].ImageStackMerge.ChannelImageDic.Values)
                {
                    list.Add(item1);
                }
            }
            return list;
        }
        public void PostDataBaseImageUpdate()
        {
            // Needs at least one tile, because First() throws on an empty dictionary. Clearing the
            // flag makes the next read plate-wide again.
            UpdateScaleBar(imageTileDic.First().Value.ImageWidth, imageTileDic.First().Value.ImageHeight, ScaleX);
            IsOneWellChangeAccess = false;
        }

        /// <summary>
        /// Sets the label size by plate format; any well count other than 384, 96 or 24 gets 0.9.
        /// </summary>
        private double GetFontScale(int wellCount)
        {
            if (wellCount == 384)
                return 0.08;
            if (wellCount == 96)
                return 0.2;
            if (wellCount == 24)
                return 0.4;
            return 0.9;
        }

        //#115 描画状況に関わらず一枚だけ読み込む処理を追加(DataBaseAccessOneWellImageUpdate)
        public void DataBaseAccessOneWellImageUpdate(ImageTileViewModel vm)
        {
            // The flag is set before the read so that DataBaseImageUpdate clears and refills only
            // this well. The cursor copies the tile's well, time, field and Z, and the viewer's
            // MIP/SUM mode.
            IsOneWellChangeAccess = true;
            var c = new ImageCursor();
            c.WellIndex = MeasurementSetting.GetWellIndex(vm.W);
            c.TimePointIndex = vm.T;
            c.FieldIndex = vm.F;
            //コントラスト調整ウィンドウから変更があった場合に表示する。
            c.Zindex = vm.Z;
            c.ZMax = vm.Z_Max;

            c.Mip = ViewerViewModel.ViewZImageType == ZImageType.MIP;
            c.Sum = ViewerViewModel.ViewZImageType == ZImageType.SUM;

            c.IsPreviewMode = false;

            ViewerViewModel.DataBaseAccessThreadBase(c);
        }

        /// <summary>
        /// index is a 1-based position in MeasurementSetting.Wells. The time point is always set;
        /// well, field, Z and projection are filled only for an enabled well, with field and Z
        /// copied from that well's tile.
        /// </summary>
        public ImageCursor MakeCursorAtLock(int index,ZImageType imageType)
        {
            ImageCursor cursor = new ImageCursor();

            cursor.TimePointIndex = ViewerViewModel.T_Current;

            var well = MeasurementSetting.Wells[index - 1];
            var imvm = this.imageTileDic[well.Number];

            if (well != null && well.IsEnabled)
            {
                cursor.WellIndex = MeasurementSetting.GetWellIndex(index);
                //コピー元Wellで変更したコントラスト調整ウィンドウの値を適用
                cursor.FieldIndex = imvm.F;
                cursor.Zindex = imvm.Z;

                cursor.ZMax = imvm.Z_Max;

                cursor.Mip = imageType == ZImageType.MIP;
                cursor.Sum = imageType == ZImageType.SUM;

                cursor.IsPreviewMode = false;
            }
            return cursor;
        }

        /// <summary>
        /// Keeps the tiles but drops their images. Tile locks are reset only when the viewer itself
        /// is not locked.
        /// </summary>
        public void WellPlateViewerDataClear()
        {
            foreach (var vm in imageTileVMs)
            {
                //万が一のエラー回避
                vm.ImageStackMerge.Clear();
                vm.BmpSource = null;
                if (!IsLock)
                    vm.IsLock = false;//解除
            }
        }

        #endregion

        //現在画面表示している領域の計算(イベントハンドルで利用）
        public void Calc_ViewPoint(double horizontalOffset, double verticalOffset, double viewPortWidth, double viewportHeight)
        {
            //全体Viewerの座標変換を実施(CU対応）
            this.startViewPointX = horizontalOffset / scaleX;
            // Both axes are divided by scaleX to return to canvas units. For example, offset 300
            // with a viewport of 600 at scale 2 gives a range of 150 to 450.
            this.startViewPointY = verticalOffset / scaleX;
            this.endViewPointX = (horizontalOffset + viewPortWidth) / scaleX;
            this.endViewPointY = (verticalOffset + viewportHeight) / scaleX;
        }

        //読み込むデコードレベルを計算
        public void Calc_ReducedScale()
        {
            // Starts from the coarsest level and scans levels from finest to coarsest, choosing
            // the first whose width is smaller than 1.5 times the displayed tile width. For
            // example, with {1:1024, 4:256, 8:128}, tile width 45 and scale 4, the target is 270,
            // so 4 is chosen; at scale 1 the target is 67.5, so it stays 8.
            if (ImageTileVMs.Count != 0)
            {
                this.ReducedScale = decodeLevelDic.Last().Key;

                var imvm = ImageTileVMs.First();
                foreach (var item in decodeLevelDic)
                {
                    if (imvm.ImageWidth * this.ScaleX * 1.5 > item.Value)
                    {
                        ReducedScale = item.Key;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A tile counts as visible when its canvas rectangle intersects the last rectangle
        /// computed by Calc_ViewPoint.
        /// </summary>
        private bool IsContainImageOnControl(ImageTileViewModel item)
        {
            var viewrect = new Rect(this.startViewPointX, this.startViewPointY, this.endViewPointX - this.startViewPointX, this.endViewPointY - this.startViewPointY);
            var imagerect = new Rect(item.PositionX, item.PositionY, item.ImageWidth, item.ImageHeight);

            return viewrect.IntersectsWith(imagerect);
        }

        //#118対応(Reset処理)
        public void Reset()
        {            
            // Removes overlays first, then tile images; the tiles themselves remain.
            this.ClearTool();
            this.WellPlateViewerDataClear();
        }

        private ObservableCollection<ScaleBarControlViewModel> _scaleBarContainer = new ObservableCollection<ScaleBarControlViewModel>();
        public ObservableCollection<ScaleBarControlViewModel> ScaleBarContainer
        {
            get=>_scaleBarContainer;
            set=>_scaleBarContainer=value;
        }

        private ObservableCollection<ViewerTextBoxViewModel> textBlockContainer = new ObservableCollection<ViewerTextBoxViewModel>();
        public ObservableCollection<ViewerTextBoxViewModel> TextBlockContainer
        {
            get=>textBlockContainer;
            set=>textBlockContainer=value;
        }

        private ObservableCollection<TimeStampControlViewModel> timeStampContainer = new ObservableCollection<TimeStampControlViewModel>();
        public ObservableCollection<TimeStampControlViewModel> TimeStampContainer
        {
            get=>timeStampContainer;
            set=>timeStampContainer=value;
        }

        public void ToolOperation(string parameter)
        {
            // Accepted names are ScaleBar, TextBox, TimeStamp and Clear; any other string makes
            // the dictionary lookup throw.
            ToolOperationDic[parameter.ToString()].Invoke();
        }

        private Dictionary<string, Action> toolOperationDic;
        private Dictionary<string, Action> ToolOperationDic
        {
            get
            {
                // The table is built on first use and reused afterward.
                if (toolOperationDic == null)
                {
                    toolOperationDic = new Dictionary<string, Action>() {
                        {"ScaleBar",() => AddScaleBar() },
                        {"TextBox",() => AddTextBlock() },
                        {"TimeStamp",() => AddTimeStamp() },
                        {"Clear",() => ClearTool() }
                    };
                }
                return toolOperationDic;
            }
        }
        public void AddScaleBar()
        {
            // A scale bar needs a tile's frame size, so nothing is added before tiles exist. In
            // the measurement-result modes MeasurementContextViewModel must be set, because its
            // magnification is read.
            if (imageTileDic.Count != 0)
            {
                //仮 でscalebarにCHを与えている
                var frameWidth = imageTileDic.First().Value.ImageWidth;
                var frameHeight = imageTileDic.First().Value.ImageHeight;

                ScaleBarControlViewModel scaleBarControlViewModel = new ScaleBarControlViewModel(this.ImagingProtocolProvider, frameWidth, frameHeight, this.ViewerMode, this.ScaleX);
                // Each overlay gets a Delete callback so it can remove itself from its container;
                // the same pattern is used for text boxes and time stamps.
                scaleBarControlViewModel.Delete = (this.DeleteScaleBar);

                if (ViewerMode == ViewerMode.MeasurementResult || ViewerMode == ViewerMode.MeasurementResultOffline)
                    scaleBarControlViewModel.PastMagnificationRatio = MeasurementContextViewModel.CurrentMagnificationRatio;

                ScaleBarContainer.Add(scaleBarControlViewModel);
            }
        }
        public void AddTextBlock()
        {
            ViewerTextBoxViewModel viewerTextBoxViewModel = new ViewerTextBoxViewModel();
            viewerTextBoxViewModel.Delete = (this.DeleteTextBlock);
            TextBlockContainer.Add(viewerTextBoxViewModel);
        }

        public void AddTimeStamp()
        {
            TimeStampControlViewModel timeStampControlViewModel = new TimeStampControlViewModel();
            timeStampControlViewModel.Delete = (this.DeleteTimeStamp);
            TimeStampContainer.Add(timeStampControlViewModel);
        }

        public void ClearTool()
        {
            ScaleBarContainer.Clear();
            TextBlockContainer.Clear();
            TimeStampContainer.Clear();
        }

        /// <summary>
        /// Pushes a new frame size and zoom to every scale bar; ScaleX and PostDataBaseImageUpdate
        /// call it with the first tile's size.
        /// </summary>
        public void UpdateScaleBar(double frameWidth, double frameHeight, double scale)
        {
            foreach (ScaleBarControlViewModel viewModel in ScaleBarContainer)
            {
                viewModel.UpdateScale(frameWidth, frameHeight, scale);
            }
        }

        /// <summary>
        /// Gives every time-stamp overlay the same duration.
        /// </summary>
        public void UpdateTimeStamp(double ts)
        {
            foreach (TimeStampControlViewModel viewModel in TimeStampContainer)
            {
                viewModel.Duration = ts;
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
        /// p is in the tile control's coordinates, with size Width by Height, and is mapped
        /// proportionally into the first channel image. For example, a 1024-wide image in a
        /// 256-wide control maps p.X 100 to 400. Points outside the image return before any
        /// brightness is changed.
        /// </summary>
        public void ImageMouseMove(Point p, ImageTileViewModel imgTileVM, double Width, double Height)
        {
            if (imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.Count == 0) return;

            double imgWidth = imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.First().Value.Width;
            double imgHeight = imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.First().Value.Height;
            double binningNumber = imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.First().Value.Description.BinningNumber;

            Point imgPos = new Point()
            {
                X = imgWidth * (p.X / Width),
                Y = imgHeight * (p.Y / Height),
            };

            if ((int)imgPos.X < 0 || (int)imgPos.X >= imgWidth) return;
            if ((int)imgPos.Y < 0 || (int)imgPos.Y >= imgHeight) return;

            foreach (var item in ListBrightness)
            {
                if (imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic.ContainsKey(item.ChannelNumber))
                {
                    YCVImage image = imageTileDic[imgTileVM.Index].ImageStackMerge.ChannelImageDic[item.ChannelNumber];
                    // Pixels are read row by row using each channel's own Width; for example, x
                    // 400 and y 10 in a 1024-wide image give index 10640. Channels not loaded for
                    // this well show null.
                    item.BrightnessValue = image.data[(int)imgPos.X + (int)imgPos.Y * image.Width];
                }
                else
                {
                    item.BrightnessValue = null;
                }
            }

            Point ImagePoxOnView = new Point()
            {
                X = imageTileDic[imgTileVM.Index].WidthBeginPixel * (p.X / Width),
                Y = imageTileDic[imgTileVM.Index].HeightBeginPixcel * (p.Y / Height),
            };

            // The reported position uses the tile's WidthBeginPixel and HeightBeginPixcel scales
            // rather than the loaded image size, and it is passed along with the binning of the
            // first channel image.
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg() { PosX = ImagePoxOnView.X, PosY = ImagePoxOnView.Y, BinningNumber = (int)binningNumber });
        }

        /// <summary>
        /// Clears every brightness reading, then raises both events, with a null position meaning
        /// the pointer is off the image.
        /// </summary>
        public void ImageMouseLeave()
        {
            foreach (var item in ListBrightness)
            {
                item.BrightnessValue = null;
            }
            BrightnessChanged(this, EventArgs.Empty);
            InfoImageMouseChanged(this, new MouseMoveOnImageEventArg() { PosX = null, PosY = null });
        }
    }
}
