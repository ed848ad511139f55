/*
 * View model for the DPC parameter dialog. It holds a copy of a DPCParameter and exposes its
 * fields as bindable properties whose setters raise change notifications and mostly redraw only
 * the result image. The top and bottom source images are taken at TopZ and BottomZ, and the result
 * image is projected from the raw image stack. Contrast works in auto or manual mode, with one
 * shared limit pair for the two source images and one for the result image. The contrast methods
 * reset and set changeContrastResetEvent, which UpdateImage_Main waits on before redrawing.
 * Initialize must run first to supply the parameter, the Z range and RawImages; SearchZIndex
 * reports through CompleteSearchedZIndex, which clamps the found Z pair and stores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using DPCCreatorLoader = Welbetor.LS.ICM.ImageLib.ImageProcessingLib.DPCCreatorLoader;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// TopZ, BottomZ, MinZ, MaxZ, RawImages, IsUpdateImage, isStop, preParameter, isUpdateContrast
    /// and changeContrastResetEvent come from the base class.
    /// </summary>
    public class DPCParameterViewModel : AbstractProjectionParameterViewModel
    {
        #region " Fields "

        /// <summary>
        /// DPCパラメータ
        /// </summary>
        private DPCParameter source = new DPCParameter();

        /// <summary>
        /// アルファ値タイプ
        /// </summary>
        private AlphaValueType alphaType = AlphaValueType.Three;


        /// <summary>
        /// 起点画像(上)
        /// </summary>
        private SourceImageViewModel topImage = new SourceImageViewModel();

        /// <summary>
        /// 起点画像(下)
        /// </summary>
        private SourceImageViewModel bottomImage = new SourceImageViewModel();

        /// <summary>
        /// Auto or manual mode and the shared limits for both source images; the defaults 0 and
        /// 10000 apply until auto contrast or the user replaces them.
        /// </summary>
        private bool sourceAutoContrast = true;
        private int sourceContrastMin;
        private int sourceContrastMax = 10000;


        /// <summary>
        /// DPC画像
        /// </summary>
        private DPCImageViewModel dpcImage = new DPCImageViewModel();

        /// <summary>
        /// コントラスト計算モード（自動：True, 手動：False）
        /// </summary>
        private bool dpcAutoContrast = true;
        /// <summary>
        /// DPC画像コントラスト値(最小)
        /// </summary>
        private int dpcContrastMin;
        /// <summary>
        /// DPC画像コントラスト値(最大)
        /// </summary>
        private int dpcContrastMax = 10000;

        #endregion

        #region " Constructors "

        public DPCParameterViewModel()
        {
        }

        #endregion

        #region " Properties "

        /// <summary>
        /// DPC取得用コマンドに渡すためのDPCパラメータ
        /// </summary>
        public DPCParameter Source
        {
            get
            {
                return this.source;
            }
            set
            {
                // Alpha and ContrastAbsValue read through Source, so they are notified too;
                // nothing is redrawn and AlphaType is not derived again here.
                this.source = value;
                this.RaisePropertyChanged("Source");
                this.RaisePropertyChanged("Alpha");
                this.RaisePropertyChanged("ContrastAbsValue");
            }
        }

        /// <summary>
        /// アルファ値
        /// </summary>
        public decimal Alpha
        {
            get
            {
                return this.Source.Alpha;
            }
            set
            {
                // There is no equality check, so setting the same value still redraws the result
                // image; the flags mean top, bottom, result and forced auto contrast.
                this.Source.Alpha = value;
                this.RaisePropertyChanged("Alpha");
                this.UpdateImage(false, false, true, false);
            }
        }

        public AlphaValueType AlphaType
        {
            get
            {
                return this.alphaType;
            }
            set
            {
                this.alphaType = value;
                this.RaisePropertyChanged("AlphaType");
                // The enum's integer (3 or 5) becomes the alpha, so changing the type also redraws
                // the result image.
                this.Alpha = (int)value;
            }
        }

        /// <summary>
        /// コントラスト値
        /// </summary>
        public decimal ContrastAbsValue
        {
            get
            {
                return this.Source.ContrastAbsValue;
            }
            set
            {
                // Equality guard: an unchanged value neither notifies nor redraws.
                if (this.Source.ContrastAbsValue != value)
                {
                    this.Source.ContrastAbsValue = value;
                    this.RaisePropertyChanged("ContrastAbsValue");
                    UpdateImage(false, false, true, false);
                }
            }
        }

        /// <summary>
        /// DPC計算モード
        /// </summary>
        public DPCModeType DPCMode
        {
            get
            {
                return this.Source.DPCMode;
            }
            set
            {
                this.Source.DPCMode = value;
                this.RaisePropertyChanged("DPCMode");
                UpdateImage(false, false, true, false);
                // The OK state depends on the mode, because MIURA skips the Z-span check.
                UpdateOKButton();
            }
        }

        /// <summary>
        /// DPC正規化エネルギー
        /// </summary>
        public decimal NormalizeEnergy
        {
            get
            {
                return this.Source.DPCMultiParameter.NormalizeEnergy;
            }
            set
            {
                // Reached from the UI or from CalculateNormalizeValue; only a changed value
                // redraws.
                if (this.Source.DPCMultiParameter.NormalizeEnergy != value)
                {
                    this.Source.DPCMultiParameter.NormalizeEnergy = value;
                    this.RaisePropertyChanged("NormalizeEnergy");
                    UpdateImage(false, false, true, false);
                }
            }
        }

        public int GridSize
        {
            get
            {
                return this.Source.DPCMultiParameter.GridSize;
            }
            set
            {
                if (this.Source.DPCMultiParameter.GridSize != value)
                {
                    this.Source.DPCMultiParameter.GridSize = value;
                    this.RaisePropertyChanged("GridSize");
                    UpdateImage(false, false, true, false);
                }
            }
        }

        /// <summary>
        /// ステップ間隔
        /// </summary>
        public int Step
        {
            get
            {
                return Source.DPCMultiParameter.ZStep;
            }
            set
            {
                // The step feeds the OK check, so the button state is refreshed before the redraw.
                if (Source.DPCMultiParameter.ZStep != value)
                {
                    Source.DPCMultiParameter.ZStep = value;
                    RaisePropertyChanged("Step");
                    UpdateOKButton();
                    UpdateImage(false, false, true, false);
                }
            }
        }

        /// <summary>
        /// 計測値
        /// </summary>
        public override List<int> ZValue
        {
            get
            {
                return base.ZValue;
            }
            set
            {
                // DeltaZ is half the Z span in micrometres. For TopZ 12, BottomZ 4 and a step
                // height of 0.5 it is 8 × 0.5 / 2 = 2.
                base.ZValue = value;
                // ±を算出する
                Source.DeltaZ = (TopZ - BottomZ) * ZRange.ZSetting.StepHeight_um / 2;
            }
        }

        public SourceImageViewModel TopImage
        {
            get
            {
                return this.topImage;
            }
            set
            {
                this.topImage = value;
                this.RaisePropertyChanged("TopImage");
            }
        }

        public SourceImageViewModel BottomImage
        {
            get
            {
                return this.bottomImage;
            }
            set
            {
                this.bottomImage = value;
                this.RaisePropertyChanged("BottomImage");
            }
        }

        public bool SourceAutoContrast
        {
            get
            {
                return this.sourceAutoContrast;
            }
            set
            {
                // Turning auto on recomputes the shared limits; turning it off keeps the current
                // limits and only redraws both images.
                this.sourceAutoContrast = value;
                this.RaisePropertyChanged("SourceAutoContrast");
                UpdateContrastSourceImage(sourceAutoContrast,true,true);
            }
        }

        /// <summary>
        /// 起点画像　上下　コントラスト値（最小）
        /// </summary>
        public int SourceContrastMin
        {
            get
            {
                return this.sourceContrastMin;
            }
            set
            {
                // In auto mode the call below recomputes the limits, so a manually entered value
                // is replaced. The call writes back through this setter with isUpdateContrast
                // false, which stops the recursion.
                this.sourceContrastMin = value;
                this.RaisePropertyChanged("SourceContrastMin");
                UpdateContrastSourceImage(this.sourceAutoContrast, true, true);
            }
        }

        /// <summary>
        /// 起点画像　上下　コントラスト値（最大）
        /// </summary>
        public int SourceContrastMax
        {
            get { return this.sourceContrastMax; }
            set
            {
                // Same behaviour as SourceContrastMin, including being overwritten while auto mode
                // is on.
                this.sourceContrastMax = value;
                this.RaisePropertyChanged("SourceContrastMax");
                UpdateContrastSourceImage(this.sourceAutoContrast, true, true);
            }
        }

        public DPCImageViewModel DPCImage
        {
            get
            {
                return this.dpcImage;
            }
            set
            {
                this.dpcImage = value;
                this.RaisePropertyChanged("DPCImage");
            }
        }

        public bool DPCAutoContrast
        {
            get
            {
                return this.dpcAutoContrast;
            }
            set
            {
                // Turning auto on recomputes the result image limits; either way the result image
                // is redrawn.
                this.dpcAutoContrast = value;
                this.RaisePropertyChanged("DPCAutoContrast");
                this.UpdateContrastDPCImage(this.dpcAutoContrast);
            }
        }

        /// <summary>
        /// DPC画像コントラスト値(最小)
        /// </summary>
        public int DPCContrastMin
        {
            get
            {
                return this.dpcContrastMin;
            }
            set
            {
                // In auto mode the entered value is replaced by the recomputed limit; re-entry is
                // stopped by isUpdateContrast.
                this.dpcContrastMin = value;
                this.RaisePropertyChanged("DPCContrastMin");
                UpdateContrastDPCImage(this.dpcAutoContrast);
            }
        }
        /// <summary>
        /// DPC画像コントラスト値(最大)
        /// </summary>
        public int DPCContrastMax
        {
            get { return this.dpcContrastMax; }
            set
            {
                this.dpcContrastMax = value;
                this.RaisePropertyChanged("DPCContrastMax");
                UpdateContrastDPCImage(this.dpcAutoContrast);
            }
        }

        #endregion

        #region " Methods "

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="zrange"></param>
        /// <param name="minZ"></param>
        /// <param name="maxZ"></param>
        /// <param name="images"></param>
        public void Initialize(DPCParameter parameter, ImagingProtocol zrange, int minZ, int maxZ, List<YCVImage> images)
        {
            // 初期化中によるイベント実行回避
            bool prevIsUpdate = this.IsUpdateImage;
            // The setters below call UpdateImage, and they run while IsUpdateImage is false; the
            // previous value is restored afterward.
            this.IsUpdateImage = false;

            // The setter also raises notifications for Alpha and ContrastAbsValue.
            this.Source = parameter.Clone() as DPCParameter;
            ImagingProtocol cloneZRange = zrange.Clone() as ImagingProtocol;
            this.ZRange = cloneZRange;
            this.MinZ = minZ;
            this.MaxZ = maxZ;
            // The alpha is mapped to an enum member, and setting AlphaType writes the alpha back.
            // An alpha of 4 matches no member, so it becomes Three and Source.Alpha is rewritten
            // to 3.
            this.AlphaType = GetAlphaValueType(parameter?.Alpha);
            // Each YCVImage is wrapped as a YImage. The result image reads this list by the
            // zero-based index Z - 1.
            this.RawImages = images.Select(x => new YImage(x)).ToList();

            // イベントの有効
            this.IsUpdateImage = prevIsUpdate;
            // Full redraw of all three images with forced auto contrast, so both limit pairs are
            // recomputed from the new images.
            if (this.IsUpdateImage)
            {
                // 画像の更新
                this.UpdateImage(true, true, true, true);
            }
            // OKボタンの更新
            this.UpdateOKButton();
        }

        /// <summary>
        /// 初期値に戻す
        /// </summary>
        public void SetDefault()
        {
            // 初期化中によるイベント実行回避
            bool prevIsUpdate = this.IsUpdateImage;
            // The setters below run while IsUpdateImage is false; the previous value is restored
            // afterward.
            this.IsUpdateImage = false;

            // 初期化
            var initParam = new DPCParameter();

            // View更新
            this.Alpha = initParam.Alpha;
            // Setting AlphaType writes Alpha once more from the enum value.
            this.AlphaType = this.GetAlphaValueType(initParam.Alpha);
            this.ContrastAbsValue = initParam.ContrastAbsValue;
            // BottomZ and TopZ are set to the full available span, MinZ to MaxZ.
            this.BottomZ = this.MinZ;
            this.TopZ = this.MaxZ;
            this.DPCMode = initParam.DPCMode;
            this.NormalizeEnergy = initParam.DPCMultiParameter.NormalizeEnergy;
            this.GridSize = initParam.DPCMultiParameter.GridSize;
            this.Step = initParam.DPCMultiParameter.ZStep;

            // イベントの有効
            this.IsUpdateImage = prevIsUpdate;
            // Full redraw with forced auto contrast, as in Initialize.
            if (this.IsUpdateImage)
            {
                // 画像の更新
                this.UpdateImage(true, true, true, true);
            }
        }

        /// <summary>
        /// アルファ値タイプを取得する
        /// </summary>
        /// <param name="alphaValue"></param>
        /// <returns></returns>
        private AlphaValueType GetAlphaValueType(decimal? alphaValue)
        {
            // Three is returned for null and for any value that matches no member, including
            // non-integer decimals.
            var result = AlphaValueType.Three;
            if (alphaValue != null)
            {
                foreach (AlphaValueType item in Enum.GetValues(typeof(AlphaValueType)))
                {
                    if ((int)item == alphaValue)
                    {
                        result = item;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// ボトム画像、トップ画像のブレ量比較により、
        /// ブレ量が多い方を基点にDPC探索範囲内から、DPC削除数分以下になるように±3インデックスの範囲を制定する。
        /// </summary>
        public void SearchZIndex()
        {
            // DPC探索範囲
            double range_um = 10;
            // These are used only when no search runs: the completion handler then receives {MinZ,
            // MaxZ}, which becomes the new ZValue.
            int resultTopZ = MinZ;
            int resultBottomZ = MaxZ;
            // Operations stay disabled until CompleteSearchedZIndex runs, which happens through
            // the callback when a search is started.
            CanOperation = false;

            // 範囲が最終±設定範囲以内　かつ　探索画像数が最大indexの差分が2点以上あるかどうか
            int? searchRange;
            // A null count means the stack is too small to search.
            searchRange = this.GetSearchZRange(range_um);
            if (searchRange != null)
            {
                // 範囲内で比較し、差分が残っていたら再度実行する
                DPCZSearchCommand command = new DPCZSearchCommand();
                // CompleteSearchedZIndex is passed as the completion callback together with the
                // raw images, the search count and the Z bounds.
                command.Exec(RawImages, searchRange.Value, MinZ, MaxZ, CompleteSearchedZIndex);
            }
            else
            {
                // 探索されずに終了した場合
                CompleteSearchedZIndex(true, new int[] { resultTopZ, resultBottomZ });
            }
        }

        /// <summary>
        /// ±Z探索処理完了後イベント
        /// </summary>
        /// <param name="result">処理結果(true:成功, false:失敗)</param>
        /// <param name="z">Z計測中心値</param>
        private void CompleteSearchedZIndex(bool result, int[] z)
        {
            // 成功している場合は、Z値を更新
            if (result)
            {
                // Redraws are suppressed while ZValue is set, then run once below.
                bool prevIsUpdate = IsUpdateImage;
                IsUpdateImage = false;

                // 探索結果取得Z値を範囲内に収めて更新
                if (z[0] < MinZ)
                {
                    // Each found Z is clamped into [MinZ, MaxZ]. With MinZ 1 and MaxZ 20, {0, 25}
                    // becomes {1, 20}.
                    z[0] = MinZ;
                }
                else if (z[0] > MaxZ)
                {
                    z[0] = MaxZ;
                }
                if (z[1] > MaxZ)
                {
                    z[1] = MaxZ;
                }
                else if (z[1] < MinZ)
                {
                    z[1] = MinZ;
                }
                // Setting ZValue also recomputes Source.DeltaZ.
                ZValue = new List<int>(z);

                // Redraw without forced auto contrast, so each image follows its own auto or
                // manual mode.
                IsUpdateImage = prevIsUpdate;
                if (IsUpdateImage)
                {
                    // DPC計算画像の更新
                    UpdateImage(true, true, true, false);
                }
            }
            // Operations are enabled again even when the search failed; in that case ZValue is
            // left unchanged.
            CanOperation = true;
        }


        /// <summary>
        /// 探索範囲、処理パターンを返す
        /// </summary>
        /// <param name="range_um">探索範囲（待機位置ーー＞最下位置、上下それぞれの数値）</param>
        /// <returns></returns>
        private int? GetSearchZRange(double range_um)
        {
            int? searchZRage;
            searchZRage = null;

            // When the configured Z range exceeds 10 µm and MaxZ is above 2, the count is 10 /
            // step height truncated, with a minimum of 1. A step of 0.4 gives 25, and a step of 20
            // gives 0, which is raised to 1.
            if ((float)ZRange.ZSetting.Range > range_um && MaxZ > 2)
            {
                // 探索結果ポジションカウント
                searchZRage = (int)Math.Truncate(range_um / (float)ZRange.ZSetting.StepHeight_um);
                // 最低ピクセルが1 （DPCとミウラモードの場合）
                searchZRage = (1 > searchZRage) ? 1 : searchZRage;

            }
            else if (MaxZ > 10)
            {
                // 探索結果ポジションカウントは5ポジションに統一
                searchZRage = 5;
            }
            // Otherwise a fixed count of 5 applies when MaxZ is above 10, and null is returned
            // when it is 10 or less.
            return searchZRage;
        }



        /// <summary>
        /// 画像更新　（デットロック例外処理追加）
        /// </summary>
        /// <param name="doTopImage"></param>
        /// <param name="doBottomImage"></param>
        /// <param name="doDPCImage"></param>
        /// <param name="forceAutoContrast"></param>
        protected override void UpdateImage_Main(bool doTopImage, bool doBottomImage, bool doDPCImage, bool forceAutoContrast)
        {
            // Blocks while a contrast update has reset the event, so a redraw does not overlap a
            // contrast recomputation.
            this.changeContrastResetEvent.WaitOne();

            // While this flag is true, UpdateMouseLocationInfo shows placeholders instead of
            // reading images.
            this.DoUpdatingImage = true;
            // TOP画像更新
            if (doTopImage && !this.isStop)
            {
                // A true entry in preParameter (index 0 top, 1 bottom, 2 result) skips both that
                // image's rebuild and its contrast redraw.
                if (this.preParameter == null || this.preParameter[0] == false)
                {
                    this.topImage.UpdateImage(this, this.TopZ);
                }
            }
            // BOTTOM画像更新
            if (doBottomImage && !this.isStop)
            {
                if (this.preParameter == null || this.preParameter[1] == false)
                {
                    this.bottomImage.UpdateImage(this, this.BottomZ);
                }
            }
            // DPC画像更新
            if (doDPCImage && !this.isStop)
            {
                if (this.preParameter == null || this.preParameter[2] == false)
                {
                    // DPCImageViewModel ignores the Z argument and reads BottomZ and TopZ from the
                    // provider.
                    DPCImage.UpdateImage(this, BottomZ);
                }
            }
            // 上下画像のコントラスト更新
            if (!this.isStop)
            {
                // Forced auto contrast overrides manual mode for the source pair.
                bool isContrastImageAuto = forceAutoContrast || this.sourceAutoContrast;
                bool isTopImageUpdate = (doTopImage && (preParameter == null || !preParameter[0]));
                bool isBottomImageUpdate = (doBottomImage && (preParameter == null || !preParameter[1]));

                // Called even when neither source image was rebuilt; in auto mode it can still
                // recompute the shared limits, but then it redraws nothing.
                UpdateContrastSourceImage(isContrastImageAuto, isTopImageUpdate, isBottomImageUpdate);
            }

            // DPC画像のコントラスト更新
            if (doDPCImage && !isStop)
            {
                if (preParameter == null || preParameter[2] == false)
                {
                    UpdateContrastDPCImage(forceAutoContrast || dpcAutoContrast);
                }
            }
            // Skipped if a call above throws, which leaves the mouse readout on placeholders.
            DoUpdatingImage = false;
        }

        /// <summary>
        /// 起点画像のコントラスト値を計算する
        /// </summary>
        /// <param name="isAuto">自動計算するかどうか</param>
        /// <param name="doTopImage">上画像を再描画するかどうか</param>
        /// <param name="doBottomImage">下画像を再描画するかどうか</param>
        private void UpdateContrastSourceImage(bool isAuto,bool doTopImage,bool doBottomImage)
        {
            // False while this method or UpdateContrastDPCImage writes the limit properties; their
            // setters call back here and return at once.
            if (!this.isUpdateContrast)
            {
                return;
            }
            // The event stays reset until the end of this method, so UpdateImage_Main waits for
            // it.
            changeContrastResetEvent.Reset();
            // 起点画像に画像が入ってる場合
            bool topExist = (this.topImage.ViewImageSourceList != null &&
                this.topImage.ViewImageSourceList.Count != 0);
            // A source image only counts if its view list holds at least one image.
            bool bottomExist = (this.bottomImage.ViewImageSourceList != null &&
                this.bottomImage.ViewImageSourceList.Count != 0);
            // Auto mode needs at least one loaded image; with none, the current limits are kept.
            if (isAuto & (topExist || bottomExist))
            {
                List<SourceImageViewModel> computingImage = new List<SourceImageViewModel>();
                if (topExist)
                {
                    computingImage.Add(this.topImage);
                }
                if (bottomExist)
                {
                    computingImage.Add(this.bottomImage);
                }
                // One limit pair is computed for all listed images, so top and bottom are shown on
                // the same scale.
                int[] contrast = GetAutoContrastValue(computingImage);

                // Update Image
                this.isUpdateContrast = false;
                // Written through the properties so the UI is notified; isUpdateContrast is false
                // so those setters do not re-enter.
                this.SourceContrastMin = contrast[0];
                this.SourceContrastMax = contrast[1];
                this.isUpdateContrast = true;
            }
            // 起点画像の再描画
            if (doTopImage)
            {
                // Both images are redrawn with the shared limits and a white tint.
                this.topImage.UpdateRBGImage(this.SourceContrastMin, this.SourceContrastMax, System.Windows.Media.Colors.White);
            }
            if (doBottomImage)
            {
                this.bottomImage.UpdateRBGImage(this.SourceContrastMin, this.SourceContrastMax, System.Windows.Media.Colors.White);
            }
            changeContrastResetEvent.Set();
        }

        /// <summary>
        /// DPC画像のコントラスト値を計算する
        /// </summary>
        /// <param name="isAuto">自動計算するかどうか</param>
        private void UpdateContrastDPCImage(bool isAuto)
        {
            // Same re-entry guard as UpdateContrastSourceImage.
            if (!this.isUpdateContrast)
            {
                return;
            }

            // The result image counts only once its view list holds an image.
            bool dpcExist = (dpcImage.ViewImageSourceList != null && dpcImage.ViewImageSourceList.Count != 0);

            changeContrastResetEvent.Reset();
            // DPC画像に画像が入ってる場合
            if (isAuto & dpcExist)
            {
                // Limits are computed from the result image alone.
                int[] contrast = GetAutoContrastValue(this.dpcImage);

                // Update Image
                this.isUpdateContrast = false;
                // Written through the properties with isUpdateContrast false, as for the source
                // limits.
                this.DPCContrastMin = contrast[0];
                this.DPCContrastMax = contrast[1];
                this.isUpdateContrast = true;
            }
            // DPC画像の再描画
            this.dpcImage.UpdateRBGImage(this.DPCContrastMin, this.DPCContrastMax, System.Windows.Media.Colors.White);
            // The result image is redrawn in both modes; in manual mode it uses the stored limits.
            changeContrastResetEvent.Set();
        }



        /// <summary>
        /// マウス位置情報更新
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void UpdateMouseLocationInfo(int x, int y)
        {
            // Bounds come from the top view image, or from the bottom one if the top has none.
            var baseImage = this.TopImage.ViewImage ?? this.BottomImage.ViewImage;
            // The coordinates must fall inside [0, PixelWidth) × [0, PixelHeight) and no redraw
            // may be running; otherwise placeholders are shown.
            if (!this.DoUpdatingImage && baseImage != null && x > -1 && x < baseImage.PixelWidth && y > -1 && y < baseImage.PixelHeight)
            {
                try
                {
                    this.LocationStr = x.ToString() + ", " + y.ToString();

                    StringBuilder sb = new StringBuilder();
                    // Each of the three values is shown as a whole number, or "---" when the image
                    // gives no value at that point.
                    double? tValue = this.topImage.GetImageValue(x, y);
                    sb.Append(LocalizeResource.Properties.Resources.DPCParameter_Intensity_Top + (tValue != null ? tValue.Value.ToString("0") : "---") + ", ");
                    double? bValue = this.bottomImage.GetImageValue(x, y);
                    sb.Append(LocalizeResource.Properties.Resources.DPCParameter_Intensity_Bottom + (bValue != null ? bValue.Value.ToString("0") : "---") + ", ");
                    double? dValue = this.dpcImage.GetImageValue(x, y);
                    sb.Append(LocalizeResource.Properties.Resources.DPCParameter_Intensity_Result + (dValue != null ? dValue.Value.ToString("0") : "---"));
                    this.IntensityStr = sb.ToString(0,sb.Length);
                }
                catch (Exception)
                {
                    // Any exception while reading values falls back to the same placeholders.
                    this.LocationStr = "---, ---";
                    this.IntensityStr = "---";
                }
            }
            else
            {
                this.LocationStr = "---, ---";
                this.IntensityStr = "---";
            }
        }

        public void CalculateNormalizeValue()
        {
            // Uses the first image of the top view list; does nothing when there is none.
            YImage image = this.topImage.ViewImageSourceList?.FirstOrDefault();
            if (image != null)
            {
                var imageData = image.ImageData;
                int width = image.Width;
                int height = image.Height;
                int stride = image.Stride;
                ushort normalizeValue = DPCCreatorLoader.DPCCreatorWrapper.CalcNormaizeEnergy(imageData, width, height, stride);
                // The ushort result widens to decimal, and the setter redraws the result image
                // only if the value changed.
                NormalizeEnergy = normalizeValue;
            }
        }

        /// <summary>
        /// OKボタンのフリップイベント
        /// </summary>
        override protected void UpdateOKButton()
        {
            // MIURA mode is always allowed. Otherwise the span must be at least Step: TopZ 10,
            // BottomZ 4 and Step 5 enable the button, while Step 7 disables it.
            IsEnableOKButton = (DPCMode == DPCModeType.MIURA) || ((TopZ - BottomZ) >= Step);
        }

        /// <summary>
        /// 後処理
        /// </summary>
        public override void Dispose_Main()
        {
            // Base cleanup runs first, then the three image view models are disposed.
            base.Dispose_Main();

            this.topImage.Dispose();
            this.bottomImage.Dispose();
            this.dpcImage.Dispose();
        }
        #endregion

        #region " ViewModel "

        /// <summary>
        /// アルファ値タイプ
        /// </summary>
        public enum AlphaValueType : int
        {
            /// <summary>
            /// The integer values are the alpha values written into Source when AlphaType is set.
            /// </summary>
            Three = 3,
            Five = 5,
        }

        /// <summary>
        /// DPC画像
        /// </summary>
        public class DPCImageViewModel : SourceImageViewModel
        {
            /// <summary>
            /// 画像の更新
            /// </summary>
            public override void UpdateImage(DPCParameterViewModel provider, int zIndex)
            {
                var targetImage = new List<YImage>();
                if (provider.DPCMode != DPCModeType.MIURA)
                {
                    // Z is one-based, so the range starts at BottomZ - 1 and takes TopZ - BottomZ
                    // + 1 images. BottomZ 3 and TopZ 7 take indexes 2 to 6, five images. BottomZ
                    // must not exceed TopZ, and TopZ must not exceed RawImages.Count.
                    targetImage = provider.RawImages.GetRange(provider.BottomZ - 1, provider.TopZ - provider.BottomZ + 1);
                }
                else
                {
                    targetImage = new List<YImage>();
                    // MIURA uses only two images, bottom first and then top.
                    targetImage.Add(provider.RawImages[provider.BottomZ - 1]);
                    targetImage.Add(provider.RawImages[provider.TopZ - 1]);
                }
                var resultImage = DPCImageProjector.Projection(targetImage, provider.Source);
                // A one-element list, which UpdateContrastDPCImage checks before computing auto
                // contrast.
                this.ViewImageSourceList = new List<YImage> { resultImage };
            }
        }
        #endregion
    }
}
