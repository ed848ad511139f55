/*
 * Edits the Z range, slice count and per-channel laser settings (power, exposure, gain, binning)
 * for one acquisition method list, supplied by a subclass through TargetParameter, TargetCh,
 * Range, Slices and GenDefaultTargetParameter. Assigning MeasurementViewModel subscribes its
 * events and calls UpdateChannel, which builds ChannelViews from the measurement protocol and
 * picks a SelectedChannel. Selecting a channel changes which TargetParameter entry MethodParameter
 * returns, so the setter re-raises the dependent properties and rebuilds the gain and binning
 * selectors for that channel's camera. Power, Exposure, GainValue, the selected gain type and
 * Binning all read and write through MethodParameter. Enablement comes from
 * MainViewModel.Current.ZRangeViewModel and is re-raised on status, lens and sample container
 * events.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public abstract class AcquisitionSettingViewModel : ViewModelBase
    {
        #region Member
        public abstract AcquisitionMethodParameterList TargetParameter { get; }
        public abstract int TargetCh { get; }
        public abstract String Title { get; set; }
        /// <summary>
        /// Created on first read of SetDefalutLaserSetCommand and reused afterwards.
        /// </summary>
        private DelegateCommand setDefalutLaserSetCommand;
        /// <summary>
        /// Bounds and default for Range, exposed through MinRange, MaxRange and DefaultRange;
        /// nothing in this class clamps Range to them, and SetDefaultSetting applies only the
        /// default.
        /// </summary>
        private decimal minRange = 10;
        private decimal maxRange = 150;
        private decimal defaultRange = 20;
        public abstract Decimal Range { get; set; }
        /// <summary>
        /// Bounds and default for Slices, handled the same way as the range fields.
        /// </summary>
        private int minSlices = 5;
        private int maxSlices = 1001;
        private int defaultSlices = 11;
        public abstract Int32 Slices { get; set; }
        private MeasurementContextViewModel measurementContextViewModel;
        private MeasurementViewModel measurementViewModel;
        private ChannelViewModel selectedChannel;
        /// <summary>
        /// Spacing between slices over the range, rounded to one decimal with Decimal.Round's
        /// default to-even rule: Range 20 and Slices 11 give 20/10 = 2.0, and Range 10 with Slices
        /// 4 gives 3.33… → 3.3.
        /// </summary>
        public Decimal Step { get { return Decimal.Round(Range / (Slices - 1), 1); } }
        public ICommand SetDefalutLaserSetCommand
        {
            get
            {
                // CanExecute reads IsEnabledOnIdleAndPause, so the command follows the global Z
                // range view model's state.
                if (setDefalutLaserSetCommand is null)
                    setDefalutLaserSetCommand = new DelegateCommand(() => SetDefaultSetting(), () => IsEnabledOnIdleAndPause);
                return setDefalutLaserSetCommand;
            }
        }
        public ImagingProtocol MeasurementSetting {
            get {
                // Reads through measurementViewModel, so MeasurementViewModel must be assigned
                // before this or UpdateChannel is used.
                return measurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            // The value must not be null; its status and sample container events are hooked so
            // enablement properties get re-raised.
            set
            {
                measurementContextViewModel = value;
                measurementContextViewModel.MeasurementStatus.SatusChanged += UpdateUI;
                measurementContextViewModel.SampleContainerSelected += MeasurementContextViewModel_SampleContainerSelected;
                measurementContextViewModel.EcquipmentStatus.SatusChanged += measurementContextViewModel_EcquipmentStatusChanged;
            }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            set
            {
                measurementViewModel = value;
                // #28139 常時粗動100%で上げる場合 Bscan実行中はソフト焦点設定のチャネル選択をさせない
                // →選択チャネル変更処理はMeasurementViewModel_ChannelRegistedで行うので,ここではイベントだけを登録する.
                measurementViewModel.ChannelRegisted += measurementViewModel_ChannelRegisted;

                // A lens change only re-raises enablement; the channel list itself is rebuilt
                // right away below.
                measurementViewModel.CurrentObjectiveLensChanged += measurementViewModel_CurrentObjectiveLensChanged;
                measurementViewModel.MeasurementSettingReloaded += measurementViewModel_MeasurementSettingReloaded;
                // Runs after measurementViewModel is stored, because UpdateChannel reaches the
                // protocol through MeasurementSetting.
                UpdateChannel();
            }
        }
        public decimal MinRange { get { return minRange; } set { minRange = value; RaisePropertyChanged(nameof(MinRange)); } }
        public decimal MaxRange { get { return maxRange; } set { maxRange = value; RaisePropertyChanged(nameof(MaxRange)); } }
        public decimal DefaultRange { get { return defaultRange; } set { defaultRange = value; RaisePropertyChanged(nameof(DefaultRange)); } }
        public int MinSlices { get { return minSlices; } set { minSlices = value; RaisePropertyChanged(nameof(MinSlices)); } }
        public int MaxSlices { get { return maxSlices; } set { maxSlices = value; RaisePropertyChanged(nameof(MaxSlices)); } }
        public int DefaultSlices { get { return defaultSlices; } set { defaultSlices = value; RaisePropertyChanged(nameof(DefaultSlices)); } }

        public ObservableCollection<ChannelViewModel> ChannelViews { get; set; }
        private bool canEditSelectedChannel = true;
        /// <summary>
        /// Changing the channel changes which entry MethodParameter returns, so the bound Gain,
        /// Exposure and Power values are re-raised and the gain and binning choices are rebuilt for
        /// the new channel's camera.
        /// </summary>
        public virtual ChannelViewModel SelectedChannel
        {
            get { return selectedChannel; }
            set
            {
                selectedChannel = value;

                RaisePropertyChanged(nameof(SelectedChannel));

                RaisePropertyChanged(nameof(GainValue));
                RaisePropertyChanged(nameof(Exposure));
                RaisePropertyChanged(nameof(Power));

                ResetGainSelecter();
                UpdateBinning();
            }
        }

        public bool CanEditSelectedChannel
        {
            get { return canEditSelectedChannel; }
            set
            {
                canEditSelectedChannel = value;
                RaisePropertyChanged(nameof(CanEditSelectedChannel));
            }
        }
        public AcquisitionMethodParameter MethodParameter
        {
            get
            {
                // With a channel selected, exactly one entry must match its method, since Single
                // throws on zero or several matches; with none selected, the first entry is used,
                // and First throws on an empty list.
                return SelectedChannel != null ? TargetParameter.Single(item => item.Method == SelectedChannel.SourceChannel.Method.AsBase()) : TargetParameter.First();
            }
        }
        public Decimal Power
        {
            // Passes straight to the model; MinPower and MaxPower are not enforced here.
            get { return MethodParameter.Power; }
            set
            {
                MethodParameter.Power = value;
                RaisePropertyChanged(nameof(Power));
            }
        }
        private decimal minPower = 0;
        public decimal MinPower
        {
            get { return minPower; }
            set
            {
                minPower = value;
                RaisePropertyChanged(nameof(MinPower));
            }
        }
        private decimal maxPower = 100;
        public decimal MaxPower
        {
            get { return maxPower; }
            set
            {
                maxPower = value;
                RaisePropertyChanged(nameof(MaxPower));
            }
        }
        public Int32 Exposure
        {
            get { return MethodParameter.Exposure; }
            set
            {
                MethodParameter.Exposure = value;
                RaisePropertyChanged(nameof(Exposure));
            }
        }
        private int minExposure = 5;
        public int MinExposure
        {
            get { return minExposure; }
            set
            {
                minExposure = value;
                RaisePropertyChanged(nameof(MinExposure));
            }
        }
        private int maxExposure = 100;
        public int MaxExposure
        {
            get { return maxExposure; }
            set
            {
                maxExposure = value;
                RaisePropertyChanged(nameof(MaxExposure));
            }
        }
        public Int32 GainValue
        {
            get
            {
                var gainParam = MethodParameter.Gain;

                // Int32.MinValue is what any gain type other than Value or List returns.
                int result = Int32.MinValue;
                if (gainParam.Type == ECameraGainType.Value)
                    result = gainParam.Value;
                else if (gainParam.Type == ECameraGainType.List)
                {
                    // #33913 対象EM400以外では[EM]=x1相当（実[Gain]=0）とみなす。
                    result = 0;
                }
                return result;
            }
            set
            {
                var gainParam = MethodParameter.Gain;
                // For a non-Value gain the value is dropped, but the change is still raised so the
                // binding reads back the getter's result, e.g. 0 for a List gain.
                if (gainParam.Type == ECameraGainType.Value)
                    gainParam.Value = value;
                RaisePropertyChanged(nameof(GainValue));
            }
        }
        private int minGain = 0;
        public int MinGain { get { return minGain; } set { minGain = value; RaisePropertyChanged(nameof(MinGain)); } }
        private int maxGain = 100;
        public int MaxGain { get { return maxGain; } set { maxGain = value; RaisePropertyChanged(nameof(MaxGain)); } }
        private bool? isGainPercent;
        public bool IsGainPercent
        {
            get
            {
                // An explicitly set value wins; ResetGainSelecter always sets it, so the computed
                // fallback is only used before the first reset.
                return isGainPercent ?? IsGainPercentSelects();
            }
            set
            {
                isGainPercent = value;
                RaisePropertyChanged(nameof(IsGainPercent));
            }
        }

        /// <summary>
        /// True only when the gain is a numeric Value; List and every other type give false.
        /// </summary>
        private bool IsGainPercentSelects()
        {
            var gainParam = MethodParameter.Gain;
            bool result = false;

            if (gainParam.Type == ECameraGainType.Value)
            {
                result = true;
            }
            else if (gainParam.Type == ECameraGainType.List)
            {
                result = false;
            }
            return result;
        }
        private ObservableCollection<TypeSelectorViewModel> gainTypes;
        public ObservableCollection<TypeSelectorViewModel> GainTypes { get { return gainTypes; } set { gainTypes = value; RaisePropertyChanged(nameof(GainTypes)); } }
        private TypeSelectorViewModel selectedGainType;
        /// <summary>
        /// 変更された場合、GainSelectParameterと同期する
        /// </summary>
        public TypeSelectorViewModel SelectedGainType
        {
            get { return selectedGainType; }
            set
            {
                selectedGainType = value;
                if (selectedGainType != null)
                    SetGainSelectParameter();
                RaisePropertyChanged(nameof(SelectedGainType));
            }
        }

        /// <summary>
        /// GainSelectParameterと同期する
        /// </summary>
        private void SetGainSelectParameter()
        {
            // Only a List gain takes the label and index; for other gain types, picking a type
            // writes nothing to the model.
            var gainParam = MethodParameter.Gain;
            if (gainParam.Type == ECameraGainType.List)
            {
                gainParam.Text = selectedGainType.Label;
                gainParam.Index = selectedGainType.Index;
            }
        }
        public void ResetGainSelecter()
        {
            if (MethodParameter.Gain.Type == ECameraGainType.List && SelectedChannel != null)
            {
                // The choices come from the selected camera's available gain details, and the
                // stored Index is matched against them; zero or several matches leave no
                // selection, while a single match is written back through SetGainSelectParameter.
                GainTypes = TypeSelectorViewModel.CreateObservableCollection(SelectedChannel.SourceChannel.CameraSetting.Camera.IProperty.AvailableGainDetails);
                var temp = gainTypes.Where(vm => vm.Index == MethodParameter.Gain.Index);
                if (temp.Count() == 1)
                    SelectedGainType = temp.Single();
                else
                    SelectedGainType = null;
            }
            // Runs for every gain type, so the percent flag follows whichever channel is now
            // selected.
            IsGainPercent = IsGainPercentSelects();
        }
        private TypeSelectorViewModel binning;
        public TypeSelectorViewModel Binning
        {
            get { return binning; }
            set
            {
                binning = value;
                // The label must parse as an integer, or int.Parse throws; a null selection, such
                // as no matching binning, leaves the model's binning unchanged.
                if (MethodParameter != null && binning != null)
                    MethodParameter.Binning = int.Parse(binning.Label);
                RaisePropertyChanged(nameof(Binning));
            }
        }
        private List<TypeSelectorViewModel> binningList;
        public List<TypeSelectorViewModel> BinningList { get { return binningList; } set { binningList = value; RaisePropertyChanged(nameof(BinningList)); } }


        public bool IsEnabledOnIdleAndPause
        {
            // Requires MainViewModel.Current and its ZRangeViewModel to exist whenever bindings or
            // the command read this.
            get { return MainViewModel.Current.ZRangeViewModel.IsEnabledOnIdleAndPause; }
        }
        public bool IsEnabledOnIdle
        {
            get { return MainViewModel.Current.ZRangeViewModel.IsEnabledOnIdle; }
        }
        #endregion

        public AcquisitionSettingViewModel()
        {
            // Created here so UpdateChannel can clear and refill it in place and bindings keep the
            // same collection.
            ChannelViews = new ObservableCollection<ChannelViewModel>();
        }

        public virtual void measurementViewModel_CurrentObjectiveLensChanged(object sender, EventArgs e)
        {
            UpdateUI(sender, e);
        }

        public void measurementContextViewModel_EcquipmentStatusChanged(Object sender, EventArgs e)
        {
            // The sender must be a StatusManager<EEcquipmentStatus>; only the Connected state
            // rebuilds the gain and binning selectors from the camera.
            if ((sender as StatusManager<EEcquipmentStatus>).Status == EEcquipmentStatus.Connected)
            {
                ResetGainSelecter();
                UpdateBinning();

            }
        }

        public void UpdateChannel()
        {
            // Cleared first, so a missing protocol leaves an empty channel list.
            ChannelViews.Clear();

            if (MeasurementSetting == null)
                return;

            foreach (var channel in MeasurementSetting.ChannelList)
            {
                ChannelViewModel channelView = new ChannelViewModel(channel);
                // Every channel view gets the acquisition setting of the global measurement
                // setting, not of this view's protocol.
                channelView.AcqSetting = MainViewModel.Current.MeasurementSetting.Protocol.AcquisitionSetting;
                this.ChannelViews.Add(channelView);
            }

            var channelViews = ChannelViews;
            if (channelViews.Count() == 0) return;
            if (TargetParameter != null)
            {
                // Prefers the channel numbered TargetCh and falls back to the first;
                // SingleOrDefault throws if two channels share that number, and a null
                // TargetParameter also selects the first.
                var target = channelViews.SingleOrDefault(ch => ch.Number == TargetCh);
                if (target != null)
                    SelectedChannel = target;
                else
                    SelectedChannel = channelViews[0];
            }
            else
            {
                SelectedChannel = channelViews[0];
            }
            // Repeats the rebuild the SelectedChannel setter has already run.
            ResetGainSelecter();
            UpdateBinning();
        }

        protected virtual void MeasurementContextViewModel_SampleContainerSelected(MeasurementContextViewModel sender, SampleContainer sampleContainer)
        {
            // A cleared container selection is ignored; any other selection just re-raises the
            // enablement properties.
            if (sampleContainer == null)
                return;
            UpdateUI(null, null);
        }

        public virtual void UpdateUI(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(IsEnabledOnIdleAndPause));
            RaisePropertyChanged(nameof(IsEnabledOnIdle));
        }

        public void UpdateBinning()
        {
            if (SelectedChannel != null
                && SelectedChannel.SourceChannel != null
                && MethodParameter!= null)
            {
                var cameraSetting = SelectedChannel.SourceChannel.CameraSetting;
                // The list is rebuilt from the channel's camera setting; the entry whose label
                // equals the stored binning is then selected, and with no match Binning becomes
                // null and the model keeps its value.
                BinningList = ChannelAcquisitionSettingViewModel.CreateBinningSelector(cameraSetting).ToList();
                Binning = BinningList.SingleOrDefault(item => int.Parse(item.Label) == MethodParameter.Binning);
            }
        }

        protected abstract void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e);
        protected abstract void measurementViewModel_ChannelRegisted(object sender, EventArgs e);
        #region 条件設定
        /// <summary>
        /// Range and slices get their defaults first; the laser defaults use the camera of the
        /// channel selected before this call, and only then is the first channel selected.
        /// </summary>
        public virtual void SetDefaultSetting()
        {
            Range = defaultRange;
            Slices = defaultSlices;

            SetDefalutLaserSetting();

            SetDefaultSoftFocusChannel();
        }

        /// <summary>
        /// Does nothing when there are no channels.
        /// </summary>
        protected void SetDefaultSoftFocusChannel()
        {
            // #28139 粗動100％用に追加したチャネル選択機能をデフォルト前にデフォルトのチャネル選択をする
            var channelViews = ChannelViews;
            if (channelViews.Count() == 0) return;
            SelectedChannel = channelViews[0];
        }

        protected void SetDefalutLaserSetting()
        {
            // With no channel selected, no laser defaults are applied at all.
            if (SelectedChannel == null)
                return;
            // The selected camera's binnings let the subclass build defaults that this camera
            // supports.
            var availableBinnings = SelectedChannel.SourceChannel.CameraSetting.Camera.IProperty.AvailableBinnings;
            var defaultParam = GenDefaultTargetParameter(availableBinnings);

            foreach (var param in TargetParameter)
            {
                // The generated list must be a List<AcquisitionMethodParameter> for this cast to
                // work, and it needs an entry for every method in TargetParameter, because a
                // missing one leaves defaultOne null.
                var defaultOne = ((List<AcquisitionMethodParameter>)defaultParam).Where(item => item.Method == param.Method.AsBase()).FirstOrDefault();
                param.Power = defaultOne.Power;
                param.Exposure = defaultOne.Exposure;
                param.Binning = defaultOne.Binning;
                // The gain object is cloned so the target does not share it with the generated
                // defaults; gain types other than Value and List leave the target's gain
                // unchanged.
                if (defaultOne.Gain.Type == ECameraGainType.Value)
                {
                    param.GainValue = defaultOne.GainValue.Clone() as GainValueParameter;
                }
                else if (defaultOne.Gain.Type == ECameraGainType.List)
                {
                    param.GainSelect = defaultOne.GainSelect.Clone() as GainSelectParameter;
                }
            }
        }
        /// <summary>
        /// Subclasses build the default parameters for every method they edit, using the binnings
        /// the current camera offers.
        /// </summary>
        protected abstract AcquisitionMethodParameterList GenDefaultTargetParameter(Int32[] availableBinnings);
        #endregion
    }
}
