/*
 * Serves as the view model for a multi-channel image viewer. It keeps a fixed pool of per-channel
 * tile view models, decides which tiles are visible and what each one shows, and lays the visible
 * tiles out in a grid. Images arrive in one of two ways: from live preview frames
 * (LiveImageUpdate, then UpdateImage on the dispatcher thread), or from database loads
 * (PreDataBaseImageUpdate, DataBaseImageUpdate, then PostDataBaseImageUpdate). In both cases they
 * are stored in each tile's ColorImageStack before the tile redraws its bitmap. ChannlTileChanged
 * rebuilds tile visibility and captions from the imaging protocol, and GridSizeChanged then picks
 * the row/column pattern that gives the largest tiles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using System.Threading;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The ChannelViewerViewmodel class
    /// </summary>
    public class ChannelViewerViewModel : DependencyObject, INotifyPropertyChanged
    {
        #region field
        /// <summary>
        /// InfoImageMouseを変更したときに実行するイベント
        /// </summary>
        public event EventHandler<MouseMoveOnImageEventArg> InfoImageMouseChanged
            = (sender, arg) => { };


        /// <summary>
        /// 画像データに取得した輝度情報を更新するイベント
        /// </summary>
        public event EventHandler BrightnessChanged = (sender, arg) => { };

        #region GridSize用フィールド

        /// <summary>
        /// Last size returned by GetGridSize; it is refreshed right before each GridSizeChanged
        /// call made from this class.
        /// </summary>
        Size gridSize;

        double canvasWidth;
        double canvasHeight;

        Orientation orientation;

        /// <summary>
        /// Selects which plane UpdateImage takes from each channel stack: the slice at the cursor's
        /// Z, the MIP image or the SUM image. Any other value leaves every tile without an image.
        /// </summary>
        ZImageType viewZImageType;

        /// <summary>
        /// Visible tiles in display order. It starts with every pooled tile, and ChannlTileChanged
        /// rebuilds it to hold only tiles with IsVisibility set. Calc_GridSize indexes it by
        /// position to place the tiles.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<ChannelImageViewModel> channelImageViewmodels
            = new System.Collections.ObjectModel.ObservableCollection<ChannelImageViewModel>(); 
        #endregion
        /// <summary>
        /// Pool of every tile, keyed by slot. Keys 0 and -1 are the merged slots for the two
        /// methods in mergeMethodTypeDic, and keys 1 to 10 are per-channel slots whose key equals
        /// the channel number. Image updates index this directly by channel number, so a channel
        /// number outside these keys raises KeyNotFoundException.
        /// </summary>
        public Dictionary<int,ChannelImageViewModel> channelImageViewmodelDic = new Dictionary<int, ChannelImageViewModel>();


        // モードにて処理を分岐する用
        Dictionary<MethodType, int> mergeMethodTypeDic = new Dictionary<MethodType, int> { { MethodType.BrightField, 0 }, { MethodType.ConfocalFluorescence, -1 } };
        #region ScaleBarData
        /// <summary>
        /// 輝度情報リスト
        /// </summary>
        public ObservableCollection<Brightness> ListBrightness { get; set; }
        /// <summary>
        /// Overlay view models. Each one gets a Delete callback that removes it from its own
        /// container.
        /// </summary>
        private ObservableCollection<ScaleBarControlViewModel> _scaleBarContainer = new ObservableCollection<ScaleBarControlViewModel>();
        private ObservableCollection<ViewerTextBoxViewModel> textBlockContainer = new ObservableCollection<ViewerTextBoxViewModel>();
        private ObservableCollection<TimeStampControlViewModel> timeStampContainer = new ObservableCollection<TimeStampControlViewModel>();

        /// <summary>
        /// Filled lazily by ToolOperationDic; maps a tool command string to the overlay action it
        /// runs.
        /// </summary>
        private Dictionary<string, Action> toolOperationDic;
        #endregion
        #endregion //field

        #region constructor
        /// <summary>
        /// Creates the two merged slots first, from mergeMethodTypeDic's values 0 and -1, then one
        /// slot per channel from 1 to 10. The pool therefore starts with twelve tiles, and all of
        /// them sit in the visible collection until the first ChannlTileChanged.
        /// </summary>
        public ChannelViewerViewModel()
        {
            // CHの準備
            foreach (var item in mergeMethodTypeDic)
            {
                ChannelImageViewModel viewModel = new ChannelImageViewModel();
                channelImageViewmodelDic[item.Value] = viewModel;
                this.channelImageViewmodels.Add(viewModel);
            }
            //最大使用CH数にて、ViewModelを作成
            for (int i = 1; i < 10 + 1; i++)
            {
                ChannelImageViewModel viewModel = new ChannelImageViewModel();
                channelImageViewmodelDic[i] = viewModel;
                this.channelImageViewmodels.Add(viewModel);
            }
        }
        #endregion //constructor

        #region event
        /// <summary>
        /// PropertyChangedイベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };
        #endregion //event

        #region property
        //ViewerMode
        public ViewerMode ViewerMode { get; set; }
        //グリッドサイズ取得用
        public Func<Size> GetGridSize { get; set; }
        //エフェクトシクリアメソッド
        public Action EffectClear { get; set; }

        /// <summary>
        /// Reduced scale倍率
        /// </summary>
        double reducedScale = 2;
        /// <summary>
        /// Divisor applied to the camera's effective pixel counts when ChannlTileChanged and
        /// ReducedScaleChange size tiles. With the default of 2, a 2048-pixel sensor width gives a
        /// 1024-wide tile.
        /// </summary>
        public double ReducedScale
        {
            get { return reducedScale; }
            set { reducedScale = value; }
        }

        /// <summary>
        /// カラー表示するかを判断するBool変数(CH別かInfo画像かの判断)
        /// </summary>
        bool isEachChannel = true;
        public bool IsEachChannel
        {
            get { return isEachChannel; }
            // Switching mode rebuilds the visible tiles, recomputes the grid and then asks
            // ViewerViewModel to reload from the database, because images are stored under
            // different slots in each mode. GetGridSize and ViewerViewModel must be set before the
            // value changes; assigning the current value does nothing.
            set
            {
                if (value != IsEachChannel)
                {
                    isEachChannel = value;
                    this.ChannlTileChanged();
                    this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsEachChannel)));
                    this.gridSize = GetGridSize();
                    GridSizeChanged(gridSize.Width, gridSize.Height);
                    ViewerViewModel.DataBaseAccess();
                }
            }
        }

        /// <summary>
        /// ViewerViewModel
        /// </summary>
        public ViewerViewModel ViewerViewModel { get; set; }

        /// <summary>
        /// 蛍光共焦点混在表示用のBoolと反映用のイベント
        /// </summary>
        bool isConfocalBright;
        public bool IsConfocalBright
        {
            get
            {
                return isConfocalBright;
            }
            set
            {
                // This flag is read only inside ChannlTileChanged, so a new value takes effect on
                // the next tile rebuild (for example when IsEachChannel or ImagingProtocolProvider
                // changes), not at assignment.
                this.isConfocalBright = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsConfocalBright)));
            }
        }

        bool isShowCaption = true;
        public bool IsShowCaption
        {
            get
            {
                return isShowCaption;
            }
            set
            {
                isShowCaption = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsShowCaption)));
            }
        }

        bool isShowLine = true;
        public bool IsShowLine
        {
            get
            {
                return isShowLine;
            }
            set
            {
                isShowLine = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsShowLine)));
            }
        }

        bool isGray = true;
        public bool IsGray
        {
            get
            {
                return isGray;
            }
            set
            {
                isGray = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsGray)));
            }
        }

        /// <summary>
        /// キャンバス幅
        /// </summary>
        public double CanvasWidth
        {
            get { return canvasWidth; }
            set { canvasWidth = value; }
        }
        /// <summary>
        /// キャンバス高さ
        /// </summary>
        public double CanvasHeight
        {
            get { return canvasHeight; }
            set { canvasHeight = value; }
        }

        //2025/07/09 輝度情報マウス
        public double InfoImageMouseX { get; set; }
        public double InfoImageMouseY { get; set; }

        //2025/07/16 Fovスクロールバー
        /// <summary>
        /// 視野位置表示コントロール方向情報
        /// </summary>
        public Orientation Orientation
        {
            get { return this.orientation; }
            set
            {
                this.orientation = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(Orientation)));
            }
        }

        //2025/07/30 画像表示インターフェース　フェーズ1
        public ZImageType ViewZImageType
        {
            get
            {
                return viewZImageType;
            }
            set
            {
                viewZImageType = value;
            }
        }

        /// <summary>
        /// 結果イメージの測定プロトコル
        /// </summary>
        ImagingProtocolProvider imagingProtocolProvider;
        public ImagingProtocolProvider ImagingProtocolProvider 
        {
            get
            {
                return imagingProtocolProvider;
            }
            set
            {
                // Assigning a provider immediately rebuilds tile visibility and captions for its
                // protocol. Assigning null leaves the tiles as they are, because ChannlTileChanged
                // returns at once.
                imagingProtocolProvider = value;
                ChannelRegisted(null,null);
            }
        }

        /// <summary>
        /// 結果イメージの顕微鏡設定
        /// </summary>
        public ImagingProtocol MeasurementSetting
        {
            get
            {
                // Null while no provider is set. The image-update methods below read ChannelList
                // through this property directly, so they need a provider with a protocol first.
                if (imagingProtocolProvider == null)
                {
                    return null;
                }
                return imagingProtocolProvider.Protocol;
            }
        }

        MeasurementViewModel measurementViewModel;
        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return measurementViewModel;
            }
            set
            {
                // Subscribes to status changes of the assigned instance; CloseingViewerWindow
                // removes that subscription.
                measurementViewModel = value;
                measurementViewModel.MeasurementStatusChanged += measurementViewModel_MeasurementStatusChanged;
            }
        }

        void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            // Only the switch into Recording is handled. Existing scale bars are resized to the
            // first pooled slot's size and scale, then every slot's image data and bitmap are
            // emptied. Other statuses are ignored.
            if (measurementViewModel.MeasurementStatus == EMeasurementStatus.Recording)
            {
                // スケールバーの表示修正
                if (channelImageViewmodelDic.Count != 0)
                {
                    //2025/05/17 UpdateScaleBarのi番目をFirstに変更
                    UpdateScaleBar(this.channelImageViewmodelDic.First().Value.ImageWidth, this.channelImageViewmodelDic.First().Value.ImageHeight, this.channelImageViewmodelDic.First().Value.ScaleX);
                }

                ChannelViewerDicDataClear();
            }
        }

        public ImageViewerParameter ImageViewerParameter { get; set; }

        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }
        #endregion

        #region public method
        /// <summary>
        /// チャンネル情報が入れ替わった時にCHViewerDIcのCH番号を再振分する
        /// </summary>
        /// <param name="sender">event引数1</param>
        /// <param name="e">event引数2</param>
        public void ChannelRegisted(object sender, EventArgs e)
        {
            // Both event arguments are ignored, so this works as an event handler or as a direct
            // call, as in the ImagingProtocolProvider setter, which passes nulls.
            this.ChannlTileChanged();
        }

        /// <summary>
        /// CHの配置ポジション情報をmodel変数から更新する
        /// </summary>
        private void ChannlTileChanged()
        {
            // Without a provider the camera size cannot be read, so nothing is reset.
            if (imagingProtocolProvider == null)
            {
                return;
            }
            // First hides and resets every pooled slot, sized as the camera's effective pixels
            // divided by ReducedScale (a 2048 x 1536 sensor at scale 2 gives 1024 x 768). Only
            // slots re-enabled below end up visible.
            foreach (ChannelImageViewModel view in channelImageViewmodelDic.Values)
            {
                view.IsVisibility = false;
                view.PositionX = 0;
                view.PositionY = 0;
                view.IsEachChannel = this.IsEachChannel;
                view.ImageWidth = (int)(ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel / ReducedScale);
                view.ImageHeight = (int)(ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel / ReducedScale);
                view.Caption = "";
                view.ChNumber = null;
            }
            if (MeasurementSetting == null)
            {
                return;
            }

            // Per-channel mode: each protocol channel maps to the slot equal to its number.
            // Visibility follows the channel's view setting, and the caption is "Ch" plus the
            // number, e.g. "Ch3". If neither this nor the merged branch runs, every slot stays
            // hidden.
            if (isEachChannel)
            {
                foreach (var channel in MeasurementSetting.ChannelList)
                {
                    channelImageViewmodelDic[channel.Number].IsVisibility = channel.ViewSetting.IsVisible;
                    channelImageViewmodelDic[channel.Number].ChNumber = channel.Number;
                    channelImageViewmodelDic[channel.Number].Caption = "Ch" + channel.Number;
                }
            }
            else if (isConfocalBright)
            {
                // Merged mode groups channels by method and handles the groups in enum order. All
                // channels of a method listed in mergeMethodTypeDic share that method's slot (0 or
                // -1), which is captioned with the method name. Any other method keeps one
                // always-visible slot per channel, captioned with the method name, an optional
                // "(Confocal Path)" marker and the number, e.g. method name followed by " Ch4".
                // ChNumber stays null on every slot in this mode.
                var measurementMethodGrouping = MeasurementSetting.ChannelList.GroupBy(ch => ch.Method);
                foreach (var methodGrouping in measurementMethodGrouping.OrderBy(grouping => (int)grouping.Key))
                {
                    if (mergeMethodTypeDic.ContainsKey(methodGrouping.Key))
                    {
                        var methodKey = mergeMethodTypeDic[methodGrouping.Key];
                        channelImageViewmodelDic[methodKey].IsVisibility = true;
                        channelImageViewmodelDic[methodKey].Caption = methodGrouping.Key.ToString();
                    }
                    else
                    {
                        foreach (var channel in methodGrouping)
                        {
                            channelImageViewmodelDic[channel.Number].IsVisibility = true;
                            string addString = channel.IsConfocalPathWithLampMethod() ? "(Confocal Path)" : "";
                            channelImageViewmodelDic[channel.Number].Caption = channel.Method.ToString() + String.Format("{0} Ch{1}", addString, channel.Number);
                        }
                    }
                }
            }

            // IsVisibilityを反映した、表示CH数分作成する
            this.EffectClear();
            // EffectClear must be set before this runs. The visible collection is cleared and
            // refilled in place, so anything bound to it sees the change through its
            // notifications.
            this.ChannelImageViewmodels.Clear();
            foreach (ChannelImageViewModel viewModel in this.channelImageViewmodelDic.Values.Where(item => item.IsVisibility).ToList())
            {
                this.ChannelImageViewmodels.Add(viewModel);
            }

            // The grid is laid out again only when a size source is attached. With an empty
            // visible collection, GridSizeChanged returns early.
            if (this.GetGridSize != null)
            {
                this.gridSize = GetGridSize();
                GridSizeChanged(gridSize.Width, gridSize.Height);
            }
        }

        MeasurementPrevirewData measurementPrevirewData;
        public MeasurementPrevirewData MeasurementPrevirewData
        {
            get
            {
                return this.measurementPrevirewData;
            }
            set
            {
                // Subscribes to the preview data's stack-cleared event so that every slot is
                // blanked when the stacks are cleared; CloseingViewerWindow unsubscribes.
                this.measurementPrevirewData = value;
                this.measurementPrevirewData.ChannelImageStacksCleared += new EventHandler(measurementPrevirewData_ChannelImageStacksCleared);
            }
        }

        void measurementPrevirewData_ChannelImageStacksCleared(object sender, EventArgs e)
        {
            this.ChannelViewerDicDataClear();
        }

        /// <summary>
        /// プレビュー撮影中のFrameイベントで画像更新
        /// </summary>
        /// <param name="footPrintCursor">フットプリントカーソル</param>
        public void LiveImageUpdate(FootPrintCursor footPrintCursor)
        {
            Channel chInfo = footPrintCursor.CurrentChannel;
            // Frames may arrive on a worker thread. In that case the update is queued
            // asynchronously on this object's dispatcher, so the call returns before the tiles are
            // redrawn.
            if (UtilExpress.IsDispatcherThread(Thread.CurrentThread))
            {
                this.UpdateImage(footPrintCursor);
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action<FootPrintCursor>(this.UpdateImage), new object[] { footPrintCursor });
            }
        }

        /// <summary>
        /// 表示ビューの配列
        /// </summary>
        public ObservableCollection<ChannelImageViewModel> ChannelImageViewmodels
        {
            get
            {
                return channelImageViewmodels;
            }
            set
            {
                channelImageViewmodels = value;
            }
        }

        /// <summary>
        /// ChannelImageDicを更新しイメージ反映、ChannelImageを更新しViewに反映
        /// </summary>
        /// <param name="FootPrintCursor"></param>
        private void UpdateImage(FootPrintCursor FootPrintCursor)
        {
            // Every slot is cleared before refilling, so a channel with no image for the current
            // plane ends up blank instead of keeping an older frame.
            ChannelViewerDicDataClear();
            foreach (var item in measurementPrevirewData.ChannelImageStacks)
            {
                YCVImage image = null;
                // A missing slice at this Z, or a missing MIP or SUM image, leaves that channel
                // without an image in this pass.
                if (viewZImageType == ZImageType.Slice)
                {
                    if (item.Value.ContainsKey(FootPrintCursor.Z))
                    {
                        image = item.Value[FootPrintCursor.Z];
                    }
                }
                else if (viewZImageType == ZImageType.MIP)
                {
                    if (item.Value.MipImage != null)
                    {
                        image = item.Value.MipImage;
                    }
                }
                else if (viewZImageType == ZImageType.SUM)
                {
                    if (item.Value.SumImage != null)
                    {
                        image = item.Value.SumImage;
                    }
                }
                if (image != null)
                {
                    // Per-channel mode stores the image in the slot matching the stack's channel
                    // key and redraws that slot.
                    if (IsEachChannel)
                    {
                        channelImageViewmodelDic[item.Key].ColorImageStack.ChannelImageDic[item.Key] = image;
                        channelImageViewmodelDic[item.Key].BmpSource = channelImageViewmodelDic[item.Key].RedrawBitmap(MeasurementSetting.ChannelList);
                    }
                    else
                    {
                        // Merged mode looks up the channel's method by list position, so
                        // ChannelList must hold channel N at index N-1. Channels of a merged
                        // method accumulate in the shared slot under their own numbers, and the
                        // shared bitmap is redrawn after each one. For example, bright-field
                        // channels 1 and 2 both land in slot 0.
                        var methodType = MeasurementSetting.ChannelList[item.Key - 1].Method;
                        var key = mergeMethodTypeDic.ContainsKey(methodType) ? mergeMethodTypeDic[methodType] : item.Key;
                        channelImageViewmodelDic[key].ColorImageStack.ChannelImageDic[item.Key] = image;
                        channelImageViewmodelDic[key].BmpSource = channelImageViewmodelDic[key].RedrawBitmap(MeasurementSetting.ChannelList);
                    }
                }
            }
        }

        /// <summary>
        /// ビューワ画面終了時にイベントを解除し、表示をクリアする
        /// </summary>
        public void CloseingViewerWindow()
        {
            // Detaches both subscriptions, then empties the visible collection and the whole pool.
            // The constructor is the only place that fills the pool again.
            if (this.measurementViewModel != null)
            {
                this.measurementViewModel.MeasurementStatusChanged -= measurementViewModel_MeasurementStatusChanged;
            }
            if (this.measurementPrevirewData != null)
            {
                this.measurementPrevirewData.ChannelImageStacksCleared -= measurementPrevirewData_ChannelImageStacksCleared;
            }
            this.ChannelViewerControlsClear();
        }

        /// <summary>
        /// CHの表示設定の変更を反映し、画像を再描画する
        /// </summary>
        public void UpdateImageByChannel()
        {
            // Left-joins protocol channels to visible tiles by channel number and keeps the rows
            // where visibility disagrees: a visible channel with no tile (a null row) or a hidden
            // channel that still has a tile. Count includes the null rows, so either mismatch
            // triggers a rebuild. This check runs only in per-channel mode, so merged mode never
            // rebuilds here.
            bool isChanged = false;
            if (this.isEachChannel)
            {
                var groupjoinResult =
                            from chItem
                            in this.MeasurementSetting.ChannelList
                            join viewItem
                            in this.ChannelImageViewmodels
                            on chItem.Number equals viewItem.ChNumber into leftJoinResult
                            from joinItem
                            in leftJoinResult.DefaultIfEmpty()
                            where (chItem.ViewSetting.IsVisible && joinItem == null) || (!chItem.ViewSetting.IsVisible && joinItem != null)
                            select joinItem;
                if (groupjoinResult.Count() > 0)
                {
                    isChanged = true;
                }
            }

            if (isChanged)
            {
                this.ChannlTileChanged();
            }
            // Every visible tile is redrawn from its stored images with the current channel
            // settings. The grid is then recomputed, which needs GetGridSize to be set.
            foreach (ChannelImageViewModel view in this.ChannelImageViewmodels)
            {
                view.BmpSource = view.RedrawBitmap(MeasurementSetting.ChannelList);
            }
            this.gridSize = GetGridSize();
            GridSizeChanged(gridSize.Width, gridSize.Height);
        }

        /// <summary>
        /// CHViewerDicのDataクリア
        /// </summary>
        private void ChannelViewerDicDataClear()
        {
            // Drops the bitmap and stored images of every pooled slot, visible or not, but keeps
            // visibility, captions and layout.
            foreach (int key in channelImageViewmodelDic.Keys)
            {
                channelImageViewmodelDic[key].BmpSource = null;
                channelImageViewmodelDic[key].ColorImageStack.ChannelImageDic.Clear();
            }
        }

        /// <summary>
        /// CHViewerDicのコントロールクリア
        /// </summary>
        private void ChannelViewerControlsClear()
        {
            // Also empties the pool itself, not just its contents.
            this.ChannelViewerDicDataClear();
            this.ChannelImageViewmodels.Clear();
            this.channelImageViewmodelDic.Clear();
        }

        /// <summary>
        /// DB更新前処理(ChouseImageが数枚画像でも画像化位置が変わらないように、更新処理開始時に一度クリアする)
        /// </summary>
        public void PreDataBaseImageUpdate()
        {
            // Clears stored images but not bitmaps, so tiles keep their previous picture until
            // DataBaseImageUpdate replaces or nulls it. The intended order is this call, then
            // DataBaseImageUpdate, then PostDataBaseImageUpdate.
            foreach (int key in channelImageViewmodelDic.Keys)
            {
                channelImageViewmodelDic[key].ColorImageStack.ChannelImageDic.Clear();
            }
        }

        /// <summary>
        /// DB更新イメージ反映
        /// </summary>
        /// <param name="databaseimages"></param>
        public void DataBaseImageUpdate(List<YCVImage> databaseimages)
        {
            if (databaseimages != null && databaseimages.Count > 0)
            {
                // 既存処理：グレースケール表示
                if (isEachChannel)
                {
                    foreach (YCVImage image in databaseimages)
                    {
                        // Each image's ChannelNumber picks both the slot and the key inside that
                        // slot's image dictionary.
                        int key = image.Description.ChannelNumber;
                        channelImageViewmodelDic[key].ColorImageStack.ChannelImageDic[key] = image;
                        channelImageViewmodelDic[key].BmpSource = channelImageViewmodelDic[key].RedrawBitmap(MeasurementSetting.ChannelList);
                    }
                }
                else
                {
                    // CHごとに画像を更新する時間が重たいのでMethod内のまとめて処理できる
                    foreach (YCVImage image in databaseimages)
                    {
                        var chNumber = image.Description.ChannelNumber;
                        // Single requires exactly one protocol channel with this number and throws
                        // when there is none or more than one.
                        var chInfo = MeasurementSetting.ChannelList.Single(settingCh => settingCh.Number == chNumber);
                        if (mergeMethodTypeDic.ContainsKey(chInfo.Method))
                        {
                            var methodKey = mergeMethodTypeDic[chInfo.Method];
                            channelImageViewmodelDic[methodKey].ColorImageStack.ChannelImageDic[chNumber] = image;
                            channelImageViewmodelDic[methodKey].BmpSource = channelImageViewmodelDic[methodKey].RedrawBitmap(MeasurementSetting.ChannelList);
                        }
                        else
                        {
                            channelImageViewmodelDic[chNumber].ColorImageStack.ChannelImageDic[chNumber] = image;
                            channelImageViewmodelDic[chNumber].BmpSource = channelImageViewmodelDic[chNumber].RedrawBitmap(MeasurementSetting.ChannelList);
                        }
                    }
                }
                //反映画像なしの場合、nullに置き換える
                foreach (int ch in channelImageViewmodelDic.Keys)
                {
                    // Any slot that received nothing in this load has its bitmap cleared, which
                    // includes hidden slots and merged slots with no channels. Slots that did
                    // receive images keep the bitmap drawn above.
                    if (channelImageViewmodelDic[ch].ColorImageStack.ChannelImageDic.Count == 0)
                    {
                        channelImageViewmodelDic[ch].BmpSource = null;
                    }
                }
            }
            else
            {
                // Viewにnullを設定することで全ChのBoardサイズの黒反映が行われる
                foreach (ChannelImageViewModel view in ChannelImageViewmodels)
                {
                    // With a null or empty list, only the visible tiles are blanked; their stored
                    // images stay as PreDataBaseImageUpdate left them.
                    view.BmpSource = null;
                }
            }
        }
        public void PostDataBaseImageUpdate()
        {
            // Redraws every visible tile after the load. When at least one tile is visible, scale
            // bars are resized to the first visible tile's size and scale. MeasurementSetting must
            // be non-null.
            foreach (ChannelImageViewModel view in this.ChannelImageViewmodels)
            {
                view.BmpSource = view.RedrawBitmap(MeasurementSetting.ChannelList);
            }
            if (this.ChannelImageViewmodels.FirstOrDefault() != null)
            {
                UpdateScaleBar(this.ChannelImageViewmodels.First().ImageWidth, this.ChannelImageViewmodels.First().ImageHeight, this.ChannelImageViewmodels.First().ScaleX);
            }
        }

        /// <summary> 表示倍率のスライドで倍率変更したときに使用
        /// Reducedを変更されたときに（ビューポートを大きくして画像をくっきりさせるため、サイズと表示領域を変更する）
        /// </summary>
        /// <param name="reducedScaleIndex"></param>
        public void ReducedScaleChange(double reducedScaleIndex)
        {
            ReducedScale = reducedScaleIndex;
            // Walks keys 1 up to the pool count and skips absent ones, so only per-channel slots
            // are resized and the merged slots 0 and -1 are not. For example, scale 4 on a
            // 2048-wide sensor gives 512.
            for (int i = 1; i <= channelImageViewmodelDic.Count;i =i+1)
            {
                if (!channelImageViewmodelDic.ContainsKey(i))
                {
                    continue;
                }
                    channelImageViewmodelDic[i].ImageWidth = (int)(ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel / ReducedScale);
                    channelImageViewmodelDic[i].ImageHeight = (int)(ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel / ReducedScale);
            }
            // This redraws and recomputes the grid, and GridSizeChanged then overwrites every
            // slot's ImageWidth and ImageHeight with the tile size.
            this.UpdateImageByChannel();
        }
        #endregion

        /// <summary>
        /// Removes all overlays and clears every slot's image data, leaving tile visibility and
        /// layout untouched.
        /// </summary>
        public void Reset()
        {
            this.ClearTool();
            this.ChannelViewerDicDataClear();
        }

        #region ScaleBar

        public ObservableCollection<ScaleBarControlViewModel> ScaleBarContainer
        {
            get
            {
                return _scaleBarContainer;
            }
            set
            {
                _scaleBarContainer = value;
            }
        }

        public ObservableCollection<ViewerTextBoxViewModel> TextBlockContainer
        {
            get
            {
                return textBlockContainer;
            }
            set
            {
                textBlockContainer = value;
            }
        }

        public ObservableCollection<TimeStampControlViewModel> TimeStampContainer
        {
            get
            {
                return timeStampContainer;
            }
            set
            {
                timeStampContainer = value;
            }
        }

        public void AddScaleBar()
        {
            // The new scale bar is sized from the first pooled slot. Nothing is added when the
            // pool is empty, as it is after CloseingViewerWindow.
            if (channelImageViewmodelDic.Count != 0)
            {
                var imageWidth = this.channelImageViewmodelDic.First().Value.ImageWidth;
                var imageHeight = this.channelImageViewmodelDic.First().Value.ImageHeight;
                var ScaleX = this.channelImageViewmodelDic.First().Value.ScaleX;
                var scaleBarControlViewModel = new ScaleBarControlViewModel(ImagingProtocolProvider, imageWidth, imageHeight, this.ViewerMode, ScaleX);
                scaleBarControlViewModel.Delete = this.DeleteScaleBar;
                //2025/07/07 スケールバー 設定残りバグ対応
                if (this.ViewerMode == Welbetor.LS.ICM.OperationWindowICM.ViewerMode.MeasurementResult ||
                    this.ViewerMode == Welbetor.LS.ICM.OperationWindowICM.ViewerMode.MeasurementResultOffline)
                {
                    // In the two measurement-result modes the bar also records the current
                    // magnification ratio, so MeasurementContextViewModel must be set in those
                    // modes.
                    scaleBarControlViewModel.PastMagnificationRatio = MeasurementContextViewModel.CurrentMagnificationRatio;
                }
                ScaleBarContainer.Add(scaleBarControlViewModel);
            }
        }
        public void AddTextBlock()
        {
            // Like the other overlays, it gets a delete callback bound to this instance so it can
            // remove itself from its container.
            var textBlockControlViewModel = new ViewerTextBoxViewModel();
            textBlockControlViewModel.Delete = this.DeleteTextBlock;
            TextBlockContainer.Add(textBlockControlViewModel);
        }

        public void AddTimeStamp()
        {
            var timeStampControlViewModel = new TimeStampControlViewModel();
            timeStampControlViewModel.Delete = this.DeleteTimeStamp;
            TimeStampContainer.Add(timeStampControlViewModel);
        }

        public void ClearTool()
        {
            // Removes overlays of all three kinds; also reachable through the "Clear" tool
            // command.
            ScaleBarContainer.Clear();
            TextBlockContainer.Clear();
            TimeStampContainer.Clear();
        }

        public void UpdateScaleBar(double frameWidth, double frameHeight, double scale)
        {
            // Pushes one frame size and scale to every scale bar. It is called from layout
            // changes, the start of recording and PostDataBaseImageUpdate.
            foreach (var scaleBarControlViewModel in ScaleBarContainer)
            {
                scaleBarControlViewModel.UpdateScale(frameWidth, frameHeight, scale);
            }
        }
        public void UpdateTimeStamp(double ts)
        {
            // Sets the same duration on every time stamp overlay.
            foreach (var timeStampControlViewModel in TimeStampContainer)
            {
                timeStampControlViewModel.Duration = ts;
            }
        }
        public void DeleteScaleBar(ScaleBarControlViewModel scaleBarControlViewModel)
        {
            this.ScaleBarContainer.Remove(scaleBarControlViewModel);
        }

        public void DeleteTextBlock(ViewerTextBoxViewModel viewerTextBoxViewModel)
        {
            TextBlockContainer.Remove(viewerTextBoxViewModel);
        }

        public void DeleteTimeStamp(TimeStampControlViewModel timeStampControlViewModel)
        {
            TimeStampContainer.Remove(timeStampControlViewModel);
        }

        private Dictionary<string, Action> ToolOperationDic
        {
            get
            {
                // Built on first use and reused afterwards.
                if (toolOperationDic == null)
                {
                    toolOperationDic = new Dictionary<string, Action>() 
                    { 
                        {"ScaleBar",  () => this.AddScaleBar()},
                        {"TextBox",  () => this.AddTextBlock()},
                        {"TimeStamp",  () => this.AddTimeStamp()},
                        {"Clear",  () => this.ClearTool()}
                    };
                }
                return toolOperationDic; 
            }
        }
        public void ToolOperation(string parameter)
        {
            // Runs the overlay action for the given key. A key other than "ScaleBar", "TextBox",
            // "TimeStamp" or "Clear" throws KeyNotFoundException, and a null parameter throws
            // NullReferenceException.
            ToolOperationDic[parameter.ToString()].Invoke();
        }

        #endregion

        #region 輝度情報
        /// <summary>
        /// 画像にマウスカーソルが触れたときに
        /// </summary>
        /// <param name="p">視野に対してのマウスカーソル位置</param>
        /// <param name="Width">視野の横幅</param>
        /// <param name="Height">視野の縦幅</param>
        public void ImageMouseMove(Point p, ChannelImageViewModel channelIVM, double Width, double Height)
        {
            //画像データ、輝度情報取得前にビューに表示されている画像をディクショナリ格納
            if (channelIVM.ColorImageStack.ChannelImageDic.Count == 0) return;
            // The hovered tile's first stored image sets the pixel grid size and binning. A tile
            // with no images returns before any value changes or event is raised.
            var ChannelImage = channelIVM.ColorImageStack.ChannelImageDic.First().Value;
            //視野全体の情報を格納
            double IVWidth = ChannelImage.Width;
            double IVHeight = ChannelImage.Height;
            double IVBinning = ChannelImage.Description.BinningNumber;
            // Scales the view-space point to image pixels. With a 1024-pixel-wide image shown 512
            // units wide, p.X = 100 gives pixel X 200.
            Point PixelPosition = new Point()
            {
                X = IVWidth * p.X / Width,
                Y = IVHeight * p.Y / Height
            };
            //画素上にカーソルがない場合を調査
            if (((int)PixelPosition.X < 0) || ((int)PixelPosition.X) >= IVWidth) return;
            // A position outside the image, after truncation to int on either axis, returns
            // without updating brightness values or raising events.
            if (((int)PixelPosition.Y < 0) || ((int)PixelPosition.Y) >= IVHeight) return;
            // ListBrightness must be set. Each entry gets the value of its own channel at the same
            // pixel, or null when that channel has no stored image.
            foreach (var lstBrightness in ListBrightness)
            {
                //イベント発生元の視野位置辞書にCH番号があった場合は画像を取得 なかった場合にはnull
                YCVImage chImage;
                // Per-channel mode reads only the slot keyed by the entry's channel number.
                if (IsEachChannel)
                {
                    if (this.channelImageViewmodelDic.ContainsKey(lstBrightness.ChannelNumber) && this.channelImageViewmodelDic[lstBrightness.ChannelNumber].ColorImageStack.ChannelImageDic.ContainsKey(lstBrightness.ChannelNumber))
                    {
                        chImage = this.channelImageViewmodelDic[lstBrightness.ChannelNumber].ColorImageStack.ChannelImageDic[lstBrightness.ChannelNumber];
                    }
                    else
                    {
                        chImage = null;
                    }
                }
                else
                {
                    // CH混在の場合は、CHで探す（同じチャンネルが存在する場合は、先に見つけたものを使用する）
                    chImage = null;
                    // Merged mode searches the visible slots for one holding that channel and
                    // takes the first match in pool order.
                    foreach (var d in this.channelImageViewmodelDic.Values)
                    {
                        if (d.IsVisibility) // 2025/09/02 for 10.5.3.2 spec-change
                        {
                            if (d.ColorImageStack.ChannelImageDic.ContainsKey(lstBrightness.ChannelNumber))
                            {
                                chImage = d.ColorImageStack.ChannelImageDic[lstBrightness.ChannelNumber];
                                break;
                            }
                        }
                    }
                }
                // Pixel data is read row-major with index X + Y * width, using that channel
                // image's own width. Pixel (10, 2) in a 1024-wide image is element 2058.
                if (chImage != null)
                {
                    //該当CHソースからY方向の長さに横幅を掛けた値にX方向の値を足してピクセルの輝度値を取得。
                    lstBrightness.BrightnessValue = chImage.data[(int)PixelPosition.X + (int)PixelPosition.Y * chImage.Width];
                }
                else
                {
                    lstBrightness.BrightnessValue = null;
                }
            }
            //輝度情報画像データ更新イベント実行
            this.BrightnessChanged(this, EventArgs.Empty);

            // Raised after BrightnessChanged, carrying the truncated pixel position and binning.
            // Both events start with empty handlers, so they can be raised without a null check.
            this.InfoImageMouseChanged(this,new MouseMoveOnImageEventArg()
            {
                PosX = (int)PixelPosition.X,
                PosY = (int)PixelPosition.Y,
                BinningNumber = (int)IVBinning
            });
            }

        public void ImageMouseLeave(ChannelImageViewModel channelIVM)
        {
            // Clears every brightness value and then sends a null position with BinningNumber left
            // at its default. The tile argument is not used.
            foreach (var lstBrightness in ListBrightness)
            {
                lstBrightness.BrightnessValue = null;
            }
            //輝度情報画像データ更新イベント実行
            this.BrightnessChanged(this, EventArgs.Empty);

            this.InfoImageMouseChanged(this, new MouseMoveOnImageEventArg()
            {
                PosX = null,
                PosY = null
            });
        }
        #endregion

        #region 表示コントロールサイズ変更
        public void GridSizeChanged(double ctlWidth, double ctlHeight)
        {
            // Orientation is reset to horizontal, with notification, on every call, even when no
            // tile is visible.
            this.Orientation = Orientation.Horizontal;
            if (this.channelImageViewmodels.Count == 0)
            {
                return;
            }

            double imageSizeX;
            double imageSizeY;
            Calc_GridSize(ctlWidth, ctlHeight, out imageSizeX, out imageSizeY);
            // Every pooled slot, hidden ones included, gets the chosen tile size, so a slot that
            // becomes visible later starts at that size. Calc_GridSize has already positioned the
            // visible ones.
            foreach (var d in this.channelImageViewmodelDic.Values)
            {
                d.ImageWidth = imageSizeX;
                d.ImageHeight = imageSizeY;
            }

            //2025/05/17 UpdateScaleBarのiを、Firstに変更
            //2025/05/17 UpdateScaleBarに引数（CHのスケール值）を追加
            if (this.ChannelImageViewmodels.First() != null)
            {
                // Scale bars follow the new tile size and the first visible tile's ScaleX.
                UpdateScaleBar(imageSizeX, imageSizeY, this.ChannelImageViewmodels.First().ScaleX);
            }
        }
        void Calc_GridSize(double ctlWidth, double ctlHeight, out double imageSizeX, out double imageSizeY)
        {
            // Without a provider the tile size is 0 x 0 and no tile is repositioned.
            if (ImagingProtocolProvider == null)
            {
                imageSizeX = 0;
                imageSizeY = 0;
                return;
            }
            //グリッド横幅、縦幅、CMOS横、CMOS縦
            double ctlWX = ctlWidth;
            double ctlWY = ctlHeight;
            int cameraEffectiveX = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel;
            int cameraEffectiveY = ImagingProtocolProvider.SelectedChannel.CameraSetting.Camera.EffectiveVerticalPixels_pixel;
            // CH数取得
            int Channelcount = ChannelImageViewmodels.Count;
            // チャンネル毎に最適な最大表示枚数で、表示できるパターンを作成(急な改修だが、顕微鏡画面上で間延びして見えるより良さそうなので対応）
            List<Tuple<int, int>> templateRowsCols = SetTemplate(Channelcount);

            // スクロールビューの描画範囲内に最も大きく収まるパターンを探索する
            List<System.Tuple<int, int, double, double, double>> tupleCalcFirstList = new List<Tuple<int, int, double, double, double>>();
            // CH数に応じて、最適なパターンについて計算し、配置可能画像の最大サイズをリストcalclationReturnValueに格納する
            foreach (var Tupletemplate in templateRowsCols)
            {
                // CalcTemplate scores each candidate pattern. The pattern with the largest total
                // image area wins, and ties go to the earliest pattern in SetTemplate's order.
                tupleCalcFirstList.Add(this.CalcTemplate(Tupletemplate, ctlWX, ctlWY, cameraEffectiveX, cameraEffectiveY));
            }
            // リストcalclationReturnValueから最適解のパターンを見つける
            //表示できる枚数が最大の解を見つける
            double tupleCalcFirstListMax = tupleCalcFirstList.Max(item => item.Item5);
            //最大値を持つ要素を取得
            var tupleCalcFirstListMaxItem = tupleCalcFirstList.First(item => item.Item5 == tupleCalcFirstListMax);
            //最適解のRowsとCols（tuppleListMaxItem.Item1,Item2）で二重for文を回す
            for (int l = 1; l <= tupleCalcFirstListMaxItem.Item1; l++)
            {
                // Tiles fill the grid row by row with n = m + (l - 1) * cols - 1, so in a 2-row,
                // 3-column grid, row 2 column 1 is tile 3. Cells past the last visible tile stay
                // empty.
                for (int m = 1; m <= tupleCalcFirstListMaxItem.Item2; m++)
                {
                    // 計算式をnというを変数で表し、配列を宣言することで計算を行っています。
                    int n = m + (l - 1) * tupleCalcFirstListMaxItem.Item2 - 1;
                    // 描画数が、CH数の枚数をこえていない場合に実施する

                    // to avoid the error of IndexOutOfRangeException
                    if (n + 1 <= ChannelImageViewmodels.Count)
                    {
                        // 計算したRowsとColsの行列分ループして、CH描画Viewの座標と大きさを変更する
                        ChannelImageViewmodels[n].PositionX = (m - 1) * tupleCalcFirstListMaxItem.Item4;
                        // Item3 is the tile height and Item4 the tile width, so X steps by one
                        // width per column and Y by one height per row.
                        ChannelImageViewmodels[n].PositionY = (l - 1) * tupleCalcFirstListMaxItem.Item3;
                        ChannelImageViewmodels[n].ImageWidth = tupleCalcFirstListMaxItem.Item4;
                        ChannelImageViewmodels[n].ImageHeight = tupleCalcFirstListMaxItem.Item3;
                    }
                }
            }
            imageSizeX = tupleCalcFirstListMaxItem.Item4;
            imageSizeY = tupleCalcFirstListMaxItem.Item3;
        }

        /// <summary>
        /// CH数から表示するパターン候補の１つを返す
        /// </summary>
        /// <param name="chCount">CH数</param>
        /// <returns>表示するパターン候補の１つを</returns>
        private List<Tuple<int, int>> SetTemplate(int chCount)
        {
            // Each tuple is (rows, columns) with rows * columns at least chCount. Counts outside 1
            // to 11 give an empty list, and Max in Calc_GridSize needs a non-empty one, so the
            // visible tile count must stay in that range.
            List<Tuple<int, int>> tmplList = new List<Tuple<int, int>>();

            // CH数毎に設定できるパターンを入れる
            // 1ch
            if (chCount == 1)
            {
                tmplList.Add(new Tuple<int, int>(1, 1));
            }
            //2ch
            else if (chCount == 2)
            {
                tmplList.Add(new Tuple<int, int>(1, 2));
                tmplList.Add(new Tuple<int, int>(2, 1));
            }
            //3ch
            else if (chCount == 3)
            {
                tmplList.Add(new Tuple<int, int>(1, 3));
                tmplList.Add(new Tuple<int, int>(3, 1));
                tmplList.Add(new Tuple<int, int>(2, 2));
            }
            //4ch
            else if (chCount == 4)
            {
                tmplList.Add(new Tuple<int, int>(1, 4));
                tmplList.Add(new Tuple<int, int>(4, 1));
                tmplList.Add(new Tuple<int, int>(2, 2));
            }
            //5ch
            else if (chCount == 5)
            {
                tmplList.Add(new Tuple<int, int>(1, 5));
                tmplList.Add(new Tuple<int, int>(5, 1));
                tmplList.Add(new Tuple<int, int>(3, 2));
                tmplList.Add(new Tuple<int, int>(2, 3));
            }
            //6ch
            else if (chCount == 6)
            {
                tmplList.Add(new Tuple<int, int>(1, 6));
                tmplList.Add(new Tuple<int, int>(6, 1));
                tmplList.Add(new Tuple<int, int>(3, 2));
                tmplList.Add(new Tuple<int, int>(2, 3));
            }
            //7ch
            else if (chCount == 7)
            {
                tmplList.Add(new Tuple<int, int>(1, 7));
                tmplList.Add(new Tuple<int, int>(7, 1));
                tmplList.Add(new Tuple<int, int>(4, 2));
                tmplList.Add(new Tuple<int, int>(2, 4));
                tmplList.Add(new Tuple<int, int>(3, 3));
            }
            //8ch
            else if (chCount == 8)
            {
                tmplList.Add(new Tuple<int, int>(1, 8));
                tmplList.Add(new Tuple<int, int>(8, 1));
                tmplList.Add(new Tuple<int, int>(4, 2));
                tmplList.Add(new Tuple<int, int>(2, 4));
                tmplList.Add(new Tuple<int, int>(3, 3));
            }
            //9ch
            else if (chCount == 9)
            {
                tmplList.Add(new Tuple<int, int>(1, 9));
                tmplList.Add(new Tuple<int, int>(9, 1));
                tmplList.Add(new Tuple<int, int>(2, 5));
                tmplList.Add(new Tuple<int, int>(5, 2));
                tmplList.Add(new Tuple<int, int>(3, 3));
            }
            //10ch
            else if (chCount == 10)
            {
                tmplList.Add(new Tuple<int, int>(1, 10));
                tmplList.Add(new Tuple<int, int>(10, 1));
                tmplList.Add(new Tuple<int, int>(2, 5));
                tmplList.Add(new Tuple<int, int>(5, 2));
                tmplList.Add(new Tuple<int, int>(4, 3));
                tmplList.Add(new Tuple<int, int>(3, 4));
            }
            //11ch
            else if (chCount == 11)
            {
                tmplList.Add(new Tuple<int, int>(1, 11));
                tmplList.Add(new Tuple<int, int>(11, 1));
                tmplList.Add(new Tuple<int, int>(4, 3));
                tmplList.Add(new Tuple<int, int>(3, 4));
                tmplList.Add(new Tuple<int, int>(6, 2));
                tmplList.Add(new Tuple<int, int>(2, 6));
            }
            return tmplList;
        }

        /// <summary>
        /// 指定されたパターンの列数、行数から、images1枚（CH1枚）が占有する最大のグリッドを抽出して、
        /// グリッドのx,u座標、表示可能画像の横幅縦幅、表示がUPするピクセルscale数(row*col)を格納する
        /// </summary>
        /// <param name="rl">CH数ごとに最大表示数が取れる行数と列数の２値の組をTemplateでセット</param>
        /// <param name="xSize">グリッドの横幅</param>
        /// <param name="ySize">グリッドの縦幅</param>
        /// <param name="effectiveHorizontalPixels">CIS横幅</param>
        /// <param name="effectiveVerticalPixels">CIS縦幅</param>
        /// <returns></returns>
        private Tuple<int, int, double, double, double> CalcTemplate(Tuple<int, int> rl, double xSize, double ySize, double effectiveHorizontalPixels, double effectiveVerticalPixels)
        {
            // x,yは関数返却項目、１つ目のif文計算用・２つ目のif文計算用に項目を用意しておき、条件で使用する
            double x = 0;
            // Tries two fits and returns (rows, columns, tile height, tile width, total area). The
            // height-first fit divides ySize by rows and derives the width from the sensor aspect
            // ratio; it scores only if the tiles across are narrower than xSize. The width-first
            // fit divides xSize by columns and derives the height; it scores only if the tiles
            // down are shorter than ySize. A fit that does not strictly fit scores 0.
            double y = 0;
            double scalex = 0;
            double scaley = 0;
            double scalexy = 0;
            double scaleyx = 0;
            // n行m列設定で計算し、画像のスケーリング値を計算する
            scaley = ySize / rl.Item1;
            // Around you,know that by doing the calculation rl.Item1 rows, you need to make the numeric integers of rl.Item2 columns due to CIS ratio
            // (CIS height/ CIS width) x (graph grid height/ number of rows) for the same adjusted numeric integers of pixels for each Ch graph pattern
            scalex = scaley * effectiveHorizontalPixels / effectiveVerticalPixels;
            // The area is tile width * tile height * rows * columns, i.e. the total screen area
            // covered by all tiles of this pattern.
            scalexy = scalex * rl.Item2 < xSize ? scalex * scaley * rl.Item1 * rl.Item2 : 0;

            x = xSize / rl.Item2;
            y = x * effectiveVerticalPixels / effectiveHorizontalPixels;
            scaleyx = y * rl.Item1 < ySize ? x * y * rl.Item1 * rl.Item2 : 0;

            // Example: a 1000 x 600 area with a 2048 x 1536 sensor and pattern (1, 2).
            // Height-first gives 800-wide tiles, 1600 across, which does not fit, so it scores 0.
            // Width-first gives 500 x 375, area 375000, so (1, 2, 375, 500, 375000) is returned.
            // Pattern (2, 1) scores 240000, so (1, 2) wins.
            if (scalexy > scaleyx)
            {
                return new Tuple<int, int, double, double, double>(rl.Item1, rl.Item2, scaley, scalex, scalexy);
            }
            else
            {
                return new Tuple<int, int, double, double, double>(rl.Item1, rl.Item2, y, x, scaleyx);
            }
        }


        #endregion

        #region 視野位置スクロールバー
        /// <summary>
        /// スクロールバー表示
        /// </summary>
        public void ScrollViewerShow()
        {
            // Only visible tiles are changed; hidden slots keep their previous scroll bar setting.
            foreach (ChannelImageViewModel viewData in this.ChannelImageViewmodels)
            {
                viewData.ScrollBarVisibilityX = ScrollBarVisibility.Auto;
                viewData.ScrollBarVisibilityY = ScrollBarVisibility.Auto;
            }
        }
        /// <summary>
        /// スクロールバー非表示
        /// </summary>
        public void ScrollViewerDisable()
        {
            // As with showing, only tiles currently in the visible collection are affected.
            foreach (ChannelImageViewModel viewData in this.ChannelImageViewmodels)
            {
                viewData.ScrollBarVisibilityX = ScrollBarVisibility.Hidden;
                viewData.ScrollBarVisibilityY = ScrollBarVisibility.Hidden;
            }
        }
        #endregion
    }
}
