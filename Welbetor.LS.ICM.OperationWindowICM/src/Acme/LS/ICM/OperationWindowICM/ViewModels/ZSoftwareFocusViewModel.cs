/*
 * Binds the soft-focus (SF) settings of one imaging protocol to the UI: power, exposure, gain,
 * binning, range, slice count and focus location. Most values are read and written directly inside
 * MeasurementSetting, reached through the assigned MeasurementViewModel, so that property must be
 * set before any of them is read. Setting MeasurementViewModel hooks its events and calls
 * SetSFChannel, which rebuilds ChannelViews and picks SoftFocusChannel. Picking a channel stores
 * its number as TargetCh and refreshes the gain selector and binning list for that channel's
 * camera. Enable flags are forwarded from MainViewModel.Current.ZRangeViewModel and re-announced
 * by UpdateUI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using System.Xml.Serialization;
using System.Windows;
using System.Windows.Input;

using Acme.LS.ICM.Model.Commands;
using Acme.LS.ICM.Model.ViewModels;
using Acme.LS.ICM.Model.Models;
using Acme.LS.ICM.Model.Models.R104;
using Acme.LS.ICM.Model.Primitive;
using Acme.LS.ICM.Models.ModelData.Schema;
using ICaptureDevice = Acme.LS.ICM.ImageLib.ICaptureDevice;

using GalaSoft.MvvmLight;

namespace Acme.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Per-channel values (power, exposure, gain, binning) live in the SFMethodParameter whose
    /// Method matches the selected channel, and each access looks that entry up again. Values
    /// shared by all channels (range, slices, focus locations) live on SFParameter itself.
    /// </summary>
    public class ZSoftwareFocusViewModel : ViewModelBase
    {

        /// <summary>
        /// Created lazily by SetDefalutLaserSetCommand on first access and reused afterwards.
        /// </summary>
        private DelegateCommand setDefalutLaserSetCommand;

        private MeasurementContextViewModel measurementContextViewModel;
        private MeasurementViewModel measurementViewModel;

        private ChannelViewModel softFocusChannel;

        /// <summary>
        /// Bounds for the range and slice inputs. Only MinSFSlices is enforced in code, by the
        /// SoftFocusSlices setter.
        /// </summary>
        private decimal minSFRange = 1;
        private decimal maxSFRange = 200;
        private int minSFSlices = 5;
        private int maxSFSlices = 101;
        /// <summary>
        /// Default bound values: power 0 to 100, exposure 5 to 100, gain 0 to 100; the Power,
        /// Exposure and GainValue setters do not clamp to them.
        /// </summary>
        private decimal minPower;
        private decimal maxPower = (decimal)100;
        private int minExposure = 5;
        private int maxExposure = 100;
        private int minGain;
        private int maxGain = 100;
        /// <summary>
        /// Null until IsGainPercent is first assigned; until then the getter derives the value from
        /// the gain type.
        /// </summary>
        private bool? isGainPercent;
        private ObservableCollection<TypeSelectorViewModel> gainTypes;
        private TypeSelectorViewModel selectedGainType;
        private TypeSelectorViewModel binning;
        private List<TypeSelectorViewModel> binningList;

        public ZSoftwareFocusViewModel()
        {
            ChannelViews = new ObservableCollection<ChannelViewModel>();
        }

        #region コマンド

        public ICommand SetDefalutLaserSetCommand
        {
            get
            {
                if (setDefalutLaserSetCommand == null)
                {
                    // CanExecute re-reads IsEnabledOnIdleAndPause, so the command is enabled only
                    // while ZRangeViewModel reports idle or pause.
                    setDefalutLaserSetCommand = new DelegateCommand(() => SetDefaultSetting(), () => this.IsEnabledOnIdleAndPause);
                }

                return setDefalutLaserSetCommand;
            }
        }
        
        #endregion

        public ImagingProtocol MeasurementSetting
        {
            get
            {
                // Dereferences measurementViewModel without a null check, so every property built
                // on MeasurementSetting throws NullReferenceException until MeasurementViewModel
                // has been assigned.
                return measurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return measurementContextViewModel;
            }

            set
            {
                measurementContextViewModel = value;
                // Status changes and sample container selection can change the enable flags, so
                // both events re-raise them through UpdateUI.
                measurementContextViewModel.MeasurementStatus.SatusChanged += UpdateUI;
                measurementContextViewModel.SampleContainerSelected += UpdateUI;
            }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return measurementViewModel;
            }

            set
            {
                measurementViewModel = value;
                // Handlers are attached before SetSFChannel runs, so channel registration and
                // setting reloads after this point rebuild the channel list again.
                measurementViewModel.ChannelRegisted += measurementViewModel_ChannelRegisted;
                measurementViewModel.CurrentObjectiveLensChanged += UpdateUI;
                measurementViewModel.MeasurementSettingReloaded += measurementViewModel_MeasurementSettingReloaded;
                // Builds ChannelViews and selects the SF channel straight away from the setting
                // now held by the new view model.
                SetSFChannel();
            }
        }

        /// <summary>
        /// The setters of these bounds raise no PropertyChanged, so bound controls see a new value
        /// only when they read it again.
        /// </summary>
        public decimal MinSFRange
        {
            get
            {
                return minSFRange;
            }

            set
            {
                minSFRange = value;
            }
        }

        public decimal MaxSFRange
        {
            get
            {
                return maxSFRange;
            }

            set
            {
                maxSFRange = value;
            }
        }

        public decimal SoftFocusRange
        {
            get
            {
                return MeasurementSetting.FocusSetting.SFParameter.SFRange;
            }

            // No clamping is done here. SoftFocusStep is derived from this value, so its change is
            // announced too.
            set
            {
                MeasurementSetting.FocusSetting.SFParameter.SFRange = value;
                RaisePropertyChanged("SoftFocusRange");
                RaisePropertyChanged("SoftFocusStep");
            }
        }

        public int MinSFSlices
        {
            get
            {
                return minSFSlices;
            }

            set
            {
                minSFSlices = value;
            }
        }

        public int MaxSFSlices
        {
            get
            {
                return maxSFSlices;
            }

            set
            {
                maxSFSlices = value;
            }
        }

        public int SoftFocusSlices
        {
            get
            {
                return MeasurementSetting.FocusSetting.SFParameter.SFSlices;
            }

            set
            {
                // Values below the minimum are raised to it, for example 3 becomes 5; there is no
                // upper clamp against MaxSFSlices.
                if (value < MinSFSlices)
                {
                    value = MinSFSlices;
                }

                MeasurementSetting.FocusSetting.SFParameter.SFSlices = value;
                // Announces the derived step. SoftFocusSlices itself is not raised here, which is
                // why SetDefaultSetting raises it explicitly.
                RaisePropertyChanged("SoftFocusRange");
                RaisePropertyChanged("SoftFocusStep");
            }
        }

        public decimal SoftFocusStep
        {
            get
            {
                // The distance between slices is the range divided by the number of gaps, rounded
                // to one decimal with decimal.Round's default banker's rounding. For example,
                // range 20 with 11 slices gives 20 / 10 = 2.0, and range 25 with 12 slices gives
                // 2.2727…, shown as 2.3. A stored slice count of 1 would divide by zero and throw;
                // values that go through the setter are at least 5.
                return decimal.Round(SoftFocusRange / (SoftFocusSlices - 1), 1);
            }
        }

        public FocusLocationType AFFocusLocation
        {
            get
            {
                return MeasurementSetting.FocusSetting.AFFocusLocation;
            }

            set
            {
                MeasurementSetting.FocusSetting.AFFocusLocation = value;
                RaisePropertyChanged("AFFocusLocation");
            }
        }

        public FocusLocationType SFFocusLocation
        {
            get
            {
                return MeasurementSetting.FocusSetting.SFParameter.SFFocusLocation;
            }

            set
            {
                MeasurementSetting.FocusSetting.SFParameter.SFFocusLocation = value;
                RaisePropertyChanged("SFFocusLocation");
            }
        }

        public ObservableCollection<ChannelViewModel> ChannelViews { get; set; }

        /// <summary>
        /// ソフトフォーカス用チャンネル
        /// </summary>
        public ChannelViewModel SoftFocusChannel
        {
            get
            {
                return softFocusChannel;
            }
            set
            {
                softFocusChannel = value;

                if (value != null)
                {
                    // Storing the number lets SetSFChannel find the same channel again after the
                    // list is rebuilt or the setting reloaded.
                    MeasurementSetting.FocusSetting.SFParameter.TargetCh = value.SourceChannel.Number;
                }

                RaisePropertyChanged("SoftFocusChannel");
                // Gain, exposure and power are looked up through the new channel's method, so the
                // bound values change with the channel.
                RaisePropertyChanged("GainValue");
                RaisePropertyChanged("Exposure");
                RaisePropertyChanged("Power");

                // Gainのタイプを再度セットする
                ResetGainSelecter();

                // ビニングを再度セットする
                UpdateBinning();
            }
        }

        public SFMethodParameter SFMethodParameter
        {
            get
            {
                if (softFocusChannel != null)
                {
                    // Single throws InvalidOperationException if no entry, or more than one entry,
                    // has the selected channel's method. Every per-channel property therefore
                    // depends on exactly one parameter entry per method.
                    return MeasurementSetting.FocusSetting.SFParameter.Single<SFMethodParameter>(delegate(SFMethodParameter item)
                    {
                        return item.Method == softFocusChannel.SourceChannel.Method;
                    });
                }
                else
                {
                    // With no channel selected, the first entry is used; First throws if
                    // SFParameter holds no entries.
                    return MeasurementSetting.FocusSetting.SFParameter.First();
                }
            }
        }

        /// <summary>
        /// パワー[%]
        /// </summary>
        public decimal Power
        {
            get
            {
                // Resolved through SFMethodParameter on each access, so the value follows
                // whichever channel is selected at that moment.
                return SFMethodParameter.Power;
            }

            set
            {
                // Written without checking MinPower or MaxPower.
                SFMethodParameter.Power = value;
                RaisePropertyChanged("Power");
            }
        }
		
		
		public decimal MinPower
        {
            get
            {
                return minPower;
            }

            set
            {
                minPower = value;
                RaisePropertyChanged("MinPower");
            }
        }

        public decimal MaxPower
        {
            get
            {
                return maxPower;
            }

            set
            {
                maxPower = value;
                RaisePropertyChanged("MaxPower");
            }
        }
		
        /// <summary>
        /// EX時間
        /// </summary>
        public int Exposure
        {
            get
            {
                return SFMethodParameter.Exposure;
            }

            set
            {
                // Written without checking MinExposure or MaxExposure.
                SFMethodParameter.Exposure = value;
                RaisePropertyChanged("Exposure");
            }
        }


        public int MinExposure
        {
            get
            {
                return minExposure;
            }

            set
            {
                minExposure = value;
                RaisePropertyChanged("MinExposure");
            }
        }

        public int MaxExposure
        {
            get
            {
                return maxExposure;
            }

            set
            {
                maxExposure = value;
                RaisePropertyChanged("MaxExposure");
            }
        }
        /// <summary>
        /// ゲインvalue
        /// </summary>
        public int GainValue
        {
            get
            {
                // int.MinValue is returned when the gain type is neither Value nor Select.
                // Select-type gains are chosen through SelectedGainType, so they report 0 here.
                int value = int.MinValue;
                var SFGainParameter = SFMethodParameter.Gain;

                if (SFGainParameter.Type == ICaptureDevice.CameraParameter.ECameraGainType.Value)
                {
                    value = SFGainParameter.Value;
                }
                else if (SFGainParameter.Type == ICaptureDevice.CameraParameter.ECameraGainType.Select)
                {
                    value = 0;
                }
                return value;
            }

            set
            {
                var SFGainParameter = SFMethodParameter.Gain;
                // In Select mode the write is dropped, but the change is still raised, so the UI
                // re-reads and shows 0 again.
                if (SFGainParameter.Type == ICaptureDevice.CameraParameter.ECameraGainType.Value)
                {
                    SFGainParameter.Value = value;
                }
                RaisePropertyChanged("GainValue");
            }
        }

        public int MinGain
        {
            get
            {
                return minGain;
            }

            set
            {
                minGain = value;
                RaisePropertyChanged("MinGain");
            }
        }

        public int MaxGain
        {
            get
            {
                return maxGain;
            }

            set
            {
                maxGain = value;
                RaisePropertyChanged("MaxGain");
            }
        }

        /// <summary>
        /// Gainの%表示かgainかを設定書 typeがGainのときはisGainPercentが%表示、GainvalueのときはisGainPercentが絶対値表示
        /// </summary>
        public bool IsGainPercent
        {
            get
            {
                // Once ResetGainSelecter has assigned the flag, the cached value is returned and
                // the gain type is no longer consulted here.
                return isGainPercent ?? IsGainPercentSelects();
            }

            set
            {
                isGainPercent = value;
                RaisePropertyChanged("IsGainPercent");
            }
        }

        private bool IsGainPercentSelects()
        {
            var SFGainParameter = SFMethodParameter.Gain;
            bool select = false;
            // True only for a Value-type gain; Select and any other type give false.
            if (SFGainParameter.Type == ICaptureDevice.CameraParameter.ECameraGainType.Value)
            {
                select = true;
            }
            else if (SFGainParameter.Type == ICaptureDevice.CameraParameter.ECameraGainType.Select)
            {
                select = false;
            }
            return select;
        }

        /// <summary>
        /// Gainの選択肢
        /// </summary>
        public ObservableCollection<TypeSelectorViewModel> GainTypes
        {
            get
            {
                return gainTypes;
            }

            set
            {
                gainTypes = value;
                RaisePropertyChanged("GainTypes");
            }
        }

        /// <summary>
        ///　選択したゲインタイプのやつがselectedGainでパラメータをセットする
        /// </summary>
        public TypeSelectorViewModel SelectedGainType
        {
            get
            {
                return selectedGainType;
            }

            set
            {
                selectedGainType = value;
                // A null selection, as set by ResetGainSelecter when no item matches, leaves the
                // stored gain parameter unchanged.
                if (selectedGainType != null)
                {
                    SetGainSelectParameter();
                }
                RaisePropertyChanged("SelectedGainType");
            }
        }

        /// <summary>
        /// selectedGainTypeとselectedGainTypeを適合させる。
        /// </summary>
        private void SetGainSelectParameter()
        {
            var SFGainParameter = SFMethodParameter.Gain;
            // The label text and index are copied together so the stored gain stays consistent
            // with the chosen list item; for Value-type gains nothing is written.
            if (SFGainParameter.Type == ICaptureDevice.CameraParameter.ECameraGainType.Select)
            {
                SFGainParameter.Text = selectedGainType.Label;
                SFGainParameter.Index = selectedGainType.Index;
            }
        }

        /// <summary>
        /// gainTypesにselectedGainTypeを適応する。
        /// </summary>
        public void ResetGainSelecter()
        {
            // For Select-type gains the choice list is rebuilt from the selected camera's
            // available gain details. The stored Index is then matched against the list: exactly
            // one hit selects it, which also rewrites Text from that item's label, and zero or
            // several hits clear the selection.
            if (SFMethodParameter.Gain.Type == ICaptureDevice.CameraParameter.ECameraGainType.Select && SoftFocusChannel != null)
            {
                GainTypes = TypeSelectorViewModel.CreateObservableCollection(SoftFocusChannel.SourceChannel.CameraSetting.Camera.IProperty.AvailableGainDetails);
                var filter = gainTypes.Where(vm => vm.Index == SFMethodParameter.Gain.Index);
                if (filter.Count() == 1)
                    SelectedGainType = filter.Single();
                else
                    SelectedGainType = null;
            }

            // Runs for every gain type so the cached IsGainPercent always matches the parameter of
            // the current channel.
            IsGainPercent = IsGainPercentSelects();
        }

        /// <summary>
        /// ビニング
        /// </summary>
        public TypeSelectorViewModel Binning
        {
            get
            {
                return binning;
            }

            set
            {
                binning = value;

                if (SFMethodParameter != null && binning != null)
                {
                    // Binning labels are numeric text; int.Parse turns the chosen label into the
                    // stored binning and throws FormatException on a label that is not an integer.
                    // A null choice leaves the stored binning unchanged.
                    SFMethodParameter.Binning = int.Parse(binning.Label);
                }
                RaisePropertyChanged("Binning");
            }
        }

        /// <summary>
        /// ビニングのリスト
        /// </summary>
        public List<TypeSelectorViewModel> BinningList
        {
            get
            {
                return binningList;
            }

            set
            {
                binningList = value;
                RaisePropertyChanged("BinningList");
            }
        }

        public bool IsAFAvailable
        {
            get
            {
                // These flags depend on MainViewModel.Current being set and are re-announced only
                // through UpdateUI.
                return MainViewModel.Current.ZRangeViewModel.IsAfAbailable;
            }
        }

        /// <summary>
        /// ソフトフォーカスの設定が可能かの判定
        /// </summary>
        public bool IsSFAvailable
        {
            get
            {
                return MainViewModel.Current.ZRangeViewModel.IsSfAbailable;
            }
        }

        public bool IsEnabledOnIdleAndPause
        {
            get
            {
                return MainViewModel.Current.ZRangeViewModel.IsEnabledOnIdleAndPause;
            }
        }

        public bool IsEnabledOnIdle
        {
            get
            {
                return MainViewModel.Current.ZRangeViewModel.IsEnabledOnIdle;
            }
        }

        private void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            // A reload replaces the setting under this view model, so the channel list is rebuilt
            // and the shared focus values are announced for re-reading.
            SetSFChannel();
            RaisePropertyChanged("AFFocusLocation");
            RaisePropertyChanged("SFFocusLocation");
            RaisePropertyChanged("SoftFocusRange");
            RaisePropertyChanged("SoftFocusSlices");
            RaisePropertyChanged("SoftFocusStep");
        }

        private void measurementViewModel_ChannelRegisted(object sender, EventArgs e)
        {
            SetSFChannel();
        }

        public void measurementContextViewModel_EcquipmentStatusChanged(object sender, EventArgs e)
        {
            // Gain choices and binnings come from the camera, so they are refreshed when the
            // equipment returns to Idle. The `as` cast yields null and throws here if the sender
            // is not a StatusManager<EEcquipmentStatus>.
            if ((sender as StatusManager<EEcquipmentStatus>).Status == EEcquipmentStatus.Idle)
            {
                ResetGainSelecter();
                UpdateBinning();
            }
        }

        /// <summary>
        /// SFタブのチャンネルにSFのパラメータを適用
        /// </summary>
        public void SetSFChannel()
        {
            // The channel list is rebuilt from scratch with new ChannelViewModel instances, so the
            // previous SoftFocusChannel object is no longer in ChannelViews until it is reassigned
            // below.
            ChannelViews.Clear();

            foreach (Channel item in MeasurementSetting.ChannelList)
            {
                ChannelViewModel channel = new ChannelViewModel(item);
                ChannelViews.Add(channel);
            }

            var channelViews = ChannelViews;
            if (channelViews.Count() == 0)
            {
                // With no channels, the method returns early; SoftFocusChannel keeps its old value
                // and gain and binning are not refreshed.
                return;
            }

            //ソフトフォーカスチャンネルの設定
            if (MeasurementSetting.FocusSetting.SFParameter != null)
            {
                // SingleOrDefault throws if two channels share the stored number. If TargetCh
                // names a channel that no longer exists (for example 3 when only 1 and 2 remain),
                // the first channel is chosen, and its setter rewrites TargetCh to 1.
                ChannelViewModel ch = channelViews.SingleOrDefault((ChannelViewModel p) => p.Number == MeasurementSetting.FocusSetting.SFParameter.TargetCh);

                if (ch != null)
                {
                    SoftFocusChannel = ch;
                }
                else
                {
                    SoftFocusChannel = channelViews[0];
                }
            }
            else
            {
                SoftFocusChannel = channelViews[0];
            }

            // Gainのタイプを再度セットする
            ResetGainSelecter();

            // ビニングを再度セットする
            UpdateBinning();
        }

        /// <summary>
        /// UIの見た目更新する
        /// </summary>
        public void UpdateUI(object sender, EventArgs e)
        {
            RaisePropertyChanged("IsEnabledOnIdleAndPause");
            RaisePropertyChanged("IsEnabledOnIdle");
            RaisePropertyChanged("IsAFAvailable");
            RaisePropertyChanged("IsSFAvailable");
            RaisePropertyChanged("IsNumberOfSlicesEnabled");
        }

        public void UpdateBinning()
        {
            // Each part of the chain is checked because the list needs the selected channel's
            // camera and the match needs the stored binning.
            if (SoftFocusChannel != null && SoftFocusChannel.SourceChannel != null && SFMethodParameter != null)
            {
                CameraSetting cameraSetting = SoftFocusChannel.SourceChannel.CameraSetting;
                BinningList = ChannelAcquisitionSettingViewModel.CreateBinningSelector(cameraSetting).ToList();
                // The stored binning is matched by parsing each label. If no label matches,
                // Binning becomes null and the stored value is left as it was.
                Binning = BinningList.SingleOrDefault(delegate(TypeSelectorViewModel item)
                {
                    return int.Parse(item.Label) == SFMethodParameter.Binning;
                });
            }
        }

        public void SetDefaultSetting()
        {
            // Default range 20 and 11 slices give a step of 20 / 10 = 2.0.
            SoftFocusRange = 20;
            SoftFocusSlices = 11;
            // Needed because the SoftFocusSlices setter does not raise its own name.
            RaisePropertyChanged("SoftFocusSlices");

            // The laser defaults use the camera of the channel selected before this call. The
            // following channel reset selects the first channel and, through its setter, re-reads
            // gain and binning for it.
            SetDefalutLaserSetting();
            SetDefaultSoftFocusChannel();
        }

        private void SetDefaultSoftFocusChannel()
        {
            var channelViews = ChannelViews;

            // With no channels, the selected channel is left as it is.
            if (channelViews.Count() == 0)
            {
                return;
            }

            SoftFocusChannel = channelViews[0];
        }

        private void SetDefalutLaserSetting()
        {

            // The available binnings come from the selected channel's camera, so without a channel
            // no defaults are applied.
            if (softFocusChannel == null) {
                return;
            }
            int[] availableBinning = softFocusChannel.SourceChannel.CameraSetting.Camera.IProperty.AvailableBinnings;
            // CV7000 machines take defaults built from the camera's available binnings. Every
            // other machine type gets the fixed CV1000 defaults.
            SFParameter defalutLaserSetting = MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV7000 ?
                 SFParameter.GenDefault_ICM(availableBinning) : SFParameter.GenDefault_CV1000();
            
            foreach (var param in MeasurementSetting.FocusSetting.SFParameter)
            {
                // Each stored entry takes the default entry with the same Method, so entries are
                // matched by method, not by position.
                SFMethodParameter val = defalutLaserSetting.Where(item => item.Method == param.Method).FirstOrDefault();
                param.Power = val.Power;
                param.Exposure = val.Exposure;
                param.Binning = val.Binning;

                // Only the gain form that matches the default's gain type is replaced with a clone
                // of the default; the other form is left untouched.
                if (val.Gain.Type == ICaptureDevice.CameraParameter.ECameraGainType.Value)
                {
                    param.GainValue = val.GainValue.Clone() as GainValueParameter;
                }
                else if (val.Gain.Type == ICaptureDevice.CameraParameter.ECameraGainType.Select)
                {
                    param.GainSelect = val.GainSelect.Clone() as GainSelectParameter;
                }
            }
        }

    }
}
