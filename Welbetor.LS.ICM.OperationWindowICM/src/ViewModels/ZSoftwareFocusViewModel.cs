/*
 * Binds the image autofocus settings on the right panel to the SFParameter inside the current
 * measurement's FocusSetting, covering its range, slice count, target channel and focus type.
 * MaxRange starts at 500 µm. Once a lens and sample container are selected while idle,
 * UpdateMaxRange lowers that ceiling to the top Z limit reported by
 * MainViewModel.Current.ZRangeViewModel and shrinks Range to fit. Reloading the measurement
 * setting, picking a sample container and changing the objective lens each re-run that clamp, and
 * UpdateUI re-announces whether image AF and SF are available.
 */
using System;
using System.Windows;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// view model object for AF tool at right panel.
    /// </summary>
    public class ZSoftwareFocusViewModel : AcquisitionSettingViewModel
    {
        /// <summary>
        /// constructor
        /// </summary>
        public ZSoftwareFocusViewModel()
        {
            // max range
            MaxRange = image_af_max_range;
        }

        #region constant
        /// <summary>
        /// image_af_max_range in micro meter
        /// </summary>
        const int image_af_max_range = 500;
        #endregion

        #region implemented abstract property
        public override AcquisitionMethodParameterList TargetParameter
        {
            get
            {
                // The parameter object lives in the measurement setting, so a reloaded setting
                // supplies a different object, and every getter below follows it.
                return MeasurementSetting.FocusSetting.SFParameter;
            }
        }
        public SFParameter TargetSFParameter
        {
            get
            {
                // Assumes the focus setting holds an SFParameter. Any other type makes this null,
                // and the members that dereference it then throw.
                return TargetParameter as SFParameter;
            }
        }
        public override int TargetCh
        {
            get
            {
                // Unlike the Z search view, the target channel is stored in the parameter itself
                // and written by the SelectedChannel setter.
                return TargetSFParameter.TargetCh;
            }
        }
        private string title = "Image AF";
        public override string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
                this.RaisePropertyChanged("Title");
            }
        }
        public override decimal Range
        {
            get
            {
                return TargetSFParameter.SFRange;
            }
            set
            {
                // The map's imaging area is recomputed only when the range actually changes, so
                // writing the same value skips that work. No bound is applied here; UpdateMaxRange
                // does the clamping.
                if (value != TargetSFParameter.SFRange)
                {
                    this.TargetSFParameter.SFRange = value;
                    MainViewModel.Current.MapViewModel.UpdateImagingArea();
                }
                else
                {
                    this.TargetSFParameter.SFRange = value;
                }
                this.RaisePropertyChanged("Range");
                this.RaisePropertyChanged("Step");
            }
        }
        public override int Slices
        {
            get
            {
                return this.TargetSFParameter.SFSlices;
            }
            set
            {
                // Values under MinSlices are raised to it; there is no upper clamp here.
                if (value < this.MinSlices)
                    value = this.MinSlices;
                this.TargetSFParameter.SFSlices = value;
                this.RaisePropertyChanged("Slices");
                this.RaisePropertyChanged("Step");
            }
        }

        public override ChannelViewModel SelectedChannel
        {
            get
            {
                return base.SelectedChannel;
            }
            set
            {
                // The channel number is written into the parameter before the base setter runs. A
                // null selection leaves TargetCh unchanged but is still passed to the base.
                if (value != null)
                {
                    this.TargetSFParameter.TargetCh = value.SourceChannel.Number;
                }
                base.SelectedChannel = value;
            }
        }
        #endregion

        #region Property
        public LaserAFType AFFocusLocation
        {
            get
            {
                return MeasurementSetting.FocusSetting.LaserAFType;
            }
            set
            {
                // Writes the laser AF type on the FocusSetting itself, not on SFParameter.
                this.MeasurementSetting.FocusSetting.LaserAFType = value;
                RaisePropertyChanged("AFFocusLocation");
            }
        }
        public ImageAFType SFFocusLocation
        {
            get
            {
                return MeasurementSetting.FocusSetting.SFParameter.ImageAFType;
            }
            set
            {
                this.MeasurementSetting.FocusSetting.SFParameter.ImageAFType = value;
                RaisePropertyChanged("SFFocusLocation");
            }
        }

        /// <summary>
        /// get Z limits calculation view model
        /// </summary>
        private ZRangeViewModel ZRangeViewModel
        {
            get
            {
                // Read from the main view model on each access, so it can be null. The members
                // below treat null as unavailable.
                return MainViewModel.Current.ZRangeViewModel;
            }
        }
        /// <summary>
        /// available making image AF or not
        /// </summary>
        public bool IsAFAvailable
        {
            get
            {
                if (this.ZRangeViewModel == null) return false;
                return ZRangeViewModel.IsAfAbailable;
            }
        }
        /// <summary>
        /// available making image SF or not
        /// </summary>
        public bool IsSFAvailable
        {
            get
            {
                if (this.ZRangeViewModel == null) return false;
                return ZRangeViewModel.IsSfAbailable;
            }
        }
        /// <summary>
        /// limit value
        /// </summary>
        public decimal? TopLimitAbs_um
        {
            get
            {
                // Null when no ZRangeViewModel exists or it reports no limit; UpdateMaxRange then
                // falls back to the 500 µm ceiling.
                return ZRangeViewModel?.TopLimitAbs_um;
            }
        }
        #endregion

        #region implemented abstract method
        protected override void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            // The channel is refreshed first, then bindings re-read the reloaded values.
            // UpdateMaxRange runs last because it may lower Range against the new limit.
            this.UpdateChannel();
            RaisePropertyChanged("AFFocusLocation");
            RaisePropertyChanged("SFFocusLocation");
            RaisePropertyChanged("Range");
            RaisePropertyChanged("Slices");
            RaisePropertyChanged("Step");
            UpdateMaxRange();

        }

        protected override void measurementViewModel_ChannelRegisted(object sender, EventArgs e)
        {
            // Refreshes the channel selection when a channel is registered, unlike the Z search
            // view, which ignores this event.
            this.UpdateChannel();
        }

        /// <summary>
        /// event handler for MeasurementContextViewModel.SampleContainerSelected
        /// </summary>
        /// <param name="sender">MeasurementContextViewModel</param>
        /// <param name="sampleContainer">selected sample container</param>
        protected override void MeasurementContextViewModel_SampleContainerSelected(MeasurementContextViewModel sender, SampleContainer sampleContainer)
        {
            // Base handling runs first, then the range ceiling is recomputed for the newly
            // selected container.
            base.MeasurementContextViewModel_SampleContainerSelected(sender, sampleContainer);
            UpdateMaxRange();
        }
        /// <summary>
        /// UpdateMaxRange when ObjectiveLens changed.
        /// </summary>
        public override void measurementViewModel_CurrentObjectiveLensChanged(object sender, EventArgs e)
        {
            // Same pattern for a lens change: base handling first, then the ceiling is recomputed.
            base.measurementViewModel_CurrentObjectiveLensChanged(sender, e);
            UpdateMaxRange();
        }
        /// <summary>
        /// update ui
        /// </summary>
        public override void UpdateUI(Object sender, EventArgs e)
        {
            base.UpdateUI(sender, e);
            // The availability flags are read from ZRangeViewModel on demand, so they only need
            // re-announcing here.
            this.RaisePropertyChanged("IsAFAvailable");
            this.RaisePropertyChanged("IsSFAvailable");
        }
        #endregion

        #region Implemented method

        protected override AcquisitionMethodParameterList GenDefaultTargetParameter(int[] availableBinnings)
        {
            // Same machine branching as the Z search view, but producing SFParameter defaults:
            // SS2000 first, then CQ series, otherwise CV1000 without binnings.
            if (EnumExtendMethod.IsSS2000(MainViewModel.Current.EquipmentProvider.HandlingMachineType))
            {
                return SFParameter.GenDefault_SS2000(availableBinnings);
            }
            else if (EnumExtendMethod.IsCQSeries(MainViewModel.Current.EquipmentProvider.MachineType))
            {
                return SFParameter.GenDefault_ICM(availableBinnings);
            }
            return SFParameter.GenDefault_CV1000();
        }
        #endregion

        #region Method
        /// <summary>
        /// limit max range by TopLimit
        /// </summary>
        public void UpdateMaxRange()
        {
            var max = image_af_max_range;
            // Unless the view is idle with a lens and sample container selected, nothing changes,
            // and MaxRange keeps its last value.
            if (this.MeasurementViewModel.IsIdleLensAndSampleContainerSelected)
            {
                // Picks the smaller of the top limit and 500 µm. A limit of 300 gives 300 and a
                // limit of 800 gives 500. No limit also gives 500, because null falls back to max
                // and 500 < 500 is false.
                decimal minValue = (TopLimitAbs_um ?? max) < max ? (TopLimitAbs_um ?? 0) : (decimal)max;

                // Range is lowered before MaxRange is set, so a Range of 400 with a ceiling of 300
                // becomes 300. The Range setter then also refreshes the map's imaging area.
                if (this.Range > minValue)
                    this.Range = minValue;
                MaxRange = minValue;
            }
        }
        #endregion
    }
}
