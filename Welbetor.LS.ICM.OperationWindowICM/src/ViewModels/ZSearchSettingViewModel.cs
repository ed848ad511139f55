/*
 * Binds the Z search settings on the right panel to the FocusSetting of the current measurement.
 * Range and Slices read and write ImageFocusRange and ImageFocusSlices there, and the target
 * channel is taken from the imaging settings rather than chosen here. The constructor records the
 * default range and slice count from the ICM focus defaults and fixes the allowed bounds, and
 * SetDefaultSetting later restores those defaults. When the measurement setting is reloaded,
 * bindings are told to re-read Range, Slices and Step from the new object.
 */
using GalaSoft.MvvmLight;
using System;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// view model object for Z search tool at right panel.
    /// </summary>
    public class ZSearchSettingViewModel : AcquisitionSettingViewModel
    {
        /// <summary>
        /// constructor
        /// </summary>
        public ZSearchSettingViewModel()
            : base()
        {
            // The defaults come from the ICM focus defaults whatever the machine type, unlike
            // GenDefaultTargetParameter, which branches on it.
            FocusSetting image_focus_default_setting = FocusSetting.GenDefault_ICM();
            DefaultRange = image_focus_default_setting.ImageFocusRange;
            DefaultSlices = image_focus_default_setting.ImageFocusSlices;
            // Range bounds are 10 to 2000 and slice bounds 10 to 100. Of these, only MinSlices is
            // enforced in this class, by the Slices setter.
            MinRange = 10;
            MaxRange = 2000;
            MinSlices = 10;
            MaxSlices = 100;
            // Channel selection stays read-only here, because TargetCh follows the imaging
            // channel.
            CanEditSelectedChannel = false;
        }

        #region implemented abstract property
        public override AcquisitionMethodParameterList TargetParameter
        {
            get
            {
                return this.TargetFocusSetting.ZSearchParameter;
            }
        }

        public FocusSetting TargetFocusSetting
        {
            get
            {
                return this.MeasurementSetting.FocusSetting;
            }
        }

        public override int TargetCh
        {
            get
            {
                // Read from the imaging settings on every access, so it tracks the imaging channel
                // instead of a value stored in the Z search parameter.
                return this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.SelectedChannel.Number;
            }
        }

        private string title = "Search";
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
                return this.TargetFocusSetting.ImageFocusRange;
            }
            set
            {
                // Written straight into the shared FocusSetting with no bounds check. Step is
                // re-announced as well, so its bindings re-read after the range changes.
                this.TargetFocusSetting.ImageFocusRange = value;
                this.RaisePropertyChanged("Range");
                this.RaisePropertyChanged("Step");
            }
        }
        public override int Slices
        {
            get
            {
                return this.TargetFocusSetting.ImageFocusSlices;
            }
            set
            {
                // Values under MinSlices are raised to it, so 5 becomes 10; no upper clamp is
                // applied here.
                if (value < this.MinSlices)
                    value = this.MinSlices;
                this.TargetFocusSetting.ImageFocusSlices = value;
                this.RaisePropertyChanged("Slices");
                this.RaisePropertyChanged("Step");
            }
        }
        #endregion

        #region implemented abstract method
        protected override void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            RaisePropertyChanged("Range");
            RaisePropertyChanged("Slices");
            RaisePropertyChanged("Step");
        }

        /// <summary>
        /// Left empty, since this view keeps no channel of its own to refresh.
        /// </summary>
        protected override void measurementViewModel_ChannelRegisted(object sender, EventArgs e)
        {
        }

        protected override AcquisitionMethodParameterList GenDefaultTargetParameter(int[] availableBinnings)
        {
            // The order matters. SS2000 handling is tested on HandlingMachineType before the CQ
            // series test on MachineType, and anything matching neither gets the CV1000 default,
            // which ignores availableBinnings.
            if (EnumExtendMethod.IsSS2000(MainViewModel.Current.EquipmentProvider.HandlingMachineType))
            {
                return ZSearchParameter.GenDefault_SS2000(availableBinnings);
            }
            else if (EnumExtendMethod.IsCQSeries(MainViewModel.Current.EquipmentProvider.MachineType))
            {
                return ZSearchParameter.GenDefault_ICM(availableBinnings);
            }
            return ZSearchParameter.GenDefault_CV1000();
        }
        #endregion

        public void ChannelAcquisitionSettingViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of SelectedChannelView refreshes the channel; other property changes
            // of the sender are ignored.
            if (e.PropertyName == "SelectedChannelView")
            {
                this.UpdateChannel();
            }
        }

        public override void SetDefaultSetting()
        {
                // Resets in order: range, then slices (clamped as above), then laser settings.
                // Finally it reassigns the current channel to itself so that its setter runs again
                // with the same value.
                Range = DefaultRange;
                Slices = DefaultSlices;
                SetDefalutLaserSetting();
                SelectedChannel = SelectedChannel;
        }
    }
}
