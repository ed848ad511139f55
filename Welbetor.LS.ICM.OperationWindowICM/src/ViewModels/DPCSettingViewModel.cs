/*
 * Exposes the selected channel's DPC parameters to a settings panel, reading and writing them on
 * that channel's source channel object. Visibility and enabled state follow the channel's method
 * and the z-range idle state. They are re-raised when the channel selection, the idle/connected
 * state or channel registration changes. When z-stack positions change, the selected channel's
 * preview images are cloned into a per-channel search stack. A background task then searches top
 * and bottom z indices, builds a pseudo DPC image and derives default DeltaZ and contrast values,
 * and a command edits the same values in a modal dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib.DPCCreatorLoader;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using R104 = Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Views.Dialog;
using Welbetor.LS.ICM.Util.Extensions;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class DPCSettingViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// May be null; SelectedChannelView then yields null, so IsDPC, IsVisible and IsEnabled are
        /// false.
        /// </summary>
        private readonly ChannelAcquisitionSettingViewModel channelAcquisition;
        /// <summary>
        /// Supplies the idle state, preview images and measurement settings, and is told to
        /// recompute its limit offsets whenever DeltaZ changes.
        /// </summary>
        private readonly ZRangeViewModel zRangeViewModel;

        /// <summary>
        /// 表示しているチャンネル設定を取得してくる
        /// </summary>
        private R104.ChannelViewModel SelectedChannelView
        {
            get => this.channelAcquisition?.SelectedChannelView;
        }

        /// <summary>
        /// True only when a channel is selected and its source channel's method is DPC; a null
        /// source channel compares unequal to DPC and gives false.
        /// </summary>
        private bool IsDPC
        {
            get
            {
                R104.ChannelViewModel cvm = this.SelectedChannelView;
                if (cvm == null)
                {
                    return false;
                }
                return (cvm.SourceChannel?.Method == MethodType.DPC);
            }
        }

        public bool IsVisible
        {
            get => this.IsDPC;
        }

        public bool IsEnabled
        {
            get => this.IsDPC && this.zRangeViewModel.IsEnabledOnIdle;
        }

        /// <summary>
        /// 現在チャンネル設定上に保存されているDPCパラメータを返してきます。
        /// </summary>
        private DPCParameter DPCParameter
        {
            get
            {
                // Returning null for non-DPC channels turns every value setter below into a no-op,
                // since each first checks DPCParameter for null.
                if (!this.IsDPC || this.SelectedChannelView?.SourceChannel == null)
                {
                    return null;
                }
                return this.SelectedChannelView.SourceChannel.DPCParameter;
            }
            // Unlike the getter, the setter does not check IsDPC; it stores the object on any
            // selected source channel.
            set
            {
                if (this.SelectedChannelView?.SourceChannel == null)
                {
                    return;
                }
                //DPCパラメータオブジェクトをセットします
                this.SelectedChannelView.SourceChannel.DPCParameter = value;
                if (value == null)
                {
                    return;
                }
                //各プロパティをセットします
                this.ImageType = value.Alpha;
                this.DeltaZ = value.DeltaZ;
                this.ContrastAbsValue = value.ContrastAbsValue;
            }
        }

        /// <summary>
        /// 生成する画像のタイプの表示リスト
        /// </summary>
        public Dictionary<decimal, string> ImageTypeItems
        {
            // A new dictionary is built on every read; its first entry serves as the fallback
            // image type in ImageType.
            get => new Dictionary<decimal, string>()
            {
                { 3, "Fluor Type" },
                { 5, "Phase Type" },
            };
        }

        public List<YCVImage> Images => this.Stack?.Images;
        public ImagingProtocol Protocol => this.Stack?.ImagingProtocol;

        /// <summary>
        /// Null until UpdateParameter has filled an entry for the selected channel number, and
        /// again after a channel registration clears all entries.
        /// </summary>
        private SearchStack Stack
        {
            get
            {
                if (this.SearchStacks != null && this.SelectedChannelView != null && this.SearchStacks.ContainsKey(this.SelectedChannelView.Number))
                {
                    return this.SearchStacks[this.SelectedChannelView.Number];
                }
                return null;
            }
        }

        public decimal ImageType
        {
            get
            {
                // An Alpha outside the list, for example 4, is shown as the first key instead.
                if (this.DPCParameter == null || !this.ImageTypeItems.ContainsKey(this.DPCParameter.Alpha))
                {
                    return this.ImageTypeItems.First().Key;
                }
                return this.DPCParameter.Alpha;
            }
            set
            {
                if (this.DPCParameter == null)
                {
                    return;
                }
                // The value goes to SelectedChannelView.Alpha rather than directly to
                // DPCParameter.Alpha; an unlisted value such as 4 is replaced by the first key.
                this.SelectedChannelView.Alpha =
                    (this.ImageTypeItems.ContainsKey(value))
                    ? value
                    : this.ImageTypeItems.First().Key;

                base.RaisePropertyChanged(nameof(this.ImageType));
            }
        }

        public decimal DeltaZ
        {
            get => this.DPCParameter?.DeltaZ ?? this.DeltaZMin;
            set
            {
                if (this.DPCParameter == null)
                {
                    return;
                }

                // Out-of-range input is clamped, for example 500 becomes 400 and 0.05 becomes 0.1.
                this.DPCParameter.DeltaZ = value.Clamp(this.DeltaZMin, this.DeltaZMax);

                base.RaisePropertyChanged(nameof(this.DeltaZ));
                // The z-range view model recomputes its top/bottom limit offsets from the new
                // DeltaZ.
                this.zRangeViewModel.UpdateTopBottomLimitsOffset();
            }
        }

        //プロパティの上下限値
        public decimal DeltaZMin => (decimal)0.1;
        public decimal DeltaZMax => (decimal)400;

        public decimal ContrastAbsValue
        {
            get => this.DPCParameter?.ContrastAbsValue ?? (decimal)this.ContrastAbsValueMin;
            set
            {
                if (this.DPCParameter == null)
                {
                    return;
                }

                // The float limits are converted to decimal for clamping, so 12 becomes 10 and 0
                // becomes 0.001.
                this.DPCParameter.ContrastAbsValue = value.Clamp((decimal)this.ContrastAbsValueMin, (decimal)this.ContrastAbsValueMax);

                base.RaisePropertyChanged(nameof(this.ContrastAbsValue));
            }
        }

        //プロパティの上下限値
        public float ContrastAbsValueMin => 0.001F;
        public float ContrastAbsValueMax => 10.0F;

        public RelayCommand DPCParameterSettingWindowCommand { get; private set; }

        /// <summary>
        /// DPCパラメータの探索に用いたデータ
        /// Key: チャンネル番号
        /// </summary>
        private Dictionary<int, SearchStack> SearchStacks { get; set; } = new Dictionary<int, SearchStack>();

        /// <summary>
        /// One-based z indices taken from the last automatic search or from an accepted dialog;
        /// UpdateParameter subtracts 1 to index the raw images.
        /// </summary>
        public int TopZ { get; private set; } = 1;
        public int BottomZ { get; private set; } = 1;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DPCSettingViewModel(
            ChannelAcquisitionSettingViewModel channelvm,
            ZRangeViewModel zrangevm)
        {
            this.channelAcquisition = channelvm;
            if (this.channelAcquisition != null)
            {
                this.channelAcquisition.PropertyChanged += this.ChannelAcquisitionSettingViewModel_PropertyChanged;
            }

            this.zRangeViewModel = zrangevm;
            if (this.zRangeViewModel != null)
            {
                this.zRangeViewModel.ZProfileViewModel.PropertyChanged += this.ZProfileViewModel_PropertyChanged;
                this.zRangeViewModel.MeasurementViewModel.ChannelRegisted += this.MeasurementViewModel_ChannelRegisted;
            }

            //パラメータ設定ウィンドウ表示処理
            this.DPCParameterSettingWindowCommand = new RelayCommand(
                () =>
                {
                    DPCParameterViewModel vm = new DPCParameterViewModel();
                    // The slice range runs from 1 to the image count; the command's can-execute
                    // condition requires at least two images.
                    vm.Initialize(this.DPCParameter, this.Protocol, 1, this.Images.Count, this.Images);
                    // Both indices are zeroed before the limited values are assigned.
                    vm.TopZ = 0;
                    vm.BottomZ = 0;
                    // TopZ is capped at the image count and BottomZ at TopZ, for example TopZ 12
                    // and BottomZ 5 with 10 images give 10 and 5, while TopZ 3 and BottomZ 5 give
                    // 3 and 3.
                    vm.TopZ = Math.Min(this.TopZ, this.Images.Count);
                    vm.BottomZ = Math.Min(this.BottomZ, vm.TopZ);

                    //各種設定を一時保存用のVMにコピーしてから、ウィンドウを表示する
                    bool? result = new DPCParameterSettingWindow()
                    {
                        DataContext = vm,
                        Owner = Application.Current.Windows.OfType<Window>().Where(x => x.IsActive).SingleOrDefault(),
                    }.ShowDialog();

                    //OKの場合はDPCパラメータをコピー
                    //これにより、メイン画面での画像表示も更新される
                    if (result == true)
                    {
                        // Assigning through the DPCParameter setter stores the dialog's parameter
                        // on the channel and pushes its values through the clamping setters.
                        this.DPCParameter = vm.Source;
                        this.TopZ = vm.TopZ;
                        this.BottomZ = vm.BottomZ;
                    }

                    //AutoSearchを実行中だったらAutoSearchの実行が終わるまで待機する
                    Task.Run(() =>
                    {
                        while (vm.DoUpdatingImage) ;
                        // Disposal waits on a background thread until the dialog view model stops
                        // updating images, so it is not disposed mid-update.
                        vm.Dispose();
                    });
                },
                () => 1 < (this.Images?.Count ?? 0));
        }

        /// <summary>
        /// Runs only for DPC channels; if any link of the preview-data chain is null, it returns
        /// and leaves the stored stacks unchanged.
        /// </summary>
        private void UpdateParameter()
        {
            if (!this.IsDPC)
            {
                return;
            }

            int chNumber = this.SelectedChannelView.Number;
            List<YCVImage> acquiredImages =
                this.zRangeViewModel
                    ?.MeasurementContextViewModel
                    ?.MeasurementPrevirewData
                    ?.ChannelOriginalImageStacks?[chNumber]
                    ?.Select(x => x.Value.Clone() as YCVImage)?.ToList();
            if (acquiredImages == null)
            {
                return;
            }

            //保存用データがなければ追加する
            if (!this.SearchStacks.ContainsKey(chNumber))
            {
                // An entry is created once per channel number, and later calls replace its images
                // and protocol.
                this.SearchStacks.Add(chNumber, new SearchStack());
            }

            //Stackの追加
            this.SearchStacks[chNumber].Images = acquiredImages;
            // The stack keeps a clone of the current measurement settings alongside the cloned
            // images.
            this.SearchStacks[chNumber].ImagingProtocol = this.zRangeViewModel.MeasurementSetting.Clone() as ImagingProtocol;

            //DPCパラメータをセットする
            Task.Run(async () =>
            {
                DPCParameterViewModel vm = new DPCParameterViewModel() { IsUpdateImage = false };
                // The float output image has the width and height of the first stacked image.
                YImage pseudoDPCImage = new YImage(ViewModels.ImageType.F32, this.Images.First().Width, this.Images.First().Height);
                try
                {
                    vm.Initialize(this.DPCParameter, this.Protocol, 1, this.Images.Count, this.Images);
                    vm.SearchZIndex();
                    // Polls up to ten times at 100 ms, about one second, for CanOperation, then
                    // continues whether or not it became true.
                    for (int i = 0; i < 10; i++)
                    {
                        await Task.Delay(100);
                        if (vm.CanOperation)
                        {
                            break;
                        }
                    }

                    this.TopZ = vm.TopZ;
                    this.BottomZ = vm.BottomZ;

                    // The indices are one-based, so 1 is subtracted; TopZ 3 reads RawImages[2].
                    YImage bottom = vm.RawImages[vm.BottomZ - 1];
                    YImage top = vm.RawImages[vm.TopZ - 1];
                    // The bottom image is passed first, the top image's stride serves both inputs,
                    // and filter, alpha and beta come from the channel's current parameter.
                    DPCCreatorWrapper.CreateDPCImage(
                        bottom.ImageData,
                        top.ImageData,
                        pseudoDPCImage.ImageData,
                        pseudoDPCImage.Width,
                        pseudoDPCImage.Height,
                        top.Stride,
                        pseudoDPCImage.Stride,
                        this.DPCParameter.Filter,
                        (float)this.DPCParameter.Alpha,
                        (float)this.DPCParameter.Beta);

                    //デフォルトパラメータの更新
                    if (this.DeltaZMin <= vm.Source.DeltaZ && vm.Source.DeltaZ <= this.DeltaZMax)
                    {
                        // The searched DeltaZ is adopted only when it lies within 0.1 to 400;
                        // otherwise the existing value stays.
                        this.DeltaZ = vm.Source.DeltaZ;
                    }

                    //擬似DPC画像に対するContrastAbsValueのデフォルト値を算出する
                    double lat = default, lon = default;
                    // The lat and lon outputs are not used after this call.
                    float defaultContrastAbsValue = DPCCreatorWrapper.GetDefaultContrastAbsValue(
                        pseudoDPCImage.ImageData,
                        pseudoDPCImage.Width,
                        pseudoDPCImage.Height,
                        pseudoDPCImage.Stride,
                        ref lat, ref lon);
                    // The computed default is adopted only within 0.001 to 10; otherwise
                    // ContrastAbsValue is left as it was.
                    if (this.ContrastAbsValueMin <= defaultContrastAbsValue
                        && defaultContrastAbsValue <= this.ContrastAbsValueMax)
                    {
                        this.ContrastAbsValue = (decimal)defaultContrastAbsValue;
                    }
                }
                catch (Exception ex)
                {
                    // The task is not awaited, so failures are only logged, wrapped in a
                    // HandledException.
                    Provider.Current.WriteLog( new HandledException(){ InnerException = ex } );
                }
                finally
                {
                    // The working view model and the pseudo image are disposed whether the search
                    // succeeded or failed.
                    vm.Dispose();
                    if (pseudoDPCImage != null)
                    {
                        pseudoDPCImage.Dispose();
                    }
                }
            });
        }

        private void ChannelAcquisitionSettingViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ChannelAcquisitionSettingViewModel.SelectedChannelView):
                    //チャンネル選択が変わった場合は
                    //使用中かの判定を再実行する
                    base.RaisePropertyChanged(nameof(this.IsEnabled));
                    base.RaisePropertyChanged(nameof(this.IsVisible));
                    //各プロパティの表示も更新する
                    this.DPCParameter = this.DPCParameter;
                    break;

                case nameof(ChannelAcquisitionSettingViewModel.IsIdleAndConnected):
                    base.RaisePropertyChanged(nameof(this.IsEnabled));
                    break;

                default:
                    // Other property changes are ignored.
                    return;
            }
        }

        private void ZProfileViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
			// Only a change of z-stack positions starts a new search.
			if (e.PropertyName == nameof(this.zRangeViewModel.ZProfileViewModel.ZStackPositions))
            {
                this.UpdateParameter();
            }
        }

        /// <summary>
        /// Clearing all entries makes Images null, which disables the dialog command until the next
        /// z-stack update rebuilds a stack.
        /// </summary>
        private void MeasurementViewModel_ChannelRegisted(object sender, EventArgs e)
        {
            //SearchStackを削除する
            //既存のDPCChannelが削除される可能性があるため
            this.SearchStacks.Clear();
            base.RaisePropertyChanged(nameof(this.IsEnabled));
            base.RaisePropertyChanged(nameof(this.IsVisible));
        }

        /// <summary>
        /// Holds the cloned preview images of one channel together with the protocol they were
        /// acquired under.
        /// </summary>
        public class SearchStack
        {
            public ImagingProtocol ImagingProtocol { get; set; }
            public List<YCVImage> Images { get; set; }
        }
    }
}
