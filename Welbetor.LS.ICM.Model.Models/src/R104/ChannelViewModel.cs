/*
 * Presents one Channel to an editing view and writes every edit straight back to it. Setters
 * update the wrapped channel and record a "Not Empty" message in a per-property error table for
 * the required choices. They then raise change notifications, and the error table is read back
 * through IDataErrorInfo. The equipment constructor builds the drop-down lists from the equipment
 * configuration, swaps in the channel's own objects where they match, and clears choices the
 * equipment no longer offers. Exposure edits go to a cache timer whose callback raises
 * ExposureChanged, and they are pushed to all channels when this channel shares an acquisition.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using static Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Utility;

namespace Welbetor.LS.ICM.Model.Models.R104
{
    /// <summary>
    /// IDataErrorInfoを実装した場合PropertyGridで組み込みのActionが動無くなるためMVVMのValidation機能を使うとPropertyGridでの動きが良くない。
    /// 今回はモデル側で状態を判断してそれをViewに出力する。
    /// </summary>
    public class ChannelViewModel : ViewModelBase, IDataErrorInfo
    {
        // Event
        private Action<ChannelViewModel, EChannelZStackMode> channelZStackModeChanged = (chvm, mode) => { };

        /// <summary>
        /// チャンネルのZ-Stackモードが変更された時に発生します。
        /// </summary>
        public Action<ChannelViewModel, EChannelZStackMode> ChannelZStackModeChanged
        {
            get
            {
                return this.channelZStackModeChanged;
            }
            set
            {
                this.channelZStackModeChanged = value;
            }
        }

        /// <summary>
        /// Like the Z-Stack handler, this starts as a no-op lambda, so the IsEnabled setter can
        /// call it when nothing has subscribed.
        /// </summary>
        private Action<ChannelViewModel, bool> isEnabledChanged = (chvm, val) => { };

        /// <summary>
        /// チャンネルの有効状態が変更された時に発生します。
        /// </summary>
        public Action<ChannelViewModel, bool> IsEnabledChanged
        {
            get
            {
                return this.isEnabledChanged;
            }
            set
            {
                this.isEnabledChanged = value;
            }
        }

        /// <summary>
        /// Stored in the error table for each required value left empty.
        /// </summary>
        private const string ERR_MSG_EMPTY = "Not Empty";

        /// <summary>
        /// Delays exposure reporting; it is built in the first constructor with OnExposureChanged
        /// as its callback.
        /// </summary>
        private ParameterCacheTimer cacheTimer;

        public Channel SourceChannel { get; set; }

        private bool isNewAdd = false;

        public bool IsNewAdd
        {
            get { return this.isNewAdd; }
            set { this.isNewAdd = value; }
        }

        public EChannelZStackMode ChannelZStackMode
        {
            get
            {
                return this.SourceChannel.ZParameter.ZStackMode;
            }
            set
            {
                // The mode is written to the channel before notifying, so handlers and bound views
                // read the new mode. ZSliceNumber is announced as well, so views bound to it
                // re-read it after a mode change.
                this.SourceChannel.ZParameter.ZStackMode = value;
                this.RaisePropertyChanged("ChannelZStackMode");
                this.RaisePropertyChanged("ZSliceNumber");
                this.ChannelZStackModeChanged(this, value);
            }
        }

        public Visibility ChannelZStackModeVisibility
        {
            get
            {
                // Only bright field and phase contrast channels show the Z-Stack mode choice;
                // confocal fluorescence and DPC channels hide it.
                if(this.SourceChannel.Method == MethodType.BrightField || this.SourceChannel.Method == MethodType.PhaseContrast)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public int ZSliceNumber
        {
            get
            {
                return this.SourceChannel.ZParameter.ZSliceNumber;
            }
            set
            {
                this.SourceChannel.ZParameter.ZSliceNumber = value;
                this.RaisePropertyChanged("ZSliceNumber");
            }
        }

        public int ZSliceNumberMax
        {
            get
            {
                // CommonZRange must be set before this is read, or it throws
                // NullReferenceException. Setting CommonZRange raises no notification, so callers
                // use RefreshZSliceNumberMax afterwards.
                return this.CommonZRange.Slices;
            }
        }

        // IsEnabled
        public bool IsEnabled
        {
            get
            {
                return this.SourceChannel.IsEnabled;
            }
            set
            {
                // The handler runs after the notification, with the value just stored.
                this.SourceChannel.IsEnabled = value;
                this.RaisePropertyChanged("IsEnabled");
                this.IsEnabledChanged(this, value);
            }
        }

        private DelegateCommand<Object> modeSelect;

        public ICommand ModeSelect
        {
            get
            {
                // The command is built once, on first read, and reused after that.
                if (this.modeSelect == null)
                {
                    this.modeSelect = new DelegateCommand<Object>(
                        p =>
                        {
                            // The command parameter must be a string holding an EChannelZStackMode
                            // member name; anything else makes the cast or Enum.Parse throw. Going
                            // through ChannelZStackMode also fires its notifications and handler.
                            var modeStr = (string)p;
                            var zmode = (EChannelZStackMode)Enum.Parse(typeof(EChannelZStackMode), modeStr);
                            this.ChannelZStackMode = zmode;
                        },
                        _ => true);
                }
                return this.modeSelect;
            }
        }

        private EMeasurementStatus measurementStatus;

        public EMeasurementStatus MeasurementStatus
        {
            get
            {
                return measurementStatus;
            }
            set
            {
                measurementStatus = value;
                this.RaisePropertyChanged("MeasurementStatus");
                // IsIdle is derived from the status, so it is announced with every status change.
                this.RaisePropertyChanged("IsIdle");
            }
        }

        public bool IsIdle
        {
            get
            {
                return MeasurementStatus == EMeasurementStatus.Idle;
            }
        }

        // Number
        public int Number
        {
            get
            {
                return this.SourceChannel.Number;
            }
            set
            {
                this.SourceChannel.Number = value;
                this.RaisePropertyChanged("Number");
            }
        }

        // Excitation
        public LightSourceParameter Excitation
        {
            get
            {
                return this.SourceChannel.LightSource;
            }
            set
            {
                this.SourceChannel.LightSource = value;
                // Validation runs before the notification, so a view that re-reads the error
                // indexer on PropertyChanged sees the new entry. The other validated setters keep
                // the same order.
                this.CheckExcitation();
                this.RaisePropertyChanged("Excitation");
            }
        }

        private void CheckExcitation()
        {
            string message = null;
            if (this.Excitation == null)
            {
                message = ERR_MSG_EMPTY;
            }
            // A cleared error is stored as null rather than removed; both Error and the indexer
            // treat null as no error.
            this._errors["Excitation"] = message;
        }

        // Emission
        public EmissionFilterSetting Emission
        {
            get
            {
                return this.SourceChannel.Emission;
            }
            set
            {
                this.SourceChannel.Emission = value;
                this.CheckEmission();
                this.RaisePropertyChanged("Emission");
            }
        }

        private void CheckEmission()
        {
            string message = null;
            if (this.Emission == null)
            {
                message = ERR_MSG_EMPTY;
            }
            this._errors["Emission"] = message;
        }

        // CameraParameter
        public string CameraParameterKey
        {
            get
            {
                return this.SourceChannel.CameraSetting.Key;
            }
            set
            {
                this.SourceChannel.CameraSetting.Key = value;
                this.CheckCameraParameterKey();
                this.RaisePropertyChanged("CameraParameterKey");
            }
        }

        // ShortCameraParameterKey
        public string ShortCameraParameterKey
        {
            get
            {
                // The short key is the first two comma-separated parts of the full key joined by
                // an underscore, so "A,B,C" gives "A_B". A key with no comma makes keyToken[1]
                // throw IndexOutOfRangeException.
                var keyToken = this.SourceChannel.CameraSetting.Key.Split(',');
                return keyToken[0] + "_" + keyToken[1];
            }
            set
            {
                // The assigned value is not stored, because the getter always derives from
                // CameraSetting.Key; setting only re-validates the full key and notifies.
                this.CheckCameraParameterKey();
                this.RaisePropertyChanged("ShortCameraParameterKey");
            }
        }

        private void CheckCameraParameterKey()
        {
            string message = null;
            // This reads the property, so a null or empty key on CameraSetting records the error.
            if (string.IsNullOrEmpty(this.CameraParameterKey))
            {
                message = ERR_MSG_EMPTY;
            }
            this._errors["CameraParameterKey"] = message;
        }

        // Method
        public string MethodKey
        {
            get
            {
                return this.SourceChannel.Method.ToString();
            }
            set
            {
                // Enum.Parse throws ArgumentException for a name that is not a MethodType member,
                // and the channel's method stays unchanged.
                this.SourceChannel.Method = (MethodType)Enum.Parse(Type.GetType(typeof(MethodType).AssemblyQualifiedName), value);
                this.CheckMethodKey();
                this.RaisePropertyChanged("MethodKey");
            }
        }

        private void CheckMethodKey()
        {
            string message = null;
            if (string.IsNullOrEmpty(this.MethodKey))
            {
                message = ERR_MSG_EMPTY;
            }
            this._errors["MethodKey"] = message;
        }

        // Z Offset
        public decimal ZOffset
        {
            get
            {
                return this.SourceChannel.ZParameter.ZOffset;
            }
            set
            {
                this.SourceChannel.ZParameter.ZOffset = value;
                this.RaisePropertyChanged("ZOffset");
            }
        }

        // BinningNumber
        public int BinningNumber
        {
            get
            {
                return this.SourceChannel.CameraSetting.Binning;
            }
            set
            {
                this.SourceChannel.CameraSetting.Binning = value;
                this.RaisePropertyChanged("BinningNumber");
            }
        }

        public string BinningCaption
        {
            get { return "Binning Number"; }
        }

        #region Gain

        /// <summary>
        /// The gain bounds are plain fields with no change notification, unlike the exposure
        /// bounds.
        /// </summary>
        private int minGain = 0;
        public int MinGain
        {
            get { return this.minGain; }
            set { this.minGain = value; }
        }

        private int maxGain = 100;
        public int MaxGain
        {
            get { return this.maxGain; }
            set { this.maxGain = value; }
        }

        public string GainUnit
        {
            get { return this.SourceChannel.CameraSetting.Gain.Unit; }
        }

        public string GainCaption
        {
            get { return this.SourceChannel.CameraSetting.Gain.Caption; }
        }

        public int GainValue
        {
            get 
            {
                var gain = this.SourceChannel.CameraSetting.Gain;
                // Value gains return their number and Detail gains report 0; any other gain type
                // gives int.MinValue.
                int val = int.MinValue;
                if ( gain.Type == ECameraGainType.Value)
                {
                    val = gain.Value;
                }
                else if (gain.Type == ECameraGainType.Detail)
                {
                    val = 0;
                }

                return val; 
            }
            set 
            {
                var gain = this.SourceChannel.CameraSetting.Gain;
                // Only Value gains take the number; for other types the setter just raises the
                // notification.
                if (gain.Type == ECameraGainType.Value)
                {
                    gain.Value = value;
                }
                this.RaisePropertyChanged("GainValue");
            }
        }

        /// <summary>
        /// Null until something assigns IsGainPercent; until then the getter derives the answer
        /// from the gain type on every read.
        /// </summary>
        private bool? isGainPercent;

        public bool IsGainPercent
        {
            get 
            {
                if (isGainPercent == null)
                {
                    return IsGainPercentSelects();
                }
                // Once set, the stored value wins even if the gain type changes, until
                // ResetGainSelecter recomputes it.
                return (bool)isGainPercent;
            }
            set 
            {
                isGainPercent = value;
                this.RaisePropertyChanged("IsGainPercent");
            }
        }
        private bool IsGainPercentSelects()
        {
            var gain = this.SourceChannel.CameraSetting.Gain;
            bool percent = false;
            // Value gains count as percent; Detail gains and any other type do not.
            if (gain.Type == ECameraGainType.Value)
            {
                percent = true;
            }
            else if (gain.Type == ECameraGainType.Detail)
            {
                percent = false;
            }
            return percent;
        }

        private ObservableCollection<TypeSelectorViewModel> gainTypes;
        public ObservableCollection<TypeSelectorViewModel> GainTypes
        {
            get
            {
                return gainTypes;
            }
            set
            {
                gainTypes = value;
                this.RaisePropertyChanged("GainTypes");
            }
        }

        private TypeSelectorViewModel selectedGainType;
        public TypeSelectorViewModel SelectedGainType
        {
            get
            {
                return selectedGainType;
            }
            set
            {
                selectedGainType = value;
                // Setting the selection to null leaves the camera gain as it was.
                if (selectedGainType != null)
                {
                    SetGainSelectParameter();
                }
                this.RaisePropertyChanged("SelectedGainType");
            }
        }

        private string gainText;
        public string GainText
        {
            get
            {
                return this.gainText;
            }
            set
            {
                gainText = value;
                this.RaisePropertyChanged("GainText");
            }
        }

        private void SetGainSelectParameter()
        {
            var gain = this.SourceChannel.CameraSetting.Gain;
            // Only Detail gains take the label and index. For other gain types a selection changes
            // nothing on the channel and leaves GainText as it was.
            if (gain.Type == ECameraGainType.Detail)
            {
                gain.Text = selectedGainType.Label;
                gain.Index = selectedGainType.Index;
                GainText = selectedGainType.Label;
            }
        }

        public void ResetGainSelecter()
        {
            // For Detail gains, the list is rebuilt from the camera's available details and the
            // entry whose Index equals the stored gain index is selected. Other gain types keep
            // the list as it is.
            if (this.SourceChannel.CameraSetting.Gain.Type == ECameraGainType.Detail)
            {
                GainTypes = TypeSelectorViewModel.CreateObservableCollection(SourceChannel.CameraSetting.Camera.IProperty.AvailableGainDetails);
                var selected = gainTypes.Where(vm => (vm.Index == SourceChannel.CameraSetting.Gain.Index));

                // Exactly one match is required. With entries indexed 0, 1 and 2 and a stored
                // index of 2, the third entry is selected; no match, or two entries with index 2,
                // clears the selection.
                if (selected.Count() == 1)
                {
                    SelectedGainType = selected.Single();
                }
                else
                {
                    SelectedGainType = null;
                }
            }
            // Recomputed for every gain type, which also replaces any value set earlier through
            // IsGainPercent.
            IsGainPercent = IsGainPercentSelects();
        }
        #endregion Gain

        #region Exposure

        private int minExposure = 50;
        public int MinExposure
        {
            get { return this.minExposure; }
            set
            {
                this.minExposure = value;
                this.RaisePropertyChanged("MinExposure");
                // The handler gets both bounds each time, so a listener need not track which one
                // changed; the defaults are 50 and 10000.
                this.ExposureRangeChanged(this.minExposure, this.maxExposure);
            }
        }

        private int maxExposure = 10000;
        public int MaxExposure
        {
            get { return this.maxExposure; }
            set
            {
                this.maxExposure = value;
                this.RaisePropertyChanged("MaxExposure");
                this.ExposureRangeChanged(this.minExposure, this.maxExposure);
            }
        }

        private string exposureCaption = "Exposure";
        public string ExposureCaption
        {
            get { return this.exposureCaption; }
            set { this.exposureCaption = value; }
        }

        public int Exposure
        {
            get
            {
                // Reads through LightSource, so a channel whose excitation was cleared to null
                // throws NullReferenceException here.
                return (int)this.SourceChannel.LightSource.Exposure;
            }
            set
            {
                this.SourceChannel.LightSource.Exposure = value;
                this.RaisePropertyChanged("Exposure");

                // Each set hands the new value to the cache timer, which calls OnExposureChanged
                // later; the setter does not raise ExposureChanged directly.
                this.cacheTimer.SetCache(new object[] { value });

                // Channels taken together in one acquisition share one exposure.
                if (this.AcqSetting != null && this.AcqSetting.AcquisitionList.Any(item => item.ChannelNumberList.Count > 1 && item.ChannelNumberList.Contains(this.SourceChannel.Number)))
                {
                    // Example: with an acquisition holding channels 1 and 3, setting channel 3's
                    // exposure to 200 calls the handler with 200. If channel 3 is alone in its
                    // acquisition, or AcqSetting is null, the call is skipped; the
                    // null-conditional call does nothing when no handler is set.
                    this.UpdateAllChannelExposure?.Invoke(value);
                }
            }
        }

        /// <summary>Sets the exposure of all channels (the channel list's handler).</summary>
        public delegate void UpdateAllChaneExposureDeleg(int exposure);

        /// <summary>Called with the new exposure when this channel shares its acquisition with other channels.</summary>
        public UpdateAllChaneExposureDeleg UpdateAllChannelExposure { get; set; }

        /// <summary>The protocol's acquisition setting: which channels are taken together.</summary>
        public AcquisitionSetting AcqSetting { get; set; }

        /// <summary>Tells the view that the exposure was set on the source channel directly.</summary>
        public void RaiseExposureChanged()
        {
            // Only raises the notification; it does not pass the value to the cache timer or to
            // other channels.
            this.RaisePropertyChanged("Exposure");
        }

        /// <summary>
        /// Both start as no-op lambdas. ExposureRangeChanged fires from the bound setters, and
        /// ExposureChanged only from the cache timer callback.
        /// </summary>
        public Action<int, int> ExposureRangeChanged = (min, max) => { };
        public Action<int> ExposureChanged = (exp) => { };

        /// <summary>
        /// 値を変更してから指定時間値を更新しなかった場合にイベントを発生します
        /// </summary>
        /// <param name="param"></param>
        private void OnExposureChanged(object[] param)
        {
            // The timer's parameter array holds the int exposure at position 0, as the Exposure
            // setter puts it there.
            this.ExposureChanged((int)param[0]);
        }
        #endregion


        #region DPC

        /// <summary>The channel's DPC parameter (null: the channel makes no DPC image).</summary>
        public DPCParameter DPCParameter
        {
            get { return this.SourceChannel.DPCParameter; }
            set
            {
                this.SourceChannel.DPCParameter = value;
                this.RaisePropertyChanged("DPCParameter");
            }
        }

        /// <summary>The DPC parameter's alpha (the kind of DPC image); 0 when the channel has no DPC parameter.</summary>
        public decimal Alpha
        {
            get { return this.SourceChannel.DPCParameter?.Alpha ?? 0m; }
            set
            {
                // Setting alpha requires a DPC parameter; with none, the setter throws
                // NullReferenceException.
                this.SourceChannel.DPCParameter.Alpha = value;
                this.RaisePropertyChanged("Alpha");
            }
        }
        #endregion

        // LightSources
        public List<LightSourceParameter> LightSources { get; set; }

        // Filters
        public List<EmissionFilterSetting> EmissionFilters { get; set; }

        // Methods
        public List<string> MethodKeys { get; set; }

        // Camera Names
        public List<string> CameraParameterKeys { get; set; }

        public List<string> ShortCameraParameterKeys { get; set; }

        /// <summary>
        /// Keys are the property names used by the Check methods; a null value means no error.
        /// </summary>
        private Dictionary<string, string> _errors = new Dictionary<string, string>();

        public ChannelViewModel(Channel channel)
        {
            this.SourceChannel = channel;
            // Every other constructor chains to this one first, so the cache timer exists before
            // Exposure can be set.
            this.cacheTimer = new ParameterCacheTimer(this.OnExposureChanged);
            this.cacheTimer.WaitTime = 10;
        }

        /// <summary>
        /// The same as passing a null user setting, so DPC is never offered.
        /// </summary>
        public ChannelViewModel(Channel channel, EquipmentProvider equipmentProvider)
            : this(channel, equipmentProvider, null)
        {
        }

        /// <summary>
        /// As the two-argument constructor; the user's setting also offers the DPC method beside
        /// bright field when the user has turned the CE bright field on.
        /// </summary>
        public ChannelViewModel(Channel channel, EquipmentProvider equipmentProvider, UserSetting userSetting)
            : this(channel)
        {
            this.SourceChannel = channel;

            var editEquipmentConfig = equipmentProvider.Config;
            var exist = false;

            // Update Combobox Value
            this.EmissionFilters = new List<EmissionFilterSetting>();
            foreach (var filter in editEquipmentConfig.EmissionFilters)
            {
                // Each configured filter is converted to a new setting. The one whose Name matches
                // the channel's emission is replaced by the channel's own object, so the list
                // contains the selected item itself.
                this.EmissionFilters.Add(filter.ToEmissionFilterSetting());
                if (this.EmissionFilters[this.EmissionFilters.Count - 1].Name == this.Emission?.Name)
                {
                    this.EmissionFilters[this.EmissionFilters.Count - 1] = this.Emission;
                    exist = true;
                }
            }
            if (!exist)
            {
                // A channel whose emission is no longer configured loses it, and the Emission
                // setter records the "Not Empty" error.
                this.Emission = null;
            }

            this.LightSources = new List<LightSourceParameter>();
            exist = false;
            foreach (var lightsource in editEquipmentConfig.LightSourceList)
            {
                this.LightSources.Add(lightsource.ToLightSourceParameter());
                // Light sources are matched by LightSourceIndex instead of by name, with the same
                // replacement and clearing.
                if (this.LightSources[this.LightSources.Count - 1].LightSourceIndex == this.Excitation?.LightSourceIndex)
                {
                    this.LightSources[this.LightSources.Count - 1] = this.Excitation;
                    exist = true;
                }
            }
            if (!exist)
            {
                this.Excitation = null;
            }

            // MethodKeys
            this.MethodKeys = new List<string>();
            // Confocal fluorescence is always offered. ICM machines add phase contrast and bright
            // field only for installed lamp units, CV8000 always adds bright field, and other
            // machine types get confocal alone.
            var methods = new List<string> { MethodType.ConfocalFluorescence.ToString() };
            if (equipmentProvider.MachineType == EMachineType.ICM)
            {
                if (equipmentProvider.OptionUnits.IsPhaseLampUnit)
                {
                    methods.Add(MethodType.PhaseContrast.ToString());
                }
                if (equipmentProvider.OptionUnits.IsBrightFieldLampUnit)
                {
                    methods.Add(MethodType.BrightField.ToString());
                }
            }
            else if (equipmentProvider.MachineType == EMachineType.CV8000)
            {
                methods.Add(MethodType.BrightField.ToString());
            }
            // DPC needs bright field in the list as well as the user's CE bright field option. For
            // example, a CV8000 with the option on offers ConfocalFluorescence, BrightField and
            // DPC.
            if (userSetting != null && userSetting.OtherUserParameters.IsUsingCEBrightFieldEnabled && methods.Contains(MethodType.BrightField.ToString()))
            {
                methods.Add(MethodType.DPC.ToString());
            }

            exist = false;
            foreach (var method in methods)
            {
                this.MethodKeys.Add(method);
                if (this.MethodKeys[this.MethodKeys.Count - 1] == this.MethodKey)
                {
                    MethodKeys[MethodKeys.Count - 1] = this.MethodKey;
                    exist = true;
                }
            }
            if (!exist)
            {
                // A method the equipment no longer offers is replaced by the last one in the list.
                // In the CV8000 example, a phase contrast channel becomes DPC; on an ICM with no
                // lamp units, any other channel becomes confocal fluorescence.
                this.MethodKey = methods[methods.Count - 1];
            }
            

            // Set initial camera setting key
            bool found = false;
            // A null key, or one that no port offers, is replaced by the first port's key.
            if (this.SourceChannel.CameraSetting.Key != null)
            {
                // チャンネル設定で選択されているカメラは、使えるポートリストの中にはいない。
                // チャンネルの作成直後だけ見られる挙動。
                foreach (var camInfo in editEquipmentConfig.CameraPortInfos)
                {
                    if (camInfo.CameraParameterKey == this.SourceChannel.CameraSetting.Key)
                    {
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                // First throws InvalidOperationException when the configuration lists no camera
                // ports.
                this.SourceChannel.CameraSetting.Key = equipmentProvider.Config.CameraPortInfos.First().CameraParameterKey;
            }

            // Update Combobox Value
            this.CameraParameterKeys = new List<string>();
            this.ShortCameraParameterKeys = new List<string>();
            exist = false;
            foreach (var camInfo in editEquipmentConfig.CameraPortInfos)
            {
                // Ports without a key get a "Dummy" entry, so the short list keeps one entry per
                // port, in port order.
                if (camInfo.CameraParameterKey != null)
                {
                    var keyToken = camInfo.CameraParameterKey.Split(',');
                    this.ShortCameraParameterKeys.Add(keyToken[0] + "_" + keyToken[1]);
                    // Compares against the channel's own short key, which by this point is the key
                    // of a configured port.
                    if (this.ShortCameraParameterKeys[this.ShortCameraParameterKeys.Count - 1] == this.ShortCameraParameterKey)
                    {
                        this.ShortCameraParameterKeys[this.ShortCameraParameterKeys.Count - 1] = this.ShortCameraParameterKey;
                        exist = true;
                    }
                }
                else
                {
                    this.ShortCameraParameterKeys.Add("Dummy");
                }

            }
            if (!exist)
            {
                // Runs only the setter's re-check and notification; the key itself stays as chosen
                // above.
                this.ShortCameraParameterKey = null;
            }
            // All four checks run at the end, so the error table is filled even for values that
            // were never assigned through a setter.
            this.CheckCameraParameterKey();
            this.CheckEmission();
            this.CheckExcitation();
            this.CheckMethodKey();
        }

        #region IDataErrorInfo メンバ

        // Error
        public string Error
        {
            get
            {
                // Each recorded message goes on its own line; with no errors the result is an
                // empty string.
                StringBuilder retMsg = new StringBuilder();
                foreach (var err in _errors)
                {
                    if (err.Value != null)
                    {
                        retMsg.AppendLine(err.Value);
                    }
                }
                return retMsg.ToString();
            }
        }

        // this[]
        public string this[string columnName]
        {
            get
            {
                string retMsg;
                // TryGetValue leaves retMsg null for a property that was never checked, so unknown
                // names read as no error.
                _errors.TryGetValue(columnName, out retMsg);
                return retMsg;
            }
        }
        #endregion

        public ZSetting CommonZRange { set; get; }

        public void RefreshZSliceNumberMax()
        {
            // Needed after CommonZRange changes, because nothing else raises a notification for
            // ZSliceNumberMax.
            this.RaisePropertyChanged("ZSliceNumberMax");
        }
    }
}
