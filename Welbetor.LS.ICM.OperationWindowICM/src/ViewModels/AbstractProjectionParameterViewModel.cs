/*
 * Base view model for projection-parameter dialogs that rebuilds images on one BackgroundWorker
 * and merges requests that arrive while it is busy. UpdateImage either starts the worker with four
 * flags or, if the worker is running, ORs the flags into preParameter and sets nextRun. On
 * completion, worker_RunWorkerCompleted signals loadImageAutoResetEvent, replays the merged flags
 * through UpdateImage and turns CanOperation on. Derived classes supply UpdateImage_Main, which
 * does the actual work on the worker thread. Dispose waits on changeContrastResetEvent, and if a
 * pass is running it postpones releasing the worker and wait handles until that pass completes.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels {
    public abstract class AbstractProjectionParameterViewModel : ViewModelBase, IDisposable {
        //バックグラウンドで処理終了するときの引数
        protected bool isStop = false;
        //IsBusyがtrueだったら処理終了後もう一回実行する必要がある
        protected bool nextRun = false;
        //画像Load用のBackgroundWorker
        protected BackgroundWorker imageLoadWorker;
        //画像ロード用
        protected object imageLoadWorkerLockObj = new object();
        //Worker終了待ち用
        protected AutoResetEvent loadImageAutoResetEvent = new AutoResetEvent(false);
        //処理値をワーカースレッド分スタック
        protected bool[] preParameter = null;
        //コントラストの初期化が終わったか
        protected bool isUpdateContrast = true;
        /// <summary>
        /// Starts signalled, and Dispose blocks on it first, so a derived class that resets it
        /// holds off disposal until it sets the event again.
        /// </summary>
        protected ManualResetEvent changeContrastResetEvent = new ManualResetEvent(true);
        //バックグラウンドで終了する時にDisposeする
        private bool doDisposeWorkerComplated = false;
        //OKボタンの使用可能処理
        protected bool? canOperation = null;

        #region 継承先に実装する機能
        public List<YImage> RawImages { get; set; }
        /// <summary>
        /// Called by worker_DoWork on a thread-pool thread with the four flags given to
        /// UpdateImage, in the order top, bottom, projection, forceAutoContrast.
        /// </summary>
        protected abstract void UpdateImage_Main(bool doTopImage, bool doBottomImage, bool doProjectionImage, bool forceAutoContrast);
        #endregion

        public AbstractProjectionParameterViewModel() {
            imageLoadWorker = new BackgroundWorker();
            imageLoadWorker.DoWork += worker_DoWork;
            imageLoadWorker.RunWorkerCompleted += worker_RunWorkerCompleted;
        }

        //OKボタンの使用可能プロパティ
        public bool CanOperation { get => canOperation.HasValue ? canOperation.Value : false; set { canOperation = value; RaisePropertyChanged("CanOperation"); } }
        //UpdatingImageプロパティ
        private bool doUpdatingImage = false;
        public bool DoUpdatingImage { get => doUpdatingImage; set { doUpdatingImage = value; RaisePropertyChanged("DoUpdatingImage"); } }
        //OKボタンの使用可能プロパティ
        private bool isEnableOKButton = true;
        public bool IsEnableOKButton { get => isEnableOKButton; set { isEnableOKButton = value; RaisePropertyChanged("IsEnableOKButton"); } }
        //Zの順番のプロパティ
        private ImagingProtocol zRange;
        public ImagingProtocol ZRange { get => zRange; set { zRange = value; RaisePropertyChanged("ZRange"); RaisePropertyChanged("TopZ"); RaisePropertyChanged("ButtomZ"); RaisePropertyChanged("ZStackTarget"); } }
        //ZIndex開始と終了のプロパティ
        private List<int> zValue;
        /// <summary>
        /// The new list is compared element by element with the current one, where index 0 is the
        /// bottom and index 1 the top, so that only the ends that moved are rebuilt; the projection
        /// is always rebuilt. For example, current {1, 10} and value {1, 8} give UpdateImage(true,
        /// false, true, false). The value must have at least two elements.
        /// </summary>
        public virtual List<int> ZValue {
            set {
                bool changedBottom = false;
                if(ZValue[0] != value[0]) {
                    ZValue[0] = value[0];
                    changedBottom = true;
                }
                bool changedTop = false;
                if(ZValue[1] != value[1]) {
                    ZValue[1] = value[1];
                    changedTop = true;
                }
                zValue = value;
                RaisePropertyChanged("ZValue");
                RaisePropertyChanged("BottomZ");
                RaisePropertyChanged("TopZ");
                UpdateOKButton();
                UpdateImage(changedTop, changedBottom, true, false);
            }
            // Created lazily: {1, 1} when ZRange is null, otherwise {1, Slices}, so 20 slices give
            // {1, 20}. Once created, the list is not recomputed when ZRange changes later.
            get => zValue == null ? zValue = zRange == null ? new List<int> { 1, 1 } : new List<int> { 1, zRange.ZSetting.Slices } : zValue; }
        //#z開始プロパティ
        public int BottomZ { get => ZValue[0]; set { if(ZValue[0] != value) { zValue[0] = value; RaisePropertyChanged("BottomZ"); RaisePropertyChanged("ZValue"); UpdateImage(false, true, true, false); } } }
        //#z終了プロパティ
        public int TopZ { get => ZValue[1]; set { if(ZValue[1] != value) { zValue[1] = value; RaisePropertyChanged("TopZ"); RaisePropertyChanged("ZValue"); UpdateImage(true, false, true, false); } } }
        //#z最小
        private int minZ = 1;
        public int MinZ { get => minZ; set { minZ = value; RaisePropertyChanged("MinZ"); } }
        //#z最大
        private int maxZ = 1;
        public int MaxZ { get => maxZ; set { maxZ = value; RaisePropertyChanged("MaxZ"); } }
        //Update Contrast ＆ Update Image の設定プロパティ
        private bool isUpdateImage = true;
        public bool IsUpdateImage { get => isUpdateImage; set { isUpdateImage = value; RaisePropertyChanged("IsUpdateImage"); } }
        private double imageScale = 0.5;
        public double ImageScale { get => imageScale; set { imageScale = value; RaisePropertyChanged("ImageScale"); } }
        //画像の座標
        private string locationStr = "---, ---";
        public string LocationStr { get => locationStr; set { locationStr = value; RaisePropertyChanged("LocationStr"); } }
        //画像の輝度値プロパティ
        private string intensityStr = "---";
        public string IntensityStr { get => intensityStr; set { intensityStr = value; RaisePropertyChanged("IntensityStr"); } }

        //画像の更新
        protected void UpdateImage(bool doTopImage, bool doBottomImage, bool doProjectionImage, bool forceAutoContrast) {
            // Requests are dropped while IsUpdateImage is false and after Dispose_Main has closed
            // the event, so nothing is started on a disposed worker.
            if(!IsUpdateImage || loadImageAutoResetEvent.SafeWaitHandle.IsClosed) {
                return;
            }
            // While busy, the flags are ORed under the lock so no requested image is lost. For
            // example, pending {T, F, T, F} plus a new {F, T, T, F} gives {T, T, T, F}, and one
            // follow-up pass is queued. isStop is raised so the running pass can see that newer
            // input is waiting.
            if(imageLoadWorker.IsBusy) {
                lock(imageLoadWorkerLockObj) {
                    nextRun = true;
                    if(preParameter == null) {
                    preParameter = new bool[] { doTopImage, doBottomImage, doProjectionImage, forceAutoContrast };
                    } else {
                    preParameter = new bool[] { doTopImage || preParameter[0], doBottomImage || preParameter[1], doProjectionImage || preParameter[2], forceAutoContrast || preParameter[3] };
                    }
                    isStop = true;
                }
            } else {
                // The event is reset so that anyone waiting on it blocks until this pass
                // completes, and both flags are cleared for the new run.
                loadImageAutoResetEvent.Reset();
                isStop = false;
                nextRun = false;
                imageLoadWorker.RunWorkerAsync(new object[] { doTopImage, doBottomImage, doProjectionImage, forceAutoContrast });
            }
        }
        private void worker_DoWork(object sender, DoWorkEventArgs e) {
            var arg = e.Argument as object[];
            UpdateImage_Main((bool)arg[0], (bool)arg[1], (bool)arg[2], (bool)arg[3]);
            // Reports whether a newer request came in during the pass; the completed handler does
            // not read this result.
            e.Result = isStop;
        }
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            // The event is set before any replay, so waiters are released as soon as this pass
            // ends, even if another pass follows.
            loadImageAutoResetEvent.Set();
            // The merged flags are copied and cleared under the lock, then passed to UpdateImage,
            // which resets nextRun when it starts the new pass.
            if(nextRun) {
                bool doTopImage, doBottomImage, doProjectionImage, forceAutoContrast;
                lock(imageLoadWorkerLockObj) {
                    doTopImage = preParameter[0];
                    doBottomImage = preParameter[1];
                    doProjectionImage = preParameter[2];
                    forceAutoContrast = preParameter[3];
                    preParameter = null;
                }
            UpdateImage(doTopImage, doBottomImage, doProjectionImage, forceAutoContrast);
            }
            // CanOperation becomes true after the first pass that completes without an error and stays true.
            if(e.Error == null && (!canOperation.HasValue || !canOperation.Value)) {
                CanOperation = true;
            }
            // Dispose ran while the worker was busy, so resources are released here, once the pass
            // has finished.
            if(doDisposeWorkerComplated) {
                Dispose_Main();
            }
        }
        /// <summary>
        /// The base version always enables the button; derived classes override it to check their
        /// own parameters whenever ZValue is set.
        /// </summary>
        protected virtual void UpdateOKButton() {
            IsEnableOKButton = true;
        }
        protected int[] GetAutoContrastValue(SourceImageViewModel image) {
            return GetAutoContrastValue(new List<SourceImageViewModel> { image });
        }
        /// <summary>
        /// Collects the first view image of each source. Sources without one are skipped, and
        /// width, height and stride come from the last image collected. If no image is found, an
        /// empty array with zero sizes is passed to GetContrastValueU16 in Skip mode.
        /// </summary>
        protected int[] GetAutoContrastValue(List<SourceImageViewModel> imageList) {
            List<IntPtr> list = new List<IntPtr>();
            int width = 0, height = 0, stride = 0;
            foreach(var image in imageList) {
                GetImageInfo(image, ref list, ref width, ref height, ref stride);
            }
            return AdjustmentOfContrast.GetContrastValueU16(list.ToArray(), width, height, stride, AdjustmentOfContrast.Mode.Skip);
        }
        /// <summary>
        /// Appends only when the source has a non-null first image; otherwise list and the size
        /// arguments are left unchanged.
        /// </summary>
        protected void GetImageInfo(SourceImageViewModel imageBlockViewModel, ref List<IntPtr> list, ref int width, ref int height, ref int stride) {
            if(imageBlockViewModel.ViewImageSourceList != null && imageBlockViewModel.ViewImageSourceList.Count > 0) {
                var img = imageBlockViewModel.ViewImageSourceList.First();
                if(img != null) {
                    list.Add(img.ImageData);
                    width = img.Width;
                    height = img.Height;
                    stride = img.Stride;
                }
            }
        }
        public virtual void Dispose() {
            changeContrastResetEvent.WaitOne();

            // If a pass is running, disposal is deferred to worker_RunWorkerCompleted; clearing
            // nextRun stops a queued replay from starting afterwards.
            if(imageLoadWorker.IsBusy)
                lock(imageLoadWorker) {
                    nextRun = false;
                    isStop = true;
                    doDisposeWorkerComplated = true;
            }else
                Dispose_Main();
        }
        public virtual void Dispose_Main() {
            imageLoadWorker.DoWork -= worker_DoWork;
            imageLoadWorker.RunWorkerCompleted -= worker_RunWorkerCompleted;
            imageLoadWorker.Dispose();

            // The IsClosed checks let a second call skip handles that are already closed.
            if(!loadImageAutoResetEvent.SafeWaitHandle.IsClosed) {
                loadImageAutoResetEvent.Dispose();
            }

            if(!changeContrastResetEvent.SafeWaitHandle.IsClosed) {
                changeContrastResetEvent.Dispose();
            }
        }
    }
}
