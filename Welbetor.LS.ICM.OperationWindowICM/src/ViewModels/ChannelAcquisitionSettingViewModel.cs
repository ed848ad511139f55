/*
 * Builds and maintains the channel acquisition panel. It turns the protocol's channel list into
 * ChannelViewModel rows, filters them by objective lens, time-lapse mode, a user option and the
 * equipment configuration, and keeps each row's selection, binning and exposure range in step.
 * Platform and measurement events (channel registration, sub-item change, lens change, setting
 * reload, status change) all lead to ReBaseCreateChannelViewModels or
 * ReCreateFilteredChannelViews. Those methods rebuild ChannelViews, restore the selection, rebuild
 * the gain and binning selectors and reclamp exposures. The cached AllChannels list is shared
 * state: it refills lazily and must be set to null before a rebuild should see new protocol
 * channels. Exposure limits come from replaceable delegates, and changes go outward through the
 * AcquisitionSettingChanged and ExposureRangeChanged callbacks, while correction, shutter, laser
 * and pinhole properties pass straight through to the protocol.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using LocalizeResource = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;
    using Primitive = Welbetor.LS.ICM.Model.Primitive;

    /// <summary>
    /// ChannelAcquisitionSettingViewModel
    /// </summary>
    public class ChannelAcquisitionSettingViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Shown as a warning by ReCreateFilteredChannelViews when filtering leaves no channel at
        /// all. The conditions it lists correspond to the magnification, phase-lens and time-lapse
        /// tests in the static GetFilteredChannels, which also requires the user's CE bright field
        /// option.
        /// </summary>
        public const string CEBFRestrictionMessage = "CE Bright Field works fine on the following conditions.\n- Objective lens magnification: 10x or 20x\n- Objective lens type: Non-Phase\n- Time-lapse setting: Normal\n";
        #region Properties	

        /// <summary>
        /// MeasurementSetting reads Target.Imaging through this alias on every access instead of
        /// caching it, so the protocol used is whatever the alias points to at the moment of each
        /// call.
        /// </summary>
        private Primitive.AliasObject<ProtocolProvider> sourceMesurementSettingArias;
        
        /// <summary>
        /// Measurement settings linked alias
        /// </summary>
        public Primitive.AliasObject<ProtocolProvider> SourceMesurementSettingArias
        {
            get { return this.sourceMesurementSettingArias; }
            set { this.sourceMesurementSettingArias = value; }
        }
        /// <summary>
        /// MeasurementSetting
        /// </summary>
        public ImagingProtocolProvider MeasurementSetting
        {
            // The alias and its Target must be non-null here, because nearly every member of this
            // class, including the channel filter and all pass-through properties, reaches the
            // protocol through this getter.
            get { return this.SourceMesurementSettingArias.Target.Imaging; }
        }

        /// <summary>
        /// Its Config decides the CSU filter through OptionUnitsICM.IsUniformizer and supplies the
        /// pinhole disk speed limits when no disk is selected in the protocol.
        /// </summary>
        private EquipmentProvider equipmentProvider;

        /// <summary>
        /// Equipment information
        /// </summary>
        public EquipmentProvider EquipmentProvider
        {
            get { return this.equipmentProvider; }
            set { this.equipmentProvider = value; }
        }

        /// <summary>
        /// Various settings that the user makes
        /// </summary>
        public UserSetting UserSetting { get; }

        /// <summary>
        /// Supplies the measurement and equipment status; each rebuilt row copies MeasurementStatus
        /// from it and the IsIdle flags read it, so it must be set before any rebuild or status
        /// binding.
        /// </summary>
        private MeasurementContextViewModel measurementContextViewModel;

        /// <summary>
        /// measurementContextViewModel
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return this.measurementContextViewModel; }
            set { this.measurementContextViewModel = value; }
        }

        /// <summary>
        /// The same instance is cleared and refilled by each rebuild, so bindings see Clear and Add
        /// notifications rather than a new reference; the setter swaps the instance without raising
        /// any change.
        /// </summary>
        private ObservableCollection<ChannelViewModel> channelViews = new ObservableCollection<ChannelViewModel>();

        /// <summary>
        /// ChannelViews
        /// </summary>
        public ObservableCollection<ChannelViewModel> ChannelViews
        {
            get { return this.channelViews; }
            set { this.channelViews = value; }
        }

        /// <summary>
        /// Cache of the unfiltered channels; rebuilds filter from it, and UpdateMeasurementSetting
        /// sets it to null so the next read reloads from the protocol.
        /// </summary>
        private List<Channel> allChannels;

        /// <summary>
        /// AllChannels
        /// </summary>
        public List<Channel> AllChannels
        {
            get
            {
                // An empty list is treated like null, so a cache that holds no channels is
                // refilled on every read until the protocol yields some.
                if (this.allChannels == null || this.allChannels.Count == 0)
                {
                    // The current sub-item's channels are used when a sub-item exists, otherwise
                    // the protocol's own list. ToList puts them in a new List, so filtering or
                    // replacing the cache leaves the protocol's collection itself unchanged.
                    var allChannelsOriginal = this.MeasurementSetting.Protocol.GetCurrentSubItem()?.Channels ?? this.MeasurementSetting.Protocol.ChannelList;
                    this.allChannels = allChannelsOriginal.ToList();
                }
                return this.allChannels;
            }
            set { this.allChannels = value; }
        }
        
        /// <summary>
        /// Backing field for the selection; ReBaseCreateChannelViewModels writes it directly in one
        /// case to avoid the setter's side effects.
        /// </summary>
        private ChannelViewModel selectedChannelView;

        /// <summary>
        /// SelectedChannelView
        /// </summary>
        public ChannelViewModel SelectedChannelView
        {
            get { return this.selectedChannelView; }
            set
            {
                this.selectedChannelView = value;
                // Writes the chosen channel back to the protocol, or null on deselection, so
                // RefreshSelectedChannelView can find the same channel number again after a
                // rebuild.
                this.MeasurementSetting.SelectedChannel = this.selectedChannelView?.SourceChannel;
                this.RaisePropertyChanged("SelectedChannelView");
                if (this.selectedChannelView != null)
                {
                    // Each newly selected row gets fresh callbacks that forward exposure edits to
                    // AcquisitionSettingChanged and range changes to ExposureRangeChanged; rows
                    // selected earlier keep whatever callbacks they were given.
                    this.selectedChannelView.ExposureChanged = (exp) =>
                    {
                        this.AcquisitionSettingChanged.Invoke();
                    };
                    this.selectedChannelView.ExposureRangeChanged = (min, max) =>
                    {
                        this.ExposureRangeChanged.Invoke(this);
                    };
                }
            }
        }

        /// <summary>
        /// Set by both rebuild methods to true when filtering leaves nothing; the rows then show
        /// the unfiltered channels and IsAvailableAllChannel reports false.
        /// </summary>
        public bool ChannelsDisabled { get; private set; }
        
        /// <summary>
        /// Acquire images from all channels or not
        /// </summary>
        public bool IsAvailableAllChannel
        {
            get
            {
                // False when channels are disabled or there are no rows; otherwise true only if
                // every row has a source channel and each of those channels is available.
                if (!this.ChannelsDisabled && this.ChannelViews != null && this.ChannelViews.Count > 0)
                {
                    return this.ChannelViews.All(item => { return item.SourceChannel != null && item.SourceChannel.IsAvailable; });
                }
                return false;
            }
        }

        /// <summary>
        /// Obtains the specified channel setting from the index value of the channel and sets the channel view model
        /// </summary>
        /// <param name="chIndex">index value of the channel</param>
        /// <returns>Whether the view model is set or not</returns>
        public bool SelectChannelFromIndex(int chIndex)
        {
            // SingleOrDefault throws when two rows share a number, so channel numbers must be
            // unique within ChannelViews; an unknown number returns false and leaves the selection
            // alone.
            var chvm = this.ChannelViews.SingleOrDefault((chv0) => chv0.Number == chIndex);
            if (chvm == null) return false;
            // Assigned through the property so the protocol's SelectedChannel and the exposure
            // callbacks are updated as well.
            this.SelectedChannelView = chvm;
            return true;
        }

        /// <summary>
        /// Stored and announced to bindings through AllowLoadChannelPreset; it starts true.
        /// </summary>
        private bool allowLoadChannelPreset = true;

        public bool AllowLoadChannelPreset
        {
            get { return this.allowLoadChannelPreset; }
            set
            {
                this.allowLoadChannelPreset = value;
                this.RaisePropertyChanged(nameof(this.AllowLoadChannelPreset));
            }
        }

        /// <summary>
        /// ExposureRangeChanged
        /// </summary>
        public Action<ChannelAcquisitionSettingViewModel> ExposureRangeChanged = (vm) => { };
        /// <summary>
        /// AcquisitionSettingChanged
        /// </summary>
        public Action AcquisitionSettingChanged = () => { };

        /// <summary>
        /// GetCalculatedMinExposure
        /// </summary>
        public Func<int> GetCalculatedMinExposure = () => 5;
        /// <summary>
        /// GetCalculatedMaxExposure
        /// </summary>
        public Func<int> GetCalculatedMaxExposure = () => 10000;
        #endregion

        #region Property(Other Caption)

        /// <summary>
        /// Captions and tooltips for the option toggles, some from localized resources and some
        /// fixed English text; each is exposed through a property that raises a change when
        /// replaced.
        /// </summary>
        private string doShutterManagementCaption = "Shutter management";
        private string doShutterManagementDescription = LocalizeResource.ChannelAcqusition_DoShutterManagement_Tooltip;

        private string flatFieldCorrectionCaption = LocalizeResource.ChannelAcqusition_Caption_FlatField;
        private string flatFieldCorrectionDescription = LocalizeResource.ChannelAcqusition_FlatFieldCorrection_ONOFF_ToolTip;

        /// <summary>
        /// Starts true and changes only through IsGeometricCorrectionEnabled; unlike
        /// DoGeometricCorrection, it is held by this view model and not written into the protocol.
        /// </summary>
        private bool isGeometricCorrectionEnabled = true;
        private string geometricCorrectionCaption = "Chromatic Aberration";
        private string geometricCorrectionDescription = LocalizeResource.ChannelAcqusition_GeometricCorrection_ONOFF_ToolTip;

        private string laserEnhancementCaption = "LaserEnhancement";
        private string laserEnhancementDescription = "Laser Enhancement ON/OFF";

        /// <summary>
        /// Backing values for PinholeDiskSpeedCaption and PinholeDiskSpeedUnit; assigning these
        /// public fields directly skips the change notification that the properties raise.
        /// </summary>
        public string pinholeDiskSpeedCaption = "PinholeDis";
        public string pinholeDiskSpeedUnit = "rpm";
        #endregion

        #region Methods

        /// <summary>
        /// ChannelAcquisitionSettingViewModel
        /// </summary>
        /// <param name="sourceMesurementSettingArias"></param>
        /// <param name="equipmentProvider"></param>
        /// <param name="setting"></param>
        /// <param name="measurementContextViewModel"></param>
        public ChannelAcquisitionSettingViewModel(Primitive.AliasObject<ProtocolProvider> sourceMesurementSettingArias, EquipmentProvider equipmentProvider, UserSetting setting, MeasurementContextViewModel measurementContextViewModel)
        {
            // Only stores dependencies; ChannelViews stays empty until UpdateMeasurementSetting, a
            // registration event or ReBaseCreateChannelViewModels builds the rows.
            this.SourceMesurementSettingArias = sourceMesurementSettingArias;
            this.EquipmentProvider = equipmentProvider;
            this.UserSetting = setting;
            MeasurementContextViewModel = measurementContextViewModel;
        }

        /// <summary>
        /// Acquisition mode(string)
        /// </summary>
        public string AcquisitionModeString
        {
            // Reads the application's current protocol through MainViewModel.Current instead of
            // this instance's alias, and returns "None" when that protocol has no acquisition
            // setting.
            get { return MainViewModel.Current.MeasurementSetting.Protocol.AcquisitionSetting != null ? MainViewModel.Current.MeasurementSetting.Protocol.AcquisitionSetting.AcquisitionMode.ToString() : "None"; }
        }

        /// <summary>
        /// Update measurement settings
        /// </summary>
        public void UpdateMeasurementSetting()
        {
            // Clearing the cache first makes AllChannels reload from the current sub-item or
            // protocol during the rebuild; the other update paths below reuse the cached list.
            this.AllChannels = null;
            this.ReCreateChannelViewModels();
            // Runs after the rebuild, which has already selected a row and stored its channel in
            // the protocol, so the stored channel number picks the matching new row.
            this.RefreshSelectedChannelView();
            this.RaisePropertyChanged("ChannelViews");
            this.RaisePropertyChanged("Binning");
            this.RaisePropertyChanged("MeasurementSetting");
            this.RaisePropertyChanged("DoFlatFieldCorrection");
            this.RaisePropertyChanged("DoGeometricCorrection");
            this.RaisePropertyChanged("PinholeDiskSpeed");
            this.RaisePropertyChanged("DoLaserEnhancement");
            this.RaisePropertyChanged("AcquisitionModeString");
        }

        /// <summary>
        /// Acquisition settings have been updated
        /// </summary>
        /// <param name="setting"></param>
        public void UpdateAcquisitionSetting(AcquisitionSetting setting)
        {
            // Replaces the application-wide protocol's acquisition setting, then rebuilds so each
            // new row receives it as AcqSetting; existing rows are discarded, not updated.
            MainViewModel.Current.MeasurementSetting.Protocol.AcquisitionSetting = setting;
            this.ReCreateChannelViewModels();
            this.RefreshSelectedChannelView();
            this.RaisePropertyChanged("ChannelViews");
            this.RaisePropertyChanged("AcquisitionModeString");
        }
        #region [Platform] events
        /// <summary>
        /// Channel was registered
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ChannelRegisted(object sender, EventArgs e)
        {
            // Rebuilds from the cached AllChannels without clearing it, then restores the
            // selection from the protocol's stored channel.
            this.ReCreateChannelViewModels();
            this.RefreshSelectedChannelView();
            this.RaisePropertyChanged("ChannelViews");
            this.RaisePropertyChanged("AcquisitionModeString");
        }

        /// <summary>
        /// ObjectiveLens change completed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnCurrentObjectiveLensChangeCompleted(object sender, EventArgs e)
        {
            // A lens change only refilters; ReCreateFilteredChannelViews may push a new channel
            // list into the protocol and call the measurement view model's registration handler.
            this.ReCreateFilteredChannelViews();
        }

        public void OnOnMesurementSettingSubItemKeyChanged(object sender, EventArgs e)
        {
            // Only announces the key mode; SubItemKeyMode reads the protocol on each access.
            this.RaisePropertyChanged("SubItemKeyMode");
        }

        public void OnMesurementSettingSubItemChanged(object sender, EventArgs e)
        {
            // Rebuilds the rows through the registration path, where AllChannels is not cleared,
            // so the rows come from the cached list while the Z range comes from the new sub-item;
            // then re-raises the specialised well and area properties.
            this.ChannelRegisted(sender, e);
            this.RaisePropertyChanged("SpecialSettingWell");
            this.RaisePropertyChanged("SpecialSettingArea");
            this.RaisePropertyChanged("SpecialCurrentAreaViewModel");
            this.RaisePropertyChanged("SpecialCurrentWellViewModel");
        }

        public ESubItemKeyMode SubItemKeyMode
        {
            get { return this.MeasurementSetting.Protocol.SubItemKeyMode; }
        }

        public Well SpecialSettingWell
        {
            get
            {
                return this.MeasurementSetting.Protocol.GetSubItemSpecializedWell();
            }
        }

        public Area SpecialSettingArea
        {
            get
            {
                return this.MeasurementSetting.Protocol.GetSubItemSpecializedArea();
            }
        }

        public Primitive.AliasObject<AreaViewModel> CurrentAreaViewModel { get; set; }

        public AreaViewModel SpecialCurrentAreaViewModel
        {
            // Returns the area view model only when the alias, its target and the target's
            // sub-item view model all exist; otherwise null.
            get { return this.CurrentAreaViewModel != null && this.CurrentAreaViewModel.Target != null && this.CurrentAreaViewModel.Target.SubItemViewModel != null ? this.CurrentAreaViewModel.Target : null; }
        }

        public Primitive.AliasObject<WellBtnViewModel> CurrentWellViewModel { get; set; }

        public WellBtnViewModel SpecialCurrentWellViewModel
        {
            // Same rule as SpecialCurrentAreaViewModel, applied to the current well: null unless
            // the alias, its target and the target's sub-item view model are all present.
            get { return this.CurrentWellViewModel != null && this.CurrentWellViewModel.Target != null && this.CurrentWellViewModel.Target.SubItemViewModel != null ? this.CurrentWellViewModel.Target : null; }
        }        
        #endregion

        private void ReCreateChannelViewModels()
        {
            // Null when the protocol marks no current sub-item, which makes the rebuild use the
            // protocol's common Z setting and select the first row by field.
            var currentSubItem = this.MeasurementSetting.Protocol.GetCurrentSubItem();
            this.ReBaseCreateChannelViewModels(currentSubItem);
        }

        public void ReBaseCreateChannelViewModels(MeasurementSettingSubItem subItem)
        {
            // Captured before the rows are cleared so the row with the same channel number can be
            // selected again among the new rows.
            var preSelected = this.SelectedChannelView;

            var channels = this.AllChannels;
            // The Z range shared by every row: the sub-item's own ZSetting when a sub-item is
            // given, else the protocol's common one.
            var commonZRange = subItem?.ZSetting ?? this.MeasurementSetting.Protocol.ZSetting; 
            // When the filter returns nothing, the unfiltered list is used and ChannelsDisabled is
            // set. Example: three channels, one with Method DPC, a 40x lens and a uniformizer
            // fitted give two rows; if all three were DPC, all three would be shown as disabled.
            var filteredChannels = GetFilteredChannels(channels, this.EquipmentProvider, this.UserSetting);
            this.ChannelsDisabled = filteredChannels.Count == 0;
            if (!this.ChannelsDisabled)
            {
                channels = filteredChannels;
            }

            // Old rows are dropped together with the callbacks attached to them; the loop below
            // attaches new ones.
            this.ChannelViews.Clear();
            foreach (var channel in channels)
            {
                // Each row receives the current measurement status, the shared Z range, the
                // application-wide acquisition setting and UpdateExposure as its all-channel
                // exposure delegate, so one row can push a clamped exposure to every row.
                var channelView = new ChannelViewModel(channel)
                {
                    MeasurementStatus = this.MeasurementContextViewModel.MeasurementStatus.Status,
                    CommonZRange = commonZRange,
                    AcqSetting = MainViewModel.Current.MeasurementSetting.Protocol.AcquisitionSetting,
                    UpdateAllChannelExposure = new ChannelViewModel.UpdateAllChaneExposureDeleg(UpdateExposure),
                };
                this.ChannelViews.Add(channelView);
            }

            // Written to the field, bypassing the setter, so the protocol's SelectedChannel and
            // the exposure callbacks are not touched here; the selection block further down may
            // still run the setter.
            if (subItem == null) this.selectedChannelView = this.ChannelViews.FirstOrDefault();

            // Gain and binning selectors are rebuilt only after all views exist, because
            // ResetBinningSelector reads the first view's camera setting. With no channel view,
            // nothing is selected and the binning selector is left as it is.
            foreach (var item in this.ChannelViews)
                item.ResetGainSelecter();
            // Selecting a binning inside ResetBinningSelector runs SetBinningSelectParameter,
            // which sets every row's BinningNumber, reclamps exposures and invokes
            // AcquisitionSettingChanged while the rebuild is still in progress.
            this.ResetBinningSelector();
            foreach (var channelViewModel in this.ChannelViews)
            {
                // Handler for a change of a row's enabled state. After the at-least-one check,
                // ContainsNSliceAndAll tests the Z-stack mix; when it fails it has already shown
                // its notice and repaired a row, and this handler then sets the row's IsEnabled to
                // the opposite of the value val it was given.
                channelViewModel.IsEnabledChanged = (chvm, val) =>
                {
                    // 全てが選択されていない状態であるならば、必ず1つの選択を強制する
                    if (!this.ChannelViews.Any((chvm2) => chvm2.IsEnabled))
                    {
                        chvm.IsEnabled = true;
                        MessageBox.Show(LocalizeResource.MSG_ChannelAcqusition_ChannelRecMSG, LocalizeResource.MSG_ChannelAcqusition_ChannelRec, MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    if (!ContainsNSliceAndAll(chvm)) chvm.IsEnabled = !val;
                };

                // Handler for a change of a row's Z-stack mode. A mix with slice-limited rows but
                // no enabled All row reverts this row to All. A CenterNSlices or NSlices row whose
                // ZSliceNumber exceeds the common slice count also reverts, with a notice: 12
                // against a common 10 reverts, 10 against 10 is kept.
                channelViewModel.ChannelZStackModeChanged = (chvm, mode) =>
                {
                    if (!ContainsNSliceAndAll(chvm)) chvm.ChannelZStackMode = EChannelZStackMode.All;

                    if (chvm.ChannelZStackMode == EChannelZStackMode.CenterNSlices || chvm.ChannelZStackMode == EChannelZStackMode.NSlices)
                    {
                        if (CheackNSlicesSmallThenAll(chvm.ZSliceNumber))
                        {
                            MessageBox.Show(LocalizeResource.MSG_ChannelAcqusition_ZsliceMSG, LocalizeResource.MSG_ChannelAcqusition_Zslice, MessageBoxButton.OK, MessageBoxImage.Information);
                            chvm.ChannelZStackMode = EChannelZStackMode.All;
                        }
                    }
                };
            }

            // Setting the preselected channel
            if (preSelected == null)
            {
                // With no previous selection the last row is chosen through the setter, which also
                // stores its channel in the protocol and attaches the exposure callbacks.
                if (this.ChannelViews.Count > 0) this.SelectedChannelView = this.ChannelViews.Last();
            }
            else
            {
                // Matching is by channel number, not by object, because the old view instance is
                // no longer in the collection; when no row has that number the selection is not
                // reassigned here.
                var matched = this.ChannelViews.SingleOrDefault(chvm => chvm.Number == preSelected.Number);
                if (matched != null) this.SelectedChannelView = matched;
            }
            
            // Max is clamped before min. UpdateMinExposure does nothing unless
            // ResetBinningSelector left a binning type selected.
            this.UpdateMaxExposure();
            this.UpdateMinExposure();
        }

        /// <summary>
        /// Create channel settings according to the keyboard setting of the objective lens
        /// </summary>
        /// <param name="channels">List of channels for setting</param>
        /// <param name="equipment">Key light setting information</param>
        /// <param name="setting">User settings</param>
        /// <param name="provider">If you specify the imaging conditions that include the objective lens information, know it</param>
        /// <returns></returns>
        public List<Channel> GetFilteredChannels(List<Channel> channels, EquipmentProvider equipment, UserSetting setting, ImagingProtocolProvider provider = null)
        {
            // Unlike GetFilteredChannelsNumber, this also passes the result to
            // ChannelSettingViewModel.UpdateChannelNumberAndName before returning it.
            List<Channel> channnels = GetFilteredChannels_Main(channels, equipment, setting, provider);

            // Channel number and channel name are symmetrical
            ChannelSettingViewModel.UpdateChannelNumberAndName(channnels);
            return channnels;
        }

        /// <summary>
        /// Get the number of channels according to the keyboard settings of the objective lens
        /// </summary>
        /// <param name="channels">List of channels for setting</param>
        /// <param name="equipment">Key light setting information</param>
        /// <param name="setting">User settings</param>
        /// <param name="provider">If you specify the imaging conditions that include the objective lens information, know it</param>
        /// <returns></returns>
        public int GetFilteredChannelsNumber(List<Channel> channels, EquipmentProvider equipment, UserSetting setting, ImagingProtocolProvider provider = null)
        {
            // Uses the same filter but returns only the count, without the number and name update
            // that the list-returning overload applies.
            return GetFilteredChannels_Main(channels, equipment, setting, provider).Count;
        }

        /// <summary>
        /// Get a list of channels after filtering the channels that can be set by objective lens restrictions.
        /// </summary>
        /// <param name="channels">List of channels for setting</param>
        /// <param name="equipment">Key light setting information</param>
        /// <param name="setting">User settings</param>
        /// <param name="provider">If you specify the imaging conditions that include the objective lens information, know it</param>
        /// <returns></returns>
        private List<Channel> GetFilteredChannels_Main(List<Channel> channels, EquipmentProvider equipment, UserSetting setting, ImagingProtocolProvider provider = null)
        {
            // Defaults to this view model's own protocol and its selected lens. The
            // restriction-cancel flag is the system value captured at construction, and the CE
            // bright field option comes from the given user setting.
            if (provider == null) provider = this.MeasurementSetting;
            ImagingProtocol protocol = provider?.Protocol;
            ObjectiveLens lens = provider.SelectedObjectiveLens;
            return GetFilteredChannels(channels, equipment, protocol, lens, this.CancelChannelRestrictionOfObjectiveLens, setting.OtherUserParameters.IsUsingCEBrightFieldEnabled);
        }

        /// <summary>
        /// A field initializer, so it is read once when each instance is constructed; later changes
        /// to the system setting affect only view models created afterwards.
        /// </summary>
        private bool CancelChannelRestrictionOfObjectiveLens = AppModel.CurrentInstance.SettingProvider.System.OtherSystemParameters.CancelChannelRestrictionOfObjectiveLens;

        /// <summary>
        /// Get a list of channels in which the channels that can be set by objectiveLens restrictions are filtered
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="lens"></param>
        /// <param name="channels"></param>
        /// <param name="equipment"></param>
        /// <param name="cancelChannelRestrictionOfObjectiveLens"></param>
        /// <param name="isUsingCEBrightFieldEnabled"></param>
        /// <returns></returns>
        internal static List<Channel> GetFilteredChannels(List<Channel> channels, EquipmentProvider equipment, ImagingProtocol protocol, ObjectiveLens lens, bool cancelChannelRestrictionOfObjectiveLens, bool isUsingCEBrightFieldEnabled)
        {
            // Without a protocol or a lens, or when the system cancels the objective-lens
            // restriction, the caller's own list is returned unchanged rather than a filtered
            // copy.
            if (isNull() || cancelChannelRestrictionOfObjectiveLens) return channels;
            bool isNull() => protocol == null || lens == null;

            // CE Bright Field channels are kept only when all of these hold: magnification 10 to
            // 20 inclusive, a non-phase lens, Normal time-lapse and the user option turned on. For
            // example, a 40x lens or a phase lens drops every CE_BrightField channel. Either way
            // filteredChannels is a copy, so the RemoveAll below leaves the caller's list as it was.
            var filteredChannels = lens.Magnification >= 10
                && lens.Magnification <= 20
                && lens.Purpose != PurposeType.PH
                && protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal
                && isUsingCEBrightFieldEnabled
                ? channels.ToList()
                : channels.Where(x => x.Method != MethodType.DPC).ToList();

            // Without the uniformizer option (false and null both count), channels that do not use
            // the CSU are removed as well. Example: A (DPC, UseCSU), B (no CSU) and C (UseCSU)
            // with a 10x non-phase lens, Normal time-lapse, the option on and no uniformizer give
            // A and C.
            if (equipment.Config.OptionUnitsICM.IsUniformizer != true)
                filteredChannels.RemoveAll(x => !x.UseCSU);

            return filteredChannels;
        }

        /// <summary>
        /// Update all channel exposures
        /// </summary>
        /// <param name="exposure"></param>
        public void UpdateExposure(int exposure)
        {
            // Called by a row as its all-channel exposure delegate. Each row's limits are
            // refreshed from the delegates and the requested value is clamped into them; with the
            // defaults 5 to 10000, a request of 20000 stores 10000, 2 stores 5 and 300 stores 300.
            foreach (var channelView in this.ChannelViews)
            {
                channelView.MinExposure = this.GetCalculatedMinExposure.Invoke();
                channelView.MaxExposure = this.GetCalculatedMaxExposure.Invoke();
                if (channelView.MaxExposure < exposure)
                {
                    channelView.SourceChannel.LightSource.Exposure = channelView.MaxExposure;
                }
                else if (channelView.MinExposure > exposure)
                {
                    channelView.SourceChannel.LightSource.Exposure = channelView.MinExposure;
                }
                else
                {
                    channelView.SourceChannel.LightSource.Exposure = exposure;
                }
                // The value was written to the light source directly, so each row is told to
                // announce its exposure change.
                channelView.RaiseExposureChanged();
            }
        }

        /// <summary>
        /// Update the max range of all channel exposures
        /// </summary>
        public void UpdateMaxExposure()
        {
            // Sets the new maximum on every row and lowers any exposure at or above it to that
            // maximum; lower exposures are kept.
            var maxOfExp = this.GetCalculatedMaxExposure.Invoke();
            foreach (var channelView in this.ChannelViews)
            {
                channelView.MaxExposure = maxOfExp;
                channelView.Exposure = channelView.Exposure >= maxOfExp ? maxOfExp : channelView.Exposure;
            }
        }

        /// <summary>
        ///Update the min range of all channel exposures
        /// </summary>
        public void UpdateMinExposure()
        {
            // Skipped entirely while no binning type is selected, for example when the camera's
            // current binning matched none of the offered values; UpdateMaxExposure still applies
            // its limit in that case.
            if (this.selectedBinningType == null) return;
            var minOfExp = this.GetCalculatedMinExposure.Invoke();

            foreach (var channelView in this.ChannelViews)
            {
                channelView.MinExposure = minOfExp;
                // Raises any exposure at or below the new minimum to that minimum; higher
                // exposures are kept.
                channelView.Exposure = channelView.Exposure <= minOfExp ? minOfExp : channelView.Exposure;
            }
        }

        /// <summary>
        /// Z Stacking: Determine Contents and All
        /// </summary>
        private bool ContainsNSliceAndAll(ChannelViewModel chvm)
        {
            // Only enabled rows count, and Center1 counts as slice-limited here together with
            // CenterNSlices and NSlices. Result is true when no enabled row is slice-limited or at
            // least one enabled row uses All: NSlices with Center1 gives false, NSlices with All
            // gives true.
            bool containsNSlice = this.ChannelViews.Any((chvm2) => chvm2.IsEnabled && (chvm2.ChannelZStackMode == EChannelZStackMode.CenterNSlices || chvm2.ChannelZStackMode == EChannelZStackMode.NSlices || chvm2.ChannelZStackMode == EChannelZStackMode.Center1));
            bool containsAll = this.ChannelViews.Any((chvm2) => chvm2.IsEnabled && (chvm2.ChannelZStackMode == EChannelZStackMode.All));
            bool r = !containsNSlice ? true : containsAll;
            if (!r)
            {
                MessageBox.Show(LocalizeResource.MSG_ChannelAcqusition_ZstackingMSG, LocalizeResource.MSG_ChannelAcqusition_Zstacking, MessageBoxButton.OK, MessageBoxImage.Information);
                // Repairs the mix before returning false: an enabled row is switched to All; if
                // the row in hand is disabled, the first row in the list is enabled and switched
                // to All instead.
                if (chvm.IsEnabled) chvm.ChannelZStackMode = EChannelZStackMode.All;
                else
                {
                    var channel = this.ChannelViews.First();
                    channel.IsEnabled = true;
                    channel.ChannelZStackMode = EChannelZStackMode.All;
                }

            }
            return r;
        }

        /// <summary>
        /// Z Stacking: Determine the Number of Z Slices setting < Number of Common Z Slices setting(Area/Well)
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        private bool CheackNSlicesSmallThenAll(int number)
        {
            // True when the requested count exceeds the common slice count. Area mode uses the
            // current area's own sub-item ZSetting when present; any other key mode uses the
            // current well's; both fall back to the protocol's ZSetting.
            if (this.MeasurementSetting.Protocol.SubItemKeyMode == ESubItemKeyMode.Area)
            {
                return this.CurrentAreaViewModel.Target != null && this.CurrentAreaViewModel.Target.SubItemViewModel != null && this.CurrentAreaViewModel.Target.SubItemViewModel.Source != null ?
                    this.CurrentAreaViewModel.Target.SubItemViewModel.Source.ZSetting.Slices < number : this.MeasurementSetting.Protocol.ZSetting.Slices < number;
            }
            else
            {
                return this.CurrentWellViewModel != null && this.CurrentWellViewModel.Target.SubItemViewModel != null && this.CurrentWellViewModel.Target.SubItemViewModel.Source != null ?
                    this.CurrentWellViewModel.Target.SubItemViewModel.Source.ZSetting.Slices < number : this.MeasurementSetting.Protocol.ZSetting.Slices < number;
            }
        }

        /// <summary>
        /// Enabled CenterNSlices or NSlices rows asking for more slices than number fall back to
        /// Center1; for example ZSliceNumber 8 with number 5 becomes Center1. Disabled rows and
        /// other modes are left alone.
        /// </summary>
        internal void ValidateZSlicesSetting(int number)
        {
            foreach (var channel in this.ChannelViews)
            {
                if (channel.IsEnabled)
                {
                    if (channel.ChannelZStackMode == EChannelZStackMode.CenterNSlices || channel.ChannelZStackMode == EChannelZStackMode.NSlices)
                    {
                        // Fall back when the channel's slice count exceeds the given number of slices
                        if (channel.ZSliceNumber > number)
                        {
                            channel.ChannelZStackMode = EChannelZStackMode.Center1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pre-selection takes precedence for the stored channel number.
        /// </summary>
        private void RefreshSelectedChannelView()
        {
            // Does nothing without rows. If no row has the stored channel's number, the selection
            // becomes null, and the setter then also clears the protocol's SelectedChannel.
            if (this.ChannelViews.Count == 0) return;

            if (this.MeasurementSetting.SelectedChannel != null)
            {
                var chnv = this.ChannelViews.SingleOrDefault(cv => cv.Number == this.MeasurementSetting.SelectedChannel.Number);
                this.SelectedChannelView = chnv;
            }
            else
            {
                this.SelectedChannelView = this.ChannelViews[0];
            }
        }

        /// <summary>
        /// isCheckChCount skips the work when the row count already equals the filtered count, and
        /// silent suppresses the CE bright field dialog. When filtering leaves nothing, only
        /// ChannelsDisabled is set and the existing rows stay.
        /// </summary>
        private void ReCreateFilteredChannelViews(bool isCheckChCount = true, bool silent = false)
        {
            var filteredChannels = this.GetFilteredChannels(this.AllChannels, this.EquipmentProvider, this.UserSetting);
            this.ChannelsDisabled = filteredChannels.Count == 0;
            if (this.ChannelsDisabled)
            {
                if (!silent)
                {
                    MainViewModel.Current.ShowDialogMessage(this, CEBFRestrictionMessage, "Restriction of CE Bright Field", res => { }, MessageBoxButton.OK, MessageBoxImage.Warning, true);
                }
                return;
            }

            if (isCheckChCount && this.ChannelViews.Count == filteredChannels.Count)
                return;

            // The filtered list becomes the protocol's channel list, replacing the channels the
            // rows were built from.
            MeasurementSetting.SetNewChannels(filteredChannels);

            // The acquisition setting is regenerated when it is missing, not valid for the new
            // channels, or built for a different camera count than the configured camera ports.
            if (MeasurementSetting.Protocol.AcquisitionSetting == null || !MeasurementSetting.Protocol.AcquisitionSetting.IsValid(filteredChannels) || MeasurementSetting.Protocol.AcquisitionSetting.CameraCount != MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count)
            {
                MeasurementSetting.Protocol.AcquisitionSetting = AcquisitionSetting.RegenerateSetting(MeasurementSetting.Protocol.AcquisitionSetting, filteredChannels, MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count);
            }

            var vm = MainViewModel.Current.MeasurementViewModel;
            // Hands off to the measurement view model's channel registration handler with null
            // sender and arguments; this method does not rebuild ChannelViews itself.
            vm.ChannelSettingWindow_RegistChannel(null, null);
        }

        public void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            // Announces SelectedChannelView before the full update, which then clears the channel
            // cache and rebuilds from the reloaded protocol.
            RaisePropertyChanged("SelectedChannelView");
            UpdateMeasurementSetting();
        }

        public void MeasurementViewModel_MeasurementSettingReloadedComplete(object sender, EventArgs e)
        {
            // After a reload, filtering is always reapplied without the row-count shortcut, and
            // without the warning dialog.
            ReCreateFilteredChannelViews(false, true);
        }

        public void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            // Pushes the new measurement status into each existing row, then announces the
            // status-derived IsIdle properties, which have no setters of their own.
            foreach (var channelViewModel in this.ChannelViews)
            {
                channelViewModel.MeasurementStatus = this.MeasurementContextViewModel.MeasurementStatus.Status;
            }
            RaisePropertyChanged("ChannelViews");
            RaisePropertyChanged("ChannelViews");
            RaisePropertyChanged("IsIdle");
            RaisePropertyChanged("IsIdleAndConnected");
            RaisePropertyChanged("IsIdleOrPause");
            RaisePropertyChanged("IsIdleOrPauseAndConnected");
        }

        public void measurementContextViewModel_EcquipmentStatusChanged(object sender, EventArgs e)
        {
            // The sender must be a StatusManager of equipment status; the gain and binning
            // selectors are rebuilt only when the new status is Connected.
            if ((sender as StatusManager<EEcquipmentStatus>).Status == EEcquipmentStatus.Connected)
            {
                foreach (var item in this.ChannelViews)
                    item.ResetGainSelecter();
                this.ResetBinningSelector();
            }
        }

        /// <summary>
        /// Offered binning values, rebuilt by ResetBinningSelector from the first row's camera
        /// whenever rows or the equipment connection change.
        /// </summary>
        private ObservableCollection<TypeSelectorViewModel> binningTypes;

        public ObservableCollection<TypeSelectorViewModel> BinningTypes
        {
            get { return this.binningTypes; }
            set
            {
                this.binningTypes = value;
                this.RaisePropertyChanged(nameof(this.BinningTypes));
            }
        }

        private TypeSelectorViewModel selectedBinningType;

        public TypeSelectorViewModel SelectedBinningType
        {
            get
            {
                return this.selectedBinningType;
            }
            set
            {
                // A non-null choice immediately applies its binning to every row; null only clears
                // the selection, leaving the rows' binning as it was and disabling
                // UpdateMinExposure.
                this.selectedBinningType = value;
                if (this.selectedBinningType != null)
                {
                    this.SetBinningSelectParameter();
                }
                this.RaisePropertyChanged("SelectedBinningType");
            }
        }

        private void SetBinningSelectParameter()
        {
            // The label text is the binning value itself, as written by CreateBinningSelector, so
            // int.Parse recovers it; label "2" sets BinningNumber 2 on every row, reclamps
            // exposures and fires AcquisitionSettingChanged once.
            var selectedBin = int.Parse(this.selectedBinningType.Label);
            foreach (var channel in this.ChannelViews)
            {
                channel.BinningNumber = selectedBin;
            }
            this.UpdateMaxExposure();
            this.UpdateMinExposure();
            this.AcquisitionSettingChanged.Invoke();
        }

        public static ObservableCollection<TypeSelectorViewModel> CreateBinningSelector(CameraSetting cameraSetting)
        {
            // Keys are 0-based positions in the camera's AvailableBinnings and values their text,
            // so available binnings 1, 2 and 4 become entries 0 "1", 1 "2" and 2 "4".
            var types = new Dictionary<int, string>();
            int cnt = 0;
            foreach (var item in cameraSetting.Camera.IProperty.AvailableBinnings)
            {
                types.Add(cnt, item.ToString());
                cnt++;
            }

            return TypeSelectorViewModel.CreateObservableCollection(types);
        }

        private void ResetBinningSelector()
        {
            // The selector is built from the first row's camera setting alone and then applied to
            // every row; without rows nothing changes.
            if (this.ChannelViews.Count == 0) return;
            this.BinningTypes = CreateBinningSelector(this.ChannelViews.First().SourceChannel.CameraSetting);

            // Finds entries whose value equals the first row's current binning; exactly one match
            // selects it, while zero or several matches leave nothing selected, e.g. current
            // binning 3 with offers 1, 2, 4.
            var binIndex = this.binningTypes
                .Where((types) => int.Parse(types.Label) == this.ChannelViews.First().SourceChannel.CameraSetting.Binning)
                .Select(types => types.Index);

            if (binIndex.Count() == 1)
            {
                this.SelectedBinningType = this.binningTypes.Single((vm) => vm.Index == binIndex.Single());
            }
            else
            {
                this.SelectedBinningType = null;
            }
        }

        public bool IsShutterManagementEnabled
        {
            // Offered only on R104 machines, read from the application-wide equipment provider
            // rather than the one passed to this view model.
            get { return AppModel.CurrentInstance.EquipmentProvider.MachineType == EMachineType.R104; }
        }

        public bool DoShutterManagement
        {
            // Stored in the protocol's channel list, so it changes whenever the protocol behind
            // the alias changes.
            get { return this.MeasurementSetting.Protocol.ChannelList.DoShutterManagement; }
            set
            {
                this.MeasurementSetting.Protocol.ChannelList.DoShutterManagement = value;
                this.RaisePropertyChanged(nameof(this.DoShutterManagement));
            }
        }

        public string DoShutterManagementCaption
        {
            get { return doShutterManagementCaption; }
            set
            {
                doShutterManagementCaption = value;
                this.RaisePropertyChanged(nameof(DoShutterManagementCaption));
            }
        }

        public string DoShutterManagementDescription
        {
            get { return doShutterManagementDescription; }
            set
            {
                doShutterManagementDescription = value;
                this.RaisePropertyChanged(nameof(DoShutterManagementDescription));
            }
        }

        public bool DoFlatFieldCorrection
        {
            // Stored in the protocol's flat-field setting;
            // CheckTrimmingParameterFromGeometricCorrection reads it together with
            // DoGeometricCorrection.
            get { return this.MeasurementSetting.Protocol.FlatFieldCorrectSetting.DoCorrection; }
            set
            {
                this.MeasurementSetting.Protocol.FlatFieldCorrectSetting.DoCorrection = value;
                this.RaisePropertyChanged(nameof(this.DoFlatFieldCorrection));
            }
        }

        public bool IsFlatFieldCorrectionEnabled
        {
            // Comes from the system's flat-field calibration parameters, not from the protocol.
            get { return AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter.IsFlatFieldCorrectionEnabled; }
        }

        public string FlatFieldCorrectionCaption
        {
            get { return flatFieldCorrectionCaption; }
            set
            {
                flatFieldCorrectionCaption = value;
                this.RaisePropertyChanged(nameof(this.FlatFieldCorrectionCaption));
            }
        }

        public string FlatFieldCorrectionDescription
        {
            get { return flatFieldCorrectionDescription; }
            set
            {
                flatFieldCorrectionDescription = value;
                this.RaisePropertyChanged(nameof(this.FlatFieldCorrectionDescription));
            }
        }

        public bool IsGeometricCorrectionEnabled
        {
            get { return isGeometricCorrectionEnabled; }
            set
            {
                isGeometricCorrectionEnabled = value;
                this.RaisePropertyChanged(nameof(this.IsGeometricCorrectionEnabled));
            }
        }

        public bool DoGeometricCorrection
        {
            // Stored in the protocol's flat-field setting next to DoCorrection; geometric trimming
            // checks apply only when both are on.
            get { return this.MeasurementSetting.Protocol.FlatFieldCorrectSetting.DoGeometricCorrection; }
            set
            {
                this.MeasurementSetting.Protocol.FlatFieldCorrectSetting.DoGeometricCorrection = value;
                this.RaisePropertyChanged(nameof(this.DoGeometricCorrection));
            }
        }

        public string GeometricCorrectionCaption
        {
            get { return geometricCorrectionCaption; }
            set
            {
                geometricCorrectionCaption = value;
                this.RaisePropertyChanged(nameof(this.GeometricCorrectionCaption));
            }
        }

        public string GeometricCorrectionDescription
        {
            get { return geometricCorrectionDescription; }
            set
            {
                geometricCorrectionDescription = value;
                this.RaisePropertyChanged(nameof(this.GeometricCorrectionDescription));
            }
        }

        public bool DoLaserEnhancement
        {
            get { return this.MeasurementSetting.Protocol.ChannelList.DoLaserEnhancement; }
            set
            {
                this.MeasurementSetting.Protocol.ChannelList.DoLaserEnhancement = value;
                this.RaisePropertyChanged(nameof(this.DoLaserEnhancement));
            }
        }

        public bool IsLaserEnhancementEnabled
        {
            get
            {
                // True only for the R150 and R155 machine types, read from the application-wide
                // equipment configuration; every other type, R104 included, gives false.
                bool laserEnhancement = false;
                var machineType = AppModel.CurrentInstance.EquipmentProvider.Config.MachineType;
                switch (machineType)
                {
                    case EMachineType.R150:
                    case EMachineType.R155:
                        laserEnhancement = true;
                        break;
                    default:
                        break;
                }
                return laserEnhancement;
            }
        }

        public string LaserEnhancementCaption
        {
            get { return laserEnhancementCaption; }
            set
            {
                laserEnhancementCaption = value;
                this.RaisePropertyChanged(nameof(this.LaserEnhancementCaption));
            }
        }

        public string LaserEnhancementDescription
        {
            get { return laserEnhancementDescription; }
            set
            {
                laserEnhancementDescription = value;
                this.RaisePropertyChanged(nameof(this.LaserEnhancementDescription));
            }
        }

        public PinholeDisk PinholeDisk
        {
            // Stored in the protocol's pinhole disk setting; when null, the speed limits fall back
            // to the first disk in the equipment configuration.
            get { return this.MeasurementSetting.Protocol.PinholeDiskSetting.PinholeDisk; }
            set
            {
                this.MeasurementSetting.Protocol.PinholeDiskSetting.PinholeDisk = value;
                this.RaisePropertyChanged(nameof(this.PinholeDisk));
            }
        }

        public int PinholeDiskSpeed
        {
            get { return this.MeasurementSetting.Protocol.PinholeDiskSetting.Speed; }
            set
            {
                this.MeasurementSetting.Protocol.PinholeDiskSetting.Speed = value;
                this.RaisePropertyChanged(nameof(this.PinholeDiskSpeed));
            }
        }

        public int PinholeDiskMinSpeed
        {
            get
            {
                // The starting value is always overwritten: the selected disk's minimum is used,
                // or the first configured disk's when none is selected. Both paths read Value, so
                // the chosen disk must carry a minimum.
                var minDiskSpeed = 1500;
                if (this.PinholeDisk == null)
                {
                    minDiskSpeed = this.EquipmentProvider.Config.PinholeDisks.First().MinDiskSpeed.Value;
                }
                else
                {
                    minDiskSpeed = this.PinholeDisk.MinDiskSpeed.Value;
                }
                return minDiskSpeed;
            }
        }

        public int PinholeDiskMaxSpeed
        {
            get
            {
                // Same rule as the minimum: the selected disk's maximum, or the first configured
                // disk's when none is selected, with the starting value always replaced.
                var maxDiskSpeed = 5100;
                if (this.PinholeDisk == null)
                {
                    maxDiskSpeed = this.EquipmentProvider.Config.PinholeDisks.First().MaxDiskSpeed.Value;
                }
                else
                {
                    maxDiskSpeed = this.PinholeDisk.MaxDiskSpeed.Value;
                }
                return maxDiskSpeed;
            }
        }

        public string PinholeDiskSpeedCaption
        {
            get { return this.pinholeDiskSpeedCaption; }
            set
            {
                this.pinholeDiskSpeedCaption = value;
                this.RaisePropertyChanged("PinholeDiskSpeedCaption");
            }
        }

        public string PinholeDiskSpeedUnit
        {
            get { return this.pinholeDiskSpeedUnit; }
            set
            {
                this.pinholeDiskSpeedUnit = value;
                this.RaisePropertyChanged("PinholeDiskSpeedUnit");
            }
        }

        /// <summary>
        /// MainCommands
        /// </summary>
        public MainCommands MainCommands { get; set; }

        /// <summary>
        /// Derived from the context on each read; measurementViewModel_MeasurementStatusChanged
        /// raises these names so bindings pick up new values.
        /// </summary>
        public bool IsIdle => this.measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle;
        public bool IsIdleAndConnected => (this.measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle)
            && (this.measurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected);
        public bool IsIdleOrPause => EMeasurementStatusExtensions.IsIdleOrPaused(this.measurementContextViewModel.MeasurementStatus.Status);
        public bool IsIdleOrPauseAndConnected => EMeasurementStatusExtensions.IsIdleOrPaused(this.measurementContextViewModel.MeasurementStatus.Status)
            && (this.measurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected);

        public bool? CheckTrimmingParameterFromGeometricCorrection()
        {
            // Null means no check applies because flat-field or geometric correction is off;
            // otherwise the wells' stitch parameter is checked against the system's geometry
            // trimming limits.
            if (!this.DoFlatFieldCorrection || !this.DoGeometricCorrection)
                return null;

            var settingParameter = this.MeasurementSetting.Protocol.Wells.StitchParameter;
            return AppModel.CurrentInstance.SettingProvider.System.TrimmingParameterLimitOfGeometry.CheckTrimmingParameter(settingParameter);
        }

        public void ChangeTrimmingParameterFormGeometricCorrection()
        {
            var trimmingParameterLimitOfGeometric = AppModel.CurrentInstance.SettingProvider.System.TrimmingParameterLimitOfGeometry;
            var sp = this.MeasurementSetting.Protocol.Wells.StitchParameter;
            // The stitch parameter is passed by ref, so the limit object may adjust or replace it;
            // the result is applied through UpdateStitchParameterCommand, so MainCommands must be
            // set first.
            trimmingParameterLimitOfGeometric.ChangeTrimmingParameter(ref sp);
            this.MainCommands.UpdateStitchParameterCommand.Execute(sp);
        }

        public ChannelAcquisitionSettingViewModel CopyForMapViewToolTip(MeasurementSettingSubItem subItem)
        {
            // Builds a new view model that shares the alias, equipment, user setting and context
            // with this one; its rows stay empty until one of its update methods runs.
            return new ChannelAcquisitionSettingViewModel(this.SourceMesurementSettingArias, this.EquipmentProvider, this.UserSetting, this.MeasurementContextViewModel);
        }

        public override void RaisePropertyChanged(string name)
        {
            // Calls from background threads are queued on the application's dispatcher and return
            // before the notification is raised; other calls, and any call when no WPF Application
            // exists, raise at once.
            if (System.Windows.Application.Current != null && System.Threading.Thread.CurrentThread.IsBackground)
            {
                var raise = new Action(() =>
                {
                    base.RaisePropertyChanged(name);
                });
                System.Windows.Application.Current.Dispatcher.BeginInvoke(raise);
                return;
            }
            base.RaisePropertyChanged(name);
        }
        #endregion
    }
}
