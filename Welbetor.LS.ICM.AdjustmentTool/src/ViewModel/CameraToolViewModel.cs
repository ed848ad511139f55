/*
 * Runs a camera for the adjustment tool and shows its 16-bit images. Snap takes one image, and
 * StartLive starts a BackgroundWorker running LiveWorker. Both pass each image to ShowImage, which
 * stores it, sets the contrast from the histogram when auto contrast is on, and calls Render to
 * build an 8-bit gray or pseudo-color bitmap. The view supplies callbacks for the histogram, the
 * color gauge, the current lens and a screen capture. Other windows call the FromAdjustmentWindow
 * methods, which run Snap and Save on the dispatcher thread and pause and resume live around a
 * serial-tool capture sequence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.AdjustmentTool.Model;
using Welbetor.LS.ICM.AdjustmentTool.Model.R104;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// カメラツールの ViewModel: 撮影とライブ表示(グレーか疑似カラー)、ヒストグラムとコントラスト、
    /// 画像の保存、目盛りを写した画像からの対物レンズの倍率の補正値
    /// </summary>
    public class CameraToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Used as the wait for the camera to become idle and as the base of the wait for a new
        /// image, which adds the exposure time to it.
        /// </summary>
        private const int SnapTimeout_ms = 10000;

        private readonly CameraAccessor camera;
        private readonly Dispatcher dispatcher;
        private readonly TiffCompressOption compressOption;
        /// <summary>
        /// One converter is reused for every Rainbow render.
        /// </summary>
        private readonly PseudoColorConvertor pseudoColorConvertor = new PseudoColorConvertor();
        /// <summary>
        /// A new worker is created on each StartLive, and it is stopped through isLive rather than
        /// by cancelling it.
        /// </summary>
        private BackgroundWorker liveWorker;
        /// <summary>
        /// Volatile because LiveWorker reads it on its background thread through IsLiveStopDlg
        /// while the UI thread writes it.
        /// </summary>
        private volatile bool isLive;
        /// <summary>
        /// Written by PreProcessSaveSnapFromAdjustmentWindow and read by
        /// PostProcessSaveSnapFromAdjustmentWindow to decide whether live restarts.
        /// </summary>
        private bool wasLiveBeforeSnapSave;
        /// <summary>
        /// Holds the last image from Snap or live and stays null until the first one arrives;
        /// Render, Save, UpdatePosAndImage and CalcMagCorrection all read it.
        /// </summary>
        private YCVImage currentImage;
        private BitmapSource displayImage;
        /// <summary>
        /// Passed to the camera in microseconds, so the default 100 ms becomes 100000.
        /// </summary>
        private double exposure_ms = 100;
        private int binning;
        private int minContrast;
        /// <summary>
        /// The default maximum covers the full 16-bit range, so display starts with 0 to 65535.
        /// </summary>
        private int maxContrast = ushort.MaxValue;
        private bool isAutoContrast = true;
        /// <summary>
        /// Any mode other than Rainbow renders as gray.
        /// </summary>
        private CameraShowMode cameraShowMode = CameraShowMode.None;
        private double scale = 1.0;
        private string positionText = string.Empty;
        private string magnificationResult = string.Empty;
        private Visibility specialMenuPinholeVisibility = Visibility.Collapsed;

        public CameraToolViewModel(CameraAccessor camera, CameraParameter cameraParameter, bool isMono, List<int> availableBinnings,
            Dispatcher dispatcher, EquipmentProvider equipmentProvider, AdjustmentParameter adjustmentParameter,
            TiffCompressOption compressOption, bool isYMGMode)
        {
            this.camera = camera;
            this.CameraParameter = cameraParameter;
            this.IsMono = isMono;
            this.AvailableBinnings = availableBinnings;
            // FirstOrDefault gives 0 when the list is empty.
            this.binning = availableBinnings.FirstOrDefault();
            this.dispatcher = dispatcher;
            this.EquipmentProvider = equipmentProvider;
            this.compressOption = compressOption;
            this.IsYMGMode = isYMGMode;
            // A null adjustmentParameter gives an empty list, and otherwise each laser
            // specification is wrapped in its own view model.
            this.LaserSpecifications = adjustmentParameter?.LaserSpecificationList.Select(spec => new LaserSpecificationViewModel { Source = spec }).ToList()
                ?? new List<LaserSpecificationViewModel>();
            // The folder is created only when Save runs.
            this.SaveFolder = Path.Combine(FolderUtil.GetTool(), "Snap");
        }

        #region プロパティ

        public CameraParameter CameraParameter { get; }

        /// <summary>モノクロカメラ</summary>
        public bool IsMono { get; }

        public bool IsYMGMode { get; }

        public EquipmentProvider EquipmentProvider { get; }

        /// <summary>調整パラメータのレーザーごとの規格</summary>
        public List<LaserSpecificationViewModel> LaserSpecifications { get; }

        public List<int> AvailableBinnings { get; }

        /// <summary>表示する画像</summary>
        public BitmapSource DisplayImage
        {
            get { return displayImage; }
            private set
            {
                displayImage = value;
                RaisePropertyChanged("DisplayImage");
            }
        }

        /// <summary>最後に撮った画像</summary>
        public YCVImage CurrentImage
        {
            get { return currentImage; }
        }

        /// <summary>露光時間[ms]</summary>
        public double Exposure_ms
        {
            get { return exposure_ms; }
            set
            {
                exposure_ms = value;
                RaisePropertyChanged("Exposure_ms");
            }
        }

        /// <summary>
        /// Gain raises no change notification and is read only when Snap or StartLive runs.
        /// </summary>
        public int Gain { get; set; } = 100;

        /// <summary>
        /// Snap and StartLive read this value, and CalcMagCorrection uses it to scale the pixel
        /// size. A running live keeps the binning it started with.
        /// </summary>
        public int Binning
        {
            get { return binning; }
            set
            {
                binning = value;
                RaisePropertyChanged("Binning");
            }
        }

        /// <summary>ライブ中</summary>
        public bool IsLive
        {
            // Change notification is raised by StartLive and StopLive, not by this getter.
            get { return isLive; }
        }

        /// <summary>表示の最小値(これ以下を黒・青にする)</summary>
        public int MinContrast
        {
            get { return minContrast; }
            // The setter does not re-render, so the new contrast shows with the next image or the
            // next change of CameraShowMode.
            set
            {
                minContrast = value;
                RaisePropertyChanged("MinContrast");
            }
        }

        /// <summary>表示の最大値(これ以上を白・赤にする)</summary>
        public int MaxContrast
        {
            get { return maxContrast; }
            set
            {
                maxContrast = value;
                RaisePropertyChanged("MaxContrast");
            }
        }

        /// <summary>画像ごとに、平均±3σをコントラストにする</summary>
        public bool IsAutoContrast
        {
            get { return isAutoContrast; }
            // When true, every ShowImage overwrites MinContrast and MaxContrast from the
            // histogram.
            set
            {
                isAutoContrast = value;
                RaisePropertyChanged("IsAutoContrast");
            }
        }

        /// <summary>表示のモード(Rainbow は疑似カラー)</summary>
        public CameraShowMode CameraShowMode
        {
            get { return cameraShowMode; }
            set
            {
                cameraShowMode = value;
                RaisePropertyChanged("CameraShowMode");
                // Re-rendering here lets a mode switch show at once on the current image without a
                // new capture.
                Render();
            }
        }

        /// <summary>表示の倍率</summary>
        public double Scale
        {
            get { return scale; }
            set
            {
                scale = value;
                RaisePropertyChanged("Scale");
            }
        }

        /// <summary>マウスの位置の画素と値</summary>
        public string PositionText
        {
            get { return positionText; }
            private set
            {
                positionText = value;
                RaisePropertyChanged("PositionText");
            }
        }

        /// <summary>
        /// Tiff writes the raw 16-bit data, png writes DisplayImage, and any other mode saves the
        /// view's rendering through GetControlRenderTargetBitmap.
        /// </summary>
        public SaveMode SaveMode { get; set; } = SaveMode.tiff;

        /// <summary>画像を保存するフォルダ</summary>
        public string SaveFolder { get; set; }

        /// <summary>倍率補正で囲んだ範囲(画像の画素)</summary>
        public Rect OMCRect { get; set; }

        /// <summary>目盛り1つの長さ[um]</summary>
        public double OneTickDistance_um { get; set; } = 10;

        /// <summary>倍率の補正値(実際の倍率 / 公称の倍率)</summary>
        public string MagnificationResult
        {
            get { return magnificationResult; }
            private set
            {
                magnificationResult = value;
                RaisePropertyChanged("MagnificationResult");
            }
        }

        /// <summary>ピンホールのメニューの表示(YMG モード)</summary>
        public Visibility SpecialMenuPinholeVisibility
        {
            get { return specialMenuPinholeVisibility; }
            set
            {
                specialMenuPinholeVisibility = value;
                RaisePropertyChanged("SpecialMenuPinholeVisibility");
            }
        }

        /// <summary>今の対物レンズ(手動操作画面から)</summary>
        public Func<ObjectiveLens> GetCurrentObjectLens { get; set; }

        /// <summary>
        /// Invoked only in Rainbow mode, with the minimum contrast, the maximum contrast and 256.
        /// </summary>
        public Action<int, int, int> UpdateColorGage { get; set; }

        /// <summary>
        /// Invoked with the contrast minimum and maximum, then the fixed axis range 0 to 65535,
        /// then the histogram.
        /// </summary>
        public Action<int, int, int, int, Histogram> UpdateHistogram { get; set; }

        public Action<int, int> UpdateHistgramLine { get; set; }

        public Func<RenderTargetBitmap> GetControlRenderTargetBitmap { get; set; }

        #endregion

        #region 撮影とライブ

        /// <summary>
        /// 1枚撮って表示する(ライブ中はライブを止める)
        /// </summary>
        public bool Snap()
        {
            // StopLive only clears the flag, so the wait below gives the live capture up to
            // SnapTimeout_ms to reach idle before the buffer is reused.
            StopLive();
            this.camera.IProperty.CaptureIdleEvent.WaitOne(SnapTimeout_ms);
            // Clearing the buffer makes sure the image read below comes from this capture and not
            // from an earlier live frame.
            this.camera.IProperty.ImageBuffer.Clear();
            // Exposure is sent in microseconds, so 100 ms becomes 100000.
            this.camera.IFunction.SetParameter((uint)(this.Exposure_ms * 1000), this.Gain, this.Binning);
            this.camera.IFunction.CaptureStart(1);
            // WaitAny returns the index of the first signalled event, or WaitHandle.WaitTimeout.
            // The limit grows with exposure, so 100 ms gives a wait of up to 10100 ms.
            int signal = WaitHandle.WaitAny(this.camera.IProperty.ImageBuffer.SyncEvents.AutoEventArray, SnapTimeout_ms + (int)this.Exposure_ms);
            // Only the NewImage signal reads the buffer; a timeout or any other event leaves image
            // null.
            var image = signal == (int)ImageBufferStateNotifaction.NewImage ? this.camera.IProperty.ImageBuffer.GetImage() : null;
            if (image == null)
            {
                // On failure the current image and the display stay as they were.
                return false;
            }
            ShowImage(image, ImageHistogramMaker.CreateHistogram(image.data));
            return true;
        }

        /// <summary>
        /// ライブを始める(画像は LiveWorker が撮り、UI のスレッドで表示する)
        /// </summary>
        public void StartLive()
        {
            // A second start while live is ignored, so only one worker runs from here.
            if (this.isLive)
            {
                return;
            }
            // Set before the worker starts so that IsLiveStopDlg reads true on its first check.
            this.isLive = true;
            var worker = new LiveWorker { Camera = this.camera, IsLiveStopDlg = () => !this.isLive };
            // The worker calls this on its own thread, and BeginInvoke queues ShowImage on the UI
            // thread without blocking acquisition.
            worker.ImageUpdated = (image, histogram) => this.dispatcher.BeginInvoke(new Action(() => ShowImage(image, histogram)));
            this.liveWorker = new BackgroundWorker();
            this.liveWorker.DoWork += worker.DoLiveAcquisition;
            // Exposure, gain and binning are fixed when live starts; later changes apply only
            // after live is restarted.
            this.liveWorker.RunWorkerAsync(new LiveParameter { Exposure_us = (uint)(this.Exposure_ms * 1000), Gain = this.Gain, Binning = this.Binning });
            RaisePropertyChanged("IsLive");
        }

        /// <summary>ライブを止める</summary>
        public void StopLive()
        {
            // Returns at once; the worker stops when it next checks IsLiveStopDlg.
            this.isLive = false;
            RaisePropertyChanged("IsLive");
        }

        private void ShowImage(YCVImage image, Histogram histogram)
        {
            this.currentImage = image;
            if (this.IsAutoContrast)
            {
                this.MinContrast = histogram.Minσ;
                // The maximum is kept at least one above the minimum so that Render's range stays
                // positive. For example, Minσ 500 and Maxσ 480 give 500 and 501.
                this.MaxContrast = Math.Max(histogram.Minσ + 1, histogram.Maxσ);
            }
            this.UpdateHistogram?.Invoke(this.MinContrast, this.MaxContrast, 0, ushort.MaxValue, histogram);
            Render();
        }

        /// <summary>
        /// 画像をコントラストで 8bit のグレー、または疑似カラー(青→赤)にして表示する
        /// </summary>
        private void Render()
        {
            // Copied to a local so a new image assigned during rendering does not mix two frames.
            var image = this.currentImage;
            if (image == null)
            {
                return;
            }
            if (this.CameraShowMode == CameraShowMode.Rainbow)
            {
                var rgb = this.pseudoColorConvertor.Convert(image.data, this.MinContrast, this.MaxContrast);
                // Rgb24 uses three bytes per pixel, so the stride is Width * 3.
                this.DisplayImage = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Rgb24, null, rgb, image.Width * 3);
                this.UpdateColorGage?.Invoke(this.MinContrast, this.MaxContrast, 256);
            }
            else
            {
                // The range is at least 1, so equal contrast limits cannot divide by zero.
                double range = Math.Max(1, this.MaxContrast - this.MinContrast);
                // Maps the contrast window linearly onto 0 to 255 and clamps values outside it.
                // For example, with min 1000 and max 2000, a value of 1500 gives 127.5, which the
                // cast truncates to 127, and a value of 800 clamps to 0.
                var gray = image.data.Select(v => (byte)Math.Max(0, Math.Min(255, (v - this.MinContrast) * 255.0 / range))).ToArray();
                this.DisplayImage = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Gray8, null, gray, image.Width);
            }
        }

        #endregion

        #region マウスと倍率補正

        /// <summary>マウスの位置(表示している画像の座標)の画素の値を出す</summary>
        public void UpdatePosAndImage(Point point, double actualWidth, double actualHeight)
        {
            var image = this.currentImage;
            if (image == null || actualWidth <= 0 || actualHeight <= 0)
            {
                return;
            }
            // Scales control coordinates to image pixels. For example, a 2048-pixel-wide image
            // shown 512 wide maps X 100 to pixel 400.
            int x = (int)(point.X * image.Width / actualWidth);
            int y = (int)(point.Y * image.Height / actualHeight);
            if (x < 0 || y < 0 || x >= image.Width || y >= image.Height)
            {
                UpdateOutRangePos();
                return;
            }
            // The data is row-major, so pixel (x, y) is at y * Width + x.
            this.PositionText = string.Format("X:{0} Y:{1} Value:{2}", x, y, image.data[y * image.Width + x]);
        }

        /// <summary>マウスが画像の外に出た</summary>
        public void UpdateOutRangePos()
        {
            this.PositionText = string.Empty;
        }

        /// <summary>
        /// 囲んだ範囲の目盛りの間隔から、今の対物レンズの倍率の補正値を求める(求められなければ例外)
        /// </summary>
        public void CalcMagCorrection()
        {
            // Throws when GetCurrentObjectLens is unset or returns null, or when no image has been
            // taken yet.
            var lens = this.GetCurrentObjectLens?.Invoke();
            if (lens == null || this.currentImage == null)
            {
                throw new InvalidOperationException("No objective lens or no image.");
            }
            // Gives the pixel size as the horizontal cell size times the binning, with binning 0
            // treated as 1. For example, a 6.5 um cell at binning 2 gives 13 um.
            double pixelSize_um = (double)this.camera.HorizonalCellSize_um * Math.Max(1, this.Binning);
            double value = MagnificationCalculator.Calc((double)lens.Magnification, this.OneTickDistance_um, pixelSize_um, this.currentImage, this.OMCRect);
            // The result is shown with the lens name and four decimals.
            this.MagnificationResult = lens.ProductInformation.Name + ": " + value.ToString("F4");
        }

        #endregion

        #region 保存

        /// <summary>
        /// 表示している画像を保存する(tiff は 16bit の画像、png は表示している画像、pngWindow は画面)
        /// </summary>
        /// <returns>保存したファイル(保存する画像が無ければ null)</returns>
        public string Save(string fileName)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(this.SaveFolder);
            BitmapEncoder encoder;
            string extension;
            if (this.SaveMode == SaveMode.tiff)
            {
                var image = this.currentImage;
                if (image == null)
                {
                    // Returns null without writing a file when no image has been taken.
                    return null;
                }
                encoder = new TiffBitmapEncoder { Compression = this.compressOption };
                // The raw 16-bit values are written as Gray16, with a stride of Width * 2 bytes.
                encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Gray16, null, image.data, image.Width * 2)));
                extension = ".tif";
            }
            else
            {
                // Png mode saves the displayed bitmap; other modes ask the view for its rendered
                // control, which is null when the callback is unset.
                var source = this.SaveMode == SaveMode.png ? this.DisplayImage : this.GetControlRenderTargetBitmap?.Invoke();
                if (source == null)
                {
                    return null;
                }
                encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                extension = ".png";
            }
            string path = Path.Combine(this.SaveFolder, fileName + extension);
            // File.Create overwrites a file that already has the same name.
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
            return path;
        }

        /// <summary>シリアル通信ツールの撮影の前: ライブを止める</summary>
        public void PreProcessSaveSnapFromAdjustmentWindow()
        {
            // Records whether live was running before it is stopped, so that the post step can
            // restore it.
            this.wasLiveBeforeSnapSave = this.isLive;
            StopLive();
        }

        /// <summary>シリアル通信ツールの撮影の後: ライブだったら再開する</summary>
        public void PostProcessSaveSnapFromAdjustmentWindow()
        {
            if (this.wasLiveBeforeSnapSave)
            {
                // BeginInvoke queues the restart on the UI thread, because the caller may be on
                // another thread.
                this.dispatcher.BeginInvoke(new Action(StartLive));
            }
        }

        /// <summary>シリアル通信ツールから: 撮影してファイル名_番号で保存する</summary>
        public bool SaveSnapFromAdjustmentWindow(int index, string fileName)
        {
            // Invoke runs on the UI thread and blocks the caller until it finishes. Because of &&,
            // Save runs only when Snap succeeds. For example, index 3 with "sample" saves
            // "sample_3.tif" in tiff mode.
            return (bool)this.dispatcher.Invoke(new Func<bool>(() => Snap() && Save(fileName + "_" + index) != null));
        }

        /// <summary>手動操作画面から: 移動の後に撮影する</summary>
        public bool SnapFromAdjustmentWindow()
        {
            return (bool)this.dispatcher.Invoke(new Func<bool>(Snap));
        }

        #endregion

        #region コマンド

        private RelayCommand snapCommand;
        public ICommand SnapCommand
        {
            // The success flag from Snap is discarded by the command.
            get { return snapCommand ?? (snapCommand = new RelayCommand(() => Snap())); }
        }

        private RelayCommand startLiveCommand;
        public ICommand StartLiveCommand
        {
            get { return startLiveCommand ?? (startLiveCommand = new RelayCommand(StartLive)); }
        }

        private RelayCommand stopLiveCommand;
        public ICommand StopLiveCommand
        {
            get { return stopLiveCommand ?? (stopLiveCommand = new RelayCommand(StopLive)); }
        }

        private RelayCommand saveCommand;
        public ICommand SaveCommand
        {
            // The file name is the current time down to milliseconds, so saves made a millisecond
            // or more apart get different names.
            get { return saveCommand ?? (saveCommand = new RelayCommand(() => Save(DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")))); }
        }

        #endregion
    }
}
