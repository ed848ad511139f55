/*
 * Backs a window where the user adjusts a cell sampling position and a Z focus value on a live
 * image before registering it. InitializeAtLoaded must run after LiveViewerViewModel is set: it
 * centers the view, creates the sampling-position control view model and wires it to the main
 * sampler's update command. After that, each ZValue change goes through a 50 ms debounce timer to
 * PreviewImage, which sets the main Z center and runs a one-click acquisition. Its exit handler
 * loads the new image, rebuilds channel histograms and refreshes the sampling control. The control
 * reports corrected positions back through UpdatePoint, and the update command checks them against
 * the restricted-sampling model.
 */
using GalaSoft.MvvmLight;
using System.Windows;
using System.Windows.Threading;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// サンプリング位置補正ウィンドウのViewModelクラスです。
    /// </summary>
    public class CorrectLocationViewModel
    : ViewModelBase
        , IDisposable
    {
        #region field

        /// <summary>
        /// Shared by the ZValue setter and the timer tick so that creating, stopping and clearing
        /// updateImageTimer and flipping doUpdateImage happen under one lock.
        /// </summary>
        private object updateImageTimerLockObject = new object();
        /// <summary>
        /// Stays false until InitializeAtLoaded finishes, so ZValue assignments made while the
        /// window is being set up never start a preview.
        /// </summary>
        private bool isInitialize;

        private System.Windows.Window owner = System.Windows.Application.Current.MainWindow;
        /// <summary>
        /// Defaults to a no-op so a delegate is always passed to SetupUpdateMode.
        /// </summary>
        private System.Action exitAction = () => { };
        /// <summary>
        /// Debounce flag: false means Z changed since the last tick, so the next tick waits instead
        /// of previewing.
        /// </summary>
        private bool doUpdateImage;
        private DispatcherTimer updateImageTimer = null;

        private ObservableCollection<ChannelImagePresentationParamViewModel> channelImagePresentationParams = new ObservableCollection<ChannelImagePresentationParamViewModel>();

        #endregion

        /// <summary>
        /// 表示先のWindow。
        /// </summary>
        public Window Owner
        {
            get { return owner; }
            set { owner = value; }
        }

        #region プロパティ

        /// <summary>
        /// ライブビューワ表示関連の操作を司るViewModel。
        /// </summary>
        public LiveViewerViewModel LiveViewerViewModel
        {
            get
            {
                return liveViewerViewModel;
            }

            // Moves the cursor-info subscription to the new viewer; assigning null, as Dispose
            // does, only detaches.
            set
            {
                if (liveViewerViewModel != null)
                {
                    liveViewerViewModel.InfoImageMouseChanged -= Value_InfoImageMouseChanged;
                }
                liveViewerViewModel = value;
                if (liveViewerViewModel != null)
                {
                    liveViewerViewModel.InfoImageMouseChanged += Value_InfoImageMouseChanged;
                }
                RaisePropertyChanged(nameof(LiveViewerViewModel));
            }
        }
        private LiveViewerViewModel liveViewerViewModel;

        /// <summary>
        /// セルサンプリング位置操作を司るViewModel。
        /// </summary>
        public Controls.CellSamplingPositionControlViewModel CellSamplingPositioViewModel
        {
            get
            {
                return cellSamplingPositioViewModel;
            }

            // Moves the UpdatePoint subscription so corrected positions come only from the current
            // control; null detaches.
            set
            {
                if (cellSamplingPositioViewModel != null)
                {
                    cellSamplingPositioViewModel.UpdatePoint -= CellSamplingPositioViewModel_UpdatePoint;
                }
                cellSamplingPositioViewModel = value;
                if (cellSamplingPositioViewModel != null)
                {
                    cellSamplingPositioViewModel.UpdatePoint += CellSamplingPositioViewModel_UpdatePoint;
                }
                RaisePropertyChanged(nameof(CellSamplingPositioViewModel));
            }
        }
        private Controls.CellSamplingPositionControlViewModel cellSamplingPositioViewModel;

        /// <summary>
        /// Read once in InitializeAtLoaded, where the delegate is handed to the sampling control; a
        /// value assigned afterwards does not reach it.
        /// </summary>
        public Action ExitAction
        {
            get
            {
                return exitAction;
            }
            set
            {
                exitAction = value;
            }
        }

        public bool IsIdle
        {
            get
            {
                return isIdle;
            }
            set
            {
                isIdle = value;
                RaisePropertyChanged(nameof(IsIdle));
            }
        }
        private bool isIdle;

        public bool IsUpdated
        {
            get
            {
                return isUpdated;
            }
            set
            {
                isUpdated = value;
                RaisePropertyChanged(nameof(IsUpdated));
            }
        }
        private bool isUpdated;

        /// <summary>
        /// Channelのにぶさとコントラストのスライダーの値やラバーバンドの作成可能状態などを格納したプロパティ。
        /// </summary>
        public ObservableCollection<ChannelImagePresentationParamViewModel> ChannelImagePresentationParams
        {
            get
            {
                return channelImagePresentationParams;
            }
            set
            {
                channelImagePresentationParams = value;
                RaisePropertyChanged(nameof (ChannelImagePresentationParams));
            }
        }

        /// <summary>
        /// ウィンドウが表示しているチャンネル一覧。
        /// </summary>
        public ChannelList ChannelList
        {
            get
            {
                // Built once, on first access, from the channels of
                // ChannelImagePresentationParams; items added to or removed from the collection
                // later are not reflected in the cached list.
                if (channelList == null)
                {
                    channelList = new ChannelList();
                    foreach (ChannelImagePresentationParamViewModel vm in ChannelImagePresentationParams)
                    {
                        channelList.Add(vm.Source.Channel);
                    }
                }
                return channelList;
            }
        }
        private ChannelList channelList;

        /// <summary>
        /// 倍率。
        /// </summary>
        public double Magnification
        {
            get
            {
                return magnification;
            }
            set
            {
                magnification = value;
                RaisePropertyChanged(nameof(Magnification));
            }
        }
        private double magnification;

        /// <summary>
        ///  横方向の画素サイズ[μm]。
        /// </summary>
        public double HorizonalCellSize_um
        {
            get
            {
                return horizonalCellSize_um;
            }
            set
            {
                horizonalCellSize_um = value;
                RaisePropertyChanged(nameof(HorizonalCellSize_um));
            }
        }
        private double horizonalCellSize_um;

        /// <summary>
        /// 縦方向の画素サイズ[μm]。
        /// </summary>
        public double VerticalCellSize_um
        {
            get
            {
                return verticalCellSize_um;
            }
            set
            {
                verticalCellSize_um = value;
                RaisePropertyChanged(nameof(VerticalCellSize_um));
            }
        }
        private double verticalCellSize_um;

        /// <summary> カーソルの情報。(X座標、Y座標、センサの位置とか)</summary>
        public string CursorInfo
        {
            get
            {
                return cursorInfo;
            }

            set
            {
                cursorInfo = value;
                RaisePropertyChanged(nameof(CursorInfo));
            }
        }
        private string cursorInfo;

        /// <summary>
        /// 表示中の焦点中心Z(AbsSystemZ_um)の情報。近似値で丸めて表示値としている。
        /// </summary>
        public decimal? InfoPosZ
        {
            get
            {
                return posZ;
            }

            // Also raises the two string properties derived from posZ, since they have no setters
            // of their own.
            set
            {
                posZ = value;
                RaisePropertyChanged(nameof(InfoPosZ));
                RaisePropertyChanged(nameof(InfoPosZStr));
                RaisePropertyChanged(nameof(OffsetPosZStr));
            }
        }
        private decimal? posZ = null;

        /// <summary>
        /// 表示中の焦点中心Z(AbsSystemZ_um)の情報。近似値で丸めて表示値としている。
        /// </summary>
        public string InfoPosZStr
        {
            get
            {
                // A null position shows as empty text; otherwise one decimal place, e.g. 12.34
                // gives "12.3".
                if (!posZ.HasValue) { return ""; }
                return posZ.Value.ToString("F1");
            }

        }

        public Point SamplingPosition
        {
            get
            {
                return samplingPosition;
            }

            set
            {
                samplingPosition = value;
                RaisePropertyChanged(nameof(SamplingPosition));
            }
        }
        private Point samplingPosition;

        public bool UseTipCorrectOffset
        {
            get
            {
                return useTipCorrectOffset;
            }

            // The tooltip text depends on this flag, so its change is raised here too.
            set
            {
                useTipCorrectOffset = value;
                RaisePropertyChanged(nameof(UseTipCorrectOffset));
                RaisePropertyChanged(nameof(SamplingPositionToolTip));
            }
        }
        private bool useTipCorrectOffset;

        public Point TipCorrectedOffset
        {
            get
            {
                return tipCorrectedOffset;
            }

            set
            {
                tipCorrectedOffset = value;
                RaisePropertyChanged(nameof(TipCorrectedOffset));
            }
        }
        private Point tipCorrectedOffset;

        public Point CorrectedSamplingPosition
        {
            get
            {
                return correctedSamplingPosition;
            }

            set
            {
                correctedSamplingPosition = value;
                RaisePropertyChanged(nameof(CorrectedSamplingPosition));
            }
        }
        private Point correctedSamplingPosition;

        public Point CorrectedPositionOffset
        {
            get
            {
                return correctedPositionOffset;
            }

            set
            {
                correctedPositionOffset = value;
                RaisePropertyChanged(nameof(CorrectedPositionOffset));
            }
        }
        private Point correctedPositionOffset;

        /// <summary>
        /// ZValueと表示中の焦点中心Zとの差分。近似値で丸めて表示値としている。
        /// </summary>
        public string OffsetPosZStr
        {
            get
            {
                if (!posZ.HasValue) { return ""; }
                // Chosen Z minus displayed focus center, e.g. ZValue 105.0 and posZ 100.2 give
                // "4.8"; the ZValue setter does not raise this, so it refreshes when InfoPosZ
                // changes or a preview finishes.
                return (zValue - posZ.Value).ToString("F1");
            }
        }
        public string SamplingPositionToolTip
        {
            get
            {
                if (!UseTipCorrectOffset) { return ""; }
                return LocalizeResource.Properties.Resources.CorrectLocation_RegisteredPosition_ToolTip;
            }
        }
        public decimal ZTopLimit
        {
            get
            {
                return zTopLimit;
            }

            set
            {
                zTopLimit = value;
                RaisePropertyChanged(nameof(ZTopLimit));
            }
        }
        private decimal zTopLimit;

        public decimal ZBottomLimit
        {
            get
            {
                return zBottomLimit;
            }

            set
            {
                zBottomLimit = value;
                RaisePropertyChanged(nameof(ZBottomLimit));
            }
        }
        private decimal zBottomLimit;

        public decimal ZValue
        {
            get
            {
                return zValue;
            }

            set
            {
                // Compared before assigning, so writing the same value again does not schedule a
                // preview.
                bool diff = (zValue != value);

                zValue = value;
                RaisePropertyChanged(nameof(ZValue));

                // Both flags must hold: no preview before initialization or for an unchanged
                // value.
                if (isInitialize & diff)
                {
                    lock (updateImageTimerLockObject)
                    {
                        RunUpdateImageTimer();
                    }
                }
            }
        }
        private decimal zValue;

        public SamplingRestrictedModel SamplingRestrictedModel
        {
            get
            {
                return MainViewModel.Current.SamplingRestrictedModel;
            }
        }

        public int WellID
        {
            get
            {
                return wellID;
            }

            set
            {
                wellID = value;
                RaisePropertyChanged(nameof(WellID));
            }
        }
        private int wellID;

        public bool IsValidPosition
        {
            get
            {
                return isValidPosition;
            }

            set
            {
                isValidPosition = value;
                RaisePropertyChanged(nameof(IsValidPosition));
            }
        }
        private bool isValidPosition = true;

        /// <summary>
        /// リセットボタン
        /// </summary>
        public ICommand ResetPositionCommand
        {
            get
            {
                // Created on first access and cached; it can always execute and only calls
                // ResetPosition.
                return resetPositionCommand ?? (resetPositionCommand = new GalaSoft.MvvmLight.Command.RelayCommand<object>(
                    para =>
                    {
                        ResetPosition();
                    }
                    , para =>
                    {
                        return true;
                    }));
            }
        }
        private GalaSoft.MvvmLight.Command.RelayCommand<object> resetPositionCommand = null;

        /// <summary>
        /// 登録ボタン
        /// </summary>
        public ICommand UpdateCommand
        {
            get
            {
                return updateCommand ?? (updateCommand = new GalaSoft.MvvmLight.Command.RelayCommand(
                    () =>
                    {
                        // CanExecute is checked again on execution so a direct call still gets the
                        // range check; IsUpdated is set before the sampling control's own update
                        // command runs.
                        if ((CellSamplingPositioViewModel != null) && (this.updateCommand.CanExecute(null)))
                        {
                            IsUpdated = true;
                            CellSamplingPositioViewModel.UpdateCommand.Execute(null);
                        }
                    }
                    , () =>
                    {
                        //入力位置が範囲外の場合はCanExecuteをfalseとする
                        if (CellSamplingPositioViewModel == null) return false;
                        // Each time WPF queries CanExecute, IsValidPosition is recomputed from the
                        // corrected position and the current wellID, which keeps the validity
                        // binding up to date as a side effect.
                        var correctedSamplingX = (decimal)CorrectedSamplingPosition.X;
                        var correctedSamplingY = (decimal)CorrectedSamplingPosition.Y;
                        IsValidPosition = this.SamplingRestrictedModel.IsEnableCenterPoint(this.wellID,correctedSamplingX, correctedSamplingY);
                        // Registering needs both the sampling control's own readiness and a
                        // position inside the allowed area.
                        return (CellSamplingPositioViewModel.UpdateCommand.CanExecute(null) && this.isValidPosition);
                    }));
            }
        }
        private GalaSoft.MvvmLight.Command.RelayCommand updateCommand = null;

        #endregion

        #region メソッド

        /// <summary>
        /// 最初の起動後の処理。
        /// </summary>
        public void InitializeAtLoaded()
        {
            // Requires LiveViewerViewModel to be set; a null center is passed on unchanged to
            // AddCellSamplingPosition.
            Point? centerOfImage = liveViewerViewModel.MoveCenterOfImage();
            CellSamplingPositioViewModel = liveViewerViewModel.AddCellSamplingPosition(centerOfImage, false);

            // Passing GetViewImageLocation makes the control's location query use this window's
            // ZValue instead of its default Z.
            CellSamplingPositioViewModel.SetupUpdateMode(MainViewModel.Current.CellSamplerViewModel.TargetUpdateCommand, useTipCorrectOffset, this.GetViewImageLocation, exitAction, false);

            // Set only after setup completes; IsIdle true then lets PreviewImage run for the first
            // Z change.
            isInitialize = true;
            IsIdle = true;
        }

        /// <summary>
        /// リセットボタンのアクションメソッド。
        /// </summary>
        public void ResetPosition()
        {
            Point? centerOfImage = liveViewerViewModel.MoveCenterOfImage();
            if (centerOfImage != null)
            {
                // Centers the marker on the image center: a center of (400, 300) with
                // ContentLength 40 gives left 380 and top 280.
                CellSamplingPositioViewModel.CanvasLeft = centerOfImage.Value.X - (CellSamplingPositioViewModel.ContentLength / 2);
                CellSamplingPositioViewModel.CanvasTop = centerOfImage.Value.Y - (CellSamplingPositioViewModel.ContentLength / 2);

                UIThreadUtil.DoEvents();
                CellSamplingPositioViewModel.UpdateCellSamplerViewModel(false);
            }
            // Going through the ZValue setter, so returning to the displayed focus center also
            // schedules a preview; nothing happens while posZ is null.
            if (posZ.HasValue && zValue != posZ.Value)
            {
                ZValue = posZ.Value;
            }
        }

        /// <summary>
        /// 画像の更新。開始あるいはチャンネル・スライダーの位置の変更。
        /// </summary>
        public void UpdateImage()
        {
            this.LiveViewerViewModel.UpdateImageByChannel(ChannelList); //表示更新
        }

        /// <summary>
        /// Histogram points are recomputed for every channel first, then one redraw uses the shared
        /// ChannelList.
        /// </summary>
        public void UpdateImageChangeAuto()
        {
            foreach (ChannelImagePresentationParamViewModel vm in ChannelImagePresentationParams)
            {
                vm.UpdateHistogramPlotPoints();
            }
            UpdateImage();
        }

        /// <summary>
        /// Takes well, field and X/Y from the control's default query and replaces only the Z with
        /// ZValue.
        /// </summary>
        private void GetViewImageLocation(out int wellID, out int fieldIndex, out decimal? fieldX_um, out decimal? fieldY_um, out decimal? fieldZCenterAbs_um)
        {
            cellSamplingPositioViewModel.GetViewImageLocationDefault(out wellID, out fieldIndex, out fieldX_um, out fieldY_um, out fieldZCenterAbs_um);
            fieldZCenterAbs_um = (decimal) ZValue;
        }

        void CellSamplingPositioViewModel_UpdatePoint(decimal? x, decimal? y, decimal? z)
        {
            // A report missing X or Y is ignored; Z is never used here.
            if (x.HasValue && y.HasValue)
            {
                CorrectedSamplingPosition = new Point((double)x.Value, (double)y.Value);
                // Offset is corrected minus original, e.g. corrected (105, 98) and sampling (100,
                // 100) give (5, -2).
                CorrectedPositionOffset = new Point(correctedSamplingPosition.X - samplingPosition.X, correctedSamplingPosition.Y - samplingPosition.Y);
            }
        }

        private void Value_InfoImageMouseChanged(object sender, MouseMoveOnImageEventArg e)
        {
            CursorInfo = MakeCursorInfo(e.PosX, e.PosY, this.Magnification, this.HorizonalCellSize_um, this.VerticalCellSize_um, e.BinningNumber);
        }

        /// <summary>
        /// Returns null when either coordinate is missing; otherwise pixel and micrometre values,
        /// each padded to 8 characters.
        /// </summary>
        private string MakeCursorInfo(double? mousePosX, double? mousePosY, double magnification, double paraX, double paraY, double binningNumber)
        {
            string info = null;

            if (mousePosX.HasValue && mousePosY.HasValue)
            {
                info = "("
                    + (mousePosX.Value).ToString("F0").PadLeft(8)
                    + ","
                    + (mousePosY.Value).ToString("F0").PadLeft(8)
                    + ")[Pixel]   ("
                    + (mousePosX.Value * paraX * binningNumber / magnification).ToString("F0").PadLeft(8)
                    + ","
                    + (mousePosY.Value * paraY * binningNumber / magnification).ToString("F0").PadLeft(8)
                    + ")[μm]     ";
            }

            return info;
        }

        /// <summary>
        /// The first change after a preview creates the timer with the flag set; changes while the
        /// timer exists only clear the flag, so a preview fires after a tick that saw no change
        /// since the previous tick, about 50 to 100 ms after the last edit.
        /// </summary>
        private void RunUpdateImageTimer()
        {
            if (updateImageTimer == null)
            {
                updateImageTimer = new DispatcherTimer(DispatcherPriority.Normal);
                updateImageTimer.Interval = TimeSpan.FromMilliseconds(50);
                updateImageTimer.Tick += updateImageTimer_Tick;
                doUpdateImage = true;
                updateImageTimer.Start();
            }
            else
            {
                doUpdateImage = false;
            }
        }

        /// <summary>
        /// Runs under the same lock as the ZValue setter so the flag and timer reference are read
        /// consistently.
        /// </summary>
        void updateImageTimer_Tick(object sender, EventArgs e)
        {
            lock (updateImageTimerLockObject)
            {
                if (doUpdateImage)
                {
                    // Stopping, unhooking and clearing the timer means the next Z change starts a
                    // fresh debounce cycle.
                    updateImageTimer.Stop();
                    updateImageTimer.Tick -= new EventHandler(updateImageTimer_Tick);
                    updateImageTimer = null;

                    // Uses ZValue at firing time, so only the last value in a burst of changes is
                    // previewed.
                    PreviewImage(ZValue);
                }
                else
                {
                    doUpdateImage = true;
                }
            }
        }

        /// <summary>
        /// Operation Windowの観察条件をこのメソッドの引数に記載されている
        /// Z位置情報のため一時的に書き換えた状態でカメラを稼働させ撮影を行う。
        /// </summary>
        /// <param name="zPos_um">Z位置</param>
        public void PreviewImage(decimal zPos_um)
        {
            // If an acquisition is running or the command cannot execute, nothing is queued; that
            // Z value is only previewed if it changes again.
            if (IsIdle && MainViewModel.Current.MainCommands.StartOneClickAcquision.CanExecute("SamePlaceColor"))
            {
                IsIdle = false;
                // This changes the main window's Z range center, and nothing in this class sets it
                // back afterwards.
                MainViewModel.Current.ZRangeViewModel.SetCenterAbs_um(zPos_um);
                // The exit handler is attached before Execute so the completion callback cannot be
                // missed.
                MainViewModel.Current.MainCommands.StartOneClickAcquision.ExitAcquision += StartOneClickAcquision_ExitAcquision;
                // This flag is cleared again in the exit handler.
                MainViewModel.Current.MainCommands.StartOneClickAcquision.IsNoResetFeature = true;
                MainViewModel.Current.MainCommands.StartOneClickAcquision.Execute("SamePlaceColor");
            }
        }

        private void StartOneClickAcquision_ExitAcquision()
        {
            MainViewModel.Current.MainCommands.StartOneClickAcquision.IsNoResetFeature = false;
            // Detached first so the handler runs once per preview and is not stacked across
            // previews.
            MainViewModel.Current.MainCommands.StartOneClickAcquision.ExitAcquision -= StartOneClickAcquision_ExitAcquision;

            UIThreadUtil.DoEvents();

            // When the window was disposed during acquisition, the image work is skipped but
            // IsIdle is still restored.
            if (!isDisposed)
            {
                // The cursor selects the single plane at index 1, with no maximum projection or
                // sum, so the preview shows one image.
                var cross = MainViewModel.Current.ViewerViewModel.MakeLocalImageCursor();
                cross.Zindex = 1;
                cross.Mip = false;
                cross.Sum = false;
                var previewData = this.LiveViewerViewModel.MeasurementPrevirewData.GetImage(cross);
                this.LiveViewerViewModel.DataBaseImageUpdate(previewData, this.ChannelList, null, 1);


                foreach (ChannelImagePresentationParamViewModel contrastVM in ChannelImagePresentationParams)
                {
                    // Only non-null images for this channel; one image uses its data directly,
                    // several go through the combined contrast calculation, and a channel with
                    // none keeps its old histogram.
                    var image = previewData.Where(img => img != null && img.Description.ChannelNumber == contrastVM.ChannelNumber);
                    if (image.Count() != 0)
                    {
                        var histogram = ImageHistogramMaker.MakeUIHistogram(image.Count() == 1 ? 
                                                                            image.First().Data : 
                                                                            ViewerViewModel.GetCotrastCalcData(image), 
                                                                            (int)contrastVM.UIWidth_pixel);
                        contrastVM.UpdateHistogramPlotPoints(histogram);
                    }
                }

                CellSamplingPositioViewModel.UpdateCellSamplerViewModel(false);
                // Refreshes the Z offset text, which the ZValue setter does not raise.
                RaisePropertyChanged(nameof(OffsetPosZStr));
            }
            IsIdle = true;
        }
        #endregion

        #region Dispose

        /// <summary>
        /// Calling it again does nothing; clearing both child view models through their setters
        /// detaches this object's event handlers.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            isDisposed = true;

            this.LiveViewerViewModel = null;
            this.CellSamplingPositioViewModel = null;

            GC.SuppressFinalize(this);
        }

        private bool isDisposed = false;
        #endregion
    }
}
