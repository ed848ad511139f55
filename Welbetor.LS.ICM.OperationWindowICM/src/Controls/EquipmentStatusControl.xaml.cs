/*
 * Code-behind for a panel of equipment indicators fed by two separate sources. The
 * MeasurementContextViewModel dependency property supplies equipment, interlock and
 * water-immersion-lens status objects. The panel paints these once and then follows their
 * SatusChanged events, moving each update onto the UI thread through the dispatcher. The data
 * context, an EquipmentStatusViewModel, supplies chamber temperature and CO2 readings, whose
 * PropertyChanged notifications are dispatched by name to colour updates. Each update method turns
 * a status, or a reading compared with its setting, into text and brush colours on named elements.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Interaction logic for EquipmentStatusControl.xaml
    /// </summary>
    public partial class EquipmentStatusControl : UserControl
    {
        /// <summary>
        /// Read by the CO2 and temperature updates. These run only from this view model's own
        /// PropertyChanged handler, which is attached after the field is set.
        /// </summary>
        private ViewModels.EquipmentStatusViewModel equipmentStatusViewModel;

        protected ViewModels.EquipmentStatusViewModel EquipmentStatusViewModel
        {
            get
            {
                return this.equipmentStatusViewModel;
            }
        }

        /// <summary>
        /// Keys use nameof, so renaming either view-model property keeps the key in step. Only the
        /// measured temperature and the measured CO2 concentration trigger updates. Changes to the
        /// settings, the stability value or the enable flags that the updates read do not repaint
        /// until the next measurement change.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Action> propertyChangedNameDic;

        protected System.Collections.Generic.Dictionary<string, Action> PropertyChangedNameDic
        {
            get
            {
                if (this.propertyChangedNameDic == null)
                {
                    this.propertyChangedNameDic = new System.Collections.Generic.Dictionary<string, Action>
                    {
                        { nameof(ViewModels.EquipmentStatusViewModel.CurrentChamberTemperature_degree), this.UpdateChamberTemperatureColor },
                        { nameof(ViewModels.EquipmentStatusViewModel.CurrentCO2Concentration_percent), this.UpdateCO2Concentration },
                    };
                }
                return this.propertyChangedNameDic;
            }
        }

        public EquipmentStatusControl()
        {
            InitializeComponent();
        }

        #region MeasurementContextViewModel

        /// <summary>
        /// The change callback fires only on a real value change, so assigning the same context
        /// again does not repeat Initialize2.
        /// </summary>
        public static readonly DependencyProperty MeasurementContextViewModelProperty =
            DependencyProperty.Register("MeasurementContextViewModel", typeof(MeasurementContextViewModel),
                typeof(EquipmentStatusControl), new PropertyMetadata(OnMeasurementContextViewModelChanged));

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return (MeasurementContextViewModel)this.GetValue(MeasurementContextViewModelProperty);
            }
            set
            {
                this.SetValue(MeasurementContextViewModelProperty, value);
            }
        }

        private static void OnMeasurementContextViewModelChanged(DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            (obj as EquipmentStatusControl).OnMeasurementContextViewModelChanged(args);

        }

        /// <summary>
        /// A null new value does nothing. Each non-null value runs Initialize2, which subscribes to
        /// that value's status objects; nothing here detaches handlers from the previous value.
        /// </summary>
        private void OnMeasurementContextViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
            if (args.NewValue != null)
            {
                this.Initialize2();
            }
        }

        #endregion

        #region event

        /// <summary>
        /// Paints the indicators from the current status first, then subscribes. This way the
        /// panel shows the state at once instead of waiting for the next change event.
        /// InterlockStatus and WaterImmersionLensStatus must be non-null.
        /// </summary>
        public void Initialize2()
        {
            var vm = this.MeasurementContextViewModel;

            UpdateEquipmentStatus();
            UpdateInterlockStatus();
            UpdateWaterImmersionLensStatus();

            // Handlers are attached after the initial paint. A status change raised between the
            // two steps is not shown until the next event arrives.
            vm.EcquipmentStatus.SatusChanged += EquipmentStatus_Changed;
            vm.InterlockStatus.SatusChanged += InterlockStatus_Changed;
            vm.WaterImmersionLensStatus.SatusChanged += WaterImmersionLensStatus_Changed;
        }

        /// <summary>
        /// Status events can arrive on a worker thread. Dispatcher.Invoke runs the update
        /// synchronously on the UI thread and blocks the raising thread until it finishes, while a
        /// call already on the UI thread updates directly. The interlock and lens handlers below do
        /// the same.
        /// </summary>
        private void EquipmentStatus_Changed(object sender, SatusChangedEventArg<EEcquipmentStatus> e)
        {
            if (Thread.CurrentThread != Dispatcher.Thread)
            {
                Action action = UpdateEquipmentStatus;
                Dispatcher.Invoke(action);
            }
            else
            {
                UpdateEquipmentStatus();
            }
        }

        private void InterlockStatus_Changed(object sender, SatusChangedEventArg<EInterlockStatus> e)
        {
            if (Thread.CurrentThread != this.Dispatcher.Thread)
            {
                Action call = UpdateInterlockStatus;
                this.Dispatcher.Invoke(call);
            }
            else
            {
               this.UpdateInterlockStatus();
            }
        }

        private void WaterImmersionLensStatus_Changed(object sender, SatusChangedEventArg<WILCondition> e)
        {
            if (Thread.CurrentThread != this.Dispatcher.Thread)
            {
                Action call = UpdateWaterImmersionLensStatus;
                this.Dispatcher.Invoke(call);
            }
            else
            {
                this.UpdateWaterImmersionLensStatus();
            }
        }

        private void UpdateInterlockStatus()
        {
            // Locked shows LOCKED in white on red and Cleared shows ON in black. Any other value
            // blanks the text, and every branch resets both colours.
            switch (this.MeasurementContextViewModel.InterlockStatus.Status)
            {
                case EInterlockStatus.Locked:
                    interlockStatus.Text = "LOCKED";
                    interlockStatus.Background = System.Windows.Media.Brushes.Red;
                    interlockStatus.Foreground = System.Windows.Media.Brushes.White;
                    break;
                case EInterlockStatus.Cleared:
                    interlockStatus.Text = "ON";
                    interlockStatus.Background = System.Windows.Media.Brushes.Transparent;
                    interlockStatus.Foreground = System.Windows.Media.Brushes.Black;
                    break;
                default:
                    interlockStatus.Text = "";
                    interlockStatus.Background = System.Windows.Media.Brushes.Transparent;
                    interlockStatus.Foreground = System.Windows.Media.Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Tolerance applied on both sides of the CO2 setting in UpdateCO2Concentration, in the
        /// same units as the percent values.
        /// </summary>
        private decimal cutoff = 0.3M;

        private void UpdateEquipmentStatus()
        {
            switch (this.MeasurementContextViewModel.EcquipmentStatus.Status)
            {
                case EEcquipmentStatus.NotConnected:
                    measurementSite.Text = "OFFLINE";
                    measurementSite.Background = System.Windows.Media.Brushes.Cyan;
                    measurementSite.Foreground = System.Windows.Media.Brushes.Black;
                    break;
                case EEcquipmentStatus.Connected:
                    measurementSite.Text = "ONLINE";
                    measurementSite.Background = System.Windows.Media.Brushes.Transparent;
                    measurementSite.Foreground = System.Windows.Media.Brushes.Black;
                    break;
                // Any other status clears the text and background but leaves the foreground as it
                // was.
                default:
                    measurementSite.Text = "";
                    measurementSite.Background = System.Windows.Media.Brushes.Transparent;
                    break;
            }
        }

        /// <summary>
        /// Two independent parts. The caption turns lime while the booster reports a running boost,
        /// and otherwise it is transparent. Then the current-value box is coloured by comparing the
        /// reading with the setting.
        /// </summary>
        private void UpdateCO2Concentration()
        {
            if (EquipmentStatusViewModel.Co2ConcentrationBooster.IsBoostRunning)
            {
                CO2Caption.Background = System.Windows.Media.Brushes.Lime;
                CO2Caption.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                CO2Caption.Background = System.Windows.Media.Brushes.Transparent;
                CO2Caption.Foreground = System.Windows.Media.Brushes.Black;
            }

            // The || short-circuits, so the enable flag is read only when a reading exists. A
            // missing reading or disabled control leaves the box neutral and skips the comparison,
            // so the setting is not read.
            if (!EquipmentStatusViewModel.CurrentCO2Concentration_percent.HasValue ||
                 !EquipmentStatusViewModel.IsCO2ControlEnabled.Value)
            {
                CO2Current.Background = System.Windows.Media.Brushes.Transparent;
                CO2Current.Foreground = System.Windows.Media.Brushes.Black;
                return;
            }

            decimal current = EquipmentStatusViewModel.CurrentCO2Concentration_percent.Value;
            decimal setting = EquipmentStatusViewModel.CO2Concentration_percent.Value;

            // The band is inclusive. With a setting of 5.0 and cutoff 0.3, readings from 4.7 to
            // 5.3 stay neutral, while 4.6 or 5.4 turn the box red with white text.
            if ((setting - cutoff <= current) &&
                 (setting + cutoff >= current))
            {
                CO2Current.Background = System.Windows.Media.Brushes.Transparent;
                CO2Current.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                CO2Current.Background = System.Windows.Media.Brushes.Red;
                CO2Current.Foreground = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Colours the measured chamber temperature against its setting, using
        /// ChamberTemperatureStability_deg as the tolerance on each side. A missing reading or
        /// disabled temperature control leaves the box neutral.
        /// </summary>
        private void UpdateChamberTemperatureColor()
        {
            decimal stable = EquipmentStatusViewModel.ChamberTemperatureStability_deg;

            if (!EquipmentStatusViewModel.CurrentChamberTemperature_degree.HasValue
                 || !EquipmentStatusViewModel.IsTemperatureControlEnabled.Value)
            {
                TempCurrent.Background = System.Windows.Media.Brushes.Transparent;
                TempCurrent.Foreground = System.Windows.Media.Brushes.Black;
                return;
            }

            decimal current = EquipmentStatusViewModel.CurrentChamberTemperature_degree.Value;
            decimal setting = EquipmentStatusViewModel.ChamberTemperature_degree.Value;
            // The bounds are inclusive on the neutral side. With setting 37.0 and stability 0.5,
            // 37.6 is red, 36.4 is sky blue, and anything from 36.5 to 37.5 is transparent.
            if (current > setting + stable)
            {
                TempCurrent.Background = System.Windows.Media.Brushes.Red;
                TempCurrent.Foreground = System.Windows.Media.Brushes.White;
            }
            else if (current < setting - stable)
            {
                TempCurrent.Background = System.Windows.Media.Brushes.SkyBlue;
                TempCurrent.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                TempCurrent.Background = System.Windows.Media.Brushes.Transparent;
                TempCurrent.Foreground = System.Windows.Media.Brushes.Black;
            }
        }

        private void UpdateWaterImmersionLensStatus()
        {
            // Unknown, NG and BUSY all show Not Ready on orange, and only OK shows Ready on
            // green-yellow. Any other value clears the text and background but, like the equipment
            // default, keeps the foreground.
            switch (this.MeasurementContextViewModel.WaterImmersionLensStatus.Status)
            {
                case WILCondition.Unknown:
                case WILCondition.NG:
                case WILCondition.BUSY:
                    waterimmersionlens.Text = "Not Ready";
                    waterimmersionlens.Background = System.Windows.Media.Brushes.Orange;
                    waterimmersionlens.Foreground = System.Windows.Media.Brushes.Black;
                    break;
                case WILCondition.OK:
                    waterimmersionlens.Text = "Ready";
                    waterimmersionlens.Background = System.Windows.Media.Brushes.GreenYellow;
                    waterimmersionlens.Foreground = System.Windows.Media.Brushes.Black;
                    break;
                default:
                    waterimmersionlens.Text = "";
                    waterimmersionlens.Background = System.Windows.Media.Brushes.Transparent;
                    break;
            }
        }

        /// <summary>
        /// Stores the view model for the CO2 and temperature updates before subscribing, so the
        /// stored reference is set by the time any handler runs. A context of another type or null
        /// keeps the previous one.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is ViewModels.EquipmentStatusViewModel viewModels)
            {
                this.equipmentStatusViewModel = viewModels;
                viewModels.PropertyChanged += vm_PropertyChanged;
            }
        }

        /// <summary>
        /// Runs the action mapped to the changed property. A null name or an unmapped name does
        /// nothing.
        /// </summary>
        private void vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != null && this.PropertyChangedNameDic.ContainsKey(e.PropertyName))
            {
                this.PropertyChangedNameDic[e.PropertyName]();
            }
        }

        #endregion
    }
}
